using System.Configuration;

namespace MilaLia.Neutro.Agent
{
    /// <summary>
    /// The agent settings, from the applicationSettings of NeutroAgent.exe.config.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        private static readonly Settings defaultInstance = (Settings)Synchronized(new Settings());

        internal static Settings Default { get { return defaultInstance; } }

        /// <summary>Root of the task directories, environment variables are expanded.</summary>
        [ApplicationScopedSetting, DefaultSettingValue("/tmp/neutro")]
        public string NE_TASK_ROOT { get { return (string)this["NE_TASK_ROOT"]; } }

        /// <summary>Port where the agent receives the Master requests.</summary>
        [ApplicationScopedSetting, DefaultSettingValue("20000")]
        public uint NE_AGENT_PORT { get { return (uint)this["NE_AGENT_PORT"]; } }

        /// <summary>Comma separated host:port list of the Master addresses the agent pushes its messages to.</summary>
        [ApplicationScopedSetting, DefaultSettingValue("localhost:20001")]
        public string NE_MASTER_ADDRESSES { get { return (string)this["NE_MASTER_ADDRESSES"]; } }

        /// <summary>IP address announced by the agent (forced), when empty the one of the host name is used.</summary>
        [ApplicationScopedSetting, DefaultSettingValue("127.0.0.1")]
        public string NE_AGENT_IP_ADDRESS { get { return (string)this["NE_AGENT_IP_ADDRESS"]; } }

        [ApplicationScopedSetting, DefaultSettingValue("4")]
        public int NUM_WORKER_THREADS { get { return (int)this["NUM_WORKER_THREADS"]; } }

        [ApplicationScopedSetting, DefaultSettingValue("4")]
        public int NUM_TASK_SLOTS { get { return (int)this["NUM_TASK_SLOTS"]; } }

        [ApplicationScopedSetting, DefaultSettingValue("2000")]
        public int ANNOUNCE_FEEDER_SLEEP_TIME_MS { get { return (int)this["ANNOUNCE_FEEDER_SLEEP_TIME_MS"]; } }

        [ApplicationScopedSetting, DefaultSettingValue("5000")]
        public int RESOURCE_FEEDER_SLEEP_TIME_MS { get { return (int)this["RESOURCE_FEEDER_SLEEP_TIME_MS"]; } }

        [ApplicationScopedSetting, DefaultSettingValue("1000")]
        public int TASK_UPDATER_SLEEP_TIME_MS { get { return (int)this["TASK_UPDATER_SLEEP_TIME_MS"]; } }

        [ApplicationScopedSetting, DefaultSettingValue("False")]
        public bool ACTION_SCRIPT_USE_COMSPEC { get { return (bool)this["ACTION_SCRIPT_USE_COMSPEC"]; } }

        [ApplicationScopedSetting, DefaultSettingValue("True")]
        public bool ACTION_SCRIPT_IGNORE_AUTORUN { get { return (bool)this["ACTION_SCRIPT_IGNORE_AUTORUN"]; } }

        [ApplicationScopedSetting, DefaultSettingValue("False")]
        public bool ACTION_SCRIPT_USE_CALL { get { return (bool)this["ACTION_SCRIPT_USE_CALL"]; } }
    }
}
