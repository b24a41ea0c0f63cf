/*
 * Holds one optional text as a protobuf-net message; Message starts as "" and is not written while
 * it equals "", so an empty HandshakeResponse encodes to zero bytes and decodes back with Message
 * set to "".
 */
using System;
using System.ComponentModel;
using ProtoBuf;
using MilaLia.Neutro.Resources.Protobuf;
using MilaLia.Neutro.Tasks.Protobuf;

namespace MilaLia.Neutro.Tasks.Protobuf
{
	[Serializable, ProtoContract(Name = @"HandshakeResponse")]
	public class HandshakeResponse : IExtensible
	{
		private string _message = "";
		[DefaultValue("")]
		[ProtoMember(1, IsRequired = false, Name = @"message", DataFormat = global::ProtoBuf.DataFormat.Default)]
		public string Message
		{
			get { return _message; }
			set { _message = value; }
		}

		private IExtension extensionObject;
		IExtension IExtensible.GetExtensionObject(bool createIfMissing)
		{ return Extensible.GetExtensionObject(ref extensionObject, createIfMissing); }
	}
}
