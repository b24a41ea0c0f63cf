using System.Collections.Generic;
using MilaLia.Neutro.Tasks.Protobuf;
using MilaLia.Neutro.Utils.Protobuf;

namespace MilaLia.Neutro.Agent
{
    internal class BaseWrapperBat : BatchScript
    {
        private readonly string itsScriptPath;
        private readonly string wrappedScriptPath;

        internal BaseWrapperBat(string scriptPath, ITaskInstance taskInstance, Operation operation, List<NameValue> inputOptions, string user, string wrappedScriptPath)
        {
            itsScriptPath = scriptPath;
            this.wrappedScriptPath = wrappedScriptPath;

            ComposeScript(taskInstance, operation, inputOptions, user);
        }

        protected void ComposeScript(ITaskInstance taskInstance, Operation operation, List<NameValue> inputOptions, string user)
        {
            EchoOff();

            Comment("Reset ERRORLEVEL and enable extensions");
            SetLocalEnableExtensions();

            Comment("To prevent Autorun scripts that may change the working directory");
            Cd(taskInstance.WorkingDirPath);
            NewLine();
            
            Comment("Set Agent-defined task environment variables");
            SetAgentEnvironmentVariables(taskInstance, user);
            NewLine();

            Comment("Set Task environment variables");
            SetVariables(taskInstance.Definition.Environment);
            NewLine();
            
            Comment("Set Task operation variables");
            SetOperationOptionsVariables(operation);
            NewLine();

            Comment("Set Task operation submission variables");
            SetVariables(inputOptions);
            NewLine();
            
            Comment("Body of the script");
            Body(operation);
            NewLine();
            
            Comment("Post script operations");
            PostScriptInvocation(taskInstance);
            NewLine();

            ExitErrorLevel();
        }

        protected virtual void Body(Operation operation)
        {
            Comment("  Wait To close stdin, used for initialization purposes, after process.start()");
            PauseRedirNul();
            NewLine();

            Comment("  The Task " + operation.Name + " action script");
            CommandExec(wrappedScriptPath);
            NewLine();
        }

        protected virtual void PostScriptInvocation(ITaskInstance taskInstance)
        {
        }

        protected virtual void SetOperationOptionsVariables(Operation operation)
        {
            foreach (Option op in operation.Options)
            {
                SetEnvVar(op.Name, op.Value);
            }
        }

        protected void SetVariables(Environment environment)
        {
            if (environment != null)
            {
                SetVariables(environment.Variables);
            }
        }

        protected void SetVariables(List<NameValue> nameValueList)
        {
            foreach (NameValue nameValue in nameValueList)
            {
                SetEnvVar(nameValue.Name, nameValue.Value);
            }
        }

        protected virtual void SetAgentEnvironmentVariables(ITaskInstance taskInstance, string user)
        {
            SetEnvVar(AgentConstants.TASK_ID_ENVVAR, taskInstance.Id);
            SetEnvVar(AgentConstants.TASK_TASKNAME_ENVVAR, taskInstance.Name);
            SetEnvVar(AgentConstants.TASK_WORKINGDIR_ENVVAR, taskInstance.WorkingDirPath);
            SetEnvVar(AgentConstants.NE_USER_ENVVAR, user);
        }
        
        internal void Write()
        {
            Write(itsScriptPath);
        }
    }
}
