using System;
using System.Diagnostics;
using System.IO;
using System.Collections.Generic;
using MilaLia.Neutro.Master.Protobuf;
using MilaLia.Neutro.Resources.Protobuf;
using ProtoBuf;
using Xunit;
using ZMQ;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MilaLia.Neutro.Tests
{
    /// <summary>
    /// The programs built into bin/, started as the README says.
    /// </summary>
    internal static class Programs
    {
        internal static readonly string BinDir = Path.GetDirectoryName(typeof(Programs).Assembly.Location);

        static Programs()
        {
            // The agent's batch scripts run in the cmd.exe stand-in of bin/, found in the PATH (and not in the current directory, as the README says)
            Environment.SetEnvironmentVariable("PATH", BinDir + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            Environment.CurrentDirectory = Path.GetTempPath();
        }

        internal static Process Start(string program, string arguments, string stdin = null)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(program, arguments)
            {
                UseShellExecute = false,
                WorkingDirectory = BinDir,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            Process process = Process.Start(startInfo);
            if (stdin != null)
            {
                process.StandardInput.Write(stdin);
                process.StandardInput.Close();
            }
            return process;
        }

        /// <summary>Runs mono on an exe of bin/ and returns its standard output.</summary>
        internal static string Mono(string exe, string arguments, string stdin = "")
        {
            using (Process process = Start("mono", Path.Combine(BinDir, exe) + " " + arguments, stdin))
            {
                string output = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(60000), exe + " did not end");
                Assert.True(process.ExitCode == 0, exe + " failed: " + process.StandardError.ReadToEnd());
                return output;
            }
        }
    }

    /// <summary>
    /// The test plays the Neutro master: it pulls what the agent pushes and sends it requests.
    /// </summary>
    internal sealed class TestMaster : IDisposable
    {
        private readonly Context context = new Context(1);
        private Socket pull;

        internal TestMaster()
        {
            Up();
        }

        /// <summary>Closes the pull socket, as a master that is down; Up binds it again.</summary>
        internal void Down()
        {
            pull.Dispose();
        }

        internal void Up()
        {
            pull = context.Socket(SocketType.PULL);
            pull.Bind("tcp://*:20001");
        }

        internal NodeMessage Receive(NodeMessageType type, int timeoutMs = 15000)
        {
            DateTime deadline = DateTime.Now.AddMilliseconds(timeoutMs);
            while (DateTime.Now < deadline)
            {
                byte[] message = pull.Recv(SendRecvOpt.NOBLOCK);
                if (message == null)
                {
                    System.Threading.Thread.Sleep(50);
                    continue;
                }
                NodeMessage nodeMessage = Serializer.Deserialize<NodeMessage>(new MemoryStream(message));
                if (nodeMessage.MessageType == type)
                {
                    return nodeMessage;
                }
            }
            throw new TimeoutException("No " + type + " message from the agent");
        }

        internal MasterMessageResponse Request(MasterMessageRequest request, int timeoutMs = 30000)
        {
            using (Socket req = context.Socket(SocketType.REQ))
            {
                req.Linger = 0;
                req.Connect("tcp://localhost:20000");
                MemoryStream stream = new MemoryStream();
                Serializer.Serialize(stream, request);
                req.Send(stream.ToArray());
                DateTime deadline = DateTime.Now.AddMilliseconds(timeoutMs);
                byte[] response;
                while ((response = req.Recv(SendRecvOpt.NOBLOCK)) == null)
                {
                    if (DateTime.Now > deadline)
                    {
                        throw new TimeoutException("No response to " + request.RequestType);
                    }
                    System.Threading.Thread.Sleep(20);
                }
                return Serializer.Deserialize<MasterMessageResponse>(new MemoryStream(response));
            }
        }

        public void Dispose()
        {
            pull.Dispose();
            context.Dispose();
        }
    }
}
