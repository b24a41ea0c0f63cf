/*
 * Collects hardware, operating system, software and live load figures for the local Windows
 * machine, each returned as a string or a list of strings ready to report. Most methods run a WMI
 * query and read properties through GetWmiItemString or GetWmiItemLong, which turn any lookup or
 * parse failure into the sentinels UNKNOWN or -1. Load figures come from performance counters and
 * installed programs from the registry uninstall keys, while sessions and virtualization data are
 * handed off to WinSessionsInfo and VirtualizationInfo. WMI and counter failures are logged and
 * reported through the same sentinels rather than thrown, so callers must treat UNKNOWN and -1 as
 * missing data.
 */
namespace MilaLia.Neutro.Agent.Node {
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Management;
	using System.Threading;
	using Microsoft.Win32;
	using NLog;

	internal sealed class NodeInfo {
		private static Logger logger = LogManager.GetCurrentClassLogger ();
		/// <summary>
		/// Sentinels returned in place of any value that cannot be read; VirtualizationInfo also
		/// compares disk captions against the string form to skip unreadable ones.
		/// </summary>
		internal const string VALUE_NOT_FOUND_STRING = "UNKNOWN";
		internal const int VALUE_NOT_FOUND_INT = -1;
		internal const string EXPRESSION_SEPARATOR = " ";
		/// <summary>
		/// Logged whenever a WMI query throws; the exception itself follows at debug level only.
		/// </summary>
		internal const string ERRORWMI = "Unable to contact Windows Management Instrumentation service (winmgmt): service is not running (perhaps a shutdown is in progess).";
		/// <summary>
		/// Logged when a performance counter cannot be created or sampled.
		/// </summary>
		internal const string ERRORPC = "Unable to get value. Perhaps your Performance Registry is broken? Fix it with lodctr.exe /R.";

		/// <summary>
		/// Reads one property of a WMI object as text; a missing property, or a null value whose
		/// ToString throws, yields UNKNOWN, so callers never see an exception from here.
		/// </summary>
		internal static string GetWmiItemString (ManagementObject item, string label) {
			try {
				return item[label].ToString ();
			}
			catch {
				return VALUE_NOT_FOUND_STRING;
			}
		}

		/// <summary>
		/// Parses the property's text as a long, so "8589934592" comes back as 8589934592; a
		/// missing, null or non-numeric value yields -1, which callers detect by testing for values
		/// not above zero.
		/// </summary>
		internal static long GetWmiItemLong (ManagementObject item, string label) {
			try {
				return long.Parse (item[label].ToString ());
			}
			catch {
				return VALUE_NOT_FOUND_INT;
			}
		}

		/// <summary>
		/// One entry per Win32_OperatingSystem row, built as caption, a space and the service pack
		/// text, which shows as UNKNOWN when absent. A failed query appends a single UNKNOWN after
		/// any entries already added.
		/// </summary>
		internal static List<string> GetOS () {
			List<string> ret = new List<string> ();
			try {
				using (ManagementObjectSearcher mos = new ManagementObjectSearcher ("select * from Win32_OperatingSystem")) {
					foreach (ManagementObject mo in mos.Get ()) {
						using (mo) {
							String caption = GetWmiItemString (mo, "Caption");
							String csdVersion = GetWmiItemString (mo, "CSDVersion");
							ret.Add (caption + " " + csdVersion);
						}
					}
				}
			}
			catch (Exception e) {
				logger.Error(NodeInfo.ERRORWMI);
				logger.DebugException(String.Empty, e);
				ret.Add(VALUE_NOT_FOUND_STRING);
			}
			return ret;
		}

		/// <summary>
		/// One AddressWidth entry per processor row, so a two-socket machine yields two entries.
		/// </summary>
		internal static List<string> GetBitness () {
			List<string> ret = new List<string> ();
			try {
				using (ManagementObjectSearcher mos = new ManagementObjectSearcher ("select * from Win32_Processor")) {
					foreach (ManagementObject mo in mos.Get ()) {
						using (mo) {
							ret.Add (GetWmiItemString (mo, "AddressWidth"));
						}
					}
				}
			}
			catch (Exception e) 
			{
				logger.Error(NodeInfo.ERRORWMI);
				logger.DebugException(String.Empty, e);
				ret.Add(VALUE_NOT_FOUND_STRING);
			}
			return ret;
		}

		/// <summary>
		/// Each processor contributes its Name and Caption joined by a space.
		/// </summary>
		internal static List<string> GetCPUName () {
			List<string> ret = new List<string> ();
			try {
				using (ManagementObjectSearcher mos = new ManagementObjectSearcher ("select * from Win32_Processor")) {
					foreach (ManagementObject mo in mos.Get ()) {
						using (mo) {
							String name = GetWmiItemString (mo, "Name");
							String capt = GetWmiItemString (mo, "Caption");
							ret.Add (name + " " + capt);
						}
					}
				}
			}
			catch (Exception e) 
			{
				logger.Error(NodeInfo.ERRORWMI);
				logger.DebugException(String.Empty, e);
				ret.Add(VALUE_NOT_FOUND_STRING);
			}
			return ret;
		}

		/// <summary>
		/// One MaxClockSpeed entry per processor, as WMI reports it.
		/// </summary>
		internal static List<string> GetCPUclock () {
			List<string> ret = new List<string> ();
			try {
				using (ManagementObjectSearcher mos = new ManagementObjectSearcher ("select * from Win32_Processor")) {
					foreach (ManagementObject mo in mos.Get ()) {
						using (mo)
							ret.Add (GetWmiItemString (mo, "MaxClockSpeed"));
					}
				}
			}
			catch (Exception e) 
			{
				logger.Error(NodeInfo.ERRORWMI);
				logger.DebugException(String.Empty, e);
				ret.Add(VALUE_NOT_FOUND_STRING);
			}
			return ret;
		}

		/// <summary>
		/// Sums NumberOfCores over every processor; a processor whose count is missing or not
		/// positive is not added but counted and reported in one error line. Two processors with 4
		/// cores each give "8"; if nothing positive was summed, including when the query fails, the
		/// result is "-1".
		/// </summary>
		internal static String GetCPUcores () {
			int num = 0;
			int cpuInError = 0;
			try {
				using (ManagementObjectSearcher mos = new ManagementObjectSearcher ("select * from Win32_Processor")) {
					foreach (ManagementObject mo in mos.Get ()) {
						using (mo) {
							int cpuNumOfCores = (int) GetWmiItemLong(mo, "NumberOfCores");
							if(cpuNumOfCores > 0){
								num += cpuNumOfCores;
							} else {
								cpuInError++;
							}
						}
					}
				}
			} 
			catch (Exception e) 
			{
				logger.Error(NodeInfo.ERRORWMI);
				logger.DebugException(String.Empty, e);
			}
			if(num <= 0) {
				num = NodeInfo.VALUE_NOT_FOUND_INT;
			}
			if(cpuInError > 0) {
				logger.Error("Error retrieving the number of cores for " + cpuInError + " CPU(s). ");
			}
			return num.ToString ();
		}


		/// <summary>
		/// Returns the NumberOfProcessors of each Win32_ComputerSystem row as text, "-1" for an
		/// unreadable row and a single "-1" entry if the query fails.
		/// </summary>
		internal static List<String> GetCPUnum () {
			List<string> ret = new List<string> ();
			try {
				using (ManagementObjectSearcher mos = new ManagementObjectSearcher ("select * from Win32_ComputerSystem")) {
					foreach (ManagementObject mo in mos.Get ()) {
						using (mo) {
							long num = GetWmiItemLong (mo, "NumberOfProcessors");
							ret.Add (num.ToString ());
						}
					}
				}
			}
			catch (Exception e) 
			{
				logger.Error(NodeInfo.ERRORWMI);
				logger.DebugException(String.Empty, e);
				ret.Add(VALUE_NOT_FOUND_INT.ToString());
			}
			return ret;
		}

		/// <summary>
		/// Total physical memory in MB, as text. Installed bank capacities are summed first, and an
		/// unreadable bank is counted and logged instead of added.
		/// </summary>
		internal static String GetTotalRAM () {
			long result = 0;
			int ramInError = 0;
			try {
				using (ManagementObjectSearcher mos = new ManagementObjectSearcher ("select * from Win32_PhysicalMemory")) {
					foreach (ManagementObject mo in mos.Get ()) {
						using (mo) {
							long ms = GetWmiItemLong (mo, "Capacity");
							if(ms > 0) 
							{
								result += ms;
							} else
							{
								ramInError++;
							}
						}
					}
				}
			}
			catch (Exception e) 
			{
				logger.Error(NodeInfo.ERRORWMI);
				logger.DebugException(String.Empty, e);
			}
			if(ramInError > 0) 
			{
				logger.Error("Error retrieving the MEM of " + ramInError + " RAM bank. ");
			}
			// Fallback when no bank capacity could be summed: TotalPhysicalMemory is read instead,
			// and with several rows the last one read wins.
			if(result <= 0) {
				try {
					using (ManagementObjectSearcher mos = new ManagementObjectSearcher ("select * from Win32_ComputerSystem")) {
						foreach (ManagementObject mo in mos.Get ()) {
							using (mo) {
								long ms = GetWmiItemLong (mo, "TotalPhysicalMemory");
								result = ms;
							}
						}
					}
				}
				catch (Exception e) 
				{
					logger.Error(NodeInfo.ERRORWMI);
					logger.DebugException(String.Empty, e);
				}
			}
			// Two banks of 8589934592 bytes give 17179869184 / 1048576 = 16384. A fallback value
			// of -1 truncates to 0 here, which the next check turns back into -1.
			result /= (1024 * 1024);	/* conversion from byte to mb */
			if(result <= 0) {
				result = NodeInfo.VALUE_NOT_FOUND_INT;
			}
			return result.ToString ();
		}

		/// <summary>
		/// Sums AllocatedBaseSize over all page files; with no page file the loop adds nothing and
		/// the result is "0", while a failed query gives "-1".
		/// </summary>
		internal static String GetTotalSWP () {
			long result = 0;
			try {
				using (ManagementObjectSearcher mos = new ManagementObjectSearcher ("select * from Win32_PageFileUsage")) {
					foreach (ManagementObject mo in mos.Get ()) {
						using (mo) {
							result += GetWmiItemLong (mo, "AllocatedBaseSize");
						}
					}
				}
			}
			catch (Exception e) 
			{
				logger.Error(NodeInfo.ERRORWMI);
				logger.DebugException(String.Empty, e);
				result = NodeInfo.VALUE_NOT_FOUND_INT;
			}
			return result.ToString ();
		}

		/// <summary>
		/// One element per video adapter with its caption and memory; memory is converted only when
		/// positive, so an unreadable -1 stays -1 instead of becoming 0. A failed query returns
		/// whatever elements were built before the failure.
		/// </summary>
		internal static List<VideoControllerElement> GetVideoController () {
			List<VideoControllerElement> ret = new List<VideoControllerElement> ();
			try {
				using (ManagementObjectSearcher mos = new ManagementObjectSearcher ("select * from Win32_VideoController")) {
					foreach (ManagementObject mo in mos.Get ()) {
						using (mo) {
							String caption = GetWmiItemString (mo, "Caption");
							long mem = GetWmiItemLong (mo, "AdapterRAM");
							if(mem > 0) {
								// For example 268435456 bytes become 256.
								mem /= (1024 * 1024);	/* conversion from byte to mb */
							}
							ret.Add (new VideoControllerElement (caption, mem));
						}
					}
				}
			}
			catch (Exception e) 
			{
				logger.Error(NodeInfo.ERRORWMI);
				logger.DebugException(String.Empty, e);
			}

			return ret;
		}

		/// <summary>
		/// Immutable pair of adapter caption and adapter memory in MB, or -1 when unknown.
		/// </summary>
		internal class VideoControllerElement {
			private string caption;
			private long mem;

			internal VideoControllerElement (string caption, long mem) {
				this.caption = caption;
				this.mem = mem;
			}

			internal string GetCaption () {
				return caption;
			}

			internal long GetMem () {
				return mem;
			}
		}

		/// <summary>
		/// Merges programs listed under the native and the Wow6432Node uninstall keys, native ones
		/// first; each key is read on its own, so a missing one only drops its own entries.
		/// </summary>
		internal static List<String> GetApplications() {
			List<string> ret = GetApplicationsFromReg ("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall");
			ret.AddRange(GetApplicationsFromReg ("SOFTWARE\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall"));
			return ret;
		}

		/// <summary>
		/// Lists "DisplayName DisplayVersion" for each subkey of the given key under
		/// HKEY_LOCAL_MACHINE, skipping subkeys that lack either value. A subkey that fails to open
		/// is traced and skipped; if the key itself is absent, OpenSubKey returns null, the
		/// resulting exception is caught and logged as a warning, and the list comes back empty.
		/// </summary>
		private static List<String> GetApplicationsFromReg(String uninstallKey) {
			List<string> ret = new List<string> ();
			try {
				using (RegistryKey rk = Registry.LocalMachine.OpenSubKey (uninstallKey)) {
					foreach (String skName in rk.GetSubKeyNames()) {
						try {
							using (RegistryKey sk = rk.OpenSubKey(skName)) {
								Object displayName = sk.GetValue("DisplayName");
								Object displayVersion = sk.GetValue("DisplayVersion");
								if(displayName != null && displayVersion != null) {
									ret.Add(displayName + " " + displayVersion);
								}
							}
						}
						catch {
							logger.Trace ("Unable to open ({0}) subkey", skName);
						}
					}
				}
			}
			catch {
				logger.Warn ("Unable to open ({0}) key", uninstallKey);
			}
			return ret;
		}

		/// <summary>
		/// Passes through VirtualizationInfo's two-element array: whether a VM was detected, as
		/// "True" or "False", and the hypervisor name.
		/// </summary>
		internal static String[] GetVirtualizationInfo () {
			return VirtualizationInfo.GetVirtualizationInfo ();
		}

		/// <summary>
		/// Total processor time as a rounded percentage. The counter is a rate, so the first
		/// NextValue only sets a baseline and the second, one second later, gives the average over
		/// that interval; the caller therefore blocks for about a second.
		/// </summary>
		internal static String GetCPUload() {
			int retInt = 0;
			try {
				using (PerformanceCounter pc = new PerformanceCounter("Processor", "% Processor Time", "_Total")) {
					pc.NextValue ();
					Thread.Sleep(1000);
					retInt = (int) Math.Round (pc.NextValue ());
				}
			} catch (Exception e) {
				logger.Error (ERRORPC);
				logger.DebugException (String.Empty, e);
				retInt = VALUE_NOT_FOUND_INT;
			}
			return retInt.ToString();
		}

		/// <summary>
		/// Free physical memory in MB from a single counter sample, with the float truncated to an
		/// int.
		/// </summary>
		internal static String GetAvailableRAM() {
			int retInt = 0;
			try{
				using (PerformanceCounter pc = new PerformanceCounter("Memory", "Available MBytes")) {
					retInt = (int) pc.NextValue();
				} 
			} catch (Exception e) {
				logger.Error(NodeInfo.ERRORPC);
				logger.DebugException(String.Empty, e);
				retInt = VALUE_NOT_FOUND_INT;
			}
			return retInt.ToString ();
		}

		/// <summary>
		/// Free swap as the sum of allocated size minus current usage over all page files; 4096
		/// allocated and 1024 in use give "3072". A row with no positive allocation or with
		/// negative usage is logged and sets the result to -1.
		/// </summary>
		internal static String GetAvailableSWP()
		{
			long alloc = 0;
			long cu = 0;
			long result = 0;
			try {
				using (ManagementObjectSearcher mos = new ManagementObjectSearcher ("select * from Win32_PageFileUsage")) {
					foreach (ManagementObject mo in mos.Get ()) {
						using (mo) {
							alloc = GetWmiItemLong (mo, "AllocatedBaseSize");
							cu = GetWmiItemLong (mo, "CurrentUsage");
							if (alloc > 0 && cu >= 0) {
								result += alloc - cu;
							} else {
								logger.Error ("Unable to calculate available SWP: total was (" + alloc + ") and current was (" + cu + ").");
								result = VALUE_NOT_FOUND_INT;
							}
						}
					}
				}
			} catch (Exception e) {
				logger.Error(NodeInfo.ERRORWMI);
				logger.DebugException(String.Empty, e);
				result = VALUE_NOT_FOUND_INT;
			}
			return result.ToString ();
		}

		/// <summary>
		/// Delegates to WinSessionsInfo, which logs failures and returns the sessions it could
		/// read.
		/// </summary>
		internal static List<WinSession> GetWinSessions() {
			return WinSessionsInfo.GetSessions ();
		}

		/// <summary>
		/// Percentage of the total paging file in use, from one sample truncated to an int.
		/// </summary>
		internal static String GetPageFile() {
			int retInt = 0;
			try{
				using (PerformanceCounter pc = new PerformanceCounter("Paging File", "% Usage", "_Total")) {
					retInt = (int) pc.NextValue ();
				}
			} catch (Exception e) {
				logger.Error(ERRORPC);
				logger.DebugException(String.Empty, e);
				retInt = VALUE_NOT_FOUND_INT;
			}
			return retInt.ToString ();
		}
	}
}
