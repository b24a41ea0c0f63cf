/*
 * Sends batched task status updates to the Master as TASKSUPDATE node messages, building on
 * AbstractMessageFeeder. ShouldSendMessage blocks until the shared queue holds an entry without
 * consuming it, then allows sending only while the Agent is RUNNING, not terminating, and the
 * socket would not block. BuildMessage drains every queued update into one TaskInstanceListUpdate
 * and serialises it. Stop also disposes the queue, which releases permits so a thread waiting in
 * WaitForElements can return.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;

using ZMQ;
using MilaLia.Neutro.Resources.Protobuf;
using ProtoBuf;
using System.IO;
using MilaLia.Neutro.Tasks.Protobuf;

namespace MilaLia.Neutro.Agent
{
    internal class TaskUpdatesFeeder : AbstractMessageFeeder
    {
        #region Protected consts

        protected const String THREAD_NAME = "NEUTRO-TaskUpdaterFeeder";

        #endregion

        #region Private properties

        /// <summary>
        /// The same queue instance TaskUpdater fills.
        /// </summary>
        private ManagedQueue<ITaskInstance> TaskUpdatesQueue { get; set; }

        #endregion

        #region Constructors

        internal TaskUpdatesFeeder(Context zmqContext, ManagedQueue<ITaskInstance> taskUpdatesQueue)
            : base(THREAD_NAME, zmqContext)
        {
            this.TaskUpdatesQueue = taskUpdatesQueue;
        }
        #endregion

        #region Overridden implementation

        // Sleep time in milliseconds
        protected override int SleepTime { get { return 1000; } }

        protected override NodeMessageType MessageType { get { return NodeMessageType.TASKSUPDATE; } }

        /// <summary>
        /// Stops the base first, then disposes the queue, which wakes any thread blocked on the
        /// queue.
        /// </summary>
        public override void Stop()
        {
            base.Stop();
            this.TaskUpdatesQueue.Dispose();
        }

        /// <summary>
        /// The wait happens before the status checks, so this call can block indefinitely while no
        /// update is queued.
        /// </summary>
        protected override Boolean ShouldSendMessage(Boolean socketWillBlock)
        {
            this.TaskUpdatesQueue.WaitForElements();
            return Agent.SharedInstance.Status == AgentStatus.RUNNING && !ToBeTerminated() && !socketWillBlock;
        }

        protected override Boolean ToBeTerminated()
        {
            return base.ToBeTerminated() || Agent.SharedInstance.Status == AgentStatus.CLOSING;
        }

        /// <summary>
        /// Every update queued at that moment goes into one message. For example, three queued
        /// updates give one message with three TaskList entries.
        /// </summary>
        protected override Byte[] BuildMessage(NodeMessage nodeMessage)
        {
            IList<ITaskInstance> taskUpdates = ReadTaskUpdates();
            nodeMessage.TasksUpdate = new TaskInstanceListUpdate();
            foreach (ITaskInstance ti in taskUpdates)
            {
                nodeMessage.TasksUpdate.TaskList.Add(ti.ToProto());
            }

            // The capacity argument only preallocates; the stream still grows if the message is
            // larger.
            MemoryStream protoStream = new MemoryStream(AbstractMessageFeeder.MAX_MESSAGE_SIZE);
            Serializer.Serialize(protoStream, nodeMessage);
            return protoStream.ToArray();
        }

        #endregion

        #region Private implementation

        /// <summary>
        /// The do-while dequeues at least one item, blocking if the queue is empty, and keeps going
        /// while Count is above zero. Updates that arrive during the loop join the same batch.
        /// </summary>
        private IList<ITaskInstance> ReadTaskUpdates()
        {
            IList<ITaskInstance> taskUpdates = new List<ITaskInstance>();
            do
            {
                ITaskInstance task = TaskUpdatesQueue.Dequeue();
                taskUpdates.Add(task);
                logger.Trace("Dequeuing update for task id({0}) name({1}) status({2})", task.Id, task.Name, task.Status);
            } while (TaskUpdatesQueue.Count > 0);

            return taskUpdates;
        }

        #endregion
    }
}
