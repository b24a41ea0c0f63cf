/*
 * Carries any number of Host messages as field 1 of one protobuf-net message; an empty list writes
 * no bytes, and a reader still gets an empty, non-null Hosts list.
 */
using System;
using System.Collections.Generic;
using ProtoBuf;
using MilaLia.Neutro.Resources.Protobuf;

namespace MilaLia.Neutro.Resources.Protobuf {
	[Serializable, ProtoContract(Name = @"HostList")]
	public class HostList : IExtensible
	{
		private readonly List<Host> _hosts = new List<Host>();
		[ProtoMember(1, Name = @"hosts", DataFormat = global::ProtoBuf.DataFormat.Default)]
		public List<Host> Hosts
		{
			get { return _hosts; }
		}

		private IExtension extensionObject;
		IExtension IExtensible.GetExtensionObject(bool createIfMissing)
		{ return Extensible.GetExtensionObject(ref extensionObject, createIfMissing); }
	}
}
