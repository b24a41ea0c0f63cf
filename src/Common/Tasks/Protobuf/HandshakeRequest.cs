/*
 * Carries a list of TaskInstanceReference entries, each pairing a task id with a task directory,
 * as the one repeated field of a protobuf-net message; an empty list is valid and encodes to zero
 * bytes.
 */
using System;
using System.Collections.Generic;
using ProtoBuf;
using MilaLia.Neutro.Resources.Protobuf;
using MilaLia.Neutro.Tasks.Protobuf;

namespace MilaLia.Neutro.Tasks.Protobuf
{
	[Serializable, ProtoContract(Name = @"HandshakeRequest")]
	public class HandshakeRequest : IExtensible
	{
		private readonly List<TaskInstanceReference> _tasks = new List<TaskInstanceReference>();
		[ProtoMember(1, Name = @"tasks", DataFormat = global::ProtoBuf.DataFormat.Default)]
		public List<TaskInstanceReference> Tasks
		{
			get { return _tasks; }
		}

		private IExtension extensionObject;
		IExtension IExtensible.GetExtensionObject(bool createIfMissing)
		{ return Extensible.GetExtensionObject(ref extensionObject, createIfMissing); }
	}
}
