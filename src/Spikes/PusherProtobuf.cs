/*
 * Spike that pushes protobuf-encoded HOSTUPDATE NodeMessages over ZMQ PUSH sockets. Main reads
 * endpoints and counts from the command line and creates one PUSH socket per thread, connected to
 * every endpoint. It hands each socket to a thread running ThreadBodyNoBlockNoPoller, which owns
 * and disposes it. Each thread builds one message per iteration with BuildMessage, tagged with a
 * host index and the loop counter, and sleeps between sends. After Enter, a PullerProtobuf is
 * started on the same context and endpoints, and Main joins it and then every sender before the
 * shared context is disposed.
 */
namespace MilaLia.Neutro.Agent
{

	using NodeMessage = MilaLia.Neutro.Resources.Protobuf.NodeMessage;
	using NodeMessageType = MilaLia.Neutro.Resources.Protobuf.NodeMessageType;

	using Host = MilaLia.Neutro.Resources.Protobuf.Host;

	using System;
	using System.IO;
	using System.Net;
	using System.Linq;
	using System.Threading;

	using Serializer = ProtoBuf.Serializer;

	using System.Collections.Generic;

	using ZMQ;

	internal class PusherProtobuf
	{
		/// <summary>
		/// This is only the starting capacity of the serialization buffer. MemoryStream grows past
		/// it, and ToArray returns just the bytes written, so larger messages are not cut.
		/// </summary>
		private static int MAX_MESSAGE_SIZE = 2048;
		/// <summary>
		/// NowMSec subtracts this from DateTime.Now, so its count is local wall-clock milliseconds
		/// since this base. It differs from a UTC-based count by the local time zone offset.
		/// </summary>
		private static DateTime BEGIN_DATE = new DateTime(1970,1,1);

		private int numSends;
		private int numHosts;
		private int sleepTime;

		/// <summary>
		/// Shared by Main and every sender socket. It is assigned in Main's using block and
		/// disposed only after all threads have been joined.
		/// </summary>
		private static ZMQ.Context context;

		private PusherProtobuf (int numSends, int numHosts, int sleepTime)
		{
			this.numSends = numSends;
			this.numHosts = numHosts;
			this.sleepTime = sleepTime;
		}

		private string GetHostname()
		{
			return Dns.GetHostName();
		}

		private string GetIpAddress(string hostname)
		{
			IPHostEntry ipEntry = Dns.GetHostEntry(hostname);
			IPAddress[] ipAddrTwo = ipEntry.AddressList;

			// Returns the first entry of the resolved address list, which can be IPv4 or IPv6
			// depending on resolver order. An empty list throws IndexOutOfRangeException.
			return ipAddrTwo[0].ToString();
		}

		private long NowMSec(){
			return (long) (DateTime.Now - BEGIN_DATE).TotalMilliseconds;
		}

		/// <summary>
		/// Uses a null prefix and timestamp 0. Concatenating null yields an empty string, so a
		/// machine named node1 produces the host name "node1-".
		/// </summary>
		private byte[] BuildMessage()
		{
			long currentTime = 0;
			return BuildMessage(null, currentTime);
		}

		/// <summary>
		/// Serializes one HOSTUPDATE NodeMessage whose Host name is the machine name plus "-" and
		/// the prefix, with a single address from GetIpAddress. The same name string is set as
		/// HostName. Name and address are resolved again on every call.
		/// </summary>
		private byte[] BuildMessage(string prefix, long timestamp){
			NodeMessage message = new NodeMessage ();
			message.MessageType = NodeMessageType.HOSTUPDATE;
			message.Timestamp = timestamp;

			Host host = new Host ();
			string hostName = GetHostname ();
			host.Name = hostName + "-" + prefix;
			host.NetworkAddresses.Add (GetIpAddress(hostName));

			message.Host = host;
			message.HostName = host.Name;

			MemoryStream stream = new MemoryStream (MAX_MESSAGE_SIZE);
			Serializer.Serialize<NodeMessage> (stream, message);

			return stream.ToArray ();
		}

		void ThreadBody (object socket)
		{
			if (!(socket is ZMQ.Socket)) {
				// Object passed will always have the correct type so this check is useless
				// in actual production code
				return;
			}

			ZMQ.Socket pushSocket = (ZMQ.Socket) socket;

			using (pushSocket) {
				// Waits a random 0 to 2*sleepTime-1 ms before the first send, which spreads the
				// start of threads launched together. With sleepTime 1000 the delay falls in
				// 0..1999 ms.
				Random random = new Random (DateTime.Now.Millisecond);
				Thread.Sleep (random.Next(2 * sleepTime));

				for (int counter = 0; counter < numSends; counter++) {
					// Cycles host indices: with numHosts 3, counters 0..4 give prefixes 0,1,2,0,1.
					// A numHosts of 0 throws DivideByZeroException here.
					string prefix = "" + (counter % numHosts);

					// The timestamp is the send counter, not clock time, so a receiver sees
					// 0,1,2,... from each thread.
					long timestamp = counter;
					byte[] protobufedMessage = BuildMessage (prefix, timestamp);

					Console.WriteLine ("Thread ({0}) sending message ({3}) of length ({1}) for host nr({2}), timestamp({4})", 
						Thread.CurrentThread.Name, protobufedMessage.Length, prefix, counter, timestamp);

					// Send is called with no flags, so any waiting for a peer happens inside this
					// call.
					pushSocket.Send (protobufedMessage);
					Console.WriteLine ("Thread ({0}), message ({1}) sent.", 
						Thread.CurrentThread.Name, counter);

					Thread.Sleep (sleepTime);
				}
			}
		}

		void ThreadBodyWithPoller (object socket)
		{
			if (!(socket is ZMQ.Socket)) {
				// Object passed will always have the correct type so this check is useless
				// in actual production code
				return;
			}

			ZMQ.Socket pushSocket = (ZMQ.Socket) socket;
			using (pushSocket) {
				Random random = new Random (DateTime.Now.Millisecond);
				Thread.Sleep (random.Next(2 * sleepTime));

				// A single-entry poll set watching POLLOUT, built once and reused on every
				// iteration.
				PollItem[] pollItem = new PollItem[1];
				pollItem[0] = pushSocket.CreatePollItem(IOMultiPlex.POLLOUT);

				for (int counter = 0; counter < numSends; counter++) {
					string prefix = "" + (counter % numHosts);

					long timestamp = counter;
					byte[] protobufedMessage = BuildMessage (prefix, timestamp);

					Console.WriteLine ("Thread ({0}) sending message ({3}) of length ({1}) for host nr({2}), timestamp({4})", 
						Thread.CurrentThread.Name, protobufedMessage.Length, prefix, counter, timestamp);

					pushSocket.Send (protobufedMessage);
					Console.WriteLine ("Thread ({0}), message ({1}) sent.", 
						Thread.CurrentThread.Name, counter);

					Console.WriteLine ("Polling");
					// Timeout 0 makes the poll return at once; it only samples whether the socket
					// can take another message after this send.
					Context.Poller (pollItem, 0);
					Console.WriteLine ("Polled");

					if (!pollItem[0].CheckEvent(IOMultiPlex.POLLOUT)) {
						Console.WriteLine ("Cannot send anymore on the current endpoint!");
					}

					// Checks the same readiness a second way, through the socket's Events option.
					// Both checks only log and never stop the loop.
					if (!pushSocket.Events.Contains(IOMultiPlex.POLLOUT)) {
						Console.WriteLine ("pushSocket.Events: Cannot send anymore on the current endpoint!");
					}

					Thread.Sleep (sleepTime);
				}
			}
		}

		void ThreadBodyNoBlockNoPoller (object socket)
		{
			if (!(socket is ZMQ.Socket)) {
				// Object passed will always have the correct type so this check is useless
				// in actual production code
				return;
			}

			ZMQ.Socket pushSocket = (ZMQ.Socket) socket;

			using (pushSocket) {
				Random random = new Random (DateTime.Now.Millisecond);
				Thread.Sleep (random.Next (2 * sleepTime));

				int counter = 0;
				// counter advances only after a successful send. The loop therefore rebuilds and
				// retries the current message, sleeping sleepTime between attempts, until numSends
				// messages have actually gone out.
				while (counter < numSends) {
					string prefix = "" + (counter % numHosts);

					long timestamp = counter;
					byte[] protobufedMessage = BuildMessage (prefix, timestamp);

					// Sends only when the socket reports POLLOUT, which keeps Send from waiting on
					// a full queue.
					if(pushSocket.Events.Contains(IOMultiPlex.POLLOUT)) {
						Console.WriteLine ("Thread ({0}) sending message ({3}) of length ({1}) for host nr({2}), timestamp({4})", 
							Thread.CurrentThread.Name, protobufedMessage.Length, prefix, counter, timestamp);

						pushSocket.Send (protobufedMessage);
						Console.WriteLine ("Thread ({0}), message ({1}) sent.", 
							Thread.CurrentThread.Name, counter);

						counter++;
					}
					else {
						Console.WriteLine ("pushSocket.Events: Cannot send anymore on the current endpoints!");
					}

					Thread.Sleep (sleepTime);
				}
			}
		}

		static void Main (string[] args)
		{
			string[] endpoints = {
				"tcp://192.168.2.232:20001",
				"tcp://192.168.2.232:20002",
				"tcp://192.168.2.232:20003"
			};
				
			// These defaults hold when the matching argument is absent.
			int numSends = 10;
			int numHosts = 1;
			int numThreads = 1;
			int sleepTime = 1000;

			// Positional arguments are: comma-separated endpoints, numHosts, numSends, sleepTime,
			// numThreads. A present but non-numeric argument makes TryParse write 0, which
			// replaces the default instead of keeping it.
			if (args.Length >= 1) {
				endpoints = args [0].Split (',');
			}
			if (args.Length >= 2) {
				int.TryParse (args [1], out numHosts);
			}
			if (args.Length >= 3) {
				int.TryParse (args [2], out numSends);
			}
			if (args.Length >= 4) {
				int.TryParse (args [3], out sleepTime);
			}
			if (args.Length >= 5) {
				int.TryParse (args [4], out numThreads);
			}

			PusherProtobuf sock = new PusherProtobuf (numSends, numHosts, sleepTime);

			// The context uses one I/O thread. It is disposed at the end of this block, after the
			// threads have closed their sockets.
			using (context = new ZMQ.Context (1)) {
				List<Thread> clients = new List<Thread>();

				for (int counter = 0; counter < numThreads; counter++) {

					// Notice that also setting up endpoint differ if using
					// .Connect or .Bind: it looks like that only Connect prevents
					// the Socket.Send API to block the calling thread.

					ZMQ.Socket socket = context.Socket(ZMQ.SocketType.PUSH);

					// HWM 1 keeps the outgoing queue at one message, so POLLOUT drops as soon as
					// peers stop reading. Linger 1000 gives unsent messages up to one second at
					// disposal.
					socket.HWM = 1;
					socket.Linger = 1000;

					// Connecting to every endpoint lets PUSH spread messages round-robin among
					// whichever peers are connected.
					foreach (string ep in endpoints) {
						socket.Connect (ep);
					}

					Thread t = new Thread (new ParameterizedThreadStart (sock.ThreadBodyNoBlockNoPoller));
					t.Name = "Thread-" + counter;
					clients.Add (t);
					// The socket is passed as the thread argument, and the thread disposes it, so
					// Main must not use it afterwards.
					t.Start (socket);
				}

				Console.WriteLine ("Hit return to start the Server threads");
				Console.ReadLine ();

				// Receivers start only after Enter; until then, sender threads may already be
				// running against endpoints that have no peer.
				PullerProtobuf server = new PullerProtobuf (context, 1, endpoints);
				server.Join ();

				// wait for finishing delivery of all messages
				foreach(Thread t in clients){
					// Joining each sender keeps the context alive until every thread has finished
					// and disposed its socket.
					t.Join ();
				}
			}
		
			Console.WriteLine ("Closing...");
		}
	}

}
