namespace MilaLia.Neutro.Agent
{
    internal sealed class AgentConstants
    {
        internal const string TCP_PROTOCOL_PREFIX = "tcp://";

        internal const string TASK_DATA_DIR = "Data";
        
        internal const string TASK_TMP_DIR = "Tmp";
            
        internal const string TASK_WORKING_DIR = "WorkingDir";

        internal const string TASK_ID_FILE = "task.id";

        internal const string TASK_DEF_FILE = "task_def.bin";

        internal const string TASK_PID_FILE = "task.pid";

        internal const string TASK_PCID_FILE = "task.pcid"; // PCID: Process.Id_Process.StartTime.Ticks_Environment.TickCount
        
        internal const string TASK_STARTTIME_FILE = "task.starttime";

        internal const string TASK_TERMTIME_FILE = "task.termtime";

        internal const string TASK_STATUS_FILE = "task.status";

        internal const string TASK_USER_FILE = "task.user";

        internal const string TASK_STDOUT_FILE = "stdout.txt";
        
        internal const string TASK_STDERR_FILE = "stderr.txt";

        internal const string TASK_EXITCODE_FILE = "task.exitcode";

        internal const string TASK_WRAPPER_SCRIPT_FILE = "task_wrapper.bat";

        internal const string TASK_SCRIPT_ACTION_FILE = "task_action.bat";

        internal const string TASK_MAIN = "main";

        internal const string TASK_GETSTATUS_OPERATION = "getStatus";
            
        internal const string TASK_GETOUTPUT_OPERATION = "getOutput";
        
        internal const string TASK_KILL_OPERATION = "kill";
        
        internal const string TASK_DESTROY_OPERATION = "destroy";

        internal const string TASK_ID_ENVVAR = "NE_TASK_ID"; // task.id

        internal const string TASK_TASKNAME_ENVVAR = "NE_TASK_NAME"; // task.name
        
        internal const string TASK_WORKINGDIR_ENVVAR = "NE_TASK_WD"; // working.dir

        internal const string NE_USER_ENVVAR = "NE_USER";

        internal const string TASK_PID_ENVVAR = "NE_TASK_PID"; // task.pid

        internal const string TASK_STDOUT_ENVVAR = "NE_TASK_STDOUT"; // stdout.txt

        internal const string TASK_STDERR_ENVVAR = "NE_TASK_STDERR"; // stderr.txt

        internal const string TASK_STATUS_ENVVAR = "NE_TASK_STATUS"; // task.status

        internal const string TASK_STATUS_NATIVE_ENVVAR = "NE_TASK_STATUS_NATIVE"; // task.status.native

        internal const int PROCESS_KILLED_EXITCODE = -1; // -1 for no particular reason.

        internal const int INVALID_EXITCODE = -255; // -255 for no particular reason.

        internal const int ALL_PROCESSES_EXITED_EXITCODE = -113; // -113 for no particular reason.
    }
}
