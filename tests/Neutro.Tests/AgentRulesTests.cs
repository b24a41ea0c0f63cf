using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using MilaLia.Neutro.Agent;
using MilaLia.Neutro.Agent.Node;
using MilaLia.Neutro.Master.Protobuf;
using MilaLia.Neutro.Resources.Protobuf;
using MilaLia.Neutro.Tasks.Protobuf;
using MilaLia.Neutro.Utils.Protobuf;
using Xunit;

namespace MilaLia.Neutro.Tests
{
    /// <summary>
    /// The rules the agent's work rests on.
    /// </summary>
    public class AgentRulesTests
    {
        private class EventGenerator : LifeEventGenerator, MessageEventGenerator
        {
            public event LifeEventHandlerType LifeEvent;
            public event MessageEventHandlerType MessageEvent;

            internal void Fire(Agent.LifeEvent lifeEvent)
            {
                LifeEvent(this, new LifeEventArgs(lifeEvent));
            }

            internal void Fire(MessageEventArgs messageEvent)
            {
                MessageEvent(this, messageEvent);
            }
        }

        [Fact]
        public void AgentStatusMovesOnlyOnTheHandshakeRequestThenItsResponse()
        {
            EventGenerator generator = new EventGenerator();
            Agent.Agent agent = Agent.Agent.SharedInstance;
            agent.AttachHandler((LifeEventGenerator)generator);
            agent.AttachHandler((MessageEventGenerator)generator);

            generator.Fire(Agent.LifeEvent.INIT);
            Assert.Equal(AgentStatus.ANNOUNCING, agent.Status);
            generator.Fire(new MessageEventArgs(ResponseType.HANDSHAKERES));
            generator.Fire(new MessageEventArgs(RequestType.TASKSUBMISSIONREQ));
            Assert.Equal(AgentStatus.ANNOUNCING, agent.Status);
            generator.Fire(new MessageEventArgs(RequestType.HANDSHAKEREQ));
            Assert.Equal(AgentStatus.STARTING, agent.Status);
            generator.Fire(new MessageEventArgs(ResponseType.HANDSHAKERES));
            Assert.Equal(AgentStatus.RUNNING, agent.Status);
            generator.Fire(Agent.LifeEvent.TERMINATE);
            Assert.Equal(AgentStatus.CLOSING, agent.Status);
        }

        [Fact]
        public void OperationWrapperSetsTheVariablesInOrderThenRunsTheWrappedScript()
        {
            Operation operation = new Operation { Name = "greet", Action = "echo %GREETING%" };
            operation.Options.Add(new Option { Name = "GREETING", Value = "hi" });
            TaskInstance task = new TaskInstance("rules" + DateTime.Now.Ticks, new TaskDefinition { Name = "def", Main = operation }, "tester");
            TaskOperationRequest toReq = new TaskOperationRequest { TaskId = task.Id, OperationName = "greet", User = "bob" };
            toReq.InputOptions.Add(new NameValue { Name = "GREETING", Value = "hello" });
            try
            {
                string[] wrapper = new OperationWrapperBat("w.bat", task, operation, toReq, "/x/op.bat").ToString().Split(new[] { System.Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
                string[] action = new OperationBat("a.bat", operation, task.WorkingDirPath).ToString().Split(new[] { System.Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);

                Assert.Equal("@echo off", wrapper.First());
                Assert.Contains("set NE_TASK_ID=" + task.Id, wrapper);
                Assert.Contains("set NE_USER=bob", wrapper);
                Assert.Contains("set NE_TASK_STATUS=DISPATCHED", wrapper);
                Assert.True(Array.IndexOf(wrapper, "set GREETING=hi") < Array.IndexOf(wrapper, "set GREETING=hello"));
                Assert.True(Array.IndexOf(wrapper, "pause > NUL 2> NUL") < Array.IndexOf(wrapper, "cmd.exe /d  /c \"/x/op.bat\""));
                Assert.Equal("exit %ERRORLEVEL%", wrapper.Last());
                Assert.Contains("cd /d \"" + task.WorkingDirPath + "\"", action);
                Assert.Equal("echo %GREETING%", action[Array.IndexOf(action, "@echo on") + 1]);
                Assert.Equal("exit %ERRORLEVEL%", action.Last());
            }
            finally
            {
                Directory.Delete(task.DirPath, true);
            }
        }

        [Fact]
        public void ProcessControllerIdsAreParsedBeforeTheJobIsOpened()
        {
            Assert.Throws<InvalidArgumentException>(() => JobObjectProcessController.Open("job-42"));
            Assert.Throws<InvalidArgumentException>(() => JobObjectProcessController.Open("job-42-pid-1"));
            Assert.Throws<JobObjectException>(() => JobObjectProcessController.Open("job-nosuchtask-1-2"));
        }

        [Fact]
        public void ResourceTagsMatchEachTagOnceIgnoringCase()
        {
            string iniPath = Path.GetTempFileName();
            File.WriteAllText(iniPath, "[CPU]\nx86=intel|amd\narm=aarch64\n[EQ]\nkv=a=b\n[TAGS]\ntags= a, ,b \n");
            try
            {
                ResourceFile resourceFile = new ResourceFile(iniPath);

                Assert.Equal(new[] { "x86" }, resourceFile.GetResourceTags("CPU", "Intel(R) Xeon(R)", "AMD EPYC"));
                Assert.Empty(resourceFile.GetResourceTags("CPU", "SPARC"));
                Assert.Empty(resourceFile.GetResourceTags("GPU", "NVIDIA"));
                Assert.Empty(resourceFile.GetResourceTags("EQ", "a"));
                Assert.Equal(new[] { "a", "b" }, new TagFile(iniPath).GetTags());
            }
            finally
            {
                File.Delete(iniPath);
            }
        }

        [Fact]
        public void TagsAreReadAgainWhenTheirFileChanges()
        {
            string tagsPath = Path.Combine(Programs.BinDir, "tags-conf.ini");
            string original = File.ReadAllText(tagsPath);
            DateTime changed = File.GetLastWriteTime(tagsPath).AddMinutes(1);
            NodeResourceInfo.Instance.GetResources();
            try
            {
                File.WriteAllText(tagsPath, "[TAGS]\ntags=changed\n");
                File.SetLastWriteTime(tagsPath, changed);

                Resource tags = NodeResourceInfo.Instance.GetResources().Single(r => r.Name == "tags");

                Assert.Equal(new[] { "changed" }, tags.Values);
            }
            finally
            {
                File.WriteAllText(tagsPath, original);
                File.SetLastWriteTime(tagsPath, changed.AddMinutes(1));
            }
        }

        [Fact]
        public void HypervisorIsMatchedFromTheDiskCaptions()
        {
            MethodInfo match = typeof(VirtualizationInfo).GetMethod("MatchHypervisor", BindingFlags.NonPublic | BindingFlags.Static);
            Func<string, string> hypervisor = caption =>
            {
                object[] args = { false, "", caption };
                match.Invoke(null, args);
                return args[0] + " " + args[1];
            };

            Assert.Equal("True KVM", hypervisor("QEMU HARDDISK"));
            Assert.Equal("True VirtualBox", hypervisor("VBOX HARDDISK"));
            Assert.Equal("True VmWare", hypervisor("VMware Virtual disk SCSI Disk Device"));
            Assert.Equal("False ", hypervisor("Samsung SSD 860 EVO"));
        }

        [Fact]
        public void TotalRamFallsBackToTheComputerSystemWhenNoMemoryBankAnswers()
        {
            string memTotalKb = File.ReadAllLines("/proc/meminfo").First(l => l.StartsWith("MemTotal:")).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[1];

            Assert.Equal((long.Parse(memTotalKb) / 1024).ToString(), NodeInfo.GetTotalRAM());
        }
    }
}
