/*
 * Defines a task as a protobuf-net message: a required name, optional description and
 * resource-requirements text, an optional Environment, a list of Operation entries and a required
 * Main operation. TaskSubmissionRequest nests one in its task_def field as a length-delimited
 * sub-message.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using ProtoBuf;
using MilaLia.Neutro.Resources.Protobuf;
using MilaLia.Neutro.Tasks.Protobuf;

namespace MilaLia.Neutro.Tasks.Protobuf
{
	[Serializable, ProtoContract(Name = @"TaskDefinition")]
	public class TaskDefinition : IExtensible
	{
		private string _name;
		[ProtoMember(1, IsRequired = true, Name = @"name", DataFormat = global::ProtoBuf.DataFormat.Default)]
		public string Name
		{
			get { return _name; }
			set { _name = value; }
		}

		private string _description = "";
		[DefaultValue("")]
		[ProtoMember(2, IsRequired = false, Name = @"description", DataFormat = global::ProtoBuf.DataFormat.Default)]
		public string Description
		{
			get { return _description; }
			set { _description = value; }
		}

		/// <summary>
		/// ResourceRequirements is a single string; "" is both its start value and its default, so
		/// an unset value is not written at all.
		/// </summary>
		private string _resourceRequirements = "";
		[ProtoMember(3, IsRequired = false, Name = @"resource_requirements", DataFormat = global::ProtoBuf.DataFormat.Default)]
		[DefaultValue("")]
		public string ResourceRequirements
		{
			get { return _resourceRequirements; }
			set { _resourceRequirements = value; }
		}

		private Environment _environment = null;
		[ProtoMember(4, IsRequired = false, Name = @"environment", DataFormat = global::ProtoBuf.DataFormat.Default)]
		[DefaultValue(null)]
		public Environment Environment
		{
			get { return _environment; }
			set { _environment = value; }
		}

		private readonly List<Operation> _operations = new List<Operation>();
		[ProtoMember(5, Name = @"operations", DataFormat = global::ProtoBuf.DataFormat.Default)]
		public List<Operation> Operations
		{
			get { return _operations; }
		}

		/// <summary>
		/// Main is a separate required field from the Operations list; decoding matches it by its
		/// number 6, not by where it is declared.
		/// </summary>
		private Operation _main;
		[ProtoMember(6, IsRequired = true, Name = @"main", DataFormat = global::ProtoBuf.DataFormat.Default)]
		public Operation Main
		{
			get { return _main; }
			set { _main = value; }
		}

		private IExtension extensionObject;
		IExtension IExtensible.GetExtensionObject(bool createIfMissing)
		{ return Extensible.GetExtensionObject(ref extensionObject, createIfMissing); }
	}
}
