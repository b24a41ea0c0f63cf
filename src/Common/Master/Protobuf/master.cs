/*
 * Wraps the task protocol in one request envelope and one response envelope for protobuf-net. Each
 * envelope holds a required type tag and a set of optional payload slots drawn from the Tasks and
 * Utils namespaces. A sender sets the tag and fills the slot that matches it, and a reader
 * switches on RequestType or ResponseType to know which slot to read. The classes keep no link
 * between tag and slot, so whoever builds a message must set both together. Field numbers, not C#
 * names, make up the wire format, so they have to stay the same on every peer.
 */
namespace MilaLia.Neutro.Master.Protobuf 
{
  /// <summary>
  /// ProtoContract's Name only labels the message in schemas; protobuf-net reads and writes members
  /// by their ProtoMember numbers, here 1 for the tag and 2 to 5 for the payloads.
  /// </summary>
  [global::System.Serializable, global::ProtoBuf.ProtoContract(Name=@"MasterMessageRequest")]
  public class MasterMessageRequest : global::ProtoBuf.IExtensible
  {
    /// <summary>
    /// protobuf-net creates instances through this parameterless constructor before filling members
    /// from the stream, so the field initializers below run first and act as the values for any
    /// field the stream omits.
    /// </summary>
    public MasterMessageRequest() {}
    
    private RequestType _requestType;
    /// <summary>
    /// IsRequired makes protobuf-net write the tag even when it is 0, so a HANDSHAKEREQ request
    /// still carries field 1; TwosComplement encodes the enum as a plain varint, so each value from
    /// 0 to 3 takes one byte.
    /// </summary>
    [global::ProtoBuf.ProtoMember(1, IsRequired = true, Name=@"request_type", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    public RequestType RequestType
    {
      get { return _requestType; }
      set { _requestType = value; }
    }
    private MilaLia.Neutro.Tasks.Protobuf.HandshakeRequest _handshakeRequest = default(MilaLia.Neutro.Tasks.Protobuf.HandshakeRequest);
    /// <summary>
    /// Optional payloads are written only when non-null, and a missing field leaves the property at
    /// its null initializer, so null means absent while a present but empty payload reads back as a
    /// new object.
    /// </summary>
    [global::ProtoBuf.ProtoMember(2, IsRequired = false, Name=@"handshake_request", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(MilaLia.Neutro.Tasks.Protobuf.HandshakeRequest))]
    public MilaLia.Neutro.Tasks.Protobuf.HandshakeRequest HandshakeRequest
    {
      get { return _handshakeRequest; }
      set { _handshakeRequest = value; }
    }
    private MilaLia.Neutro.Tasks.Protobuf.TaskSubmissionRequest _taskSubmissionRequest = default(MilaLia.Neutro.Tasks.Protobuf.TaskSubmissionRequest);
    [global::ProtoBuf.ProtoMember(3, IsRequired = false, Name=@"task_submission_request", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(MilaLia.Neutro.Tasks.Protobuf.TaskSubmissionRequest))]
    public MilaLia.Neutro.Tasks.Protobuf.TaskSubmissionRequest TaskSubmissionRequest
    {
      get { return _taskSubmissionRequest; }
      set { _taskSubmissionRequest = value; }
    }
    private MilaLia.Neutro.Tasks.Protobuf.TaskOperationRequest _taskOperationRequest = default(MilaLia.Neutro.Tasks.Protobuf.TaskOperationRequest);
    [global::ProtoBuf.ProtoMember(4, IsRequired = false, Name=@"task_operation_request", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(MilaLia.Neutro.Tasks.Protobuf.TaskOperationRequest))]
    public MilaLia.Neutro.Tasks.Protobuf.TaskOperationRequest TaskOperationRequest
    {
      get { return _taskOperationRequest; }
      set { _taskOperationRequest = value; }
    }
    private MilaLia.Neutro.Tasks.Protobuf.TaskDisposeRequest _taskDisposeRequest = default(MilaLia.Neutro.Tasks.Protobuf.TaskDisposeRequest);
    [global::ProtoBuf.ProtoMember(5, IsRequired = false, Name=@"task_dispose_request", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(MilaLia.Neutro.Tasks.Protobuf.TaskDisposeRequest))]
    public MilaLia.Neutro.Tasks.Protobuf.TaskDisposeRequest TaskDisposeRequest
    {
      get { return _taskDisposeRequest; }
      set { _taskDisposeRequest = value; }
    }
    /// <summary>
    /// Holds fields whose numbers this class does not declare, so a message read from a peer that
    /// sends extra fields keeps them when it is written again; the extension store is created only
    /// when createIfMissing is true.
    /// </summary>
    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      { return global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing); }
  }
  
  /// <summary>
  /// Numbering differs from the request because field 2 holds Error, which pushes each task payload
  /// one number higher than its request counterpart: handshake_request is 2 but handshake_response
  /// is 3.
  /// </summary>
  [global::System.Serializable, global::ProtoBuf.ProtoContract(Name=@"MasterMessageResponse")]
  public class MasterMessageResponse : global::ProtoBuf.IExtensible
  {
    public MasterMessageResponse() {}
    
    private ResponseType _responseType;
    /// <summary>
    /// Because ERROR has value 0, a newly constructed response reports ERROR until ResponseType is
    /// set, and since the field is required that 0 is written out as well.
    /// </summary>
    [global::ProtoBuf.ProtoMember(1, IsRequired = true, Name=@"response_type", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    public ResponseType ResponseType
    {
      get { return _responseType; }
      set { _responseType = value; }
    }
    private MilaLia.Neutro.Utils.Protobuf.Error _error = default(MilaLia.Neutro.Utils.Protobuf.Error);
    [global::ProtoBuf.ProtoMember(2, IsRequired = false, Name=@"error", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(MilaLia.Neutro.Utils.Protobuf.Error))]
    public MilaLia.Neutro.Utils.Protobuf.Error Error
    {
      get { return _error; }
      set { _error = value; }
    }
    private MilaLia.Neutro.Tasks.Protobuf.HandshakeResponse _handshakeResponse = default(MilaLia.Neutro.Tasks.Protobuf.HandshakeResponse);
    [global::ProtoBuf.ProtoMember(3, IsRequired = false, Name=@"handshake_response", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(MilaLia.Neutro.Tasks.Protobuf.HandshakeResponse))]
    public MilaLia.Neutro.Tasks.Protobuf.HandshakeResponse HandshakeResponse
    {
      get { return _handshakeResponse; }
      set { _handshakeResponse = value; }
    }
    private MilaLia.Neutro.Tasks.Protobuf.TaskSubmissionResponse _taskSubmissionResponse = default(MilaLia.Neutro.Tasks.Protobuf.TaskSubmissionResponse);
    [global::ProtoBuf.ProtoMember(4, IsRequired = false, Name=@"task_submission_response", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(MilaLia.Neutro.Tasks.Protobuf.TaskSubmissionResponse))]
    public MilaLia.Neutro.Tasks.Protobuf.TaskSubmissionResponse TaskSubmissionResponse
    {
      get { return _taskSubmissionResponse; }
      set { _taskSubmissionResponse = value; }
    }
    private MilaLia.Neutro.Tasks.Protobuf.TaskOperationResponse _taskOperationResponse = default(MilaLia.Neutro.Tasks.Protobuf.TaskOperationResponse);
    [global::ProtoBuf.ProtoMember(5, IsRequired = false, Name=@"task_operation_response", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(MilaLia.Neutro.Tasks.Protobuf.TaskOperationResponse))]
    public MilaLia.Neutro.Tasks.Protobuf.TaskOperationResponse TaskOperationResponse
    {
      get { return _taskOperationResponse; }
      set { _taskOperationResponse = value; }
    }
    private MilaLia.Neutro.Tasks.Protobuf.TaskDisposeResponse _taskDisposeResponse = default(MilaLia.Neutro.Tasks.Protobuf.TaskDisposeResponse);
    [global::ProtoBuf.ProtoMember(6, IsRequired = false, Name=@"task_dispose_response", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(MilaLia.Neutro.Tasks.Protobuf.TaskDisposeResponse))]
    public MilaLia.Neutro.Tasks.Protobuf.TaskDisposeResponse TaskDisposeResponse
    {
      get { return _taskDisposeResponse; }
      set { _taskDisposeResponse = value; }
    }
    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      { return global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing); }
  }

    /// <summary>
    /// Only the Value in each ProtoEnum goes on the wire, so renaming a member does not affect
    /// peers but changing a Value breaks them.
    /// </summary>
    [global::ProtoBuf.ProtoContract(Name=@"RequestType")]
    public enum RequestType
    {
            
      [global::ProtoBuf.ProtoEnum(Name=@"HANDSHAKE_REQ", Value=0)]
      HANDSHAKEREQ = 0,
            
      [global::ProtoBuf.ProtoEnum(Name=@"TASK_SUBMISSION_REQ", Value=1)]
      TASKSUBMISSIONREQ = 1,
            
      [global::ProtoBuf.ProtoEnum(Name=@"TASK_OPERATION_REQ", Value=2)]
      TASKOPERATIONREQ = 2,
            
      [global::ProtoBuf.ProtoEnum(Name=@"TASK_DISPOSE_REQ", Value=3)]
      TASKDISPOSEREQ = 3
    }
  
    /// <summary>
    /// Values are shifted by one against RequestType because ERROR takes 0, so casting a request
    /// value to this enum names the wrong reply: TASKOPERATIONREQ is 2, and 2 here is
    /// TASKSUBMISSIONRES.
    /// </summary>
    [global::ProtoBuf.ProtoContract(Name=@"ResponseType")]
    public enum ResponseType
    {
            
      [global::ProtoBuf.ProtoEnum(Name=@"ERROR", Value=0)]
      ERROR = 0,
            
      [global::ProtoBuf.ProtoEnum(Name=@"HANDSHAKE_RES", Value=1)]
      HANDSHAKERES = 1,
            
      [global::ProtoBuf.ProtoEnum(Name=@"TASK_SUBMISSION_RES", Value=2)]
      TASKSUBMISSIONRES = 2,
            
      [global::ProtoBuf.ProtoEnum(Name=@"TASK_OPERATION_RES", Value=3)]
      TASKOPERATIONRES = 3,
            
      [global::ProtoBuf.ProtoEnum(Name=@"TASK_DISPOSE_RES", Value=4)]
      TASKDISPOSERES = 4
    }
}
