using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using MilaLia.Neutro.Resources.Protobuf;
using MilaLia.Neutro.Utils.Protobuf;
using ZMQ;

using MilaLia.Neutro.Agent;
using NLog;

namespace MilaLia.Neutro.Agent
{
    internal abstract class AbstractMessageFeeder : IDaemon
    {
        protected const int MAX_MESSAGE_SIZE = 4196;
        
        protected NLog.Logger logger = LogManager.GetCurrentClassLogger();
        
        private bool stopRequest;
        private System.Threading.Thread feederThread;
        
        private Context zmqContext;

        internal string ThreadName { get; private set; }

        private List<string> MasterAddresses
        {
            get { return Utils.GetMasterAddresses(); }
        }
        
        protected abstract int SleepTime { get; }
        
        protected abstract NodeMessageType MessageType { get; }

        protected abstract bool ShouldSendMessage(bool socketWillBlock);

        protected abstract byte[] BuildMessage(NodeMessage nodeMessage);

        protected AbstractMessageFeeder(string threadName, Context zmqContext)
        {
            ThreadName = threadName;
            this.zmqContext = zmqContext;
            feederThread = new Thread(ThreadBody);
            feederThread.Name = ThreadName;
        }

        protected virtual bool ToBeTerminated()
        {
            return stopRequest;
        }

        protected virtual NodeMessage CreateMessage()
        {
            return new NodeMessage
            {
                MessageType = MessageType,
                Timestamp = Utils.UtcNowMillisec(),
                HostName = Utils.GetHostname()
            };
        }

        protected byte[] BuildMessage()
        {
            NodeMessage nodeMessage = CreateMessage();
            return BuildMessage(nodeMessage);
        }

        public void Start()
        {
            Socket sock = InitSocket();
            feederThread.Start(sock);
        }

        public virtual void Stop()
        {
            this.stopRequest = true;
        }

        public void Join()
        {
            // The Thread.Join can fail due to the Thread being in some unkown bad state.
            // Don't think it's really needed to work around that.
            // If needed... One Solution to workaround bad thread http://stackoverflow.com/a/324875/595569
            // If ever needed, Abort atribute can be made public.
            feederThread.Join();
        }
        
        internal void Abort()
        {
            feederThread.Abort();
        }

        private Socket InitSocket()
        {
            Socket sock = zmqContext.Socket(SocketType.PUSH);
            sock.HWM = 1;
            sock.Linger = 1000;

            foreach (var masterAddr in MasterAddresses)
            {
                logger.Debug(() => "Connecting " + GetType().Name + " socket to master (" + masterAddr + ")");
                sock.Connect(masterAddr);
            }
            return sock;
        }

        private void ThreadBody(object socket)
        {
            if (!(socket is Socket))
            {
                logger.Error("The object passed to the thread (" + Thread.CurrentThread.Name + ") is not a Socket!");
                return;
            }
            
            using (Socket sock = (Socket)socket)
            {
                Random rnd = new Random(DateTime.Now.Millisecond);
                
                // Random initial delay, just in case the Master has collapsed and just restarted.
                Thread.Sleep(rnd.Next(2 * this.SleepTime));
                
                while (Thread.CurrentThread.IsAlive && !ToBeTerminated())
                {
                    // Only send if socket won't block
                    bool socketWillBlock = !sock.Events.Contains(IOMultiPlex.POLLOUT);
                    if (ShouldSendMessage(socketWillBlock))
                    {
                        try
                        {
                            byte[] hostMsg = BuildMessage();
                            
                            logger.Trace("Thread ({0}) sending message of length ({1})", Thread.CurrentThread.Name, hostMsg.Length);
                            sock.Send(hostMsg);
                        }
                        catch (System.Exception e)
                        {
                            if (!ToBeTerminated())
                            {
                                logger.ErrorException("Got an unexpected error!", e);
                            }
                        }
                    }

                    if (!ToBeTerminated())
                    {
                        Thread.Sleep(this.SleepTime);
                    }
                }
            }
        }
    }
}
