using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using Xunit;

namespace MilaLia.Neutro.Tests
{
    /// <summary>
    /// NeutroAgent.exe hosted by mono-service, as the README starts it.
    /// </summary>
    public class AgentServiceTests
    {
        private const string LINK_LOCAL_ADDRESS = "169.254.77.1/32";

        /// <summary>Starts the agent as the README does: mono-service run by NeutroAgent, the mono runtime named after the service.</summary>
        internal static Process StartService(string binDir, StringBuilder output)
        {
            Process service = Programs.Start(Path.Combine(binDir, "NeutroAgent"), "/usr/lib/mono/4.5/mono-service.exe -l:" + Path.Combine(Path.GetTempPath(), "neutro-test-" + Guid.NewGuid() + ".lock") + " " + Path.Combine(binDir, "NeutroAgent.exe"));
            service.OutputDataReceived += (sender, e) => { lock (output) { output.AppendLine(e.Data); } };
            service.BeginOutputReadLine();
            WaitFor(output, "Starting TaskUpdater");
            return service;
        }

        private static void WaitFor(StringBuilder output, string text)
        {
            for (int i = 0; i < 300 && !output.ToString().Contains(text); i++)
            {
                Thread.Sleep(100);
            }
            Assert.Contains(text, output.ToString());
        }

        /// <summary>Adds then removes a link-local address on an interface of this host.</summary>
        private static void ChangeAddresses()
        {
            string nic = NetworkInterface.GetAllNetworkInterfaces().First(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback).Name;
            Process.Start("ip", "addr add " + LINK_LOCAL_ADDRESS + " dev " + nic).WaitForExit();
            Thread.Sleep(2000);
            Process.Start("ip", "addr del " + LINK_LOCAL_ADDRESS + " dev " + nic).WaitForExit();
        }

        [Fact]
        public void StopEndsTheThreadsAndTheProcessWhileAForcedAddressIgnoresNetworkChanges()
        {
            StringBuilder output = new StringBuilder();
            using (Process service = StartService(Programs.BinDir, output))
            {
                ChangeAddresses();
                Assert.False(service.HasExited);

                Process.Start("kill", "-TERM " + service.Id).WaitForExit();

                Assert.True(service.WaitForExit(30000));
                Assert.Contains("Agent to state (CLOSING)", output.ToString());
                Assert.Contains("MasterMessageReceiver terminated.", output.ToString());
            }
        }

        [Fact]
        public void NetworkChangeWhileAnnouncingEndsTheProcessWithCode1()
        {
            // The same agent with no forced IP address
            string binDir = Path.Combine(Path.GetTempPath(), "neutro-bin-" + Guid.NewGuid());
            Directory.CreateDirectory(binDir);
            foreach (string file in Directory.GetFiles(Programs.BinDir))
            {
                File.Copy(file, Path.Combine(binDir, Path.GetFileName(file)));
            }
            string configPath = Path.Combine(binDir, "NeutroAgent.exe.config");
            File.WriteAllText(configPath, File.ReadAllText(configPath).Replace("<value>127.0.0.1</value>", "<value />"));
            try
            {
                StringBuilder output = new StringBuilder();
                using (Process service = StartService(binDir, output))
                {
                    ChangeAddresses();

                    Assert.True(service.WaitForExit(10000));
                    Assert.Equal(1, service.ExitCode);
                    Assert.Contains("Detect a Network change when in ANNOUNCING state", output.ToString());
                }
            }
            finally
            {
                Directory.Delete(binDir, true);
            }
        }
    }
}
