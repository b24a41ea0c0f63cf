/*
 * Configures the HostMessageFeeder base to produce HOSTUPDATE messages at the pace of the resource
 * feeder sleep setting, and ties both sending and shutdown to the shared agent's status.
 */
namespace MilaLia.Neutro.Agent
{
	using NodeMessageType = MilaLia.Neutro.Resources.Protobuf.NodeMessageType;

	using Context = ZMQ.Context;

	class HostUpdatesFeeder : HostMessageFeeder
	{
		internal HostUpdatesFeeder(Context zmqContext, TaskManager taskManager) : base("NEUTRO-HostUpdatesFeeder", zmqContext, taskManager) {
		}

		protected override NodeMessageType MessageType {
			get {
				return NodeMessageType.HOSTUPDATE;
			}
		}

		protected override int SleepTime {
			get {
				return Settings.Default.RESOURCE_FEEDER_SLEEP_TIME_MS;
			}
		}

		/// <summary>
		/// Whether to send depends only on the agent being RUNNING, and the socketWillBlock flag
		/// plays no part. Termination likewise adds the CLOSING status to the base condition.
		/// </summary>
		protected override bool ShouldSendMessage(bool socketWillBlock) {
			return Agent.SharedInstance.Status == AgentStatus.RUNNING;
		}

		protected override bool ToBeTerminated ()
		{
			return base.ToBeTerminated () || Agent.SharedInstance.Status == AgentStatus.CLOSING;
		}
	}
}
