using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ZMQ;

namespace MilaLia.Neutro.Agent
{
    /// <summary>
    /// Least-recently-used broker between the clients of a ROUTER frontend and the REQ workers of a ROUTER backend.
    /// A worker announces itself with LRU_READY, then every reply it sends makes it available again.
    /// </summary>
    internal static class LRUQueue
    {
        internal static readonly byte[] LRU_READY = Encoding.Unicode.GetBytes("READY");

        /// <summary>
        /// Runs the broker until the sockets context is terminated. A request that arrives when no worker is available
        /// is answered at once with busyMessage(request).
        /// </summary>
        internal static void Run(Socket frontend, Socket backend, Func<byte[], byte[]> busyMessage)
        {
            Queue<byte[]> workers = new Queue<byte[]>();

            backend.PollInHandler += (Socket socket, IOMultiPlex revents) =>
            {
                // [worker address][empty][LRU_READY] or [worker address][empty][client address][empty][reply]
                workers.Enqueue(socket.Recv());
                socket.Recv();
                byte[] clientAddress = socket.Recv();
                if (!clientAddress.SequenceEqual(LRU_READY))
                {
                    socket.Recv();
                    byte[] reply = socket.Recv();
                    frontend.SendMore(clientAddress);
                    frontend.SendMore();
                    frontend.Send(reply);
                }
            };

            frontend.PollInHandler += (Socket socket, IOMultiPlex revents) =>
            {
                // [client address][empty][request]
                byte[] clientAddress = socket.Recv();
                socket.Recv();
                byte[] request = socket.Recv();
                if (workers.Count > 0)
                {
                    backend.SendMore(workers.Dequeue());
                    backend.SendMore();
                    backend.SendMore(clientAddress);
                    backend.SendMore();
                    backend.Send(request);
                }
                else
                {
                    frontend.SendMore(clientAddress);
                    frontend.SendMore();
                    frontend.Send(busyMessage(request));
                }
            };

            List<Socket> sockets = new List<Socket> { frontend, backend };
            while (Context.Poller(sockets) != -1)
            {
            }
        }
    }
}
