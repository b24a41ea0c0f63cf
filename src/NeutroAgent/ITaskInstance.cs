/*
 * Describes one task instance as read-only data: its identity, protobuf definition, process and
 * timing values, and the paths of its directories, scripts, output files and exit code file.
 * ToProto packs this into a TaskInstanceUpdate message.
 */
using MilaLia.Neutro.Tasks.Protobuf;

namespace MilaLia.Neutro.Agent
{
    interface ITaskInstance
    {
        string Id { get; }
        string Name { get; }
        TaskDefinition Definition { get; }
        int Pid { get; }
        string Username { get; }
        /// <summary>
        /// TaskStatus resolves to this namespace's enum ahead of any imported type.
        /// </summary>
        TaskStatus Status { get; }
        string Type { get; }
        long StartTime { get; }
        long TerminationTime { get; }
        int ExitCode { get; }
        string DirPath { get;  }
        string WorkingDirPath { get; }
        string DataDirPath { get; }
        string TmpDirPath { get; }
        string ExitCodeFilePath { get; }
        string DefinitionFilePath { get; }
        string StdoutFilePath { get; }
        string StderrFilePath { get; }
        string MainWrapperScriptFilePath { get; }
        string MainScriptFilePath { get; }

        TaskInstanceUpdate ToProto ();
    }
}
