// Stand-in for clrzmq 2 (namespace ZMQ), over NetMQ: only the members the Neutro code calls.
//
// Blocking calls (Recv, Send, Context.Poller) wait in short slices and check their context between
// slices, so that Context.Dispose() ends them promptly with a TerminatedException. Context.Dispose()
// closes no socket: NetMQ sockets are not thread-safe, their owners dispose them.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Threading;
using NetMQ;
using NetMQ.Sockets;

namespace ZMQ
{
    #region Enums and delegates

    public enum SocketType
    {
        PAIR, REQ, REP, DEALER, ROUTER, PULL, PUSH
    }

    [Flags]
    public enum SendRecvOpt
    {
        NONE = 0,
        NOBLOCK = 1,
        SNDMORE = 2
    }

    [Flags]
    public enum IOMultiPlex
    {
        POLLIN = 1,
        POLLOUT = 2,
        POLLERR = 4
    }

    public enum SocketOpt
    {
        FD
    }

    public delegate void PollHandler(Socket socket, IOMultiPlex revents);

    /// <summary>Thrown by a blocking call when its context has been disposed.</summary>
    public class TerminatedException : System.Exception
    {
        public TerminatedException() : base("The ZMQ context has been terminated") { }
    }

    #endregion

    #region Context

    public class Context : IDisposable
    {
        /// <summary>Longest wait between two checks of the context's state, in milliseconds.</summary>
        internal const int SLICE_MS = 50;

        private volatile bool terminated;

        public Context(int ioThreads)
        {
        }

        internal void CheckTerminated()
        {
            if (terminated)
            {
                throw new TerminatedException();
            }
        }

        public Socket Socket(SocketType type)
        {
            CheckTerminated();
            return new Socket(this, CreateNetMQSocket(type));
        }

        private static NetMQSocket CreateNetMQSocket(SocketType type)
        {
            switch (type)
            {
                case SocketType.PAIR: return new PairSocket();
                case SocketType.REQ: return new RequestSocket();
                case SocketType.REP: return new ResponseSocket();
                case SocketType.DEALER: return new DealerSocket();
                case SocketType.ROUTER: return new RouterSocket();
                case SocketType.PULL: return new PullSocket();
                case SocketType.PUSH: return new PushSocket();
                default: throw new NotSupportedException("Socket type " + type);
            }
        }

        /// <summary>Waits until a socket has input (or output) for its PollInHandler (PollOutHandler),
        /// calls those handlers and returns the number of sockets with events.</summary>
        public static int Poller(List<Socket> sockets)
        {
            return Poller(sockets, -1);
        }

        /// <summary>As Poller(sockets), but returns 0 when nothing came within the timeout
        /// (in microseconds; negative waits for ever).</summary>
        public static int Poller(List<Socket> sockets, long timeoutMicroseconds)
        {
            // Only the sockets with a handler are watched; with none, this just waits out the timeout.
            var polled = new List<Socket>();
            var items = new List<NetMQSelector.Item>();
            foreach (Socket s in sockets)
            {
                if (s.WantedEvents != PollEvents.None)
                {
                    polled.Add(s);
                    items.Add(new NetMQSelector.Item(s.Inner, s.WantedEvents));
                }
            }

            NetMQSelector.Item[] watched = items.ToArray();
            var selector = new NetMQSelector();
            long timeoutMs = timeoutMicroseconds < 0 ? -1 : timeoutMicroseconds / 1000;
            Stopwatch watch = Stopwatch.StartNew();
            while (true)
            {
                foreach (Socket s in sockets)
                {
                    s.Context.CheckTerminated();
                }
                long slice = SLICE_MS;
                if (timeoutMs >= 0)
                {
                    slice = Math.Max(0, Math.Min(slice, timeoutMs - watch.ElapsedMilliseconds));
                }
                if (watched.Length == 0)
                {
                    Thread.Sleep((int)slice);
                }
                else if (selector.Select(watched, watched.Length, slice))
                {
                    break;
                }
                if (timeoutMs >= 0 && watch.ElapsedMilliseconds >= timeoutMs)
                {
                    return 0;
                }
            }

            int count = 0;
            for (int i = 0; i < watched.Length; i++)
            {
                IOMultiPlex revents = ZMQ.Socket.ToIOMultiPlex(watched[i].ResultEvent);
                if (revents != 0)
                {
                    count++;
                    polled[i].FireHandlers(revents);
                }
            }
            return count;
        }

        /// <summary>Waits until the socket of an item has one of the item's events, or the timeout (in microseconds; negative
        /// waits for ever) passes, records the events for the items' CheckEvent and returns the number of items with events.</summary>
        public static int Poller(PollItem[] items, long timeoutMicroseconds)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (true)
            {
                int count = 0;
                foreach (PollItem item in items)
                {
                    count += item.Poll() ? 1 : 0;
                }
                if (count > 0 || (timeoutMicroseconds >= 0 && watch.ElapsedMilliseconds * 1000 >= timeoutMicroseconds))
                {
                    return count;
                }
                Thread.Sleep(SLICE_MS);
            }
        }

        /// <summary>Ends whatever blocks on this context's sockets; the sockets stay to be disposed by their owners.</summary>
        public void Dispose()
        {
            terminated = true;
        }
    }

    #endregion

    #region Socket

    public class Socket : IDisposable
    {
        private static readonly TimeSpan SLICE = TimeSpan.FromMilliseconds(Context.SLICE_MS);
        private static readonly byte[] EMPTY = new byte[0];

        internal Context Context { get; private set; }
        internal NetMQSocket Inner { get; private set; }

        public event PollHandler PollInHandler;
        public event PollHandler PollOutHandler;

        internal Socket(Context context, NetMQSocket socket)
        {
            Context = context;
            Inner = socket;
        }

        #region Options

        /// <summary>High-water mark, for sending and receiving (0: none). Set it before Connect/Bind.</summary>
        public ulong HWM
        {
            get { return (ulong)Inner.Options.SendHighWatermark; }
            set
            {
                int hwm = (int)Math.Min(value, (ulong)int.MaxValue);
                Inner.Options.SendHighWatermark = hwm;
                Inner.Options.ReceiveHighWatermark = hwm;
            }
        }

        /// <summary>Linger in milliseconds (-1: for ever).</summary>
        public int Linger
        {
            get { return (int)Inner.Options.Linger.TotalMilliseconds; }
            set { Inner.Options.Linger = TimeSpan.FromMilliseconds(value); }
        }

        /// <summary>
        /// The OS descriptor that signals the socket's events, as libzmq's ZMQ_FD: under NetMQ the socket of the
        /// mailbox's signaler, which NetMQ keeps internal (NetMQSocket.SocketHandle.Handle).
        /// </summary>
        public IntPtr FD
        {
            get
            {
                const BindingFlags INTERNAL = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                object core = typeof(NetMQSocket).GetProperty("SocketHandle", INTERNAL).GetValue(Inner);
                var signaler = (System.Net.Sockets.Socket)core.GetType().GetProperty("Handle", INTERNAL).GetValue(core);
                return signaler.Handle;
            }
        }

        public object GetSockOpt(SocketOpt option)
        {
            if (option == SocketOpt.FD)
            {
                return FD;
            }
            throw new NotSupportedException("Socket option " + option);
        }

        /// <summary>The events currently set on the socket (POLLIN: a message can be received, POLLOUT: one can be sent).</summary>
        public IOMultiPlex[] Events
        {
            get
            {
                var events = new List<IOMultiPlex>();
                if (Inner.HasIn)
                {
                    events.Add(IOMultiPlex.POLLIN);
                }
                if (Inner.HasOut)
                {
                    events.Add(IOMultiPlex.POLLOUT);
                }
                return events.ToArray();
            }
        }

        public string IdentityToString(Encoding encoding)
        {
            byte[] identity = Inner.Options.Identity;
            return identity == null ? "" : encoding.GetString(identity);
        }

        internal void SetIdentity(byte[] identity)
        {
            Inner.Options.Identity = identity;
        }

        #endregion

        #region Connecting

        public void Bind(string address)
        {
            Context.CheckTerminated();
            Inner.Bind(address);
        }

        public void Connect(string address)
        {
            Context.CheckTerminated();
            Inner.Connect(address);
        }

        #endregion

        #region Sending

        public void Send(byte[] data)
        {
            Send(data, false);
        }

        public void Send()
        {
            Send(EMPTY, false);
        }

        public void Send(string message, Encoding encoding)
        {
            Send(encoding.GetBytes(message), false);
        }

        public void SendMore(byte[] data)
        {
            Send(data, true);
        }

        public void SendMore()
        {
            Send(EMPTY, true);
        }

        public void SendMore(string message, Encoding encoding)
        {
            Send(encoding.GetBytes(message), true);
        }

        /// <summary>Sends one frame, waiting as long as the socket cannot take it.</summary>
        private void Send(byte[] data, bool more)
        {
            CheckOpen();
            while (!Inner.TrySendFrame(SLICE, data, more))
            {
                Context.CheckTerminated();
            }
        }

        #endregion

        #region Receiving

        public byte[] Recv()
        {
            return Recv(SendRecvOpt.NONE);
        }

        /// <summary>Receives one frame; with NOBLOCK, null when none is waiting.</summary>
        public byte[] Recv(SendRecvOpt option)
        {
            CheckOpen();
            byte[] frame;
            if ((option & SendRecvOpt.NOBLOCK) != 0)
            {
                return Inner.TryReceiveFrameBytes(TimeSpan.Zero, out frame) ? frame : null;
            }
            while (!Inner.TryReceiveFrameBytes(SLICE, out frame))
            {
                Context.CheckTerminated();
            }
            return frame;
        }

        public string Recv(Encoding encoding)
        {
            return encoding.GetString(Recv());
        }

        #endregion

        #region Polling

        public PollItem CreatePollItem(IOMultiPlex events)
        {
            return new PollItem(this, events);
        }

        internal PollEvents WantedEvents
        {
            get
            {
                return (PollInHandler != null ? PollEvents.PollIn : PollEvents.None)
                    | (PollOutHandler != null ? PollEvents.PollOut : PollEvents.None);
            }
        }

        internal void FireHandlers(IOMultiPlex revents)
        {
            PollHandler inHandler = PollInHandler, outHandler = PollOutHandler;
            if ((revents & IOMultiPlex.POLLIN) != 0 && inHandler != null)
            {
                inHandler(this, revents);
            }
            if ((revents & IOMultiPlex.POLLOUT) != 0 && outHandler != null)
            {
                outHandler(this, revents);
            }
        }

        internal static IOMultiPlex ToIOMultiPlex(PollEvents events)
        {
            return ((events & PollEvents.PollIn) != 0 ? IOMultiPlex.POLLIN : 0)
                | ((events & PollEvents.PollOut) != 0 ? IOMultiPlex.POLLOUT : 0)
                | ((events & PollEvents.PollError) != 0 ? IOMultiPlex.POLLERR : 0);
        }

        #endregion

        /// <summary>Sending and receiving need an open socket and a live context.</summary>
        private void CheckOpen()
        {
            if (Inner.IsDisposed)
            {
                throw new ObjectDisposedException(GetType().FullName, "The socket is closed");
            }
            Context.CheckTerminated();
        }

        /// <summary>Closes the socket (also fine after its context was disposed, and twice).</summary>
        public void Dispose()
        {
            if (!Inner.IsDisposed)
            {
                Inner.Dispose();
            }
        }
    }

    #endregion

    #region PollItem and helpers

    public class PollItem
    {
        private readonly Socket socket;
        private readonly IOMultiPlex events;
        private IOMultiPlex revents;

        internal PollItem(Socket socket, IOMultiPlex events)
        {
            this.socket = socket;
            this.events = events;
        }

        /// <summary>Whether the last Context.Poller of this item found the event on its socket.</summary>
        public bool CheckEvent(IOMultiPlex revent)
        {
            return (revents & revent) != 0;
        }

        /// <summary>Records which of this item's events are set on its socket now; true when one is.</summary>
        internal bool Poll()
        {
            socket.Context.CheckTerminated();
            revents = 0;
            foreach (IOMultiPlex current in socket.Events)
            {
                revents |= current & events;
            }
            return revents != 0;
        }
    }

    public static class ZHelpers
    {
        private static readonly Random random = new Random();

        /// <summary>Gives the socket a random printable identity ("XXXX-XXXX"); call it before Connect.</summary>
        public static void SetID(Socket socket, Encoding encoding)
        {
            string id;
            lock (random)
            {
                id = string.Format("{0:X4}-{1:X4}", random.Next(0x10000), random.Next(0x10000));
            }
            socket.SetIdentity(encoding.GetBytes(id));
        }
    }

    #endregion
}
