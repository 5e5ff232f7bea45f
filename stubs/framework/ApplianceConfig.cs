// Stand-in for the agent framework's appliance settings: the members that WUAManager uses.
using System;

using dradaria.agent.framework.Configuration;

namespace dradaria.agent.framework
{
    /// <summary>
    /// The agent's own settings for this device, kept in ApplianceConfig.xml.
    /// </summary>
    [ConfigurationFile("ApplianceConfig.xml", @"../config")]
    public class ApplianceConfig : ConfigurationFile
    {
        /// <summary>
        /// The ID the management server gave this device.
        /// </summary>
        [ConfigurationItem]
        public Int32 ApplianceID = 0;

        /// <summary>
        /// True while patch management is on for this device.
        /// </summary>
        [ConfigurationItem]
        public Boolean WUAManaged = false;

        /// <summary>
        /// True once changed Windows Update settings were applied and the service restarted.
        /// </summary>
        [ConfigurationItem]
        public Boolean WUAConfigUpdated = false;

        private ApplianceConfig()
        {
        }
        private static readonly ApplianceConfig instance = new ApplianceConfig();
        public static ApplianceConfig Instance
        {
            get
            {
                return instance;
            }
        }
    }
}
