/*
 * Gives a task's name and an optional description as a protobuf-net message; the name is always
 * written, while the description is left out whenever it still equals the "" it starts with, so a
 * decode never leaves it null.
 */
using System;
using System.ComponentModel;
using ProtoBuf;
using MilaLia.Neutro.Resources.Protobuf;
using MilaLia.Neutro.Tasks.Protobuf;

namespace MilaLia.Neutro.Tasks.Protobuf
{
	[Serializable, ProtoContract(Name = @"TaskDescription")]
	public class TaskDescription : IExtensible
	{
		private string _name;
		[ProtoMember(1, IsRequired = true, Name = @"name", DataFormat = global::ProtoBuf.DataFormat.Default)]
		public string Name
		{
			get { return _name; }
			set { _name = value; }
		}

		private string _description = "";
		[ProtoMember(2, IsRequired = false, Name = @"description", DataFormat = global::ProtoBuf.DataFormat.Default)]
		[DefaultValue("")]
		public string Description
		{
			get { return _description; }
			set { _description = value; }
		}

		private IExtension extensionObject;
		IExtension IExtensible.GetExtensionObject(bool createIfMissing)
		{ return Extensible.GetExtensionObject(ref extensionObject, createIfMissing); }
	}
}
