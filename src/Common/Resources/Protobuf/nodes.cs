/*
 * Declares the protobuf-net enums for node messages, host status, resource mode and resource value
 * type. No message classes appear here; each member's ProtoEnum Value is the integer code it
 * carries on the wire.
 */
namespace MilaLia.Neutro.Resources.Protobuf 
{

    /// <summary>
    /// ANNOUNCE is 0, which is also what an unset field of this type holds, since a C# enum field
    /// starts at 0.
    /// </summary>
    [global::ProtoBuf.ProtoContract(Name=@"NodeMessageType")]
    public enum NodeMessageType
    {
            
      [global::ProtoBuf.ProtoEnum(Name=@"ANNOUNCE", Value=0)]
      ANNOUNCE = 0,
            
      [global::ProtoBuf.ProtoEnum(Name=@"HOST_UPDATE", Value=1)]
      HOSTUPDATE = 1,
            
      [global::ProtoBuf.ProtoEnum(Name=@"TASKS_UPDATE", Value=2)]
      TASKSUPDATE = 2
    }
  
    [global::ProtoBuf.ProtoContract(Name=@"HostStatus")]
    public enum HostStatus
    {
            
      [global::ProtoBuf.ProtoEnum(Name=@"AVAILABLE", Value=0)]
      AVAILABLE = 0,
            
      [global::ProtoBuf.ProtoEnum(Name=@"UNAVAILABLE", Value=1)]
      UNAVAILABLE = 1,
            
      [global::ProtoBuf.ProtoEnum(Name=@"BUSY", Value=2)]
      BUSY = 2
    }
  
    [global::ProtoBuf.ProtoContract(Name=@"ResourceMode")]
    public enum ResourceMode
    {
            
      [global::ProtoBuf.ProtoEnum(Name=@"INC", Value=0)]
      INC = 0,
            
      [global::ProtoBuf.ProtoEnum(Name=@"DEC", Value=1)]
      DEC = 1,
            
      [global::ProtoBuf.ProtoEnum(Name=@"NA", Value=2)]
      NA = 2
    }
  
    /// <summary>
    /// Only the numeric codes form the contract, so reordering or renaming members in source is
    /// harmless as long as each keeps its Value.
    /// </summary>
    [global::ProtoBuf.ProtoContract(Name=@"ResourceType")]
    public enum ResourceType
    {
            
      [global::ProtoBuf.ProtoEnum(Name=@"BOOL", Value=0)]
      BOOL = 0,
            
      [global::ProtoBuf.ProtoEnum(Name=@"INT", Value=1)]
      INT = 1,
            
      [global::ProtoBuf.ProtoEnum(Name=@"LONG", Value=2)]
      LONG = 2,
            
      [global::ProtoBuf.ProtoEnum(Name=@"STRING", Value=3)]
      STRING = 3,
            
      [global::ProtoBuf.ProtoEnum(Name=@"ENUM", Value=4)]
      ENUM = 4
    }
}
