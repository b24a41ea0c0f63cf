using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace MilaLia.Neutro.Tests
{
    /// <summary>
    /// ResourceDiscovery, Uptime and PusherProtobuf, started as the README says.
    /// </summary>
    public class ProgramsTests
    {
        private static readonly string[] SECTIONS = { "[CPU]", "[GPU]", "[OS]", "[APPLICATIONS]", "[STATIC]", "[DYNAMIC]" };

        private static int[] IndexesOf(string output, string[] texts)
        {
            return texts.Select(t => output.IndexOf(t, StringComparison.Ordinal)).ToArray();
        }

        [Fact]
        public void ResourceDiscoveryPrintsTheSectionOfEachOption()
        {
            string output = Programs.Mono("ResourceDiscovery.exe", "--cpu -gpu --os -apps --static -dynamic");

            int[] indexes = IndexesOf(output, SECTIONS);
            Assert.DoesNotContain(-1, indexes);
            Assert.Equal(indexes.OrderBy(i => i), indexes);
            Assert.Contains(" Family ", output); // the CPU caption, read after the name from the same WMI object
            Assert.Contains("Total RAM MB (", output);
            Assert.Contains("is VM (", output);
            Assert.Contains("Number of logged user (", output);
        }

        [Fact]
        public void ResourceDiscoveryWithoutOptionPrintsAllSections()
        {
            Assert.DoesNotContain(-1, IndexesOf(Programs.Mono("ResourceDiscovery.exe", ""), SECTIONS));
        }

        [Fact]
        public void ResourceDiscoveryPrintsTheHelpForHAndUnknownOptions()
        {
            string output = Programs.Mono("ResourceDiscovery.exe", "-h --h --bogus");

            Assert.Equal(3, Regex.Matches(output, "Options:").Count);
            Assert.DoesNotContain("[CPU]", output);
        }

        [Fact]
        public void ResourceDiscoveryListsTheApplicationsOfTheUninstallKeys()
        {
            const string key = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\NeutroTestApp";
            using (RegistryKey app = Registry.LocalMachine.CreateSubKey(key))
            {
                app.SetValue("DisplayName", "Neutro Test App");
                app.SetValue("DisplayVersion", "1.2.3");
            }
            try
            {
                Assert.Contains("\tNeutro Test App 1.2.3", Programs.Mono("ResourceDiscovery.exe", "--apps"));
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(key);
            }
        }

        private static TimeSpan ParseUptime(string output, string label)
        {
            Match m = Regex.Match(output, label + @":\s+(\d+) days (\d+) hours (\d+) minutes (\d+) seconds");
            Assert.True(m.Success, output);
            return new TimeSpan(int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value), int.Parse(m.Groups[3].Value), int.Parse(m.Groups[4].Value));
        }

        [Fact]
        public void UptimeSystemPrintsTheHostUptime()
        {
            double seconds = double.Parse(File.ReadAllText("/proc/uptime").Split(' ')[0], System.Globalization.CultureInfo.InvariantCulture);

            TimeSpan uptime = ParseUptime(Programs.Mono("Uptime.exe", "--system"), "System Uptime");

            Assert.InRange(uptime.TotalSeconds, seconds - 5, seconds + 30);
        }

        [Fact]
        public void UptimeNeutroPrintsTheUptimeOfTheAgentStartedAsTheReadmeSays()
        {
            using (Process agent = AgentServiceTests.StartService(Programs.BinDir, new StringBuilder()))
            {
                Thread.Sleep(2500);
                try
                {
                    string output = Programs.Mono("Uptime.exe", "--neutro");

                    Assert.InRange(ParseUptime(output, "Neutro Agent Uptime").TotalSeconds, 2, 60);
                    Assert.DoesNotContain("System Uptime", output);
                }
                finally
                {
                    Process.Start("kill", "-TERM " + agent.Id).WaitForExit();
                    agent.WaitForExit(30000);
                }
            }
        }

        [Fact]
        public void UptimeWithoutOptionPrintsBothAndHelpForOtherOptions()
        {
            string all = Programs.Mono("Uptime.exe", "");
            string help = Programs.Mono("Uptime.exe", "-h --bogus");

            Assert.Contains("System Uptime:", all);
            Assert.Contains("Neutro Agent Uptime:", all);
            Assert.Equal(2, Regex.Matches(help, "Options:").Count);
        }

        [Fact]
        public void PusherProtobufPushesItsNodeMessagesToThePuller()
        {
            string output = Programs.Mono("Spikes.exe", "tcp://127.0.0.1:20021,tcp://127.0.0.1:20022,tcp://127.0.0.1:20023 2 3 100 1", "\n");

            Assert.Equal(3, Regex.Matches(output, @"received message \(\d+\) of length \(\d+\): type\(HOSTUPDATE\)").Count);
            Assert.Contains("Server threads received (3) messages", output);
            Assert.EndsWith("Closing...", output.Trim());
            Assert.Contains("for host nr(1)", output);
        }
    }
}
