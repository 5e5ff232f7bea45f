/*
 * Holds the agent's Windows Update policy values as public fields with defaults, each tagged with
 * the registry key it belongs under, and exposes them through one shared instance.
 * SetWUAConfigData turns the server's key/value pairs into these fields and derives the server
 * URLs, UseWUServer and SusClientId. It then persists the result and asks WUASettingsFactory to
 * start managing the machine; an empty set of pairs makes it stop managing instead.
 * WUASettingsFactory reads each field by reflection on every timer pass and pushes any difference
 * into the registry, so the fields are the desired state and their names are the registry value
 * names.
 */
using System;

using dradaria.agent.framework;
using dradaria.agent.framework.Configuration;
using dradaria.agent.framework.native;

namespace WUAManager
{
    [ConfigurationFile("WUAConfig.xml", @"../config")]
    public class WUAConfigData : ConfigurationFile
    {
        // Key names per PatchManagement portal
        private const string AUPowerManagementStr = "aupowermanagement";
        private const string RescheduleWaitTimeStr = "reschedulewaittime";
        private const string AUOptionsStr = "auoptions";
        private const string ScheduledInstallDayStr = "scheduledinstallday";
        private const string ElevateNonAdminsStr = "elevatenonadmins";
        private const string EnableFeaturedSoftwareStr = "enablefeaturedsoftware";
        private const string NoAUShutdownOptionStr = "noaushutdownoption";
        private const string DetectionFrequencyStr = "detectionfrequency";
        private const string NoAutoUpdateStr = "noautoupdate";
        private const string AutoInstallMinorUpdatesStr = "autoinstallminorupdates";
        private const string RebootWarningTimeoutEnabledStr = "rebootwarningtimeoutenabled";
        private const string AcceptTrustedPublisherCertsStr = "accepttrustedpublishercerts";
        private const string RebootWarningTimeoutStr = "rebootwarningtimeout";
        private const string UseWUServerStr = "usewuserver";
        private const string RescheduleWaitTimeEnabledStr = "reschedulewaittimeenabled";
        private const string RebootRelaunchTimeoutStr = "rebootrelaunchtimeout";
        private const string NoAutoRebootWithLoggedOnUsersStr = "noautorebootwithloggedonusers";
        private const string WUServerStr = "wuserver";
        private const string DetectionFrequencyEnabledStr = "detectionfrequencyenabled";
        private const string ScheduledInstallTimeStr = "scheduledinstalltime";
        private const string NoAUAsDefaultShutdownOptionStr = "noauasdefaultshutdownoption";
        private const string RebootRelaunchTimeoutEnabledStr = "rebootrelaunchtimeoutenabled";

        /// <summary>
        /// Policy key for server and elevation settings; RegKey_WUA_AU is its AU subkey and
        /// RegKey_WUClient is outside the policy tree.
        /// </summary>
        private const String RegKey_WUA = @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate";
        private const String RegKey_WUA_AU = @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU";
        private const String RegKey_WUClient = @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate";

        /// <summary>
        /// MakeSettings turns every field below into a registry setting whose value name is the
        /// field name, since none sets RegValueName, so renaming a field changes which registry
        /// value is managed; the initializers are the values used until the server sends others.
        /// </summary>
        [WUAConfigurationItem(RegKey = RegKey_WUA_AU)]
        public bool AUPowerManagement = false;

        [WUAConfigurationItem(RegKey = RegKey_WUA_AU)]
        public int RescheduleWaitTime = 1;

        [WUAConfigurationItem(RegKey = RegKey_WUA_AU)]
        public int AUOptions = 2;

        [WUAConfigurationItem(RegKey = RegKey_WUA_AU)]
        public int ScheduledInstallDay = 0;

        /// <summary>
        /// ElevateNonAdmins, AcceptTrustedPublisherCerts, WUServer and WUStatusServer sit under the
        /// parent policy key rather than its AU subkey.
        /// </summary>
        [WUAConfigurationItem(RegKey = RegKey_WUA)]
        public bool ElevateNonAdmins = false;

        [WUAConfigurationItem(RegKey = RegKey_WUA_AU)]
        public bool EnableFeaturedSoftware = false;

        [WUAConfigurationItem(RegKey = RegKey_WUA_AU)]
        public bool NoAUShutdownOption = true;

        [WUAConfigurationItem(RegKey = RegKey_WUA_AU)]
        public int DetectionFrequency = 22;

        [WUAConfigurationItem(RegKey = RegKey_WUA_AU)]
        public bool NoAutoUpdate = false;

        [WUAConfigurationItem(RegKey = RegKey_WUA_AU)]
        public bool AutoInstallMinorUpdates = false;

        [WUAConfigurationItem(RegKey = RegKey_WUA_AU)]
        public bool RebootWarningTimeoutEnabled = false;

        [WUAConfigurationItem(RegKey = RegKey_WUA)]
        public bool AcceptTrustedPublisherCerts = true;

        [WUAConfigurationItem(RegKey = RegKey_WUA_AU)]
        public int RebootWarningTimeout = 5;

        /// <summary>
        /// Whatever the server sends for this key is replaced near the end of SetWUAConfigData,
        /// which derives it from WUServer.
        /// </summary>
        [WUAConfigurationItem(RegKey = RegKey_WUA_AU)]
        public bool UseWUServer = false;

        [WUAConfigurationItem(RegKey = RegKey_WUA_AU)]
        public bool RescheduleWaitTimeEnabled = false;

        [WUAConfigurationItem(RegKey = RegKey_WUA_AU)]
        public int RebootRelaunchTimeout = 10;

        [WUAConfigurationItem(RegKey = RegKey_WUA_AU)]
        public bool NoAutoRebootWithLoggedOnUsers = true;

        [WUAConfigurationItem(RegKey = RegKey_WUA)]
        public String WUServer = "";

        /// <summary>
        /// Has no key name of its own; SetWUAConfigData always gives it the same value as WUServer.
        /// </summary>
        [WUAConfigurationItem(RegKey = RegKey_WUA)]
        public String WUStatusServer = "";

        [WUAConfigurationItem(RegKey = RegKey_WUA_AU)]
        public bool DetectionFrequencyEnabled = false;

        [WUAConfigurationItem(RegKey = RegKey_WUA_AU)]
        public int ScheduledInstallTime = 0;

        [WUAConfigurationItem(RegKey = RegKey_WUA_AU)]
        public bool NoAUAsDefaultShutdownOption = true;

        [WUAConfigurationItem(RegKey = RegKey_WUA_AU)]
        public bool RebootRelaunchTimeoutEnabled = false;

        /// <summary>
        /// Lives outside the policy tree and is overwritten with the appliance ID on every
        /// SetWUAConfigData call that receives at least one pair; the initializer only applies
        /// before that.
        /// </summary>
        [WUAConfigurationItem(RegKey = RegKey_WUClient)]
        public String SusClientId = "0";

        /// <summary>
        /// Carries no WUA attribute, so MakeSettings does not apply it; the factory timer takes its
        /// interval from it, in milliseconds, when the module starts.
        /// </summary>
        [ConfigurationItem]
        public Int32 WUATimerInterval = 2 * 60 * 1000;

        /// <summary>
        /// The private constructor leaves the static instance below as the only object, so every
        /// reader and writer shares the same fields.
        /// </summary>
        private WUAConfigData() 
        {
        }
        private static readonly WUAConfigData instance = new WUAConfigData();
        public static WUAConfigData Instance
        {
            get
            {
                return instance;
            }
        }

        /// <summary>
        /// Expects configAry to hold at least one element and reads only the complexValues of the
        /// first; any other elements are ignored.
        /// </summary>
        public void SetWUAConfigData(dradaria.agent.framework.serverproxy.T_Config[] configAry)
        {
            WUASettingsFactory.Logger.Debug("Start applying T_Config WUA data");

            dradaria.agent.framework.serverproxy.T_Config[] subConfig = configAry[0].complexValues;
            // With no pairs, management is switched off and the method returns before anything is
            // parsed or saved, so the fields keep their previous values.
            if (subConfig == null || subConfig.Length == 0)
            {
                WUASettingsFactory.Instance.DisableNManaged();
                return;
            }

            // Each entry must have a key1 and at least one element in values, and only values[0]
            // is used; keys matching no case are skipped, and a repeated key leaves the last
            // entry's value.
            for (int i = 0; i < subConfig.Length; i++)
            {
                if (WUASettingsFactory.Logger.IsDebugEnabled)
                    WUASettingsFactory.Logger.DebugFormat("Keyname:{0}, Value:{1}", subConfig[i].key1.ToLower(), subConfig[i].values[0]);
                switch (subConfig[i].key1.ToLower())
                {
                    case AUPowerManagementStr:
                        AUPowerManagement = GetBoolean(subConfig[i].values[0], AUPowerManagement);
                        break;
                    case RescheduleWaitTimeStr:
                        RescheduleWaitTime = GetNumeric(subConfig[i].values[0], RescheduleWaitTime);
                        break;
                    case AUOptionsStr:
                        AUOptions = GetNumeric(subConfig[i].values[0], AUOptions);
                        break;
                    case ScheduledInstallDayStr:
                        ScheduledInstallDay = GetNumeric(subConfig[i].values[0], ScheduledInstallDay);
                        break;
                    case ElevateNonAdminsStr:
                        ElevateNonAdmins = GetBoolean(subConfig[i].values[0], ElevateNonAdmins);
                        break;
                    case EnableFeaturedSoftwareStr:
                        EnableFeaturedSoftware = GetBoolean(subConfig[i].values[0], EnableFeaturedSoftware);
                        break;
                    case NoAUShutdownOptionStr:
                        NoAUShutdownOption = GetBoolean(subConfig[i].values[0], NoAUShutdownOption);
                        break;
                    case DetectionFrequencyStr:
                        DetectionFrequency = GetNumeric(subConfig[i].values[0], DetectionFrequency);
                        break;
                    case NoAutoUpdateStr:
                        NoAutoUpdate = GetBoolean(subConfig[i].values[0], NoAutoUpdate);
                        break;
                    case AutoInstallMinorUpdatesStr:
                        AutoInstallMinorUpdates = GetBoolean(subConfig[i].values[0], AutoInstallMinorUpdates);
                        break;
                    case RebootWarningTimeoutEnabledStr:
                        RebootWarningTimeoutEnabled = GetBoolean(subConfig[i].values[0], RebootWarningTimeoutEnabled);
                        break;
                    case AcceptTrustedPublisherCertsStr:
                        AcceptTrustedPublisherCerts = GetBoolean(subConfig[i].values[0], AcceptTrustedPublisherCerts);
                        break;
                    case RebootWarningTimeoutStr:
                        RebootWarningTimeout = GetNumeric(subConfig[i].values[0], RebootWarningTimeout);
                        break;
                    case UseWUServerStr:
                        UseWUServer = GetBoolean(subConfig[i].values[0], UseWUServer);
                        break;
                    case RescheduleWaitTimeEnabledStr:
                        RescheduleWaitTimeEnabled = GetBoolean(subConfig[i].values[0], RescheduleWaitTimeEnabled);
                        break;
                    case RebootRelaunchTimeoutStr:
                        RebootRelaunchTimeout = GetNumeric(subConfig[i].values[0], RebootRelaunchTimeout);
                        break;
                    case NoAutoRebootWithLoggedOnUsersStr:
                        NoAutoRebootWithLoggedOnUsers = GetBoolean(subConfig[i].values[0], NoAutoRebootWithLoggedOnUsers);
                        break;
                    case WUServerStr:
                        String serverName = subConfig[i].values[0];
                        // A null or empty server clears both server fields, which later makes
                        // UseWUServer false.
                        if (String.IsNullOrEmpty(serverName))
                        {
                            WUServer = "";
                            WUStatusServer = "";                            
                        }
                        else
                        {
                            serverName = serverName.Trim();

                            // Add http:// if neither http:// nor https:// is given
                            if (!serverName.Equals("WUA", StringComparison.OrdinalIgnoreCase) &&
                                !serverName.StartsWith("http://", StringComparison.CurrentCultureIgnoreCase) &&
                                !serverName.StartsWith("https://", StringComparison.CurrentCultureIgnoreCase))
                            {
                                serverName = "http://" + serverName;
                            }
                            WUServer = serverName;
                            WUStatusServer = serverName;
                        }  
                        break;
                    case DetectionFrequencyEnabledStr:
                        DetectionFrequencyEnabled = GetBoolean(subConfig[i].values[0], DetectionFrequencyEnabled);
                        break;
                    case ScheduledInstallTimeStr:
                        ScheduledInstallTime = GetNumeric(subConfig[i].values[0], ScheduledInstallTime);
                        break;
                    case NoAUAsDefaultShutdownOptionStr:
                        NoAUAsDefaultShutdownOption = GetBoolean(subConfig[i].values[0], NoAUAsDefaultShutdownOption);
                        break;
                    case RebootRelaunchTimeoutEnabledStr:
                        RebootRelaunchTimeoutEnabled = GetBoolean(subConfig[i].values[0], RebootRelaunchTimeoutEnabled);
                        break;
                }
            }

            // Taken from the appliance configuration with the "g" format, replacing any value from
            // the defaults or an earlier call.
            SusClientId = ApplianceConfig.Instance.ApplianceID.ToString("g");
            if ((String.IsNullOrEmpty(WUServer)) ||
                    (WUServer.Equals("WUA", StringComparison.OrdinalIgnoreCase)))
            {
                UseWUServer = false;
            }
            else
            {
                UseWUServer = true;
            }

            // The fields are saved before the factory is told, because EnableNManaged builds its
            // settings from these fields when it has none and its timer pushes their current
            // values into the registry.
            this.Save();
            WUASettingsFactory.Instance.EnableNManaged();
        }

        /// <summary>
        /// Keeps currentvalue for null, empty or non-integer input; "15" gives 15, while "abc" or
        /// "1.5" leaves the field unchanged.
        /// </summary>
        int GetNumeric(String value, int currentvalue)
        {   
            if (String.IsNullOrEmpty(value))
                return currentvalue;
            else            
            {
                int v = 0;
                if (int.TryParse(value, out v))
                    return v;
                else                
                    return currentvalue;
            }
        }
        /// <summary>
        /// Accepts integers only: "0" gives false, "1" or "2" gives true, and null, empty or text
        /// such as "true" keeps currentvalue.
        /// </summary>
        bool GetBoolean(String value, bool currentvalue)
        {
            if (String.IsNullOrEmpty(value))
                return currentvalue;
            else
            {
                int v = 0;
                if (int.TryParse(value, out v))
                    return v != 0;
                else
                    return currentvalue;
            }
        }
    }
}
