using MilaLia.Neutro.Master.Protobuf;
using MilaLia.Neutro.Tasks.Protobuf;

namespace MilaLia.Neutro.Agent
{
    class OperationWrapperBat : BaseWrapperBat
    {
        internal OperationWrapperBat(string scriptPath,
                                     ITaskInstance taskInstance,
                                     Operation operation,
                                     TaskOperationRequest toReq,
                                     string wrappedScriptPath) : 
                                     base(scriptPath, taskInstance, operation, toReq.InputOptions, toReq.User, wrappedScriptPath)
        {}

        protected override void SetAgentEnvironmentVariables(ITaskInstance taskInstance, string user)
        {
            base.SetAgentEnvironmentVariables(taskInstance, user);
            SetEnvVar("NE_TASK_STDOUT", taskInstance.StdoutFilePath);
            SetEnvVar("NE_TASK_STDERR", taskInstance.StderrFilePath);
            SetEnvVar("NE_TASK_PID", taskInstance.Pid.ToString());
            SetEnvVar("NE_TASK_STATUS", taskInstance.Status.ToString());
        }
    }
}
