using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using MilaLia.Neutro.Tasks.Protobuf;
using MilaLia.Neutro.Utils.Protobuf;
using NLog;
using ProtoBuf;

namespace MilaLia.Neutro.Agent
{
    /// <summary>
    /// A task of the agent: its directory under NE_TASK_ROOT holds its definition, scripts, state and output,
    /// so that a new agent can re-attach it; its processes run in a job object.
    /// </summary>
    internal class TaskInstance : ITaskInstance
    {
        #region Logging

        private static Logger logger = LogManager.GetCurrentClassLogger();
        #endregion

        private IProcessController processController;
        private TaskStatus reportedStatus = TaskStatus.INVALID;
        private readonly object statusSem = new object();

        #region Constructors

        private TaskInstance(string id, string dirPath)
        {
            Id = id;
            DirPath = dirPath;
            ExitCode = AgentConstants.INVALID_EXITCODE;
        }

        /// <summary>
        /// A new task, dispatched to this agent: its directory is set up.
        /// </summary>
        internal TaskInstance(string id, TaskDefinition definition, string username)
            : this(id, Path.Combine(System.Environment.ExpandEnvironmentVariables(Settings.Default.NE_TASK_ROOT), id))
        {
            Definition = definition;
            Username = username;
            Status = TaskStatus.DISPATCHED;

            FileUtils.SetupDir(DirPath);
            FileUtils.SetupDir(WorkingDirPath);
            FileUtils.SetupDir(DataDirPath);
            FileUtils.SetupDir(TmpDirPath);
            WriteFile(AgentConstants.TASK_ID_FILE, Id);
            WriteFile(AgentConstants.TASK_USER_FILE, Username);
            using (FileStream stream = File.Create(DefinitionFilePath))
            {
                Serializer.Serialize(stream, Definition);
            }
            WriteStatus();
        }

        /// <summary>
        /// A task of a previous agent, re-attached from its directory.
        /// </summary>
        internal static TaskInstance Load(string id, string dirPath)
        {
            if (!Directory.Exists(dirPath))
            {
                throw new InvalidTaskException(id, dirPath);
            }

            TaskInstance task = new TaskInstance(id, dirPath);
            using (FileStream stream = FileUtils.OpenShared(task.DefinitionFilePath))
            {
                task.Definition = Serializer.Deserialize<TaskDefinition>(stream);
            }
            task.Username = task.ReadFile(AgentConstants.TASK_USER_FILE, "");
            task.Status = task.ReadFile(AgentConstants.TASK_STATUS_FILE, TaskStatus.UNKNOWN.ToString()).ParseToEnum<TaskStatus>();
            task.Pid = int.Parse(task.ReadFile(AgentConstants.TASK_PID_FILE, "0"));
            task.StartTime = long.Parse(task.ReadFile(AgentConstants.TASK_STARTTIME_FILE, "0"));
            task.TerminationTime = long.Parse(task.ReadFile(AgentConstants.TASK_TERMTIME_FILE, "0"));
            task.ExitCode = int.Parse(task.ReadFile(AgentConstants.TASK_EXITCODE_FILE, AgentConstants.INVALID_EXITCODE.ToString()));

            if (task.IsActive)
            {
                string pcid = task.ReadFile(AgentConstants.TASK_PCID_FILE, "");
                try
                {
                    // The id prefix tells which IProcessController can rebuild the controller of the task.
                    if (pcid.StartsWith(JobObjectProcessController.ID_PREFIX))
                    {
                        task.processController = JobObjectProcessController.Open(pcid);
                    }
                }
                catch (Exception ex)
                {
                    logger.Warn("The processes of task ({0}) cannot be re-attached ({1}): {2}", id, pcid, ex.Message);
                }
                if (task.processController == null)
                {
                    task.Status = TaskStatus.VANISHED;
                    task.WriteStatus();
                }
            }
            return task;
        }

        #endregion

        #region ITaskInstance

        public string Id { get; private set; }
        public string Name { get { return Definition.Name; } }
        public TaskDefinition Definition { get; private set; }
        public int Pid { get; private set; }
        public string Username { get; private set; }
        public TaskStatus Status { get; private set; }
        public string Type { get { return Definition.Name; } }
        public long StartTime { get; private set; }
        public long TerminationTime { get; private set; }
        public int ExitCode { get; private set; }
        public string DirPath { get; private set; }
        public string WorkingDirPath { get { return Path.Combine(DirPath, AgentConstants.TASK_WORKING_DIR); } }
        public string DataDirPath { get { return Path.Combine(DirPath, AgentConstants.TASK_DATA_DIR); } }
        public string TmpDirPath { get { return Path.Combine(DirPath, AgentConstants.TASK_TMP_DIR); } }
        public string ExitCodeFilePath { get { return Path.Combine(DirPath, AgentConstants.TASK_EXITCODE_FILE); } }
        public string DefinitionFilePath { get { return Path.Combine(DirPath, AgentConstants.TASK_DEF_FILE); } }
        public string StdoutFilePath { get { return Path.Combine(DirPath, AgentConstants.TASK_STDOUT_FILE); } }
        public string StderrFilePath { get { return Path.Combine(DirPath, AgentConstants.TASK_STDERR_FILE); } }
        public string MainWrapperScriptFilePath { get { return Path.Combine(DirPath, AgentConstants.TASK_WRAPPER_SCRIPT_FILE); } }
        public string MainScriptFilePath { get { return Path.Combine(DirPath, AgentConstants.TASK_SCRIPT_ACTION_FILE); } }

        public TaskInstanceUpdate ToProto()
        {
            return new TaskInstanceUpdate
            {
                Id = Id,
                HostName = Utils.GetHostname(),
                Status = Status.ToString().ParseToEnum<MilaLia.Neutro.Tasks.Protobuf.TaskStatus>(),
                TerminationTime = (ulong)TerminationTime,
                ExitCode = ExitCode
            };
        }

        #endregion

        /// <summary>
        /// True while the task holds a slot of the agent.
        /// </summary>
        internal bool IsActive
        {
            get { return Status == TaskStatus.DISPATCHED || Status == TaskStatus.RUN; }
        }

        /// <summary>
        /// Runs the main operation of the task: its wrapper script, in the task's job object, waits for its stdin
        /// to be closed before running the action script.
        /// </summary>
        internal void Run(List<NameValue> inputOptions)
        {
            new MainBat(this).Write();
            new BaseWrapperBat(MainWrapperScriptFilePath, this, Definition.Main, inputOptions, Username, MainScriptFilePath).Write();

            processController = new JobObjectProcessController(this);
            Process process = StartCommandProcessor(MainWrapperScriptFilePath, BatUtils.RedirStdout(StdoutFilePath) + BatUtils.RedirStderr(StderrFilePath), false);
            processController.Init(process);
            process.StandardInput.Close();

            lock (statusSem)
            {
                Pid = processController.Pid;
                StartTime = Utils.UtcNowMillisec();
                WriteFile(AgentConstants.TASK_PID_FILE, Pid.ToString());
                WriteFile(AgentConstants.TASK_PCID_FILE, processController.Id);
                WriteFile(AgentConstants.TASK_STARTTIME_FILE, StartTime.ToString());
                Status = TaskStatus.RUN;
                WriteStatus();
            }
            logger.Info("Task ({0}) started, pid ({1}), dir ({2})", Id, Pid, DirPath);
        }

        /// <summary>
        /// Runs an operation of the task definition and returns its output.
        /// </summary>
        /// <exception cref="InvalidTaskOperationException">if the definition has no such operation</exception>
        /// <exception cref="TaskOperationFailedException">if the operation ends with an error level</exception>
        internal string Exec(TaskOperationRequest toReq)
        {
            Operation operation = Definition.Operations.Find(op => op.Name == toReq.OperationName);
            if (operation == null)
            {
                throw new InvalidTaskOperationException(Id, Type, toReq.OperationName);
            }

            // Scripts of their own, as the same operation may run several times at once
            string scriptsPrefix = Path.Combine(TmpDirPath, operation.Name + "_" + Guid.NewGuid().ToString("N") + "_");
            string scriptPath = scriptsPrefix + AgentConstants.TASK_SCRIPT_ACTION_FILE;
            string wrapperPath = scriptsPrefix + AgentConstants.TASK_WRAPPER_SCRIPT_FILE;
            new OperationBat(scriptPath, operation, WorkingDirPath).Write();
            new OperationWrapperBat(wrapperPath, this, operation, toReq, scriptPath).Write();

            try
            {
                using (Process process = StartCommandProcessor(wrapperPath, "", true))
                {
                    process.StandardInput.Close();
                    System.Threading.Tasks.Task<string> stderr = process.StandardError.ReadToEndAsync();
                    string stdout = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    if (process.ExitCode != 0)
                    {
                        throw new TaskOperationFailedException(Id, Type, operation.Name, stdout, stderr.Result);
                    }
                    return stdout;
                }
            }
            finally
            {
                FileUtils.Delete(scriptPath, wrapperPath);
            }
        }

        internal string GetOutput()
        {
            return File.Exists(StdoutFilePath) ? FileUtils.ReadAllTextShared(StdoutFilePath) : String.Empty;
        }

        /// <summary>
        /// Kills all the processes of the task.
        /// </summary>
        internal void Kill()
        {
            lock (statusSem)
            {
                if (IsActive && processController != null)
                {
                    if (!processController.KillTree())
                    {
                        throw new TaskOperationFailedException(Id, Type, AgentConstants.TASK_KILL_OPERATION);
                    }
                    Terminated(processController.GetExitCode());
                }
            }
        }

        /// <summary>
        /// Kills the task and removes its directory.
        /// </summary>
        internal void Destroy()
        {
            Kill();
            if (processController != null)
            {
                processController.Close();
            }
            Directory.Delete(DirPath, true);
            logger.Info("Task ({0}) destroyed", Id);
        }

        /// <summary>
        /// Checks whether the processes of a running task have all ended.
        /// </summary>
        internal void UpdateStatus()
        {
            lock (statusSem)
            {
                // Only a started task can have ended: while Run starts it, its job is still empty.
                if (Status == TaskStatus.RUN && processController != null && processController.HasTerminated())
                {
                    int exitCode;
                    try
                    {
                        exitCode = processController.GetExitCode();
                    }
                    catch (InvalidOperationException)
                    {
                        // The process is not a child of this agent (the task was re-attached): its exit code is not known.
                        exitCode = AgentConstants.ALL_PROCESSES_EXITED_EXITCODE;
                    }
                    Terminated(exitCode);
                }
            }
        }

        /// <summary>
        /// True once for each status the master has not been told of yet.
        /// </summary>
        internal bool IsStatusChanged()
        {
            lock (statusSem)
            {
                bool changed = reportedStatus != Status;
                reportedStatus = Status;
                return changed;
            }
        }

        #region Private implementation

        private void Terminated(int exitCode)
        {
            ExitCode = exitCode;
            TerminationTime = Utils.UtcNowMillisec();
            Status = exitCode == 0 ? TaskStatus.DONE : TaskStatus.EXIT;
            WriteFile(AgentConstants.TASK_EXITCODE_FILE, ExitCode.ToString());
            WriteFile(AgentConstants.TASK_TERMTIME_FILE, TerminationTime.ToString());
            WriteStatus();
            logger.Info("Task ({0}) terminated, status ({1}), exit code ({2})", Id, Status, ExitCode);
        }

        private Process StartCommandProcessor(string scriptPath, string redirections, bool redirectOutput)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo("cmd.exe", "/c " + BatUtils.Quotes(scriptPath) + redirections)
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                WorkingDirectory = WorkingDirPath,
                RedirectStandardInput = true,
                RedirectStandardOutput = redirectOutput,
                RedirectStandardError = redirectOutput
            };
            return Process.Start(startInfo);
        }

        private void WriteStatus()
        {
            WriteFile(AgentConstants.TASK_STATUS_FILE, Status.ToString());
        }

        private void WriteFile(string fileName, string content)
        {
            File.WriteAllText(Path.Combine(DirPath, fileName), content);
        }

        private string ReadFile(string fileName, string defaultContent)
        {
            string filePath = Path.Combine(DirPath, fileName);
            return File.Exists(filePath) ? FileUtils.ReadAllTextShared(filePath).Trim() : defaultContent;
        }

        #endregion
    }
}
