/*
 * Reports an error as a protobuf-net message: a required ErrorType enum, written as its integer
 * value in a varint, and a message text that is left out while it still equals "".
 */
using System;
using System.ComponentModel;
using ProtoBuf;
using MilaLia.Neutro.Utils.Protobuf;

namespace MilaLia.Neutro.Utils.Protobuf {
	[Serializable, ProtoContract(Name = @"Error")]
	public class Error : IExtensible
	{
		private ErrorType _type;
		[ProtoMember(1, IsRequired = true, Name = @"type", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
		public ErrorType Type
		{
			get { return _type; }
			set { _type = value; }
		}

		private string _message = "";
		[ProtoMember(2, IsRequired = false, Name = @"message", DataFormat = global::ProtoBuf.DataFormat.Default)]
		[DefaultValue("")]
		public string Message
		{
			get { return _message; }
			set { _message = value; }
		}

		/// <summary>
		/// Keeps fields this contract does not declare so they can be written back out; it is
		/// created only when GetExtensionObject is called with createIfMissing true.
		/// </summary>
		private IExtension extensionObject;
		IExtension IExtensible.GetExtensionObject(bool createIfMissing)
		{ return Extensible.GetExtensionObject(ref extensionObject, createIfMissing); }
	}
}
