/*
 * Runs a least-recently-used broker with ZeroMQ. REQ clients reach a ROUTER frontend over TCP port
 * 5555, and REQ workers reach a ROUTER backend over inproc. Workers announce READY, and the broker
 * keeps free worker addresses in a FIFO queue. It hands each client request to the oldest free
 * worker and returns the worker's reply to the client named in its envelope; when no worker is
 * free, it answers the client at once with a busy message. Main starts two workers, the broker
 * thread and eighteen clients whose BLOCK or OK requests hold a worker for 30 s or 1 s.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ZMQ;
using Thread = System.Threading.Thread;
using ThreadStart = System.Threading.ThreadStart;

namespace MilaLia.Neutro.Agent.tests
{
    /// <summary>
    /// Pairs a source address with a payload and stamps the local time of construction.
    /// </summary>
    class Zmessage
    {
        internal String srcAddress { get; private set; }
        internal String payload { get; private set; }

        internal DateTime insertion { get; private set; }

        internal Zmessage(String srcAddress, String payload)
        {
            this.srcAddress = srcAddress;
            this.payload = payload;
            insertion = DateTime.Now;
        }
    }
    class SpikeZMQLRUQueue
    {
        static void ClientTask(String msg, int index)
        {
            // Each client has its own context, which is enough because it reaches the broker over
            // TCP.
            using (var ctx = new Context(1))
            {
                using (Socket client = ctx.Socket(SocketType.REQ))
                {
                    ZHelpers.SetID(client, Encoding.Unicode);  //  Set a printable identity
                    client.Connect("tcp://localhost:5555");

                    //  Send request, get reply
                    client.Send(msg + " " + index, Encoding.Unicode);
                    Console.WriteLine("Client => sent {0}", msg + ' ' + index);
                    // The reply is read inside the poll handler, which runs only if the socket
                    // becomes readable within the Poller timeout.
                    client.PollInHandler += (Socket socket, IOMultiPlex revents) =>
                    {
                        string reply = client.Recv(Encoding.Unicode);
                        if (string.IsNullOrEmpty(reply))
                            Console.WriteLine("Client => reply null");
                        Console.WriteLine("Client => reply {0}", reply);
                    };

                    // Makes a single poll call with a 2000000 timeout; the client treats a result
                    // of zero or less as no reply.
                    int rc = Context.Poller(new List<Socket> { client }, 2000000);

                    if (rc <= 0)
                    {
                        Console.WriteLine("Client => I'm {0}, no reply!", index);
                    }
                }
            }
        }
        /// <summary>
        /// Both handlers run on this one thread, so workerQueue needs no locking. The queue holds
        /// the addresses of workers that are currently free.
        /// </summary>
        public static void LRUQueue(Socket frontend, Socket backend)
        {
            string workerRead = "READY";
            Queue<string> workerQueue = new Queue<string>();
            backend.PollInHandler += (Socket socket, IOMultiPlex revents) =>
            {
                // Every message from a worker, READY or a reply, makes that worker free again, so
                // its address is enqueued before the rest of the message is read.
                string workerAddress = socket.Recv(Encoding.Unicode);
                workerQueue.Enqueue(workerAddress);
                //  Second frame is empty
                socket.Recv();

                //  Third frame is READY or else a client reply address
                string replyOrReady = socket.Recv(Encoding.Unicode);
                // Anything other than READY is taken as a client address, followed by an empty
                // frame and the reply body.
                if (!replyOrReady.Equals(workerRead))
                {
                    //  Second frame is empty
                    socket.Recv();
                    //  Third frame is the reply
                    string result = socket.Recv(Encoding.Unicode);
                    Console.WriteLine("Poller => sending reply {0}", result);
                    // Address frame, empty delimiter, body: the frontend ROUTER strips the address
                    // and routes to that client, whose REQ socket drops the delimiter.
                    frontend.SendMore(replyOrReady, Encoding.Unicode);
                    frontend.SendMore();
                    frontend.Send(result, Encoding.Unicode);
                    Console.WriteLine("Poller => sent reply {0}", result);
                }


            };

            frontend.PollInHandler += (Socket socket, IOMultiPlex revents) =>
            {
                string clientAddress = socket.Recv(Encoding.Unicode);
                socket.Recv();
                string request = socket.Recv(Encoding.Unicode);

                // Example: with the queue at [w0, w1], client 1's BLOCK takes w0 and client 2's OK
                // takes w1. A request arriving before either worker replies finds the queue empty
                // and gets the busy answer.
                if (workerQueue.Count > 0)
                {
                    string worker = workerQueue.Dequeue();
                    // Five frames go out. The backend ROUTER strips the worker address and the
                    // worker's REQ socket drops the first empty frame, leaving client address,
                    // empty, request, which is the order WorkerTask reads.
                    backend.SendMore(worker, Encoding.Unicode);
                    backend.SendMore();
                    backend.SendMore(clientAddress, Encoding.Unicode);
                    backend.SendMore();
                    backend.Send(request, Encoding.Unicode);
                }
                else
                {
                    frontend.SendMore(clientAddress, Encoding.Unicode);
                    frontend.SendMore();
                    frontend.Send("All workers busy for request: " + request, Encoding.Unicode);
                }
            };

            // IsAlive of the running thread is always true here, so only a Poller result of -1
            // ends the loop.
            while (Thread.CurrentThread.IsAlive)
            {
                int rc = Context.Poller(new List<Socket> { frontend, backend });
                if (rc == -1)
                    return;
            }
        }
        static void WorkerTask(Context ctx, int index)
        {
            // Uses the broker's context because an inproc endpoint is reachable only from sockets
            // of the same context.
            using (var worker = ctx.Socket(SocketType.REQ))
            {
                ZHelpers.SetID(worker, Encoding.Unicode);  //  Set a printable identity
                worker.Connect("inproc://workers");
                //  Tell backend we're ready for work
                worker.Send("READY", Encoding.Unicode);
                Console.WriteLine("Worker {1} => {0} I'm ready", worker.IdentityToString(Encoding.Unicode), index);
                // A REQ socket must alternate send and receive; the READY send above and each
                // reply below keep that order.
                while (true)
                {
                    //  Read and save all frames until we get an empty frame
                    //  In this example there is only 1 but it could be more
                    string address = worker.Recv(Encoding.Unicode);
                    worker.Recv();
                    //  Get request, send reply
                    string request = worker.Recv(Encoding.Unicode);

                    Console.WriteLine("Worker {1} => received client request {0}", request, index);
                    // BLOCK holds this worker for 30 s and OK for 1 s, which is what exposes the
                    // busy path.
                    if (request.Contains("BLOCK"))
                        Thread.Sleep(30 * 1000);
                    if(request.Contains("OK"))
                        Thread.Sleep(1000);
                    worker.SendMore(address, Encoding.Unicode);
                    worker.SendMore();
                    worker.Send("Processed " + request, Encoding.Unicode);
                }
            }
        }
        public static void Main(string[] args)
        {
            using (var ctx = new Context(1))
            {
                using (Socket frontend = ctx.Socket(SocketType.ROUTER),
                              backend = ctx.Socket(SocketType.ROUTER))
                {
                    frontend.Bind("tcp://*:5555");
                    // The backend is bound before any worker thread starts, so the inproc endpoint
                    // exists before a worker connects.
                    backend.Bind("inproc://workers");
                    // start a number of threads as workers
                    ThreadStart workerDelagate = null;
                    for (int nWorker = 0; nWorker < 2; nWorker++)
                    {
                        // a delegate for each worker, with an index of its own: the loop variable moves on
                        int index = nWorker;
                        workerDelagate = new ThreadStart(() => WorkerTask(ctx, index));
                        new Thread(workerDelagate).Start();
                    }
                    var thread = new Thread(() => LRUQueue(frontend, backend));
                    thread.Start();


                    // Client 1 takes a free worker with BLOCK; the 50 ms pause gives it a head
                    // start on the OK clients.
                    new Thread(() => ClientTask("BLOCK", 1)).Start();
                    Thread.Sleep(50);

                    ThreadStart start = null;
                    for (int nClient = 2; nClient < 10; ++nClient)
                    {
                        int index = nClient;
                        start = new ThreadStart(() => ClientTask("OK", index));
                        new Thread(start).Start();
                        Thread.Sleep(250);
                    }
                    
                    // Client 11 sends a second BLOCK; index 10 is never used.
                    new Thread(() => ClientTask("BLOCK", 11)).Start();
                    Thread.Sleep(250);

                    ThreadStart start2 = null;
                    for (int nClient = 12; nClient < 20; ++nClient)
                    {
                        int index = nClient;
                        start2 = new ThreadStart(() => ClientTask("OK", index));
                        new Thread(start2).Start();
                        Thread.Sleep(250);
                    }
                    // The busy loop keeps Main inside the using blocks, since leaving them would
                    // dispose the sockets and context that the other threads use.
                    while (Thread.CurrentThread.IsAlive)
                    {
                    }

                }
            }
        }
    }
}
