/*
 * Marks a WUAConfigData field for MakeSettings in WUASettingsFactory: a non-null RegKey makes it a
 * registry setting, RegValueName replaces the field name as the registry value name, and
 * WUAPropertyName, used only when RegKey is null, names a property on the Windows Update settings
 * object.
 */
using System;

using dradaria.agent.framework.Configuration;

namespace WUAManager
{
    internal class WUAConfigurationItemAttribute : ConfigurationItemAttribute
    {
        private String _RegKey;
        public String RegKey
        {
            get
            {
                return _RegKey;
            }
            set
            {
                _RegKey = value;
            }
        }

        private String _RegValueName;
        public String RegValueName
        {
            get
            {
                return _RegValueName;
            }
            set
            {
                _RegValueName = value;
            }
        }

        private String _WUAPropertyName = "";
        public String WUAPropertyName
        {
            get
            {
                return _WUAPropertyName;
            }
            set
            {
                _WUAPropertyName = value;
            }
        }
    }
}
