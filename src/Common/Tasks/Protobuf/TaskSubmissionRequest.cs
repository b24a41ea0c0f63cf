/*
 * Submits a task as a protobuf-net message: the full TaskDefinition nested in field 1, a required
 * task id and user, and a list of NameValue input options.
 */
using System;
using System.Collections.Generic;
using ProtoBuf;
using MilaLia.Neutro.Resources.Protobuf;
using MilaLia.Neutro.Tasks.Protobuf;

namespace MilaLia.Neutro.Tasks.Protobuf
{
	[Serializable, ProtoContract(Name = @"TaskSubmissionRequest")]
	public class TaskSubmissionRequest : IExtensible
	{
		/// <summary>
		/// TaskDef is required, so protobuf-net always writes it as a length-delimited sub-message
		/// holding the whole definition, including its Main operation.
		/// </summary>
		private TaskDefinition _taskDef;
		[ProtoMember(1, IsRequired = true, Name = @"task_def", DataFormat = global::ProtoBuf.DataFormat.Default)]
		public TaskDefinition TaskDef
		{
			get { return _taskDef; }
			set { _taskDef = value; }
		}

		private string _taskId;
		[ProtoMember(2, IsRequired = true, Name = @"task_id", DataFormat = global::ProtoBuf.DataFormat.Default)]
		public string TaskId
		{
			get { return _taskId; }
			set { _taskId = value; }
		}

		private string _user;
		[ProtoMember(3, IsRequired = true, Name = @"user", DataFormat = global::ProtoBuf.DataFormat.Default)]
		public string User
		{
			get { return _user; }
			set { _user = value; }
		}

		/// <summary>
		/// InputOptions is a get-only list created here, so it is never null; callers add pairs to
		/// it rather than replacing it.
		/// </summary>
		private readonly List<MilaLia.Neutro.Utils.Protobuf.NameValue> _inputOptions = new List<MilaLia.Neutro.Utils.Protobuf.NameValue>();
		[ProtoMember(4, Name = @"input_options", DataFormat = global::ProtoBuf.DataFormat.Default)]
		public List<MilaLia.Neutro.Utils.Protobuf.NameValue> InputOptions
		{
			get { return _inputOptions; }
		}

		private IExtension extensionObject;
		IExtension IExtensible.GetExtensionObject(bool createIfMissing)
		{ return Extensible.GetExtensionObject(ref extensionObject, createIfMissing); }
	}
}
