using System;
using MilaLia.Neutro.Master.Protobuf;
using NLog;

using MilaLia.Neutro.Agent;
using ZMQ;

namespace MilaLia.Neutro.Agent
{
    internal class Agent
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private static Agent agent = new Agent();

        private AgentStatus status;

        // Do not expect someone to acquire this value anywhere else but inside this
        // class. Also like most code in Neutro it is not safe to hold it for more than 
        // needed. Only lock this object when needed and then release it instantly.
        private readonly object statusSem = new Object();

        private Agent()
        {
        }

        internal static Agent SharedInstance
        {
            get { return agent; }
        }

        internal AgentStatus Status
        {
            get 
            { 
                return status; 
            }
            private set
            {
                status = value;
                logger.Info("Agent to state ({0})", value);
            }
        }

        private void MessageEventHandler(object sender, MessageEventArgs eventArgs)
        {
            lock (statusSem)
            {
                switch (Status)
                {
                    case AgentStatus.ANNOUNCING:
                        if (eventArgs.IsRequest && eventArgs.RequestType == RequestType.HANDSHAKEREQ)
                        {
                            Status = AgentStatus.STARTING;
                        }
                        break;
                    
                    case AgentStatus.STARTING:
                        if (eventArgs.IsResponse && eventArgs.ResponseType == ResponseType.HANDSHAKERES)
                        {
                            Status = AgentStatus.RUNNING;
                        }
                        break;
                }
            }
        }
        
        private void LifeEventHandler(object sender, LifeEventArgs eventArgs)
        {
            lock (statusSem)
            {
                switch (eventArgs.LifeEvent)
                {
                    case LifeEvent.INIT:
                        Status = AgentStatus.ANNOUNCING;
                        break;
                    case LifeEvent.TERMINATE:
                        Status = AgentStatus.CLOSING;
                        break;
                }
            }
        }

        internal void AttachHandler(LifeEventGenerator eventGenerator)
        {
            eventGenerator.LifeEvent += SharedInstance.LifeEventHandler;
        }

        internal void AttachHandler(MessageEventGenerator eventGenerator)
        {
            eventGenerator.MessageEvent += SharedInstance.MessageEventHandler;
        }
    }
}
