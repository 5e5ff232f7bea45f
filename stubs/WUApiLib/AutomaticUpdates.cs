// Plain stand-in for the Windows Update Agent's COM API (WUApiLib): there is no COM here, so it
// holds only what WUAManager names, and saving the settings is logged.
using System;

using log4net;

namespace WUApiLib
{
    /// <summary>
    /// The Automatic Updates settings that WUAManager saves after changing the policy values.
    /// </summary>
    public interface IAutomaticUpdatesSettings3
    {
        void Save();
    }

    /// <summary>
    /// The Automatic Updates service object.
    /// </summary>
    public class AutomaticUpdatesClass
    {
        private IAutomaticUpdatesSettings3 _Settings = new AutomaticUpdatesSettings();
        public IAutomaticUpdatesSettings3 Settings
        {
            get
            {
                return _Settings;
            }
        }
    }

    internal class AutomaticUpdatesSettings : IAutomaticUpdatesSettings3
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(AutomaticUpdatesSettings));

        public void Save()
        {
            Logger.Info("Automatic Updates settings saved");
        }
    }
}
