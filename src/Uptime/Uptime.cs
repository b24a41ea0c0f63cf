/*
 * Prints how long the local machine and any process named NeutroAgent have been running, as chosen
 * by command-line options. Main handles each argument in turn and calls the matching report.
 * Unknown options print the help text, and running with no arguments prints both reports.
 */
using System;
using System.Diagnostics;

namespace MilaLia.Uptime
{
    internal class Uptime
    {
        private static void Main(string[] args)
        {
            if (args.Length > 0)
            {
                // Each argument is handled on its own, so mixed or repeated options print several
                // outputs in the order given. For example, "-h --system" prints the help and then
                // the system uptime.
                foreach (string opt in args)
                {
                    switch (opt)
                    {
                        case "--system":
                            GetSysUpTime();
                            break;
                        case "-system":
                            GetSysUpTime();
                            break;
                        case "--neutro":
                            GetNeutroUpTime();
                            break;
                        case "-neutro":
                            GetNeutroUpTime();
                            break;
                        // Invalid Option or 'Help'
                        case "--h":
                            GetHelp();
                            break;
                        case "-h":
                            GetHelp();
                            break;
                        default:
                            // Invalid Option
                            GetHelp();
                            break;
                    }
                }
            }
            else
            {
                // Defaults to system and neutro poll

                GetSysUpTime();
                GetNeutroUpTime();
            }
        }

        private static void GetHelp()
        {
            // Displays information 
            Console.WriteLine("Options:");
            Console.WriteLine("-h or --h             Print this help.");
            Console.WriteLine("--system or -system   Get System Uptime");
            Console.WriteLine("--neutro or -neutro   Get Neutro Uptime");
            Console.WriteLine(String.Empty);
        }

        /// <summary>
        /// Polls the localhost System Uptime.
        /// </summary>
        private static void GetSysUpTime()
        {
            TimeSpan upTime = new TimeSpan();
            using (var up = new PerformanceCounter("System", "System Up Time"))
            {
                // The first read of a performance counter can return 0, so the counter is read
                // once to prime it and only the second value is used.
                up.NextValue();
                upTime = TimeSpan.FromSeconds(up.NextValue());
            }
            // The TimeSpan components split the total, so 90061 seconds prints 1 days 1 hours 1
            // minutes 1 seconds.
            Console.WriteLine("System Uptime: \t\t{0} days {1} hours {2} minutes {3} seconds", upTime.Days, upTime.Hours, upTime.Minutes, upTime.Seconds);
        }

        /// <summary>
        /// Polls the localhost NeutroAgent uptime
        /// </summary>
        private static void GetNeutroUpTime()
        {
            // If no NeutroAgent process is found, the loop never runs and the report shows all
            // zeros.
            TimeSpan upTime = new TimeSpan();
            Process[] process = Process.GetProcessesByName("NeutroAgent");
            foreach (Process p in process)
            {
                var time = p.StartTime;
                // Each matching process overwrites upTime, so only the last process in the
                // returned array is reported.
                upTime = DateTime.Now - time;
            }

            Console.WriteLine("Neutro Agent Uptime: \t{0} days {1} hours {2} minutes {3} seconds", upTime.Days, upTime.Hours, upTime.Minutes, upTime.Seconds);
        }
    }
}
