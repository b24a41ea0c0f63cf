namespace MilaLia.Neutro.Agent
{

	using NodeMessage = MilaLia.Neutro.Resources.Protobuf.NodeMessage;

	using System;
	using System.IO;
	using System.Threading;

	using Serializer = ProtoBuf.Serializer;

	using System.Collections.Generic;

	using ZMQ;

	/// <summary>
	/// Server side of PusherProtobuf: threads that bind PULL sockets to the pusher's endpoints
	/// (each endpoint to one thread), receive the pushed NodeMessages (one per frame) and print them.
	/// The threads end when the sends are drained: no message for IDLE_TIMEOUT_MS after one arrived,
	/// or none at all within FIRST_MESSAGE_TIMEOUT_MS.
	/// </summary>
	internal class PullerProtobuf
	{
		private static int IDLE_TIMEOUT_MS = 5000;
		private static int FIRST_MESSAGE_TIMEOUT_MS = 30000;
		private static long POLL_TIMEOUT_USEC = 100000;

		private ZMQ.Context context;
		private List<Thread> servers = new List<Thread> ();

		private object sync = new object ();
		private int numReceived = 0;
		private DateTime started;
		private DateTime lastReceived;

		internal PullerProtobuf (ZMQ.Context context, int numThreads, string[] endpoints)
		{
			this.context = context;
			started = DateTime.Now;

			for (int counter = 0; counter < numThreads; counter++) {
				List<string> addresses = new List<string> ();
				for (int index = counter; index < endpoints.Length; index += numThreads) {
					addresses.Add (BindAddress (endpoints [index]));
				}

				Thread t = new Thread (new ParameterizedThreadStart (ThreadBody));
				t.Name = "Server-" + counter;
				servers.Add (t);
				t.Start (addresses);
			}
		}

		/// <summary>tcp://host:port -> tcp://*:port</summary>
		private static string BindAddress (string endpoint)
		{
			return "tcp://*:" + endpoint.Substring (endpoint.LastIndexOf (':') + 1);
		}

		internal int NumReceived {
			get {
				lock (sync) {
					return numReceived;
				}
			}
		}

		/// <summary>
		/// Waits for all the server threads to end.
		/// </summary>
		internal void Join ()
		{
			foreach (Thread t in servers) {
				t.Join ();
			}
			Console.WriteLine ("Server threads received ({0}) messages", NumReceived);
		}

		private bool IsDrained ()
		{
			lock (sync) {
				if (numReceived == 0) {
					return (DateTime.Now - started).TotalMilliseconds >= FIRST_MESSAGE_TIMEOUT_MS;
				}
				return (DateTime.Now - lastReceived).TotalMilliseconds >= IDLE_TIMEOUT_MS;
			}
		}

		private void PrintMessage (byte[] frame)
		{
			int number;
			lock (sync) {
				number = numReceived++;
				lastReceived = DateTime.Now;
			}

			try {
				NodeMessage message = Serializer.Deserialize<NodeMessage> (new MemoryStream (frame));
				string addresses = message.Host == null ? "" : string.Join (", ", message.Host.NetworkAddresses);

				Console.WriteLine ("Thread ({0}) received message ({1}) of length ({2}): type({3}), host name({4}), timestamp({5}), host addresses({6})",
					Thread.CurrentThread.Name, number, frame.Length, message.MessageType, message.HostName, message.Timestamp, addresses);
			}
			catch (Exception e) {
				Console.WriteLine ("Thread ({0}) received message ({1}) of length ({2}) that is not a NodeMessage: {3}",
					Thread.CurrentThread.Name, number, frame.Length, e.Message);
			}
		}

		void ThreadBody (object addresses)
		{
			List<string> bindAddresses = (List<string>) addresses;
			if (bindAddresses.Count == 0) {
				return;
			}

			using (ZMQ.Socket pullSocket = context.Socket (ZMQ.SocketType.PULL)) {
				foreach (string address in bindAddresses) {
					Console.WriteLine ("Thread ({0}) binding to ({1})", Thread.CurrentThread.Name, address);
					pullSocket.Bind (address);
				}

				pullSocket.PollInHandler += (ZMQ.Socket socket, IOMultiPlex revents) => {
					PrintMessage (socket.Recv ());
				};

				List<ZMQ.Socket> sockets = new List<ZMQ.Socket> { pullSocket };
				while (true) {
					int count = Context.Poller (sockets, POLL_TIMEOUT_USEC);
					if (count <= 0 && IsDrained ()) {
						break;
					}
				}
				Console.WriteLine ("Thread ({0}) done: nothing more to receive", Thread.CurrentThread.Name);
			}
		}
	}

}
