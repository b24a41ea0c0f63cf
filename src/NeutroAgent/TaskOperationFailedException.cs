/*
 * Exception for a failed task operation. Its constructors build the message from the task id, type
 * and operation name, plus any captured output.
 */
using System;

namespace MilaLia.Neutro.Agent
{
	class TaskOperationFailedException : Exception
	{
		internal TaskOperationFailedException(string message): base(message)
		{
		}
		internal TaskOperationFailedException (string taskId, string taskType, string operationName):
			base ("Task operation ("+operationName+") for task ("+taskId+"), type ("+taskType+") failed.")
		{
		}
		internal TaskOperationFailedException(string taskId, string taskType, string operationName, string output):
			base("Task operation ("+operationName+") for task ("+taskId+"), type ("+taskType+") failed. Output:\n" + output)
		{
		}
		/// <summary>
		/// Example: operation stop, task 7 and type svc give "Task operation (stop) for task (7),
		/// type (svc) failed.", followed by the Output and Error sections.
		/// </summary>
		internal TaskOperationFailedException(string taskId, string taskType, string operationName, string stdout, string stderr):
			base("Task operation ("+operationName+") for task ("+taskId+"), type ("+taskType+") failed. Output:\n" + stdout + "\nError:\n" + stderr)
		{
		}
	}
}
