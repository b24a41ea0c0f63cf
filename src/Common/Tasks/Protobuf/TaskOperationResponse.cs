/*
 * Reports a named operation on a task as a protobuf-net message: required task id and operation
 * name, plus an optional result string and an optional TaskInstanceUpdate. Unlike
 * ClientTaskOperationResponse it has no type field, so its result and update sit at numbers 3 and
 * 4.
 */
using System;
using System.ComponentModel;
using ProtoBuf;
using MilaLia.Neutro.Resources.Protobuf;
using MilaLia.Neutro.Tasks.Protobuf;

namespace MilaLia.Neutro.Tasks.Protobuf
{
	[Serializable, ProtoContract(Name = @"TaskOperationResponse")]
	public class TaskOperationResponse : IExtensible
	{
		private string _taskId;
		[ProtoMember(1, IsRequired = true, Name = @"task_id", DataFormat = global::ProtoBuf.DataFormat.Default)]
		public string TaskId
		{
			get { return _taskId; }
			set { _taskId = value; }
		}

		private string _operationName;
		[ProtoMember(2, IsRequired = true, Name = @"operation_name", DataFormat = global::ProtoBuf.DataFormat.Default)]
		public string OperationName
		{
			get { return _operationName; }
			set { _operationName = value; }
		}

		private string _result = "";
		[ProtoMember(3, IsRequired = false, Name = @"result", DataFormat = global::ProtoBuf.DataFormat.Default)]
		[DefaultValue("")]
		public string Result
		{
			get { return _result; }
			set { _result = value; }
		}

		/// <summary>
		/// TaskUpdate is null by default and left out when null, so a reader must test it before
		/// use.
		/// </summary>
		private TaskInstanceUpdate _taskUpdate = null;
		[DefaultValue(null)]
		[ProtoMember(4, IsRequired = false, Name = @"task_update", DataFormat = global::ProtoBuf.DataFormat.Default)]
		public TaskInstanceUpdate TaskUpdate
		{
			get { return _taskUpdate; }
			set { _taskUpdate = value; }
		}

		private IExtension extensionObject;
		IExtension IExtensible.GetExtensionObject(bool createIfMissing)
		{ return Extensible.GetExtensionObject(ref extensionObject, createIfMissing); }
	}
}
