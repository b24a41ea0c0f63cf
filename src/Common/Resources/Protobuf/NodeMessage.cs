/*
 * Packs a node's report as a protobuf-net message: a message type, a timestamp and the host name
 * are always written, while the Host and TasksUpdate parts are optional and stay null unless set.
 * A decoded message whose sender left out field 4 or 5 keeps that null, so code reading Host or
 * TasksUpdate must allow for it.
 */
using System;
using System.ComponentModel;
using ProtoBuf;
using MilaLia.Neutro.Resources.Protobuf;
using MilaLia.Neutro.Tasks.Protobuf;

namespace MilaLia.Neutro.Resources.Protobuf {
	[Serializable, ProtoContract(Name = @"NodeMessage")]
	public class NodeMessage : IExtensible
	{
		private NodeMessageType _messageType;
		[ProtoMember(1, IsRequired = true, Name = @"message_type", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
		public NodeMessageType MessageType
		{
			get { return _messageType; }
			set { _messageType = value; }
		}

		private long _timestamp;
		[ProtoMember(2, IsRequired = true, Name = @"timestamp", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
		public long Timestamp
		{
			get { return _timestamp; }
			set { _timestamp = value; }
		}

		private string _hostName;
		[ProtoMember(3, IsRequired = true, Name = @"host_name", DataFormat = global::ProtoBuf.DataFormat.Default)]
		public string HostName
		{
			get { return _hostName; }
			set { _hostName = value; }
		}

		/// <summary>
		/// DefaultValue(null) with IsRequired false means a null Host is left out of the output
		/// entirely rather than written as an empty sub-message.
		/// </summary>
		private Host _host = null;
		[DefaultValue(null)]
		[ProtoMember(4, IsRequired = false, Name = @"host", DataFormat = global::ProtoBuf.DataFormat.Default)]
		public Host Host
		{
			get { return _host; }
			set { _host = value; }
		}

		private TaskInstanceListUpdate _tasksUpdate = null;
		[DefaultValue(null)]
		[ProtoMember(5, IsRequired = false, Name = @"tasks_update", DataFormat = global::ProtoBuf.DataFormat.Default)]
		public TaskInstanceListUpdate TasksUpdate
		{
			get { return _tasksUpdate; }
			set { _tasksUpdate = value; }
		}

		private IExtension extensionObject;
		IExtension IExtensible.GetExtensionObject(bool createIfMissing)
		{ return Extensible.GetExtensionObject(ref extensionObject, createIfMissing); }
	}
}
