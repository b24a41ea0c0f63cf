using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;

namespace MilaLia.Neutro.Agent
{
    /// <summary>
    /// A named Windows job object (kernel32): the processes added to it, and their children, are managed as one.
    /// </summary>
    internal class JobObject
    {
        #region Native

        private const uint JOB_OBJECT_ALL_ACCESS = 0x1F001F;
        private const uint JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE = 0x2000;
        private const int JobObjectBasicAccountingInformation = 1;
        private const int JobObjectExtendedLimitInformation = 9;
        private const int ERROR_ALREADY_EXISTS = 183;
        private const int WAIT_POLL_INTERVAL_MS = 200;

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

        [StructLayout(LayoutKind.Sequential)]
        private struct JOBOBJECT_BASIC_LIMIT_INFORMATION
        {
            public long PerProcessUserTimeLimit;
            public long PerJobUserTimeLimit;
            public uint LimitFlags;
            public UIntPtr MinimumWorkingSetSize;
            public UIntPtr MaximumWorkingSetSize;
            public uint ActiveProcessLimit;
            public UIntPtr Affinity;
            public uint PriorityClass;
            public uint SchedulingClass;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct IO_COUNTERS
        {
            public ulong ReadOperationCount;
            public ulong WriteOperationCount;
            public ulong OtherOperationCount;
            public ulong ReadTransferCount;
            public ulong WriteTransferCount;
            public ulong OtherTransferCount;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct JOBOBJECT_EXTENDED_LIMIT_INFORMATION
        {
            public JOBOBJECT_BASIC_LIMIT_INFORMATION BasicLimitInformation;
            public IO_COUNTERS IoInfo;
            public UIntPtr ProcessMemoryLimit;
            public UIntPtr JobMemoryLimit;
            public UIntPtr PeakProcessMemoryUsed;
            public UIntPtr PeakJobMemoryUsed;
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "CreateJobObjectW")]
        private static extern IntPtr CreateJobObject(IntPtr lpJobAttributes, string lpName);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "OpenJobObjectW")]
        private static extern IntPtr OpenJobObject(uint dwDesiredAccess, bool bInheritHandles, string lpName);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool AssignProcessToJobObject(IntPtr hJob, IntPtr hProcess);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool TerminateJobObject(IntPtr hJob, uint uExitCode);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool QueryInformationJobObject(IntPtr hJob, int infoClass, out JOBOBJECT_BASIC_ACCOUNTING_INFORMATION info, int infoLength, IntPtr returnLength);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetInformationJobObject(IntPtr hJob, int infoClass, ref JOBOBJECT_EXTENDED_LIMIT_INFORMATION info, int infoLength);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

        #endregion

        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        internal IntPtr Handle { get; private set; }

        internal string Name { get; private set; }

        private JobObject(IntPtr handle, string name)
        {
            Handle = handle;
            Name = name;
        }

        /// <param name="createNew">if true an already existing job object with the same name is an error</param>
        /// <param name="isKillOnClose">if true the processes of the job are terminated when its last handle is closed</param>
        internal JobObject(string name, bool createNew, bool isKillOnClose)
        {
            Name = name;
            Handle = CreateJobObject(IntPtr.Zero, name);
            if (Handle == IntPtr.Zero)
            {
                throw new JobObjectException("Unable to create the JobObject (" + name + "): " + new Win32Exception(Marshal.GetLastWin32Error()).Message);
            }
            if (createNew && Marshal.GetLastWin32Error() == ERROR_ALREADY_EXISTS)
            {
                Close();
                throw new JobObjectException("The JobObject (" + name + ") already exists");
            }
            if (isKillOnClose)
            {
                JOBOBJECT_EXTENDED_LIMIT_INFORMATION info = new JOBOBJECT_EXTENDED_LIMIT_INFORMATION();
                info.BasicLimitInformation.LimitFlags = JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE;
                if (!SetInformationJobObject(Handle, JobObjectExtendedLimitInformation, ref info, Marshal.SizeOf(info)))
                {
                    logger.Warn("Unable to set kill on close for the JobObject ({0})", name);
                }
            }
        }

        internal static JobObject Open(string name)
        {
            IntPtr handle = OpenJobObject(JOB_OBJECT_ALL_ACCESS, false, name);
            if (handle == IntPtr.Zero)
            {
                throw new JobObjectException("Unable to open the JobObject (" + name + "): " + new Win32Exception(Marshal.GetLastWin32Error()).Message);
            }
            return new JobObject(handle, name);
        }

        internal bool AddProcess(IntPtr processHandle)
        {
            return AssignProcessToJobObject(Handle, processHandle);
        }

        internal bool Terminate()
        {
            return TerminateJobObject(Handle, unchecked((uint)AgentConstants.PROCESS_KILLED_EXITCODE));
        }

        internal int GetNumProcesses()
        {
            JOBOBJECT_BASIC_ACCOUNTING_INFORMATION info;
            if (!QueryInformationJobObject(Handle, JobObjectBasicAccountingInformation, out info, Marshal.SizeOf(typeof(JOBOBJECT_BASIC_ACCOUNTING_INFORMATION)), IntPtr.Zero))
            {
                throw new JobObjectException("Unable to query the JobObject (" + Name + ")");
            }
            return (int)info.ActiveProcesses;
        }

        internal bool IsActive()
        {
            return !IsClosed() && GetNumProcesses() > 0;
        }

        internal bool IsClosed()
        {
            return Handle == IntPtr.Zero;
        }

        /// <returns>true if all the processes of the job exited in time</returns>
        /// <exception cref="InvalidOperationException">if the job is closed while waiting</exception>
        internal bool WaitForExit(int milliseconds)
        {
            // A job object is not signaled when its processes exit: poll the number of active processes.
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(milliseconds);
            while (true)
            {
                if (IsClosed())
                {
                    throw new InvalidOperationException("The JobObject (" + Name + ") was closed while waiting");
                }
                if (GetNumProcesses() == 0)
                {
                    return true;
                }
                if (DateTime.UtcNow >= deadline)
                {
                    return false;
                }
                Thread.Sleep(WAIT_POLL_INTERVAL_MS);
            }
        }

        internal void Close()
        {
            IntPtr handle = Handle;
            Handle = IntPtr.Zero;
            if (handle != IntPtr.Zero)
            {
                CloseHandle(handle);
            }
        }
    }

    #region Exceptions

    internal class JobObjectException : Exception
    {
        internal JobObjectException(string message)
            : base(message)
        {

        }
    }
    #endregion
}
