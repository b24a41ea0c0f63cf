/*
 * Describes task instances, their status changes and the operations that can be run on them as
 * protobuf-net messages. TaskInstanceDescription carries the full record of one instance.
 * TaskInstanceUpdate repeats a subset of that record under its own field numbers, and
 * TaskInstanceListUpdate batches such updates into one message. Environment, Operation and Option
 * carry lists of name/value entries and option settings. Required members are always written,
 * while optional ones are skipped when they equal their DefaultValue, so a reader cannot tell an
 * absent value from that default.
 */
namespace MilaLia.Neutro.Tasks.Protobuf 
{
  /// <summary>
  /// Fields 1 to 7 are required and 8 to 13 optional; when a stream lacks the optional fields, the
  /// instance keeps the initializer values below, which are 0 for the numbers and "" for
  /// ResourceRequirements.
  /// </summary>
  [global::System.Serializable, global::ProtoBuf.ProtoContract(Name=@"TaskInstanceDescription")]
  public class TaskInstanceDescription : global::ProtoBuf.IExtensible
  {
    public TaskInstanceDescription() {}
    
    private string _id;
    [global::ProtoBuf.ProtoMember(1, IsRequired = true, Name=@"id", DataFormat = global::ProtoBuf.DataFormat.Default)]
    public string Id
    {
      get { return _id; }
      set { _id = value; }
    }
    private string _type;
    [global::ProtoBuf.ProtoMember(2, IsRequired = true, Name=@"type", DataFormat = global::ProtoBuf.DataFormat.Default)]
    public string Type
    {
      get { return _type; }
      set { _type = value; }
    }
    private string _name;
    [global::ProtoBuf.ProtoMember(3, IsRequired = true, Name=@"name", DataFormat = global::ProtoBuf.DataFormat.Default)]
    public string Name
    {
      get { return _name; }
      set { _name = value; }
    }
    private string _user;
    [global::ProtoBuf.ProtoMember(4, IsRequired = true, Name=@"user", DataFormat = global::ProtoBuf.DataFormat.Default)]
    public string User
    {
      get { return _user; }
      set { _user = value; }
    }
    private string _host;
    [global::ProtoBuf.ProtoMember(5, IsRequired = true, Name=@"host", DataFormat = global::ProtoBuf.DataFormat.Default)]
    public string Host
    {
      get { return _host; }
      set { _host = value; }
    }
    private TaskStatus _status;
    [global::ProtoBuf.ProtoMember(6, IsRequired = true, Name=@"status", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    public TaskStatus Status
    {
      get { return _status; }
      set { _status = value; }
    }
    private ulong _submissionTime;
    /// <summary>
    /// TwosComplement on a ulong gives a plain varint with 7 payload bits per byte, so a value of
    /// 300 takes two bytes and the largest values take ten.
    /// </summary>
    [global::ProtoBuf.ProtoMember(7, IsRequired = true, Name=@"submission_time", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    public ulong SubmissionTime
    {
      get { return _submissionTime; }
      set { _submissionTime = value; }
    }
    private ulong _terminationTime = default(ulong);
    /// <summary>
    /// A termination time of 0 equals the DefaultValue, so it is not written and reads back as 0,
    /// meaning 0 stands both for an unset time and for an actual zero.
    /// </summary>
    [global::ProtoBuf.ProtoMember(8, IsRequired = false, Name=@"termination_time", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    [global::System.ComponentModel.DefaultValue(default(ulong))]
    public ulong TerminationTime
    {
      get { return _terminationTime; }
      set { _terminationTime = value; }
    }
    private int _exitCode = default(int);
    /// <summary>
    /// ZigZag maps signed values to unsigned ones before varint encoding (0 to 0, -1 to 1, 1 to 2,
    /// -2 to 3), so a negative exit code such as -1 takes one byte instead of the ten a two's
    /// complement varint would need.
    /// </summary>
    [global::ProtoBuf.ProtoMember(9, IsRequired = false, Name=@"exit_code", DataFormat = global::ProtoBuf.DataFormat.ZigZag)]
    [global::System.ComponentModel.DefaultValue(default(int))]
    public int ExitCode
    {
      get { return _exitCode; }
      set { _exitCode = value; }
    }
    private uint _memUsage = default(uint);
    /// <summary>
    /// Written only when non-zero; as a plain varint, a uint below 128 takes one byte and the
    /// largest values take five.
    /// </summary>
    [global::ProtoBuf.ProtoMember(10, IsRequired = false, Name=@"mem_usage", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    [global::System.ComponentModel.DefaultValue(default(uint))]
    public uint MemUsage
    {
      get { return _memUsage; }
      set { _memUsage = value; }
    }
    private uint _swpUsage = default(uint);
    [global::ProtoBuf.ProtoMember(11, IsRequired = false, Name=@"swp_usage", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    [global::System.ComponentModel.DefaultValue(default(uint))]
    public uint SwpUsage
    {
      get { return _swpUsage; }
      set { _swpUsage = value; }
    }
    private uint _cpuUsage = default(uint);
    [global::ProtoBuf.ProtoMember(12, IsRequired = false, Name=@"cpu_usage", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    [global::System.ComponentModel.DefaultValue(default(uint))]
    public uint CpuUsage
    {
      get { return _cpuUsage; }
      set { _cpuUsage = value; }
    }
    /// <summary>
    /// Starts as an empty string, not null, to match its DefaultValue, so it returns "" unless
    /// assigned otherwise, and an empty value is never written to field 13.
    /// </summary>
    private string _resourceRequirements = "";
    [global::ProtoBuf.ProtoMember(13, IsRequired = false, Name=@"resource_requirements", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue("")]
    public string ResourceRequirements
    {
      get { return _resourceRequirements; }
      set { _resourceRequirements = value; }
    }
    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      { return global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing); }
  }
  
  /// <summary>
  /// Carries the changing part of an instance identified by Id. Its field numbers are its own, for
  /// example HostName is 2 here while Host in TaskInstanceDescription is 5, so the two messages
  /// cannot be read as each other.
  /// </summary>
  [global::System.Serializable, global::ProtoBuf.ProtoContract(Name=@"TaskInstanceUpdate")]
  public class TaskInstanceUpdate : global::ProtoBuf.IExtensible
  {
    public TaskInstanceUpdate() {}
    
    private string _id;
    [global::ProtoBuf.ProtoMember(1, IsRequired = true, Name=@"id", DataFormat = global::ProtoBuf.DataFormat.Default)]
    public string Id
    {
      get { return _id; }
      set { _id = value; }
    }
    private string _hostName;
    [global::ProtoBuf.ProtoMember(2, IsRequired = true, Name=@"host_name", DataFormat = global::ProtoBuf.DataFormat.Default)]
    public string HostName
    {
      get { return _hostName; }
      set { _hostName = value; }
    }
    private TaskStatus _status;
    /// <summary>
    /// Required, so the status is always written, even INVALID, whose value 0 would otherwise be
    /// skipped.
    /// </summary>
    [global::ProtoBuf.ProtoMember(3, IsRequired = true, Name=@"status", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    public TaskStatus Status
    {
      get { return _status; }
      set { _status = value; }
    }
    private ulong _terminationTime = default(ulong);
    [global::ProtoBuf.ProtoMember(4, IsRequired = false, Name=@"termination_time", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    [global::System.ComponentModel.DefaultValue(default(ulong))]
    public ulong TerminationTime
    {
      get { return _terminationTime; }
      set { _terminationTime = value; }
    }
    private int _exitCode = default(int);
    [global::ProtoBuf.ProtoMember(5, IsRequired = false, Name=@"exit_code", DataFormat = global::ProtoBuf.DataFormat.ZigZag)]
    [global::System.ComponentModel.DefaultValue(default(int))]
    public int ExitCode
    {
      get { return _exitCode; }
      set { _exitCode = value; }
    }
    private uint _memUsage = default(uint);
    [global::ProtoBuf.ProtoMember(6, IsRequired = false, Name=@"mem_usage", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    [global::System.ComponentModel.DefaultValue(default(uint))]
    public uint MemUsage
    {
      get { return _memUsage; }
      set { _memUsage = value; }
    }
    private uint _swpUsage = default(uint);
    [global::ProtoBuf.ProtoMember(7, IsRequired = false, Name=@"swp_usage", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    [global::System.ComponentModel.DefaultValue(default(uint))]
    public uint SwpUsage
    {
      get { return _swpUsage; }
      set { _swpUsage = value; }
    }
    private uint _cpuUsage = default(uint);
    [global::ProtoBuf.ProtoMember(8, IsRequired = false, Name=@"cpu_usage", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    [global::System.ComponentModel.DefaultValue(default(uint))]
    public uint CpuUsage
    {
      get { return _cpuUsage; }
      set { _cpuUsage = value; }
    }
    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      { return global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing); }
  }
  
  [global::System.Serializable, global::ProtoBuf.ProtoContract(Name=@"TaskInstanceListUpdate")]
  public class TaskInstanceListUpdate : global::ProtoBuf.IExtensible
  {
    public TaskInstanceListUpdate() {}
    
    /// <summary>
    /// The list is created once and has no setter; protobuf-net adds each repeated task_list
    /// element to this existing list in wire order, so deserializing into an instance that already
    /// holds items appends to them rather than replacing them, and an empty list writes nothing.
    /// </summary>
    private readonly global::System.Collections.Generic.List<TaskInstanceUpdate> _taskList = new global::System.Collections.Generic.List<TaskInstanceUpdate>();
    [global::ProtoBuf.ProtoMember(1, Name=@"task_list", DataFormat = global::ProtoBuf.DataFormat.Default)]
    public global::System.Collections.Generic.List<TaskInstanceUpdate> TaskList
    {
      get { return _taskList; }
    }
  
    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      { return global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing); }
  }
  
  /// <summary>
  /// Inside this namespace the simple name Environment resolves to this class, so code here must
  /// write System.Environment to reach the runtime's environment type.
  /// </summary>
  [global::System.Serializable, global::ProtoBuf.ProtoContract(Name=@"Environment")]
  public class Environment : global::ProtoBuf.IExtensible
  {
    public Environment() {}
    
    /// <summary>
    /// Follows the same append-on-read rule as TaskList, keeping entries in the order they were
    /// written.
    /// </summary>
    private readonly global::System.Collections.Generic.List<global::MilaLia.Neutro.Utils.Protobuf.NameValue> _variables = new global::System.Collections.Generic.List<global::MilaLia.Neutro.Utils.Protobuf.NameValue>();
    [global::ProtoBuf.ProtoMember(1, Name=@"variables", DataFormat = global::ProtoBuf.DataFormat.Default)]
    public global::System.Collections.Generic.List<global::MilaLia.Neutro.Utils.Protobuf.NameValue> Variables
    {
      get { return _variables; }
    }
  
    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      { return global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing); }
  }
  
  /// <summary>
  /// Name and Action are required, Description defaults to "" and is left out when empty, and
  /// Options keeps its entries in wire order.
  /// </summary>
  [global::System.Serializable, global::ProtoBuf.ProtoContract(Name=@"Operation")]
  public class Operation : global::ProtoBuf.IExtensible
  {
    public Operation() {}
    
    private string _name;
    [global::ProtoBuf.ProtoMember(1, IsRequired = true, Name=@"name", DataFormat = global::ProtoBuf.DataFormat.Default)]
    public string Name
    {
      get { return _name; }
      set { _name = value; }
    }
    private string _action;
    [global::ProtoBuf.ProtoMember(2, IsRequired = true, Name=@"action", DataFormat = global::ProtoBuf.DataFormat.Default)]
    public string Action
    {
      get { return _action; }
      set { _action = value; }
    }
    private string _description = "";
    [global::ProtoBuf.ProtoMember(3, IsRequired = false, Name=@"description", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue("")]
    public string Description
    {
      get { return _description; }
      set { _description = value; }
    }
    private readonly global::System.Collections.Generic.List<Option> _options = new global::System.Collections.Generic.List<Option>();
    [global::ProtoBuf.ProtoMember(4, Name=@"options", DataFormat = global::ProtoBuf.DataFormat.Default)]
    public global::System.Collections.Generic.List<Option> Options
    {
      get { return _options; }
    }
  
    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      { return global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing); }
  }
  
  [global::System.Serializable, global::ProtoBuf.ProtoContract(Name=@"Option")]
  public class Option : global::ProtoBuf.IExtensible
  {
    public Option() {}
    
    private string _name;
    [global::ProtoBuf.ProtoMember(1, IsRequired = true, Name=@"name", DataFormat = global::ProtoBuf.DataFormat.Default)]
    public string Name
    {
      get { return _name; }
      set { _name = value; }
    }
    /// <summary>
    /// Value and Description both default to "", so an option sent with only a Name reads back with
    /// empty strings in both, not null.
    /// </summary>
    private string _value = "";
    [global::ProtoBuf.ProtoMember(2, IsRequired = false, Name=@"value", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue("")]
    public string Value
    {
      get { return _value; }
      set { _value = value; }
    }
    private string _description = "";
    [global::ProtoBuf.ProtoMember(3, IsRequired = false, Name=@"description", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue("")]
    public string Description
    {
      get { return _description; }
      set { _description = value; }
    }
    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      { return global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing); }
  }

    /// <summary>
    /// INVALID is 0, so a freshly constructed description or update reports INVALID until Status is
    /// set, and because Status is required in both messages that 0 is still written.
    /// </summary>
    [global::ProtoBuf.ProtoContract(Name=@"TaskStatus")]
    public enum TaskStatus
    {
            
      [global::ProtoBuf.ProtoEnum(Name=@"INVALID", Value=0)]
      INVALID = 0,
            
      [global::ProtoBuf.ProtoEnum(Name=@"DISPATCHED", Value=1)]
      DISPATCHED = 1,
            
      [global::ProtoBuf.ProtoEnum(Name=@"RUN", Value=2)]
      RUN = 2,
            
      [global::ProtoBuf.ProtoEnum(Name=@"DONE", Value=3)]
      DONE = 3,
            
      [global::ProtoBuf.ProtoEnum(Name=@"EXIT", Value=4)]
      EXIT = 4,
            
      [global::ProtoBuf.ProtoEnum(Name=@"SUBMISSION_FAILED", Value=5)]
      SUBMISSIONFAILED = 5,
            
      [global::ProtoBuf.ProtoEnum(Name=@"UNKNOWN", Value=6)]
      UNKNOWN = 6,
            
      [global::ProtoBuf.ProtoEnum(Name=@"VANISHED", Value=7)]
      VANISHED = 7
    }
}
