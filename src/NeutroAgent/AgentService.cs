using System.ServiceProcess;

namespace MilaLia.Neutro.Agent
{
    /// <summary>
    /// The NeutroAgent Windows service: it runs an AgentMain from start to stop.
    /// </summary>
    internal class AgentService : ServiceBase
    {
        private AgentMain agentMain;

        internal AgentService()
        {
            ServiceName = "NeutroAgent";
        }

        protected override void OnStart(string[] args)
        {
            agentMain = new AgentMain();
            agentMain.Start();
        }

        protected override void OnStop()
        {
            agentMain.Stop();
        }
    }
}
