namespace MilaLia.Neutro.Agent.tests
{
	using System;
	using System.Runtime.InteropServices;

	class SpikeCreateJobObject
	{
		/// <summary>
		/// The raw job object of the first spike: opened by name straight through kernel32.
		/// </summary>
		internal class Job
		{
			private const uint JOB_OBJECT_ALL_ACCESS = 0x1F001F;
			private const int JobObjectBasicAccountingInformation = 1;

			[StructLayout(LayoutKind.Sequential)]
			private struct JOBOBJECT_BASIC_ACCOUNTING_INFORMATION
			{
				public long TotalUserTime;
				public long TotalKernelTime;
				public long ThisPeriodTotalUserTime;
				public long ThisPeriodTotalKernelTime;
				public uint TotalPageFaultCount;
				public uint TotalProcesses;
				public uint ActiveProcesses;
				public uint TotalTerminatedProcesses;
			}

			[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "OpenJobObjectW")]
			private static extern IntPtr OpenJobObject(uint dwDesiredAccess, bool bInheritHandles, string lpName);

			[DllImport("kernel32.dll", SetLastError = true)]
			private static extern bool QueryInformationJobObject(IntPtr hJob, int infoClass, out JOBOBJECT_BASIC_ACCOUNTING_INFORMATION info, int infoLength, IntPtr returnLength);

			[DllImport("kernel32.dll", SetLastError = true)]
			private static extern bool CloseHandle(IntPtr hObject);

			internal IntPtr Handle { get; private set; }

			private Job (IntPtr handle)
			{
				Handle = handle;
			}

			/// <returns>the job object of that name; its Handle is IntPtr.Zero if it cannot be opened</returns>
			internal static Job Open (string name)
			{
				IntPtr handle = OpenJobObject (JOB_OBJECT_ALL_ACCESS, false, name);
				if (handle == IntPtr.Zero) {
					Console.WriteLine ("OpenJobObject ({0}) failed, error {1}", name, Marshal.GetLastWin32Error ());
				}
				return new Job (handle);
			}

			/// <returns>true if the job object of that name can be opened and queried</returns>
			internal static bool Query (string name)
			{
				Job job = Open (name);
				if (job.Handle == IntPtr.Zero) {
					return false;
				}

				JOBOBJECT_BASIC_ACCOUNTING_INFORMATION info;
				bool queried = QueryInformationJobObject (job.Handle, JobObjectBasicAccountingInformation, out info,
					Marshal.SizeOf (typeof(JOBOBJECT_BASIC_ACCOUNTING_INFORMATION)), IntPtr.Zero);
				if (queried) {
					Console.WriteLine ("Job ({0}): active processes {1}, total processes {2}, terminated processes {3}",
						name, info.ActiveProcesses, info.TotalProcesses, info.TotalTerminatedProcesses);
				}
				else {
					Console.WriteLine ("QueryInformationJobObject ({0}) failed, error {1}", name, Marshal.GetLastWin32Error ());
				}

				CloseHandle (job.Handle);
				return queried;
			}
		}
	}
}
