/*
 * Decides whether the machine is a virtual machine and which hypervisor it runs on, returning a
 * two-element array of "True" or "False" and the hypervisor name, which stays empty when none is
 * found. GetVirtualizationInfo checks disk drive captions from WMI first, then BIOS and product
 * strings in the registry, then the mere presence of guest-specific registry keys. Once a check
 * has set isVm, every later check is skipped. All scans share isVm and hypervisor by reference and
 * log their errors instead of throwing.
 */
namespace MilaLia.Neutro.Agent {
	using System;
	using System.Management;
	using Microsoft.Win32;
	using System.Text.RegularExpressions;
	using NLog;
	using MilaLia.Neutro.Agent.Node;
	internal class VirtualizationInfo {
		/// <summary>
		/// Pairs of pattern and display name; patterns are tested case-insensitively in this order
		/// and the first match wins, so "VBOX HARDDISK" maps to VirtualBox.
		/// </summary>
		private static string[,] hypervisorList = { 
			{"VMWARE","VmWare"},
			{"KVM", "KVM"},	
			{"QEMU", "KVM"}, /* KVM emulator */
			{"VIRTUALBOX", "VirtualBox"},
			{"VBOX", "VirtualBox"},
			{"XEN", "Xen"}
		};

		private static Logger logger = LogManager.GetCurrentClassLogger ();

		private static string[,] genericRegKeyList = {
			{"HARDWARE\\DESCRIPTION\\System", "SystemBiosVersion"},
			{"HARDWARE\\DESCRIPTION\\System", "VideoBiosVersion"},
			{"HARDWARE\\DESCRIPTION\\System\\BIOS", "SystemProductName"},
			{"HARDWARE\\DESCRIPTION\\System\\BIOS", "SystemManufacturer"}
		};

		private static string[,] specificRegKeyList = {
			{"SOFTWARE\\Classes\\Applications\\VMwareHostOpen.exe", "VmWare"},
			{"SOFTWARE\\Oracle\\VirtualBox Guest Additions", "VirtualBox"} 
		};

		public static String[] GetVirtualizationInfo () {
			bool isVm = false;
			string hypervisor = string.Empty;
			String[] result = new String[2];
			if (!isVm) {
				ScanDiskDrive (ref isVm, ref hypervisor);
			}
			// Length counts every cell of the two-column array, so halving it gives the row count,
			// 4 here.
			for (int i = 0; i < genericRegKeyList.Length / 2 && !isVm; i++) {
				ScanGenericRegKey (ref isVm, ref hypervisor, genericRegKeyList [i,0], genericRegKeyList [i,1]);
			}
			for (int i = 0; i < specificRegKeyList.Length / 2 && !isVm; i++) {
				ScanSpecRegKey (ref isVm, ref hypervisor, specificRegKeyList [i,0], specificRegKeyList [i,1]);
			}
			result [0] = isVm.ToString ();
			result [1] = hypervisor;
			return result;

		}

		private static void ScanGenericRegKey (ref bool isVm, ref string hypervisor,
		                                      string key, string value) {
			try {
				using (RegistryKey rk = Registry.LocalMachine.OpenSubKey (key)) {
					try {
						Object data = rk.GetValue (value);
						if (data != null) {
							MatchHypervisor (ref isVm, ref hypervisor, data.ToString ());
						}
					} catch {
						logger.Trace ("Unable to get data for ({0}) value", value);
					}
				}
			} catch {
				logger.Trace ("Unable to get ({0}) key", key);
			}
		}

		/// <summary>
		/// Only ever sets isVm to true, never back to false, and overwrites hypervisor when a
		/// pattern matches.
		/// </summary>
		private static void MatchHypervisor (ref bool isVm, ref string hypervisor, string data) {
			bool found = false;
			for (int j = 0; j < hypervisorList.Length / 2 && !found; j++) {
				Regex regex = new Regex (hypervisorList [j, 0], RegexOptions.IgnoreCase);
				if (regex.IsMatch (data)) {
					isVm = true;
					hypervisor = hypervisorList [j, 1];
					found = true;
				}
			}
		}

		/// <summary>
		/// The key's existence alone marks the machine as a VM with the given hypervisor;
		/// OpenSubKey returns null for a missing key, which leaves both values untouched.
		/// </summary>
		private static void ScanSpecRegKey (ref bool isVm, ref string hypervisor,
		                                   String key, String hypervisorName) {
			try {
				using (RegistryKey rk = Registry.LocalMachine.OpenSubKey (key)) {
					if (rk != null) {
						isVm = true;
						hypervisor = hypervisorName;
					}
				}
			} catch {
				logger.Trace ("Unable to find ({0}) key", key);
			}
		}

		/// <summary>
		/// Every drive is checked, so when several captions match, the last matching drive sets the
		/// hypervisor.
		/// </summary>
		private static void ScanDiskDrive (ref bool isVm, ref string hypervisor) {
			try {
				using (ManagementObjectSearcher mos = new ManagementObjectSearcher ("select * from Win32_DiskDrive")) {
					foreach (ManagementObject mo in mos.Get ()) {
						using (mo) {
							String caption = NodeInfo.GetWmiItemString (mo, "Caption");
							if (!String.IsNullOrWhiteSpace (caption) && !caption.Equals (NodeInfo.VALUE_NOT_FOUND_STRING)) {
								MatchHypervisor (ref isVm, ref hypervisor, caption);
							} else {
								logger.Trace ("Unable to get Disk Drive caption");
							}
						}
					}
				}
			} catch (Exception e) {
				logger.Error (NodeInfo.ERRORWMI);
				logger.DebugException (String.Empty, e);
			}
		}
	}
}
