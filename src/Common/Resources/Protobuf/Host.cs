/*
 * Describes one machine as a protobuf-net message: a name, status, port and two slot counts, plus
 * lists of network addresses, Resource entries and tags. Peers match each value by its field
 * number, not by the C# name, so the numbers must stay stable. HostList and NodeMessage nest Host
 * values.
 */
using System;
using System.Collections.Generic;
using ProtoBuf;
using MilaLia.Neutro.Resources.Protobuf;

namespace MilaLia.Neutro.Resources.Protobuf
{
	[Serializable, ProtoContract(Name = @"Host")]
	public class Host : IExtensible
	{
		private string _name;
		/// <summary>
		/// Fields 1 to 5 are IsRequired, so protobuf-net writes them even when they hold zero or
		/// another default value.
		/// </summary>
		[ProtoMember(1, IsRequired = true, Name = @"name", DataFormat = global::ProtoBuf.DataFormat.Default)]
		public string Name
		{
			get { return _name; }
			set { _name = value; }
		}

		private HostStatus _status;
		[ProtoMember(2, IsRequired = true, Name = @"status", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
		public HostStatus Status
		{
			get { return _status; }
			set { _status = value; }
		}

		private int _port;
		/// <summary>
		/// TwosComplement is a plain varint: port 8080 takes two bytes, while a negative value such
		/// as -1 takes ten.
		/// </summary>
		[ProtoMember(3, IsRequired = true, Name = @"port", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
		public int Port
		{
			get { return _port; }
			set { _port = value; }
		}

		private int _taskSlots;
		[ProtoMember(4, IsRequired = true, Name = @"task_slots", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
		public int TaskSlots
		{
			get { return _taskSlots; }
			set { _taskSlots = value; }
		}

		private int _busySlots;
		[ProtoMember(5, IsRequired = true, Name = @"busy_slots", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
		public int BusySlots
		{
			get { return _busySlots; }
			set { _busySlots = value; }
		}

		/// <summary>
		/// Each list is get-only and created here, so it is never null; protobuf-net adds decoded
		/// items to it, and an empty list writes nothing.
		/// </summary>
		private readonly List<string> _networkAddresses = new List<string>();
		[ProtoMember(6, Name = @"network_addresses", DataFormat = global::ProtoBuf.DataFormat.Default)]
		public List<string> NetworkAddresses
		{
			get { return _networkAddresses; }
		}

		private readonly List<Resource> _resources = new List<Resource>();
		[ProtoMember(7, Name = @"resources", DataFormat = global::ProtoBuf.DataFormat.Default)]
		public List<Resource> Resources
		{
			get { return _resources; }
		}

		private readonly List<string> _tags = new List<string>();
		[ProtoMember(8, Name = @"tags", DataFormat = global::ProtoBuf.DataFormat.Default)]
		public List<string> Tags
		{
			get { return _tags; }
		}

		private IExtension extensionObject;
		IExtension IExtensible.GetExtensionObject(bool createIfMissing)
		{ return Extensible.GetExtensionObject(ref extensionObject, createIfMissing); }
	}
}
