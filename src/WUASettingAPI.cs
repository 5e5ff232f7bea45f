/*
 * Reads and writes one named property of the Windows Update automatic-updates settings object by
 * late-bound reflection, fetching that object from WUASettingsFactory on every call; exceptions
 * from either call reach WUASetting, which turns them into an error message.
 */
using System;
using System.Reflection;

using WUApiLib;

namespace WUAManager
{
    internal class WUASettingAPI : WUASetting
    {
        private String _PropertyName;

        public WUASettingAPI(FieldInfo fi, String propertyName):base(fi)
        {
            this._PropertyName = propertyName;
        }

        protected override object GetCurrentValue()
        {
            object settings = WUASettingsFactory.Instance.IAUSettings;
            return settings.GetType().InvokeMember(_PropertyName, BindingFlags.GetProperty, null, settings, null);            
        }

        protected override void SetCurrentValue(object currValue)
        {
            object settings = WUASettingsFactory.Instance.IAUSettings;
            // The value is passed as the single argument of the property setter; nothing here
            // saves it, as UpdateSettings calls Save on the settings object after its loop.
            settings.GetType().InvokeMember(_PropertyName, BindingFlags.DeclaredOnly | BindingFlags.Public |
                                                                        BindingFlags.NonPublic | BindingFlags.Instance |
                                                                        BindingFlags.SetProperty,
                null, settings, new object[] { currValue });            
        }
    }
}
