/*
 * Wraps a Process handed to Init, exposing its identity, termination state, exit code and tree
 * kill.
 */
using System.Diagnostics;

namespace MilaLia.Neutro.Agent
{
	interface IProcessController
	{
		string Id { get; }
		Process Process { get; }
		int Pid { get; }
		long StartTimeTicks { get; }
		void Init(Process process);
		bool HasTerminated();
		bool KillTree();
		bool HasExitCode();
		int GetExitCode();
		void Close();
	}
}
