/*
 * Lists the error codes as a protobuf-net enum, each with a fixed wire number from 0 to 11.
 */
namespace MilaLia.Neutro.Utils.Protobuf 
{
    /// <summary>
    /// EXCEPTION has value 0, so any ErrorType field left unset reads as EXCEPTION. A new code
    /// needs a number above 11, since reusing an existing number would change its meaning for peers
    /// that still send it.
    /// </summary>
    [global::ProtoBuf.ProtoContract(Name=@"ErrorType")]
    public enum ErrorType
    {
            
      [global::ProtoBuf.ProtoEnum(Name=@"EXCEPTION", Value=0)]
      EXCEPTION = 0,
            
      [global::ProtoBuf.ProtoEnum(Name=@"INVALID_REQUEST", Value=1)]
      INVALIDREQUEST = 1,
            
      [global::ProtoBuf.ProtoEnum(Name=@"RESOURCE_NOT_FOUND", Value=2)]
      RESOURCENOTFOUND = 2,
            
      [global::ProtoBuf.ProtoEnum(Name=@"RESOURCES_NOT_AVAILABLE", Value=3)]
      RESOURCESNOTAVAILABLE = 3,
            
      [global::ProtoBuf.ProtoEnum(Name=@"TASK_DEFINITION_NOT_FOUND", Value=4)]
      TASKDEFINITIONNOTFOUND = 4,
            
      [global::ProtoBuf.ProtoEnum(Name=@"TASK_INSTANCE_NOT_FOUND", Value=5)]
      TASKINSTANCENOTFOUND = 5,
            
      [global::ProtoBuf.ProtoEnum(Name=@"TASK_SUBMISSION_FAILED", Value=6)]
      TASKSUBMISSIONFAILED = 6,
            
      [global::ProtoBuf.ProtoEnum(Name=@"TASK_OPERATION_FAILED", Value=7)]
      TASKOPERATIONFAILED = 7,
            
      [global::ProtoBuf.ProtoEnum(Name=@"INCOMPATIBLE_REQUEST", Value=8)]
      INCOMPATIBLEREQUEST = 8,
            
      [global::ProtoBuf.ProtoEnum(Name=@"TASK_OPERATION_NOT_FOUND", Value=9)]
      TASKOPERATIONNOTFOUND = 9,
            
      [global::ProtoBuf.ProtoEnum(Name=@"INVALID_AUTHORIZATION", Value=10)]
      INVALIDAUTHORIZATION = 10,
            
      [global::ProtoBuf.ProtoEnum(Name=@"MASTER_BUSY", Value=11)]
      MASTERBUSY = 11
    }
  
}
