/*
 * Defines the exceptions the Agent raises for a missing task, an unknown task operation and
 * unavailable resources. MasterMessageReceiver.BuildErrorResponse maps each of these to its own
 * protocol ErrorType and turns any other exception into a generic EXCEPTION error.
 */
using System;

namespace MilaLia.Neutro.Agent
{
    #region InvalidTaskOperationException

    internal class InvalidTaskOperationException : Exception
    {
        /// <summary>
        /// The message is built from all three arguments; for example, ids "7", "Copy" and "Pause"
        /// give "Task operation (Pause) for task (7), type (Copy) does not exist."
        /// </summary>
        internal InvalidTaskOperationException(String taskId, String taskType, String operationName)
            : base("Task operation (" + operationName + ") for task (" + taskId + "), type (" + taskType + ") does not exist.")
        { }

        internal InvalidTaskOperationException(String message)
            : base(message)
        { }
    }

    #endregion

    #region InvalidTaskException

    internal class InvalidTaskException : Exception
    {
        internal InvalidTaskException(String taskId)
            : base("Task with Id (" + taskId + ") does not exist.")
        { }

        /// <summary>
        /// Includes the task directory in the message, as well as the id.
        /// </summary>
        internal InvalidTaskException(String taskId, String taskDir)
            : base("Task with Id (" + taskId + ") with task dir (" + taskDir + ") does not exist.")
        { }
    }

    #endregion

    #region ResourcesNotAvailableException

    internal class ResourcesNotAvailableException : Exception
    {
        internal ResourcesNotAvailableException(String message)
            : base(message)
        { }
    }

    #endregion
}
