/*
 * Sends ANNOUNCE node messages, built by HostMessageFeeder, only while the shared agent's status
 * is ANNOUNCING, and uses the announce sleep time from settings as its SleepTime.
 */
using MilaLia.Neutro.Agent.Node;
using MilaLia.Neutro.Master.Protobuf;
using MilaLia.Neutro.Resources.Protobuf;
using System;
using ZMQ;

namespace MilaLia.Neutro.Agent
{
    class HostAnnounceFeeder : HostMessageFeeder
	{
		internal HostAnnounceFeeder (Context zmqContext, TaskManager taskManager)
			: base ("NEUTRO-HostAnnounceFeeder", zmqContext, taskManager)
        {
		}

        protected override NodeMessageType MessageType
        {
            get
            {
                return NodeMessageType.ANNOUNCE;
            }
        }

        protected override int SleepTime
        {
            get
            {
                return Settings.Default.ANNOUNCE_FEEDER_SLEEP_TIME_MS;
            }
        }

        /// <summary>
        /// Stops the feeder either when the base asks for it or as soon as the agent leaves the
        /// ANNOUNCING status.
        /// </summary>
        protected override bool ToBeTerminated()
        {
            return base.ToBeTerminated() ||
                    !Agent.SharedInstance.Status.Equals(AgentStatus.ANNOUNCING);
        }

        /// <summary>
        /// The socketWillBlock flag is not consulted; whether to send depends only on the agent
        /// status.
        /// </summary>
        protected override bool ShouldSendMessage(bool socketWillBlock)
        {
            return Agent.SharedInstance.Status.Equals(AgentStatus.ANNOUNCING);
        }
	}
}
