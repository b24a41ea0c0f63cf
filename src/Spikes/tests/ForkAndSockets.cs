/*
 * Experiments with handle inheritance when launching a child process next to a bound ZMQ socket.
 * Main binds a REP socket, prints its FD and reads the real OS socket handle from the console. It
 * then clears that handle's inherit flag with SetHandleInformation, launches a batch script
 * through ForkProcess, and waits for Enter before disposing the socket. ForkProcess runs the
 * script via cmd.exe with standard input redirected and closes that input after a pause. Both
 * launch helpers attach OnExitHandler to report when the child ends.
 */
namespace MilaLia.Neutro.Agent.tests
{
	using System;
	using System.Threading;
	using System.Diagnostics;
	using System.Runtime.InteropServices;

	class ForkAndSockets
	{
		/// <summary>
		/// The values match the Win32 HANDLE_FLAG_INHERIT and HANDLE_FLAG_PROTECT_FROM_CLOSE bits.
		/// NOP is the empty flag set, used to clear bits.
		/// </summary>
		[Flags()]
		private enum HANDLE_FLAGS : int
		{
			NOP  = 0,
			INHERIT       = 1,
			PROTECT_FROM_CLOSE = 2
		}

		/// <summary>
		/// Sets the bits selected by dwMask to the values in dwFlags. On failure it returns false,
		/// and because SetLastError is true the error can be read through
		/// Marshal.GetLastWin32Error.
		/// </summary>
		[DllImport("kernel32.dll", SetLastError=true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		private static extern bool SetHandleInformation(IntPtr hObject, HANDLE_FLAGS dwMask, HANDLE_FLAGS dwFlags);

		internal ForkAndSockets ()
		{

		}

		internal Process ForkProcess (string batchScript)
		{
			string workingDir = Environment.ExpandEnvironmentVariables ("%HOMEDRIVE%%HOMEPATH%");
			string stdoutRedirection = "\"" + workingDir + @"\stdout.txt" + "\"";
			string stderrRedirection = "\"" + workingDir + @"\stderr.txt" + "\"";

			Console.WriteLine ("WorkingDir ({0}) - BatchScript ({1})", workingDir, batchScript);

			// cmd /c runs the script and then exits. The quotes keep a path containing spaces as
			// one argument.
			ProcessStartInfo processInfo = new ProcessStartInfo ("cmd.exe", "/c \"" + batchScript + "\"");
			processInfo.CreateNoWindow = true;
			// UseShellExecute must be false for standard input redirection to be allowed.
			processInfo.UseShellExecute = false;
			processInfo.WorkingDirectory = workingDir;

			processInfo.RedirectStandardError = false;
			processInfo.RedirectStandardOutput = false;
			processInfo.RedirectStandardInput = true;

			Process processInst = new Process ();
			processInst.StartInfo = processInfo;
			// Without EnableRaisingEvents the Exited event is never raised.
			processInst.EnableRaisingEvents = true;
			processInst.Exited += new EventHandler (OnExitHandler);

			// START PROCESS!!!!
			Console.WriteLine ("Running the script ...");
			processInst.Start ();

			Console.WriteLine ("process.Handle (after start):" + processInst.Handle);

			Console.WriteLine ("Sleeping 5s before closing standard input...");
			Thread.Sleep (3000);
			// Closing the redirected input gives the script end-of-file, so a command waiting for
			// a keypress or an input line returns instead of blocking.
			processInst.StandardInput.Close ();
			Console.WriteLine ("standard input closed");

			return processInst;
		}

		private void ForkProcessUseShell (string batchScript)
		{
			string workingDir = Environment.ExpandEnvironmentVariables ("%HOMEDRIVE%%HOMEPATH%");
			string stdoutRedirection = "\"" + workingDir + @"\stdout.txt" + "\"";
			string stderrRedirection = "\"" + workingDir + @"\stderr.txt" + "\"";

			Console.WriteLine ("WorkingDir ({0}) - BatchScript ({1})", workingDir, batchScript);

			// The script path itself is opened through the shell with a hidden window. No streams
			// are redirected here, as shell execution cannot redirect them.
			ProcessStartInfo processInfo = new ProcessStartInfo (batchScript);
			processInfo.CreateNoWindow = true;
			processInfo.UseShellExecute = true;
			processInfo.WindowStyle = ProcessWindowStyle.Hidden;
			processInfo.WorkingDirectory = workingDir;

			processInfo.RedirectStandardError = false;
			processInfo.RedirectStandardOutput = false;

			Process processInst = new Process ();
			processInst.StartInfo = processInfo;
			processInst.EnableRaisingEvents = true;
			processInst.Exited += new EventHandler (OnExitHandler);

			// START PROCESS!!!!
			Console.WriteLine ("Running the script ...");
			processInst.Start ();
		}

		private static void OnExitHandler(Object sender, EventArgs eventArgs)
		{
			Console.WriteLine ("=====> Ho finito!!");
		}

		public static void Main(string[] args)
		{
			string address = "tcp://127.0.0.1:7777";
			ForkAndSockets fork = new ForkAndSockets ();

			using (ZMQ.Context context = new ZMQ.Context (1)) {
				using (ZMQ.Socket rep = context.Socket(ZMQ.SocketType.REP)) {
					//When you bind, you are binding to a local network interface. 
					//The address in the bind() call should be one of this machine's network addresses.
					//The "*" is a wildcard that indicates "bind to everything on this machine".
					Console.WriteLine("Binding to address: " + address);
					rep.Bind(address);

					Console.WriteLine ("socket.FD {0} 0x{1:X}", rep.FD, (int) (IntPtr) rep.FD);
					Console.WriteLine ("socket.GetSockOpt(SocketOpt.FD) {0}", rep.GetSockOpt(ZMQ.SocketOpt.FD));
					Console.Write ("Socket.FD is not of the socket where it's listening!! \n Actual socket.FD: ");
					// The handle is typed as a decimal number; Int32.Parse throws on anything
					// else.
					int actualSocket = Int32.Parse(Console.ReadLine());


					// Mask INHERIT with flags NOP clears only the inherit bit, so a child started
					// afterwards does not inherit this handle. The result is only printed.
					bool unused = ForkAndSockets.SetHandleInformation(new IntPtr(actualSocket), HANDLE_FLAGS.INHERIT, HANDLE_FLAGS.NOP);
					Console.WriteLine ("SetHandleInformation: " + unused);

					// Uses the first argument as the script path when one is given, otherwise a
					// fixed default.
					fork.ForkProcess (args.Length >= 1 ? args [0] : "C:\\Documents and Settings\\operator\\task_name2_wrapper.bat");

					Console.WriteLine("Hit a key to terminate the main program...");
					Console.ReadLine();

					// Disposes the socket explicitly before the using block ends, and the block
					// then disposes it again.
					rep.Dispose();
				}
			}
		}
	}
}
