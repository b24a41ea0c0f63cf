/*
 * Reports the outcome of a named operation on a task as a protobuf-net message: the task id, a
 * type string and the operation name are always sent, with an optional result text and an optional
 * TaskInstanceDescription.
 */
using System;
using System.ComponentModel;
using ProtoBuf;
using MilaLia.Neutro.Resources.Protobuf;
using MilaLia.Neutro.Tasks.Protobuf;
using MilaLia.Neutro.Utils.Protobuf;

namespace MilaLia.Neutro.Tasks.Protobuf
{
	[Serializable, ProtoContract(Name = @"ClientTaskOperationResponse")]
	public class ClientTaskOperationResponse : IExtensible
	{
		private string _taskId;
		[ProtoMember(1, IsRequired = true, Name = @"task_id", DataFormat = global::ProtoBuf.DataFormat.Default)]
		public string TaskId
		{
			get { return _taskId; }
			set { _taskId = value; }
		}

		private string _type;
		[ProtoMember(2, IsRequired = true, Name = @"type", DataFormat = global::ProtoBuf.DataFormat.Default)]
		public string Type
		{
			get { return _type; }
			set { _type = value; }
		}

		private string _operationName;
		[ProtoMember(3, IsRequired = true, Name = @"operation_name", DataFormat = global::ProtoBuf.DataFormat.Default)]
		public string OperationName
		{
			get { return _operationName; }
			set { _operationName = value; }
		}

		/// <summary>
		/// Result starts as "" and is omitted while it equals "", so an empty result and an absent
		/// one look the same to a reader.
		/// </summary>
		private string _result = "";
		[ProtoMember(4, IsRequired = false, Name = @"result", DataFormat = global::ProtoBuf.DataFormat.Default)]
		[DefaultValue("")]
		public string Result
		{
			get { return _result; }
			set { _result = value; }
		}

		/// <summary>
		/// Task stays null unless set; a null Task writes nothing for field 5, and a reader of such
		/// a message gets null back.
		/// </summary>
		private TaskInstanceDescription _task = null;
		[ProtoMember(5, IsRequired = false, Name = @"task", DataFormat = global::ProtoBuf.DataFormat.Default)]
		[DefaultValue(null)]
		public TaskInstanceDescription Task
		{
			get { return _task; }
			set { _task = value; }
		}

		private IExtension extensionObject;
		IExtension IExtensible.GetExtensionObject(bool createIfMissing)
		{ return Extensible.GetExtensionObject(ref extensionObject, createIfMissing); }
	}
}
