/*
 * Describes a named resource as a protobuf-net message: its type, whether it is dynamic, its mode,
 * a list of string values and an optional description. Host holds these in its repeated resources
 * field.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using ProtoBuf;
using MilaLia.Neutro.Resources.Protobuf;

namespace MilaLia.Neutro.Resources.Protobuf
{
	[Serializable, ProtoContract(Name = @"Resource")]
	public class Resource : IExtensible
	{
		private string _name;
		[ProtoMember(1, IsRequired = true, Name = @"name", DataFormat = global::ProtoBuf.DataFormat.Default)]
		public string Name
		{
			get { return _name; }
			set { _name = value; }
		}

		private ResourceType _type;
		[ProtoMember(2, IsRequired = true, Name = @"type", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
		public ResourceType Type
		{
			get { return _type; }
			set { _type = value; }
		}

		private bool _dynamic;
		/// <summary>
		/// A bool with DataFormat.Default goes out as a one-byte varint, 0 or 1; because the field
		/// is required, false is still written.
		/// </summary>
		[ProtoMember(3, IsRequired = true, Name = @"dynamic", DataFormat = global::ProtoBuf.DataFormat.Default)]
		public bool Dynamic
		{
			get { return _dynamic; }
			set { _dynamic = value; }
		}

		private ResourceMode _mode;
		[ProtoMember(4, IsRequired = true, Name = @"mode", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
		public ResourceMode Mode
		{
			get { return _mode; }
			set { _mode = value; }
		}

		private readonly List<string> _values = new List<string>();
		[ProtoMember(5, Name = @"values", DataFormat = global::ProtoBuf.DataFormat.Default)]
		public List<string> Values
		{
			get { return _values; }
		}

		/// <summary>
		/// The field starts as "" and DefaultValue("") makes protobuf-net skip writing it while it
		/// equals "", so a reader that gets no field 6 sees "" rather than null.
		/// </summary>
		private string _description = "";
		[DefaultValue("")]
		[ProtoMember(6, IsRequired = false, Name = @"description", DataFormat = global::ProtoBuf.DataFormat.Default)]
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
