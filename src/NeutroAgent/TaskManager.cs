using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using MilaLia.Neutro.Agent.Node;
using MilaLia.Neutro.Tasks.Protobuf;
using NLog;

namespace MilaLia.Neutro.Agent
{
    /// <summary>
    /// The tasks of the agent, and the Master requests on them.
    /// </summary>
    internal class TaskManager
    {
        #region Logging

        private static Logger logger = LogManager.GetCurrentClassLogger();
        #endregion

        private readonly ConcurrentDictionary<string, TaskInstance> tasks = new ConcurrentDictionary<string, TaskInstance>();
        private readonly ManagedQueue<ITaskInstance> taskUpdatesQueue;
        private readonly object slotsSem = new object();

        internal TaskManager(ManagedQueue<ITaskInstance> taskUpdatesQueue)
        {
            this.taskUpdatesQueue = taskUpdatesQueue;
        }

        /// <summary>
        /// Re-attaches the tasks the Master knows of on this host, which may have outlived a previous agent.
        /// </summary>
        internal HandshakeResponse Handshake(HandshakeRequest hsReq)
        {
            int attached = 0;
            foreach (TaskInstanceReference taskRef in hsReq.Tasks)
            {
                try
                {
                    if (!tasks.ContainsKey(taskRef.TaskId))
                    {
                        tasks[taskRef.TaskId] = TaskInstance.Load(taskRef.TaskId, taskRef.TaskDir);
                    }
                    attached++;
                }
                catch (Exception ex)
                {
                    logger.Warn("Task ({0}) in dir ({1}) cannot be re-attached: {2}", taskRef.TaskId, taskRef.TaskDir, ex.Message);
                }
            }
            return new HandshakeResponse { Message = "The Agent on host (" + Utils.GetHostname() + ") attached (" + attached + ") of (" + hsReq.Tasks.Count + ") tasks" };
        }

        /// <exception cref="ResourcesNotAvailableException">if all the task slots are busy</exception>
        internal TaskSubmissionResponse Submit(TaskSubmissionRequest tsReq)
        {
            TaskInstance task;
            lock (slotsSem)
            {
                if (GetBusySlots() >= NodeResourceInfo.Instance.MaxTaskSlots)
                {
                    throw new ResourcesNotAvailableException("All the (" + NodeResourceInfo.Instance.MaxTaskSlots + ") task slots of host (" + Utils.GetHostname() + ") are busy");
                }
                task = new TaskInstance(tsReq.TaskId, tsReq.TaskDef, tsReq.User);
                tasks[task.Id] = task;
            }

            try
            {
                task.Run(tsReq.InputOptions);
            }
            catch (Exception)
            {
                Remove(task);
                throw;
            }
            return new TaskSubmissionResponse { TaskId = task.Id, TaskPid = task.Pid, TaskDir = task.DirPath };
        }

        /// <exception cref="InvalidTaskException">if the task does not exist</exception>
        internal TaskOperationResponse Exec(TaskOperationRequest toReq)
        {
            TaskInstance task = GetTask(toReq.TaskId);
            TaskOperationResponse toRes = new TaskOperationResponse { TaskId = task.Id, OperationName = toReq.OperationName };
            switch (toReq.OperationName)
            {
                case AgentConstants.TASK_GETSTATUS_OPERATION:
                    task.UpdateStatus();
                    toRes.Result = task.Status.ToString();
                    break;
                case AgentConstants.TASK_GETOUTPUT_OPERATION:
                    toRes.Result = task.GetOutput();
                    break;
                case AgentConstants.TASK_KILL_OPERATION:
                    task.Kill();
                    toRes.Result = task.Status.ToString();
                    break;
                case AgentConstants.TASK_DESTROY_OPERATION:
                    Remove(task);
                    toRes.Result = task.Status.ToString();
                    break;
                default:
                    toRes.Result = task.Exec(toReq);
                    break;
            }
            if (task.IsStatusChanged())
            {
                taskUpdatesQueue.Enqueue(task);
            }
            toRes.TaskUpdate = task.ToProto();
            return toRes;
        }

        /// <exception cref="InvalidTaskException">if the task does not exist</exception>
        internal TaskDisposeResponse Dispose(TaskDisposeRequest tdReq)
        {
            Remove(GetTask(tdReq.TaskId));
            return new TaskDisposeResponse { TaskId = tdReq.TaskId };
        }

        internal IList<ITaskInstance> GetTasks()
        {
            return tasks.Values.ToList<ITaskInstance>();
        }

        internal int GetBusySlots()
        {
            return tasks.Values.Count(t => t.IsActive);
        }

        /// <summary>
        /// Updates the status of all the tasks.
        /// </summary>
        /// <returns>the tasks whose status changed since the Master was last told</returns>
        internal IList<ITaskInstance> ExecGetAllTasksStatus()
        {
            IList<ITaskInstance> changed = new List<ITaskInstance>();
            foreach (TaskInstance task in tasks.Values)
            {
                task.UpdateStatus();
                if (task.IsStatusChanged())
                {
                    changed.Add(task);
                }
            }
            return changed;
        }

        #region Private implementation

        private TaskInstance GetTask(string taskId)
        {
            TaskInstance task;
            if (!tasks.TryGetValue(taskId, out task))
            {
                throw new InvalidTaskException(taskId);
            }
            return task;
        }

        private void Remove(TaskInstance task)
        {
            TaskInstance removed;
            tasks.TryRemove(task.Id, out removed);
            task.Destroy();
        }

        #endregion
    }
}
