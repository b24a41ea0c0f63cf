using NLog;
using System;
using System.Diagnostics;
using System.Management;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Xml.Serialization;

namespace MilaLia.Neutro.Agent
{
    internal static class ProcessUtils
    {
        #region Logging

        private static Logger logger = LogManager.GetCurrentClassLogger();
        #endregion

        internal static Process GetProcessByIdStartTime(int pid, Int64 startTimeTicks)
        {
            Process process = null;
            try
            {
                process = Process.GetProcessById(pid);

                if (process != null)
                {
                    // According to msdn, the proc.StartTime should be constant throught its life cycle, however, it appears not ture in Linux.
                    // What we should do is check the start time of the process, if the process is not the same after reboot
                    // it's likely the pid has been used by some user process, in such case we can simply ignore the command.
                    DateTime processStartTime = process.StartTime;
                    if (processStartTime.Ticks != startTimeTicks)
                    {
                        logger.Debug("Process({0}) is not the original process of the task, saved startTime({1}), current process startTime({2})",
                            pid, startTimeTicks, process.StartTime.Ticks);
                        process.Dispose();
                        process = null;
                    }
                }
            }
            catch
            {
                logger.Debug("The process ({0}) is not running", pid);
            }
            return process;
        }

        internal static Boolean KillTree(this Process process)
        {
            Boolean success = true;
            KillProcessAndChildren(process.Id, ref success);
            return success;
        }

        private static void KillProcessAndChildren(int pid, ref bool succeed)
        {
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher
                ("Select * From Win32_Process Where ParentProcessID=" + pid))
            using (ManagementObjectCollection moc = searcher.Get())
            {
                foreach (ManagementObject mo in moc)
                {
                    using (mo)
                    {
                        KillProcessAndChildren(Convert.ToInt32(mo["ProcessID"]), ref succeed);
                    }
                }
            }
            // Get object again as the attributes might been removed when all the child are being killed
            Process process = null;
            try
            {
                process = Process.GetProcessById(pid);
                logger.Trace("Killing process ({0})", pid);
                process.Kill();
            }
            catch (ArgumentException)
            {
                // It's possible that the process has exited at this time, just ignore it
            }
            catch (InvalidOperationException)
            {
                // this exception is thrown when trying to kill a defunc process for C# again, ignore it as well
            }
            catch (Exception Ex)
            {
                String processName = null;
                try
                {
                    processName = process != null ? process.ProcessName : "<null>";
                }
                catch (Exception)
                {
                    // process not running.
                    processName = "<defunct>";
                }

                logger.WarnException("Error killing process (" + pid + ") - process name (" + processName + ")", Ex);
                succeed = process == null || process.HasExited;
            }
            finally
            {
                if (process != null)
                {
                    process.Close();
                    process.Dispose();
                }
            }
        }
    }
}
