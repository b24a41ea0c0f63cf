/*
 * Pairs a task id with a task directory path in a protobuf-net message, both required strings at
 * fields 1 and 2; HandshakeRequest sends a list of these, and TaskSubmissionResponse carries the
 * same two values at fields 1 and 3 together with TaskPid.
 */
using System;
using ProtoBuf;
using MilaLia.Neutro.Resources.Protobuf;
using MilaLia.Neutro.Tasks.Protobuf;

namespace MilaLia.Neutro.Tasks.Protobuf
{
	[Serializable, ProtoContract(Name = @"TaskInstanceReference")]
	public class TaskInstanceReference : IExtensible
	{
		private string _taskId;
		[ProtoMember(1, IsRequired = true, Name = @"task_id", DataFormat = global::ProtoBuf.DataFormat.Default)]
		public string TaskId
		{
			get { return _taskId; }
			set { _taskId = value; }
		}

		private string _taskDir;
		[ProtoMember(2, IsRequired = true, Name = @"task_dir", DataFormat = global::ProtoBuf.DataFormat.Default)]
		public string TaskDir
		{
			get { return _taskDir; }
			set { _taskDir = value; }
		}

		private IExtension extensionObject;
		IExtension IExtensible.GetExtensionObject(bool createIfMissing)
		{ return Extensible.GetExtensionObject(ref extensionObject, createIfMissing); }
	}
}
