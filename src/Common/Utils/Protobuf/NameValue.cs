/*
 * Holds one name and an optional string value as a protobuf-net message; the value starts as ""
 * and is skipped while equal to "", so a pair sent with an empty value and one sent with none
 * decode the same. TaskOperationRequest and TaskSubmissionRequest send lists of these.
 */
using System;
using System.ComponentModel;
using ProtoBuf;
using MilaLia.Neutro.Utils.Protobuf;

namespace MilaLia.Neutro.Utils.Protobuf {
	[Serializable, ProtoContract(Name = @"NameValue")]
	public class NameValue : IExtensible
	{
		private string _name;
		[ProtoMember(1, IsRequired = true, Name = @"name", DataFormat = global::ProtoBuf.DataFormat.Default)]
		public string Name
		{
			get { return _name; }
			set { _name = value; }
		}

		private string _value = "";
		[DefaultValue("")]
		[ProtoMember(2, IsRequired = false, Name = @"value", DataFormat = global::ProtoBuf.DataFormat.Default)]
		public string Value
		{
			get { return _value; }
			set { _value = value; }
		}

		private IExtension extensionObject;
		IExtension IExtensible.GetExtensionObject(bool createIfMissing)
		{ return Extensible.GetExtensionObject(ref extensionObject, createIfMissing); }
	}
}
