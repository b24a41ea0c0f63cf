using System;
using System.Diagnostics;
using System.Security.Principal;

using NLog;

namespace MilaLia.Neutro.Agent
{
    internal class JobObjectProcessController : IProcessController
    {
        internal static string ID_PREFIX = "job-";

        private JobObject JobObject { get; set; }
        
        private string BaseId { get; set; }

        private bool WasKilled;

        private readonly NLog.Logger logger = LogManager.GetCurrentClassLogger();
        
        internal JobObjectProcessController(ITaskInstance taskI)
        {
            BaseId = GenerateBaseId(taskI);
            string jobName = GetJobName(BaseId);
            this.JobObject = RetrieveJobObject(jobName, taskI.Id);
        }

        private JobObject RetrieveJobObject(string jobName, string taskId)
        {
            JobObject job = null;

            try
            {
                job = JobObject.Open(jobName);
                logger.Debug("Opening JobObject ({0}) for Task ({1})", jobName, taskId);
            }
            catch
            {
                // Swallow the exception, the job probably didn't exist, we are going to create it later
            }
            
            if (job == null)
            {
                job = new JobObject(jobName, createNew: true, isKillOnClose: false);
                logger.Debug("Creating new JobObject ({0}) for Task ({1})", jobName, taskId);
            }
            else
            {
                logger.Debug("Opening JobObject ({0}), for Task ({1})", jobName, taskId);
            }

            return job;
        }
        private string GenerateId(Process process)
        {
            return BaseId + "-" + process.Id + "-" + process.StartTime.Ticks;
        }

        private string GenerateBaseId(ITaskInstance taskI)
        {
            // The "job-" prefix is used so the "factory" class JobProcessController can reconstruct an instance of this class.
            return ID_PREFIX + taskI.Id;
        }
        private static void ParseId(string id, out string baseId, out int pid, out long startTimeTicks)
        {
            string[] idTokens = id.Split('-');
            
            if (idTokens.Length != 4 || !Int32.TryParse(idTokens[2], out pid) || !long.TryParse(idTokens[3], out startTimeTicks))
            {
                throw new InvalidArgumentException("Invalid ProcessController id (" + id + ")");
            }

            baseId = idTokens[0] + "-" + idTokens[1];
        }

        private JobObjectProcessController(string id, string baseId, JobObject jobObject, Process process, int pid, long startTimeTicks)
        {
            this.Id = id;
            this.BaseId = baseId;
            this.JobObject = jobObject;
            this.Process = process;
            this.Pid = pid;
            this.StartTimeTicks = startTimeTicks;

            logger.Debug("Id ({0}), BaseId ({1}), JobObject Id ({2}), JobObject Name ({3}), Process ({4}), Process Id ({5}), Process startTime ({6})",
                        Id, BaseId, this.JobObject.Handle, this.JobObject.Name, this.Process, this.Pid, this.StartTimeTicks);
        }

        internal static JobObjectProcessController Open(string id)
        {
            string baseId;
            int pid;
            long startTimeTicks;
            ParseId(id, out baseId, out pid, out startTimeTicks);
            return new JobObjectProcessController(id, baseId, JobObject.Open(GetJobName(baseId)), ProcessUtils.GetProcessByIdStartTime(pid, startTimeTicks), pid, startTimeTicks);
        }

        private static string GetJobName(string id)
        {
            return "Global\\Neutro-" + id;
        }
        
        public string Id { get; private set; }

        public Process Process { get; private set; }

        public int Pid { get; private set; }

        public long StartTimeTicks { get; private set; }

        public void Init(Process process)
        {
            this.Id = GenerateId(process);
            this.Process = process;
            this.Pid = process.Id;
            this.StartTimeTicks = process.StartTime.Ticks;

            this.JobObject.AddProcess(process.Handle);
            logger.Debug("Id ({0}), BaseId ({1}), JobObject Id ({2}), JobObject Name ({3}), Process ({4}), Process Id ({5}), Process startTime ({6})",
                        Id, BaseId, this.JobObject.Handle, this.JobObject.Name, this.Process, this.Pid, this.StartTimeTicks);
        }

        public bool HasTerminated()
        {
            bool res = true;
            if (JobObject.IsClosed() == false) 
            {
                res = JobObject.GetNumProcesses() == 0;                
            }
            return res;
        }

        public bool KillTree()
        {
            bool res = true;
            if (this.JobObject.IsClosed() == false)
            {
                res = this.JobObject.Terminate();
                logger.Debug("JobObject ({0}), Terminate operation result ({1})", this.JobObject.Name, res);

                if (res)
                {
                    this.JobObject.Close();
                    WasKilled = true;
                }
                else
                {
                    logger.Error("Error terminating JobObject ({0}) so it has not been closed.", this.JobObject.Name);
                }
            }
            return res;
        }

        public void Close()
        {
            if (this.JobObject.IsClosed() == false)
            {
                this.JobObject.Close();
            }
        }
        
        public bool HasExitCode()
        {
            return HasTerminated();
        }
        
        public int GetExitCode()
        {
            int res;
            if (HasTerminated()) {
                if (WasKilled)
                {
                    res = AgentConstants.PROCESS_KILLED_EXITCODE;
                }
                else
                {
                    // When the Master tells the Agent to start collecting a Task that was already done the Agent
                    // never create the Process object and for that reason it does not really know if the Task succeeded.
                    res = Process != null ? Process.ExitCode : AgentConstants.ALL_PROCESSES_EXITED_EXITCODE;
                }
            } else {
                res = AgentConstants.INVALID_EXITCODE;
            }

            return res;
        }
    }
}
