/*
 * Holds one name with any number of string values as a protobuf-net message; each value is written
 * as its own field-2 entry in list order, and a decode appends them back in that order, so
 * duplicates and empty strings survive.
 */
using System;
using System.Collections.Generic;
using ProtoBuf;
using MilaLia.Neutro.Utils.Protobuf;

namespace MilaLia.Neutro.Utils.Protobuf {
	[Serializable, ProtoContract(Name = @"NameValues")]
	public class NameValues : IExtensible
	{
		private string _name;
		[ProtoMember(1, IsRequired = true, Name = @"name", DataFormat = global::ProtoBuf.DataFormat.Default)]
		public string Name
		{
			get { return _name; }
			set { _name = value; }
		}

		private readonly List<string> _values = new List<string>();
		[ProtoMember(2, Name = @"values", DataFormat = global::ProtoBuf.DataFormat.Default)]
		public List<string> Values
		{
			get { return _values; }
		}

		private IExtension extensionObject;
		IExtension IExtensible.GetExtensionObject(bool createIfMissing)
		{ return Extensible.GetExtensionObject(ref extensionObject, createIfMissing); }
	}
}
