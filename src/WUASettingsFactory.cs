/*
 * Keeps Windows Update on this machine matched to WUAConfigData. EnableNManaged builds one
 * WUASetting per tagged field, records the machine as managed and starts a one-shot timer. Each
 * tick compares every setting with its live value, writes differences, and when anything changed
 * saves the settings, restarts the wuauserv service and triggers client detection. DisableNManaged
 * ends the timer cycle, removes the server values it manages and clears the settings. The settings
 * dictionary is also the lock that keeps a tick and a disable apart, and a second concurrent
 * update attempt is dropped rather than queued.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Timers;

using dradaria.agent.framework;
using dradaria.agent.framework.util;

using WUApiLib;

namespace WUAManager
{
    internal class WUASettingsFactory
    {
        /// <summary>
        /// WUAConfigData also logs through this logger.
        /// </summary>
        public static AgentLog Logger = new AgentLog(log4net.LogManager.GetLogger(typeof(WUASettingsFactory)));

        /// <summary>
        /// Created when the type is first used; the constructor reads WUATimerInterval at that
        /// moment, so later changes to that field do not change the interval.
        /// </summary>
        private static WUASettingsFactory _Instance = new WUASettingsFactory();

        /// <summary>
        /// Keyed by WUAConfigData field name, so a field appears at most once; the dictionary
        /// object is also the monitor for UpdateSettings and DisableNManaged.
        /// </summary>
        private Dictionary<String, WUASetting> _SettingUpdates = new Dictionary<String,WUASetting>();

        /// <summary>
        /// Cleared by Stop; the next tick then returns without restarting the timer, which ends the
        /// cycle.
        /// </summary>
        private Boolean _doUpdates = false;
        private System.Timers.Timer _Timer;

        private AutomaticUpdatesClass _AUClass = null;
        
        private Boolean m_IsUpdating = false;

        //Registry keys
        private String RegKey_WUA = @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate";
        private String RegKey_WUA_AU = @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU";

        private WUASettingsFactory()
        {
            _AUClass = new AutomaticUpdatesClass();

            _Timer = new System.Timers.Timer();
            // One-shot: RestoreRegistryTimer restarts it in a finally block, so ticks never
            // overlap and each starts one interval after the previous pass ends, 120000 ms by
            // default.
            _Timer.AutoReset = false;
            _Timer.Interval = WUAConfigData.Instance.WUATimerInterval;
            _Timer.Elapsed += new ElapsedEventHandler(RestoreRegistryTimer);
        }

        public static WUASettingsFactory Instance
        {
            get
            {
                return _Instance;
            }
        }

        private void Start()
        {
            if (Logger.IsDebugEnabled)
                Logger.Debug("WUA settings are being enabled");

            _doUpdates = true;
            // A timer already waiting is left alone, so repeated EnableNManaged calls do not add
            // ticks.
            if (!_Timer.Enabled)
                _Timer.Start();
        }

        private void Stop()
        { 
            if (Logger.IsDebugEnabled)
                Logger.Debug("WUA settings are being disabled");

            _doUpdates = false;
        }

        /// <summary>
        /// Stop comes first so any later tick does nothing; if the machine is not marked managed,
        /// the registry is left untouched.
        /// </summary>
        public void DisableNManaged()
        {
            Logger.Info("Patch management is being disabled on this device");

            Stop();

            if (!IsPatchManagementEnabled())
                return;

            // Blocks, unlike UpdateSettings, so a running pass, which can include the one-minute
            // wait in ConnectToWSUS, finishes before the values are deleted.
            Monitor.Enter(_SettingUpdates);

            try
            {
                // Restore the WindowsUpdate registry keys to their un-customized state.
                RegistryUtil.DeleteRegistryValue(RegistryUtil.Hive.HKEY_LOCAL_MACHINE, RegKey_WUA_AU, @"UseWUServer");
                RegistryUtil.DeleteRegistryValue(RegistryUtil.Hive.HKEY_LOCAL_MACHINE, RegKey_WUA_AU, @"AuOptions");
                RegistryUtil.DeleteRegistryValue(RegistryUtil.Hive.HKEY_LOCAL_MACHINE, RegKey_WUA, @"WUServer");
                RegistryUtil.DeleteRegistryValue(RegistryUtil.Hive.HKEY_LOCAL_MACHINE, RegKey_WUA, @"WUStatusServer");

                SetWUAManaged(false);
                // Emptying the dictionary makes the next EnableNManaged rebuild the settings
                // through MakeSettings.
                _SettingUpdates.Clear();
            }
            finally
            {
                Monitor.Exit(_SettingUpdates);
            }
        }

        /// <summary>
        /// Runs after every SetWUAConfigData that received pairs; it logs only on a change of state
        /// or a rebuild, and always ends by starting the timer.
        /// </summary>
        public void EnableNManaged()
        {
            Boolean prevEnabled = IsPatchManagementEnabled();
            if(!prevEnabled || (prevEnabled && (_SettingUpdates.Count == 0)))
                Logger.Info("Patch management is being enabled on this device");

            // Settings are built once and reused: each reads its field live, so new data needs no
            // rebuild.
            if(_SettingUpdates.Count == 0)
                MakeSettings();

            if(!prevEnabled)
                SetWUAManaged(true);

            Start();
        }

        private Boolean IsPatchManagementEnabled()
        { 
            return ApplianceConfig.Instance.WUAManaged;
        }

        /// <summary>
        /// Persists the flag in ApplianceConfig and mirrors it as a marker registry key under the
        /// agent's own path, created when enabled and deleted otherwise.
        /// </summary>
        private void SetWUAManaged(Boolean enabled)
        {
            ApplianceConfig.Instance.WUAManaged = enabled;
            ApplianceConfig.Instance.Save();

            if (enabled)
                // Tag PatchManagement to provide an easy detection of patch management engagement.
                RegistryUtil.CreateRegistryKey(RegistryUtil.Hive.HKEY_LOCAL_MACHINE, @"SOFTWARE\Branovik Technologies\Windows Agent\PatchManagement");
            else
                RegistryUtil.DeleteRegistryKey(RegistryUtil.Hive.HKEY_LOCAL_MACHINE, @"SOFTWARE\Branovik Technologies\Windows Agent\PatchManagement");
        }

        /// <summary>
        /// Cast on every access; WUASettingAPI fetches it this way for each read and write, and
        /// UpdateSettings calls Save on it.
        /// </summary>
        public IAutomaticUpdatesSettings3 IAUSettings
        {
            get
            {
                return (IAutomaticUpdatesSettings3)_AUClass.Settings;
            }
        }

        /// <summary>
        /// One pass writes every differing setting and clears client-side targeting, then restarts
        /// the service only when something changed; a pass with no change touches no service.
        /// </summary>
        private void UpdateSettings()
        {
            // At agent startup, the 2 min timer and the Heartbeat task will try to update Settings at the same time
            // This may cause Windows Automatic update service to hung up if both try to update the settings    
            // Please note that whoever reach this code is the one who must complete this process because
            // the other competing code will return immediately with no effect

            // If this code is currently in use by another thread, simply ignore
            if (!Monitor.TryEnter(_SettingUpdates))
                return;

            try
            {
                bool SettingIsChanged = false;
                bool needsUpdate;
                foreach (WUASetting setting in _SettingUpdates.Values)
                {
                    // A failing setting is logged and skipped; the rest are still applied.
                    if (setting.Update(out needsUpdate))
                    {
                        if (needsUpdate)
                            SettingIsChanged = true;

                        if (Logger.IsDebugEnabled)
                            Logger.DebugFormat("Property {0} with value {1} was set successfully (update needed : {2})", setting.Name, setting.LastValue, needsUpdate);
                    }
                    else
                    {
                        if (Logger.IsErrorEnabled)
                            Logger.Error(setting.LastErrorMsg);
                    }
                }

                Boolean targetingIsUpdated = TargetingUpdateRequired();
                // Only sets the flag, never clears one already set by the loop.
                if (targetingIsUpdated)
                    SettingIsChanged = targetingIsUpdated;

                if(SettingIsChanged)
                {
                    try
                    {
                        IAUSettings.Save(); // This is WUA API
                    }
                    catch (Exception ex)
                    {
                        // A failed save is only debug-logged and does not prevent the service
                        // restart.
                        Logger.Debug("Cannot save API settings : " + ex.Message);
                    }

                    Boolean allowToContinue = true;
                    String ErrorMessage = "";

                    try
                    {
                        // Stop and start each wait up to 60 seconds; if stopping fails, the start
                        // is skipped and only an error is logged.
                        if (ServiceUtil.IsRunning("wuauserv"))
                        {
                            ServiceUtil.StopService("wuauserv", true, TimeSpan.FromSeconds(1*60));
                        }
                    }
                    catch (Exception ex)
                    {
                        ErrorMessage = "Cannot stop Automatic Updates service :" + ex.Message;
                        allowToContinue = false;
                    }

                    if (allowToContinue)
                    { 
                        try
                        {
                            ServiceUtil.StartService("wuauserv", true, TimeSpan.FromSeconds(1*60));
                            ConnectToWSUS(); // Register with WSUS
                        
                            // The flag is set only after the service started and the client launch
                            // returned.
                            ApplianceConfig.Instance.WUAConfigUpdated = true;
                            ApplianceConfig.Instance.Save();
                            if (Logger.IsInfoEnabled)
                                Logger.Info("WUA Settings are updated. ApplianceConfig.WUAConfigUpdated = True");
                        }
                        catch (Exception ex)
                        {
                            ErrorMessage = "Cannot start Automatic Updates service :" + ex.Message;
                            allowToContinue = false;
                        }                    
                    }

                    if ((!allowToContinue) && (Logger.IsErrorEnabled))
                        Logger.ErrorFormat("Cannot apply WUA settings : {0}", ErrorMessage);
                }
            }
            finally
            {
                Monitor.Exit(_SettingUpdates);
            }
        }

        /// <summary>
        /// Deletes TargetGroupEnabled and TargetGroup from the policy key when present and returns
        /// true if either existed, which forces the restart in UpdateSettings; nothing is read or
        /// deleted while the machine is not managed.
        /// </summary>
        private Boolean TargetingUpdateRequired()
        {
            Boolean result = false;
            String wuClientTargetNetworkGroupKey = "TargetGroup";
            String wuClientTargetNetworkGroupEnabledKey = "TargetGroupEnabled";

            // This setting is only allowed if WUA is managed
            String strRes;
            if (IsPatchManagementEnabled())
            {
                strRes = RegistryUtil.ReadRegKey64Numeric(RegistryUtil.Hive.HKEY_LOCAL_MACHINE, RegKey_WUA, wuClientTargetNetworkGroupEnabledKey);
                if (strRes != null)
                {
                    RegistryUtil.DeleteRegistryValue(RegistryUtil.Hive.HKEY_LOCAL_MACHINE, RegKey_WUA, wuClientTargetNetworkGroupEnabledKey);
                    result = true;
                }

                strRes = RegistryUtil.ReadRegKey64(RegistryUtil.Hive.HKEY_LOCAL_MACHINE, RegKey_WUA, wuClientTargetNetworkGroupKey);
                if (strRes != null)
                {
                    RegistryUtil.DeleteRegistryValue(RegistryUtil.Hive.HKEY_LOCAL_MACHINE, RegKey_WUA, wuClientTargetNetworkGroupKey);
                    result = true;
                }
            }

            if ((result) && (Logger.IsWarnEnabled))
            {
                Logger.Warn("ClientSide targeting settings identified and removed. Make sure you remove the GroupPolicy settings for WindowsUpdate on your AD.");
            }

            return result;
        }

        /// <summary>
        /// Launches WUAUCLT.EXE with /resetauthorization /detectnow without waiting for it, then
        /// sleeps 60 seconds while still inside the UpdateSettings lock; launch exceptions are
        /// logged, not thrown, and any returned text is logged as information.
        /// </summary>
        private void ConnectToWSUS()
        {
            String strResults = null;

            try
            {
                ProcessUtil.ProcessLaunchNoWait("WUAUCLT.EXE", "/resetauthorization /detectnow", null, false, ref strResults);
                Thread.Sleep(60000);
                if (Logger.IsInfoEnabled)
                    Logger.Info("ConnectToWSUS(): WUAUCLT.EXE Launched");
            }
            catch (Exception ex)
            {
                Logger.ErrorFormat("ConnectToWSUS(): Failed. Exception: {0}", ex);
            }

            if (!String.IsNullOrEmpty(strResults))
            {
                Logger.InfoFormat("WUA Registration to WSUS error: {0}", strResults);
            }

        }

        /// <summary>
        /// Raised on a thread-pool thread when the one-shot timer fires.
        /// </summary>
        private void RestoreRegistryTimer(object sender, ElapsedEventArgs e)
        {
            if (!_doUpdates)
                return;

            try
            {
                UpdateSettings();
            }
            finally
            {
                // Restarted even if UpdateSettings throws, so one failing pass does not end the
                // cycle.
                _Timer.Start();
            }
        }

        /// <summary>
        /// GetFields returns only public fields, and fields with just ConfigurationItem, such as
        /// WUATimerInterval, get no setting; every WUAConfigurationItem field in WUAConfigData sets
        /// RegKey, so each becomes a WUASettingRegistry.
        /// </summary>
        private void MakeSettings()
        {
            Type wuaConfigType = WUAConfigData.Instance.GetType();
            FieldInfo[] infos = wuaConfigType.GetFields();
            foreach (FieldInfo fi in infos)
            {
                object[] objAttrs = fi.GetCustomAttributes(true);
                foreach (object objAttr in objAttrs)
                { 
                    WUAConfigurationItemAttribute configItem = objAttr as WUAConfigurationItemAttribute;
                    if (configItem != null)
                    {
                        if (configItem.RegKey != null)
                        { 
                            // The registry value name is the attribute's RegValueName where it is
                            // set, and the field name otherwise.
                            String valueName = String.IsNullOrEmpty(configItem.RegValueName) ? fi.Name : configItem.RegValueName;
                            // Constructing the registry setting can already write the field's
                            // value when the registry value is missing or unreadable.
                            _SettingUpdates[fi.Name] = new WUASettingRegistry(fi, configItem.RegKey, valueName, fi.GetValue(WUAConfigData.Instance));
                            // Only the first WUAConfigurationItem attribute on a field is used.
                            break;
                        }
                        else if (!String.IsNullOrEmpty(configItem.WUAPropertyName))
                        {
                            _SettingUpdates[fi.Name] = new WUASettingAPI(fi, configItem.WUAPropertyName);
                            break;
                        }
                        else
                            break;
                    }
                }
            }
        }
    } 
}
