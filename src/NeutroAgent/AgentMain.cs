using System;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;
using ZMQ;

namespace MilaLia.Neutro.Agent
{
    internal class AgentMain : LifeEventGenerator
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        
        internal AgentMain() {}

        private Context context;
        
        private LifeEventHandlerType lifeEventHandler;

        private HostAnnounceFeeder annFeeder;
        private MasterMessageReceiver masterMsgReceiver;
        private HostUpdatesFeeder resFeeder;
        private TaskUpdatesFeeder taskFeeder;
        private TaskUpdater taskUpdater;

        public event LifeEventHandlerType LifeEvent
        {
            add
            {
                LifeEventHandlerType handler;
                LifeEventHandlerType oldHandler;
                handler = lifeEventHandler;
                do
                {
                    oldHandler = handler;
                    LifeEventHandlerType newHandler = (LifeEventHandlerType) System.Delegate.Combine(oldHandler, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref lifeEventHandler, newHandler, oldHandler);
                } while (handler != oldHandler);
            }
            remove
            {
                LifeEventHandlerType handler;
                LifeEventHandlerType oldHandler;
                handler = lifeEventHandler;
                do
                {
                    oldHandler = handler;
                    LifeEventHandlerType newHandler = (LifeEventHandlerType)System.Delegate.Remove(oldHandler, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref lifeEventHandler, newHandler, oldHandler);
                } while (handler != oldHandler);
            }
        }

        private void Start(IDaemon daemon)
        {
            logger.Info("Starting " + daemon.GetType().Name);
            daemon.Start();
        }

        private void Stop(IDaemon daemon)
        {
            daemon.Stop();
            logger.Info(daemon.GetType().Name + " stop requested.");
        }

        private void Join(IDaemon daemon)
        {
            daemon.Join();
            logger.Info(daemon.GetType().Name + " terminated.");
        }

        internal void Start()
        {
            context = new Context(1);
            
            logger.Info("NeutroAgent " + Assembly.GetExecutingAssembly().GetName().Version + " is Starting...");
            logger.Info("NE_TASK_ROOT=" + Environment.ExpandEnvironmentVariables(Settings.Default.NE_TASK_ROOT));

            Agent.SharedInstance.AttachHandler(this);
            lifeEventHandler(typeof(AgentMain), new LifeEventArgs(MilaLia.Neutro.Agent.LifeEvent.INIT));
            
            // if we have not been forced with an IP address we need to subscribe to all Network changes so the Agent can restart
            if (!Utils.IsIpAddressForced()) {
                NetworkChange.NetworkAddressChanged += NetworkEventCallback;
            }

            ManagedQueue<ITaskInstance> taskUpdatesQ = new ManagedQueue<ITaskInstance>();

            TaskManager taskManager = new TaskManager(taskUpdatesQ);

            // HB
            annFeeder = new HostAnnounceFeeder(context, taskManager);
            
            // MsgRecv
            masterMsgReceiver = new MasterMessageReceiver(this.context, taskManager);
            Agent.SharedInstance.AttachHandler(masterMsgReceiver);
            Start(masterMsgReceiver);
            
            // HB
            Start(annFeeder);
            
            // HosUp
            resFeeder = new HostUpdatesFeeder(context, taskManager);
            
            // TasUp
            taskFeeder = new TaskUpdatesFeeder(context, taskUpdatesQ);
            
            taskUpdater = new TaskUpdater(taskManager, taskUpdatesQ);
            
            // hostLoader starts collecting host load info.
            Start(resFeeder);
            
            // TasUp
            Start(taskFeeder);
            
            // TaskUp
            Start(taskUpdater);
        }

        internal void Stop()
        {
            logger.Info("NeutroAgent is Closing...");

            lifeEventHandler(typeof(AgentMain), new LifeEventArgs(MilaLia.Neutro.Agent.LifeEvent.TERMINATE));

            Stop(annFeeder);
            
            Stop(taskUpdater);
            
            Stop(taskFeeder);
            
            Stop(resFeeder);
            
            Stop(masterMsgReceiver);
            
            Thread.Sleep(2000);
            
            context.Dispose();
            logger.Info("ZMQ Context has been disposed.");
            
            Join(taskUpdater);

            Join(taskFeeder);

            Join(annFeeder);

            Join(resFeeder);

            Join(masterMsgReceiver);
            
            logger.Info("NeutroAgent " + Assembly.GetExecutingAssembly().GetName().Version + " terminated.");

        }

        public static void Main(string[] args)
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] { new AgentService() };
            ServiceBase.Run(ServicesToRun);
        }

        private void Start_old()
        {
            using (Context context = new Context(1))
            {
                logger.Info("NeutroAgent is Starting...");
                logger.Info("NE_TASK_ROOT=" + Environment.ExpandEnvironmentVariables(Settings.Default.NE_TASK_ROOT));

                Agent.SharedInstance.AttachHandler(this);
                lifeEventHandler(typeof(AgentMain), new LifeEventArgs(MilaLia.Neutro.Agent.LifeEvent.INIT));
                
                ManagedQueue<ITaskInstance> taskUpdatesQ = new ManagedQueue<ITaskInstance>();

                TaskManager taskManager = new TaskManager(taskUpdatesQ);

                // HB
                HostAnnounceFeeder annFeeder = new HostAnnounceFeeder(context, taskManager);

                // MsgRecv
                MasterMessageReceiver masterMsgReceiver = new MasterMessageReceiver(context, taskManager);
                Agent.SharedInstance.AttachHandler(masterMsgReceiver);

                // MsgRecv
                logger.Info("Starting the MasterMessageReceiver");
                masterMsgReceiver.Start();

                // HB
                logger.Info("Starting the HostAnnounceFeeder");
                annFeeder.Start();

                // HosUp
                HostUpdatesFeeder resFeeder = new HostUpdatesFeeder(context, taskManager);

                // TasUp
                TaskUpdatesFeeder taskFeeder = new TaskUpdatesFeeder(context, taskUpdatesQ);

                TaskUpdater taskUpdater = new TaskUpdater(taskManager, taskUpdatesQ);

                // hostLoader starts collecting host load info.
                logger.Info("Starting the ResourceFeeder");
                resFeeder.Start();

                // TasUp
                logger.Info("Starting the TaskUpdatesFeeder");
                taskFeeder.Start();

                // TaskUp
                logger.Info("Starting the TaskUpdater");
                taskUpdater.Start();
                
                annFeeder.Join();
                masterMsgReceiver.Join();
                resFeeder.Join();
                taskFeeder.Join();
                taskUpdater.Join();

                logger.Info("NeutroAgent is Closing...");
            }
        }

        private void NetworkEventCallback(object sender, EventArgs e)
        {
            if (Agent.SharedInstance.Status == AgentStatus.ANNOUNCING) {
                // A network change was detected while ANNOUNCING when we know the Master is up and running
                // and nobody have communicated with us yet. Something must be wrong in the network side of
                // this host so we need to restart and re-attempt the announcing.
                logger.Info("Detect a Network change when in ANNOUNCING state, rebooting Agent.");

                // 1 is an arbitrary code to indicate an error on termination.
                Environment.Exit(1);
                return;
            }

            if (Agent.SharedInstance.Status == AgentStatus.RUNNING) {
                // A network change was detected when RUNNING so we need to determine if something changed
                // and if so kill ourselves so Monit can restart us and perform a proper announcing.
                logger.Info("Detect a Network change when in RUNNING state.");

                if (IsIPChanged()) {
                    logger.Warn("The Agent IP address changed, rebooting Agent.");
                    
                    // 1 is an arbitrary code to indicate an error on termination.
                    Environment.Exit(1);
                    return;
                }
                
                logger.Info("The Agent IP address did not change, doing nothing.");
            }
        }

        private bool IsIPChanged()
        {
            // iterate through the NICs to search if the current IP is still there
            bool res = true;
            
            NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces();
            foreach (NetworkInterface interfaceN in interfaces) {
                IPInterfaceProperties ipProps = interfaceN.GetIPProperties();
                foreach (IPAddressInformation uniIpInfo in ipProps.UnicastAddresses) {
                    if (uniIpInfo.Address.ToString().Equals(Utils.GetIpAddress())) {
                        res = false;
                        break;
                    }
                }
            }

            return res;
        }
    }
}
