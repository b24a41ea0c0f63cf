/*
 * Builds an OperationBat from a task instance's main script path, Main definition and working
 * directory.
 */
namespace MilaLia.Neutro.Agent
{

	class MainBat : OperationBat
	{
		internal MainBat(ITaskInstance taskInstance) : base(taskInstance.MainScriptFilePath, taskInstance.Definition.Main, taskInstance.WorkingDirPath){}
	}
}
