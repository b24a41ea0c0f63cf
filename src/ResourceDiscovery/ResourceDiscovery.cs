/*
 * Prints sections of machine information drawn from NodeInfo, WinSessionsInfo and
 * VirtualizationInfo to the console. Main reads the arguments left to right and calls one section
 * printer per recognized flag. With no arguments it prints every section in a fixed order. Each
 * printer writes a bracketed header, tab-indented value lines and a closing blank line, so
 * sections stay separated in any order. The printers share no state, so they can be called in any
 * order or repeated.
 */
using System;
using System.Linq;
using MilaLia.Neutro.Agent;
using MilaLia.Neutro.Agent.Node;

namespace MilaLia.ResourceDiscovery
{
    class ResourceDiscovery
    {
        /// <summary>
        /// Arguments are handled one at a time and nothing is deduplicated, so "--cpu --cpu" prints
        /// the [CPU] section twice and "--os -x --gpu" prints OS, then the help text, then GPU.
        /// </summary>
        static void Main(string[] args)
        {
            if (args.Length > 0)
            {
                foreach (string arg in args)
                {
                    // Matching is exact and case-sensitive, so "--CPU" or "cpu" falls through to
                    // the default branch.
                    switch (arg)
                    {
                        case "--cpu":
                            GetCPU();
                            break;
                        case "-cpu":
                            GetCPU();
                            break;
                        case "--gpu":
                            GetGPU();
                            break;
                        case "-gpu":
                            GetGPU();
                            break;
                        case "--os":
                            GetOS();
                            break;
                        case "-os":
                            GetOS();
                            break;
                        case "--apps":
                            GetApps();
                            break;
                        case "-apps":
                            GetApps();
                            break;
                        case "--static":
                            GetStatic();
                            break;
                        case "-static":
                            GetStatic();
                            break;
                        case "--dynamic":
                            GetDynamic();
                            break;
                        case "-dynamic":
                            GetDynamic();
                            break;
                        case "--h":
                            GetHelp();
                            break;
                        case "-h":
                            GetHelp();
                            break;
                        // An unrecognized argument prints the help text but does not stop the
                        // loop, so later valid flags still run.
                        default:
                            GetHelp();
                            break;
                    }
                }

            }
            else
            {
                // With no arguments every section runs in this order and the help text is not
                // printed.
                GetCPU();
                GetGPU();
                GetOS();
                GetApps();
                GetStatic();
                GetDynamic();
            }

        }


        /// <summary>
        /// Prints the list of accepted flags; the text only informs the user and has no effect on
        /// how Main parses arguments.
        /// </summary>
        private static void GetHelp()
        {
            Console.WriteLine("Options:");
            Console.WriteLine("-h or --h             Print this help.");
            Console.WriteLine("--cpu or -cpu         Get CPU info");
            Console.WriteLine("--gpu or -gpu         Get GPU info");
            Console.WriteLine("--os or -os           Get OS info");
            Console.WriteLine("--apps or -apps       Get installed Applications");
            Console.WriteLine("--static or -static   Get static info");
            Console.WriteLine("--dynamic or dynamic  Get dynamic info");
            Console.WriteLine(string.Empty);
        }

        /// <summary>
        /// Every value is read when this runs, so two calls can print different numbers. The
        /// session list is fetched once and used for both the count and the comma-joined names, so
        /// the two lines describe the same snapshot.
        /// </summary>
        private static void GetDynamic()
        {
            Console.WriteLine("[DYNAMIC]");
            //CPU load %
            Console.WriteLine("\tCPU load % ({0})", NodeInfo.GetCPUload());
            //Free RAM
            Console.WriteLine("\tAvailable RAM MB ({0})", NodeInfo.GetAvailableRAM());
            //Free memory on SWAP
            Console.WriteLine("\tAvailable SWAP MB ({0})", NodeInfo.GetAvailableSWP());
            //logged-in users
            var sessions = WinSessionsInfo.GetSessions();
            //windows sessions number
            Console.WriteLine("\tNumber of logged user ({0})", sessions.Count);
            //windows session name
            Console.WriteLine("\tWindows sessions ({0})", string.Join(", ", sessions));
            //paging file usage %
            Console.WriteLine("\tPaging file usage % ({0})", NodeInfo.GetPageFile());

            Console.WriteLine(string.Empty);
        }

        /// <summary>
        /// Bitness, CPU clock and CPU number come back as sequences, and each item gets its own
        /// line. Cores, total RAM and total swap are single values.
        /// </summary>
        private static void GetStatic()
        {
            Console.WriteLine("[STATIC]");
            // Bitness
            foreach (var bitness in NodeInfo.GetBitness())
            {
                Console.WriteLine("\tBitness ({0})", bitness);
            }
            //CPU Clock MHz
            foreach (var cpuClock in NodeInfo.GetCPUclock())
            {
                Console.WriteLine("\tCPU clock MHz ({0})", cpuClock);
            }
            //CPU Cores
            Console.WriteLine("\tCPU cores number ({0})", NodeInfo.GetCPUcores().ToString());
            //CPU number
            foreach (var cpuNum in NodeInfo.GetCPUnum())
            {
                Console.WriteLine("\tCPU number ({0})", cpuNum);
            }
            //Total RAM
            Console.WriteLine("\tTotal RAM MB ({0})", NodeInfo.GetTotalRAM().ToString());
            //Total Memory on SWAP
            Console.WriteLine("\tTotal SWAP MB ({0})", NodeInfo.GetTotalSWP().ToString());
            //info about virtual machine
            Console.WriteLine("\tis VM ({0})", VirtualizationInfo.GetVirtualizationInfo()[0]);
            // The first element of the virtualization result is printed as the VM flag, and the
            // second as the hypervisor name. The hypervisor line is skipped when that second
            // element is null, empty or whitespace. Each index read calls GetVirtualizationInfo
            // again rather than reusing one result.
            if (!string.IsNullOrWhiteSpace(VirtualizationInfo.GetVirtualizationInfo()[1]))
            {
                Console.WriteLine("\tHypervisor ({0})", VirtualizationInfo.GetVirtualizationInfo()[1]);
            }

            Console.WriteLine(string.Empty);
        }

        /// <summary>
        /// Each string from GetApplications is printed on its own tab-indented line. An empty
        /// result leaves just the header and the blank line.
        /// </summary>
        private static void GetApps()
        {
            Console.WriteLine("[APPLICATIONS]");
            foreach (string os in NodeInfo.GetApplications())
            {
                Console.WriteLine("\t" + os);
            }

            Console.WriteLine(string.Empty);
        }

        private static void GetOS()
        {
            Console.WriteLine("[OS]");
            foreach (string os in NodeInfo.GetOS())
            {
                Console.WriteLine("\t" + os);
            }

            Console.WriteLine(string.Empty);
        }

        /// <summary>
        /// Prints one caption line per video controller returned, so a machine with two adapters
        /// gets two lines.
        /// </summary>
        private static void GetGPU()
        {
            Console.WriteLine("[GPU]");
            //Video gpu
            foreach (var gpu in NodeInfo.GetVideoController())
            {
                Console.WriteLine("\t" + gpu.GetCaption());
            }

            Console.WriteLine(string.Empty);
        }

        /// <summary>
        /// Prints each CPU name string on its own line, in the order NodeInfo.GetCPUName returns
        /// them.
        /// </summary>
        private static void GetCPU()
        {
            Console.WriteLine("[CPU]");
            //CPU
            foreach (string cpuName in NodeInfo.GetCPUName())
            {
                Console.WriteLine("\t" + cpuName);
            }

            Console.WriteLine(string.Empty);
        }

      


    }

 
}
