/*
 * Tries a one-worker broker with ZeroMQ. Ten REQ clients send HELLO to a ROUTER frontend on TCP
 * port 5555, and a single REQ worker connects to a ROUTER backend on port 5556. Poller first
 * blocks on the backend until the worker's first message arrives and keeps that worker's address.
 * It then forwards every client request to that worker with the client address in the envelope,
 * and the worker answers each one with an empty message. Only the frontend is polled afterwards.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ZMQ;
using Thread = System.Threading.Thread;

namespace MilaLia.Neutro.Agent.tests
{
    class SpikeZMQPolling
    {
        /// <summary>
        /// Sends HELLO and blocks for a reply each round; an empty or null reply ends the loop.
        /// </summary>
        static void ClientTask()
        {
            using (var ctx = new Context(1))
                using (Socket client = ctx.Socket(SocketType.REQ))
                {
                    while (true)
                    {
                        ZHelpers.SetID(client, Encoding.Unicode);  //  Set a printable identity
                        client.Connect("tcp://localhost:5555");

                        //  Send request, get reply
                        client.Send("HELLO", Encoding.Unicode);
                        Console.WriteLine("Client => I'm {0}, sent: HELLO", client.IdentityToString(Encoding.Unicode));
                        string reply = client.Recv(Encoding.Unicode);
                        if (String.IsNullOrEmpty(reply))
                            break;
                        Console.WriteLine("Client => {0}", reply);
                    }
                }
        }
        public static void Poller(Socket frontend, Socket backend)
        {
            // Blocks until the worker's first message arrives: its address, an empty frame and a
            // body that is discarded. Requests already queued at the frontend wait until then.
            var workerAddress = backend.Recv(Encoding.Unicode);
            backend.Recv();
            backend.Recv(Encoding.Unicode);
            frontend.PollInHandler += (socket, revents) =>
            {
                string msg = socket.Recv(Encoding.Unicode);
                socket.Recv();
                string dataOut = socket.Recv(Encoding.Unicode);
                // Every request goes to this one saved address, framed as worker, empty, client,
                // empty, data, so the worker's REQ socket hands it client address, empty, data.
                backend.SendMore(workerAddress, Encoding.Unicode);
                backend.SendMore();
                backend.SendMore(msg, Encoding.Unicode);
                backend.SendMore();
                backend.Send(dataOut, Encoding.Unicode);
            };

            while (Thread.CurrentThread.IsAlive)
            {
                int rc = Context.Poller(new List<Socket> { frontend });
                Console.WriteLine("Poller => I'm in while");
                if (rc == -1)
                    return;
            }
        }
        static void WorkerTask()
        {
            // Has its own context, which suffices because the worker connects over TCP.
            using (var ctx = new Context(1))
            {
                using (Socket worker = ctx.Socket(SocketType.REQ))
                {
                    ZHelpers.SetID(worker, Encoding.Unicode);  //  Set a printable identity
                    worker.Connect("tcp://localhost:5556");
                    worker.Send(LRUQueue.LRU_READY);

                    while (true)
                    {
                        //  Read and save all frames until we get an empty frame
                        //  In this example there is only 1 but it could be more
                        string address = worker.Recv(Encoding.Unicode);
                        worker.Recv();

                        //  Get request, send reply
                        string request = worker.Recv(Encoding.Unicode);

                        Console.WriteLine("Worker => client {0} says: {1}", address, request);
                        // The reply is one empty frame, which keeps the REQ socket's send/receive
                        // order.
                        worker.Send();
                    }
                }
            }
        }
        /// <summary>
        /// Clients start 200 ms apart and before the worker, so their requests queue at the
        /// frontend until Poller has read the worker's first message. Poller then runs on the main
        /// thread.
        /// </summary>
        public static void Main(string[] args)
        {
            List<Thread> clientsThread = new List<Thread>();
            using (var ctx = new Context(1))
            {
                using (Socket frontend = ctx.Socket(SocketType.ROUTER),
                              backend = ctx.Socket(SocketType.ROUTER))
                {
                    frontend.Bind("tcp://*:5555");
                    backend.Bind("tcp://*:5556");
                    for (int i = 0; i < 10; i++)
                    {
                        clientsThread.Add(new Thread(ClientTask));
                        clientsThread[i].Start();
                        Thread.Sleep(200);
                    }
                    Thread.Sleep(2000);

                    new Thread(WorkerTask).Start();

                    Poller(frontend, backend);

                }
            }
        }
    }
}
