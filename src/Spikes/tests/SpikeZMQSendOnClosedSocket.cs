/*
 * Connects a REQ socket to the first argument or a default endpoint and sends one ASCII string.
 * After Enter it sets Linger to 0 and disposes the socket, and after another Enter it calls Send
 * on the disposed socket to observe the outcome.
 */
namespace MilaLia.Neutro.Agent.tests
{
	using System;

	class SpikeZMQSendOnClosedSocket
	{
		/// <summary>
		/// Opens a separate cmd window listing the netstat lines that contain this process id.
		/// findstr matches substrings, so pid 12 also matches 1234.
		/// </summary>
		static void ExecNetstat(){
			int pid = System.Diagnostics.Process.GetCurrentProcess().Id;
			string netstatCmd = "netstat -aon | findstr "+pid+" && pause";

			Console.WriteLine ("Executing: " + netstatCmd);

			System.Diagnostics.Process.Start("cmd.exe", "/c "+netstatCmd);

			Console.WriteLine ("Hit a key to continue...");
			Console.ReadLine ();
		}

		public static void Main(string[] args)
		{
			using (ZMQ.Context context = new ZMQ.Context (1)) {
				using (ZMQ.Socket rep = context.Socket(ZMQ.SocketType.REQ)) {
					string repAddress = args.Length >= 1 ? args [0] : "tcp://192.168.1.34:5600";

					rep.Connect(repAddress);

					Console.WriteLine ("Sending data");

					// sending data
					rep.Send("Ciao MAster, how are you doing?", System.Text.Encoding.ASCII);

					Console.WriteLine("Closing the socket");
					Console.ReadLine();

					// Linger 0 drops any unsent messages at disposal instead of waiting for
					// delivery.
					rep.Linger = 0;
					rep.Dispose();

					Console.WriteLine("Sending data on closed socket");
					Console.ReadLine();

					rep.Send("blablabla", System.Text.Encoding.ASCII);
				}
			}
		}

	}
}
