/*
 * Base for feeders that attach a snapshot of this host to each outgoing node message and serialize
 * it with protobuf-net. The snapshot combines settings (port and task slots), the task manager's
 * busy slot count and task list, the host's IP address, and the resources gathered by
 * NodeResourceInfo. Derived feeders supply the message type and the rules for when to send.
 */
using MilaLia.Neutro.Agent.Node;
using MilaLia.Neutro.Master.Protobuf;
using MilaLia.Neutro.Resources.Protobuf;
using ProtoBuf;
using System;
using System.Collections.Generic;
using System.IO;
using ZMQ;

namespace MilaLia.Neutro.Agent
{
    abstract class HostMessageFeeder : AbstractMessageFeeder
    {
        TaskManager taskManager;

        protected HostMessageFeeder (string threadName, Context zmqContext, TaskManager taskManager)
                : base (threadName, zmqContext)
        {
            this.taskManager = taskManager;
        }

        protected override byte[] BuildMessage (NodeMessage nodeMessage)
        {
            return BuildMessage(nodeMessage, null);
        }

		/// <summary>
		/// Sets nodeMessage.Host on the caller's own object, so the passed message is changed as
		/// well as serialized.
		/// </summary>
		private byte[] BuildMessage (NodeMessage nodeMessage, string prefix)
		{
			Resources.Protobuf.Host host = new Resources.Protobuf.Host ();
			host.Name = nodeMessage.HostName;
			host.Port = (int)Settings.Default.NE_AGENT_PORT;
			host.TaskSlots = (int)NodeResourceInfo.Instance.MaxTaskSlots;
			// Busy slots are read once and reused for the status, so both fields describe the same
			// moment.
			host.BusySlots = GetBusySlots ();
			host.Status = GetStatus (host.BusySlots);
			host.NetworkAddresses.Add (Utils.GetIpAddress ());
			host.Resources.AddRange (NodeResourceInfo.Instance.GetResources ());
			host.Resources.Add (GetTasksAsResource ());
			nodeMessage.Host = host;

            // MAX_MESSAGE_SIZE only sets the stream's starting capacity; ToArray returns just the
            // bytes written.
            MemoryStream memStream = new MemoryStream(MAX_MESSAGE_SIZE); 
            Serializer.Serialize(memStream, nodeMessage);
            return memStream.ToArray();
		}

		private Resources.Protobuf.Resource GetTasksAsResource ()
		{
			List<string> taskIndxTypeList = new List<string> ();
			foreach (ITaskInstance t in taskManager.GetTasks()) {
				// Each task becomes one value of the form "id:type".
				taskIndxTypeList.Add (t.Id+":"+t.Type);
			}

			return NodeResourceInfo.BuildResource (ResourceName.tasks,
                                                   ResourceType.STRING,
                                                   ResourceMode.NA,
			                       				   true,
			                       				   taskIndxTypeList);
		}

		private int GetBusySlots ()
		{
			return taskManager.GetBusySlots ();
		}

		private HostStatus GetStatus (int busySlots)
		{
			// With 4 slots, 3 busy gives AVAILABLE, while 4 or more gives BUSY.
			if (busySlots < NodeResourceInfo.Instance.MaxTaskSlots) {
				return HostStatus.AVAILABLE;
			}
			return HostStatus.BUSY;
		}
	}
}
