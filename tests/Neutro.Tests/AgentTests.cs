using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using MilaLia.Neutro.Agent;
using MilaLia.Neutro.Master.Protobuf;
using MilaLia.Neutro.Resources.Protobuf;
using MilaLia.Neutro.Tasks.Protobuf;
using MilaLia.Neutro.Utils.Protobuf;
using Xunit;

namespace MilaLia.Neutro.Tests
{
    /// <summary>
    /// What the agent does for the master, with the agent's classes joined by AgentMain and the test playing the master.
    /// </summary>
    public class AgentTests : IDisposable
    {
        private readonly TestMaster master = new TestMaster();
        private AgentMain agent = new AgentMain();
        private readonly string taskId = "t" + DateTime.Now.Ticks;

        public AgentTests()
        {
            Assert.NotNull(Programs.BinDir);
            agent.Start();
        }

        public void Dispose()
        {
            agent.Stop();
            master.Dispose();
        }

        #region Requests

        private MasterMessageResponse Handshake(params TaskInstanceReference[] tasks)
        {
            HandshakeRequest hsReq = new HandshakeRequest();
            hsReq.Tasks.AddRange(tasks);
            return master.Request(new MasterMessageRequest { RequestType = RequestType.HANDSHAKEREQ, HandshakeRequest = hsReq });
        }

        private MasterMessageResponse Submit(string id, string mainAction, params Operation[] operations)
        {
            TaskDefinition taskDef = new TaskDefinition { Name = "test", Main = new Operation { Name = "main", Action = mainAction } };
            taskDef.Operations.AddRange(operations);
            return master.Request(new MasterMessageRequest
            {
                RequestType = RequestType.TASKSUBMISSIONREQ,
                TaskSubmissionRequest = new TaskSubmissionRequest { TaskId = id, TaskDef = taskDef, User = "tester" }
            });
        }

        private MasterMessageResponse Exec(string id, string operationName, params NameValue[] inputOptions)
        {
            TaskOperationRequest toReq = new TaskOperationRequest { TaskId = id, OperationName = operationName, User = "tester" };
            toReq.InputOptions.AddRange(inputOptions);
            return master.Request(new MasterMessageRequest { RequestType = RequestType.TASKOPERATIONREQ, TaskOperationRequest = toReq });
        }

        private MasterMessageResponse Dispose(string id)
        {
            return master.Request(new MasterMessageRequest { RequestType = RequestType.TASKDISPOSEREQ, TaskDisposeRequest = new TaskDisposeRequest { TaskId = id } });
        }

        private string WaitForEnd(string id)
        {
            for (int i = 0; i < 100; i++)
            {
                string status = Exec(id, "getStatus").TaskOperationResponse.Result;
                if (status != "RUN")
                {
                    return status;
                }
                Thread.Sleep(200);
            }
            throw new TimeoutException("Task (" + id + ") still running");
        }

        /// <summary>The first update of the task that the master receives with another status than RUN.</summary>
        private TaskInstanceUpdate ReceiveUpdateAfterRun(string id)
        {
            TaskInstanceUpdate update;
            do
            {
                update = master.Receive(NodeMessageType.TASKSUPDATE).TasksUpdate.TaskList.Single(t => t.Id == id);
            } while (update.Status == MilaLia.Neutro.Tasks.Protobuf.TaskStatus.RUN);
            return update;
        }

        private static void AssertError(ErrorType errorType, MasterMessageResponse response)
        {
            Assert.Equal(ResponseType.ERROR, response.ResponseType);
            Assert.Equal(errorType, response.Error.Type);
        }

        #endregion

        [Fact]
        public void AnnounceCarriesTheHost()
        {
            Host host = master.Receive(NodeMessageType.ANNOUNCE).Host;

            Assert.Equal(Dns.GetHostName(), host.Name);
            Assert.Equal(20000, host.Port);
            Assert.Equal(4, host.TaskSlots);
            Assert.Equal(0, host.BusySlots);
            Assert.Equal(HostStatus.AVAILABLE, host.Status);
            Assert.Equal(new[] { Agent.Utils.GetIpAddress() }, host.NetworkAddresses);
            Assert.Contains(host.Resources, r => r.Name == "tasks");
        }

        [Fact]
        public void HandshakeMovesTheAgentToRunningAndOtherRequestsBeforeItFail()
        {
            AssertError(ErrorType.INCOMPATIBLEREQUEST, Submit(taskId, "echo early"));
            Assert.Equal(AgentStatus.ANNOUNCING, Agent.Agent.SharedInstance.Status);

            Assert.Equal(ResponseType.HANDSHAKERES, Handshake().ResponseType);

            Assert.Equal(AgentStatus.RUNNING, Agent.Agent.SharedInstance.Status);
        }

        [Fact]
        public void HandshakeReattachesTasksThatOutlivedTheAgent()
        {
            Handshake();
            TaskSubmissionResponse tsRes = Submit(taskId, "sleep 30").TaskSubmissionResponse;
            agent.Stop();
            agent = new AgentMain();
            agent.Start();

            HandshakeResponse hsRes = Handshake(new TaskInstanceReference { TaskId = taskId, TaskDir = tsRes.TaskDir }).HandshakeResponse;

            Assert.Contains("attached (1) of (1)", hsRes.Message);
            Assert.Equal("RUN", Exec(taskId, "getStatus").TaskOperationResponse.Result);
            Assert.Equal("EXIT", Exec(taskId, "kill").TaskOperationResponse.Result);
            Dispose(taskId);
        }

        [Fact]
        public void HostUpdatesCarryTheStaticAndDynamicResources()
        {
            Handshake();

            List<Resource> resources = master.Receive(NodeMessageType.HOSTUPDATE, 30000).Host.Resources;

            string[] names = { "agent_ver", "os", "cpu_bit", "arch", "ncores", "ncpus", "mem_total", "swp_total", "gpu", "apps", "is_vm",
                               "tags", "cpu_load", "mem_avail", "swp_avail", "logged_users", "sessions", "tasks" };
            Assert.Empty(names.Except(resources.Select(r => r.Name)));
            Assert.Equal(new[] { "neutro", "batch" }, resources.Single(r => r.Name == "tags").Values);
            Assert.Equal(new[] { "linux" }, resources.Single(r => r.Name == "os").Values);
            Assert.Equal(ResourceMode.INC, resources.Single(r => r.Name == "cpu_load").Mode);
        }

        [Fact]
        public void SubmissionRunsTheMainActionAndAnswersItsPidAndDir()
        {
            Handshake();

            TaskSubmissionResponse tsRes = Submit(taskId, "echo hello %NE_TASK_ID% from %NE_USER%").TaskSubmissionResponse;

            Assert.True(tsRes.TaskPid > 0);
            Assert.True(Directory.Exists(tsRes.TaskDir));
            Assert.Equal("DONE", WaitForEnd(taskId));
            Assert.Contains("hello " + taskId + " from tester", Exec(taskId, "getOutput").TaskOperationResponse.Result);
            Dispose(taskId);
        }

        [Fact]
        public void SubmissionPastTheTaskSlotsAnswersTheResourcesError()
        {
            Handshake();
            for (int i = 0; i < 4; i++)
            {
                Assert.Equal(ResponseType.TASKSUBMISSIONRES, Submit(taskId + "s" + i, "sleep 30").ResponseType);
            }

            AssertError(ErrorType.RESOURCESNOTAVAILABLE, Submit(taskId + "s4", "sleep 30"));

            for (int i = 0; i < 4; i++)
            {
                Dispose(taskId + "s" + i);
            }
        }

        [Fact]
        public void OperationsRunWithTheirOptionsAndAnswerTheirErrors()
        {
            Handshake();
            Operation greet = new Operation { Name = "greet", Action = "echo %GREETING% %NAME%" };
            greet.Options.Add(new Option { Name = "GREETING", Value = "hi" });
            Submit(taskId, "sleep 30", greet, new Operation { Name = "fail", Action = "exit 3" });

            Assert.Equal("RUN", Exec(taskId, "getStatus").TaskOperationResponse.Result);
            Assert.Contains("hi bob", Exec(taskId, "greet", new NameValue { Name = "NAME", Value = "bob" }).TaskOperationResponse.Result);
            Assert.Contains("hi café", Exec(taskId, "greet", new NameValue { Name = "NAME", Value = "café" }).TaskOperationResponse.Result);
            AssertError(ErrorType.EXCEPTION, Exec(taskId, "fail"));
            AssertError(ErrorType.TASKOPERATIONFAILED, Exec(taskId, "unknown"));
            AssertError(ErrorType.TASKINSTANCENOTFOUND, Exec("unknown", "getStatus"));
            TaskOperationResponse killed = Exec(taskId, "kill").TaskOperationResponse;
            Assert.Equal(MilaLia.Neutro.Tasks.Protobuf.TaskStatus.EXIT, killed.TaskUpdate.Status);
            Assert.Equal(AgentConstants.PROCESS_KILLED_EXITCODE, killed.TaskUpdate.ExitCode);
            string taskDir = Path.Combine("/tmp/neutro", taskId);
            Assert.Equal(ResponseType.TASKOPERATIONRES, Exec(taskId, "destroy").ResponseType);
            Assert.False(Directory.Exists(taskDir));
        }

        [Fact]
        public void DisposeRemovesTheTaskAndItsDirectory()
        {
            Handshake();
            TaskSubmissionResponse tsRes = Submit(taskId, "echo done").TaskSubmissionResponse;
            WaitForEnd(taskId);

            Assert.Equal(taskId, Dispose(taskId).TaskDisposeResponse.TaskId);

            Assert.False(Directory.Exists(tsRes.TaskDir));
            AssertError(ErrorType.TASKINSTANCENOTFOUND, Exec(taskId, "getStatus"));
        }

        [Fact]
        public void TaskUpdatesReachTheMaster()
        {
            Handshake();
            Submit(taskId, "exit 3");

            TaskInstanceUpdate update = ReceiveUpdateAfterRun(taskId);

            Assert.Equal(MilaLia.Neutro.Tasks.Protobuf.TaskStatus.EXIT, update.Status);
            Assert.Equal(3, update.ExitCode);
            Dispose(taskId);
        }

        [Fact]
        public void TaskUpdatesWaitForAMasterThatIsDown()
        {
            Handshake();
            master.Down();
            Thread.Sleep(1000);
            Submit(taskId, "sleep 3 & exit 4");
            WaitForEnd(taskId);
            Thread.Sleep(2000);
            master.Up();

            TaskInstanceUpdate update = ReceiveUpdateAfterRun(taskId);

            Assert.Equal(MilaLia.Neutro.Tasks.Protobuf.TaskStatus.EXIT, update.Status);
            Assert.Equal(4, update.ExitCode);
            Dispose(taskId);
        }

        [Fact]
        public void BusyWorkersAnswerTheBusyErrorAtOnce()
        {
            Handshake();
            Submit(taskId, "sleep 30", new Operation { Name = "slow", Action = "sleep 15" });
            List<Thread> slowOperations = Enumerable.Range(0, 4).Select(i => new Thread(() => Exec(taskId, "slow"))).ToList();
            slowOperations.ForEach(t => t.Start());
            Thread.Sleep(4000);

            DateTime start = DateTime.Now;
            MasterMessageResponse busy = Exec(taskId, "getStatus");

            Assert.True(DateTime.Now - start < TimeSpan.FromSeconds(3));
            AssertError(ErrorType.TASKOPERATIONFAILED, busy);
            Assert.Contains("busy", busy.Error.Message);
            slowOperations.ForEach(t => t.Join());
            Dispose(taskId);
        }
    }
}
