/*
 * Binds a REP socket on a local port and shows this process's connections with netstat. It then
 * closes the handle reported by rep.FD directly through Winsock and runs netstat again so the two
 * listings can be compared.
 */
namespace MilaLia.Neutro.Agent.tests
{
	using System;
	using System.Runtime.InteropServices;

	class SpikeZMQWrongSocketHandler
	{
		/// <summary>
		/// Winsock closesocket returns 0 on success; the result is not checked here.
		/// </summary>
		[DllImport("ws2_32.dll", CharSet = CharSet.Unicode, SetLastError=true)]
		public static extern Int32 closesocket(IntPtr s);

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
			string address = "tcp://127.0.0.1:7777";

			using (ZMQ.Context context = new ZMQ.Context (1)) {
				using (ZMQ.Socket rep = context.Socket(ZMQ.SocketType.REP)) {
					rep.Bind(address);

					ExecNetstat();

					Console.WriteLine ("Now closing the socket using its handler");
					// This bypasses ZMQ, which still holds the socket when the using block later
					// disposes it.
					closesocket(rep.FD);

					ExecNetstat();
				}
			}
		}
	}
}
