/*
 * Wrapper script for a task operation request. It passes the request's input options and user to
 * BaseWrapperBat, together with the path of the script it wraps.
 */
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
            // Keeps the base variables and adds four more, telling the wrapped operation where the
            // task's stdout and stderr files are, its process id and its status text.
            base.SetAgentEnvironmentVariables(taskInstance, user);
            SetEnvVar(AgentConstants.TASK_STDOUT_ENVVAR, taskInstance.StdoutFilePath);
            SetEnvVar(AgentConstants.TASK_STDERR_ENVVAR, taskInstance.StderrFilePath);
            SetEnvVar(AgentConstants.TASK_PID_ENVVAR, taskInstance.Pid.ToString());
            SetEnvVar(AgentConstants.TASK_STATUS_ENVVAR, taskInstance.Status.ToString());
        }
    }
}
