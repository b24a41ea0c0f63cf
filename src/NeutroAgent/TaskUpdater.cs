/*
 * Polls TaskManager for every task's status and pushes the results into the ManagedQueue that
 * TaskUpdatesFeeder drains. A single thread waits a random delay, then loops: while the Agent is
 * RUNNING it takes a snapshot and enqueues any non-empty list, then sleeps for the configured
 * interval. The loop ends when Stop sets the flag or the Agent status becomes CLOSING, and Abort
 * ends the thread forcibly.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using MilaLia.Neutro.Resources.Protobuf;
using MilaLia.Neutro.Tasks.Protobuf;
using MilaLia.Neutro.Utils.Protobuf;
using ProtoBuf;

using ZMQ;

namespace MilaLia.Neutro.Agent
{
    internal class TaskUpdater : IDaemon
    {
        #region Protected consts

        protected const String THREAD_NAME = "NEUTRO-TaskUpdater";

        #endregion

        #region Private fields

        #region Logging

        private static Logger logger = LogManager.GetCurrentClassLogger();
        #endregion

        /// <summary>
        /// Written by Stop and read by the updater thread through ToBeTerminated.
        /// </summary>
        private bool stopRequest;
        private TaskManager taskManager;
        /// <summary>
        /// Shared with TaskUpdatesFeeder: this class only enqueues, and the feeder dequeues.
        /// </summary>
        private ManagedQueue<ITaskInstance> tasksUpdatesQueue;

        private Thread taskUpdaterThread;

        #endregion

        internal TaskUpdater(TaskManager taskManager, ManagedQueue<ITaskInstance> tasksUpdatesQueue)
        {
            this.taskManager = taskManager;
            this.tasksUpdatesQueue = tasksUpdatesQueue;
            this.taskUpdaterThread = new Thread(ThreadBody);
            this.taskUpdaterThread.Name = THREAD_NAME;
        }

        #region IDaemon implementation

        public void Start()
        {
            taskUpdaterThread.Start();
        }

        public void Stop()
        {
            this.stopRequest = true;
        }

        public void Join()
        {
            this.taskUpdaterThread.Join();
        }

        /// <summary>
        /// Thread.Abort raises ThreadAbortException inside the thread, interrupting even a Sleep.
        /// </summary>
        internal void Abort()
        {
            this.taskUpdaterThread.Abort();
        }

        #endregion

        #region Private implemenetation

        // Sleep time in milliseconds
        private int SleepTime { get { return Settings.Default.TASK_UPDATER_SLEEP_TIME_MS; } }

        private void ThreadBody()
        {
            // The seed comes from the current millisecond, 0 to 999.
            Random rnd = new Random(DateTime.Now.Millisecond);

            // Delays the first poll by a random 0 to 2*SleepTime-1 ms. For example, a SleepTime of
            // 500 gives 0 to 999 ms. The stop flag is not checked during this wait.
            Thread.Sleep(rnd.Next(2 * this.SleepTime));

            // Each pass checks whether to stop before polling.
            while (Thread.CurrentThread.IsAlive && !ToBeTerminated())
            {
                if (ShouldSendMessage())
                {
                    logger.Debug("Start updating all the tasks status");

                    try
                    {
                        IList<ITaskInstance> tasks = taskManager.ExecGetAllTasksStatus();
                        // An empty snapshot is not enqueued, so the feeder is not woken with
                        // nothing to send.
                        if (tasks.Count > 0)
                        {
                            logger.Debug("Number of tasks to be updated ({0})", tasks.Count);
                            tasksUpdatesQueue.Enqueue(tasks);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed snapshot is only logged; the loop keeps running and tries again
                        // after the sleep.
                        logger.ErrorException("Got an unexpected error!", ex);
                    }
                }

                // Skips the sleep once termination is due, so the thread exits without waiting a
                // further interval.
                if (!ToBeTerminated())
                {
                    Thread.Sleep(this.SleepTime);
                }
            }
        }

        private Boolean ToBeTerminated()
        {
            return stopRequest || Agent.SharedInstance.Status == AgentStatus.CLOSING;
        }

        private Boolean ShouldSendMessage()
        {
            return Agent.SharedInstance.Status == AgentStatus.RUNNING;
        }

        #endregion
    }
}
