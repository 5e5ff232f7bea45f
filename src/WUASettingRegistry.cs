/*
 * Backs a WUAConfigData field with a value under HKEY_LOCAL_MACHINE, read and written through
 * RegistryUtil; Int32 and Boolean fields are stored as numbers and all other fields as strings.
 */
using System;
using System.Reflection;
using dradaria.agent.framework.util;

namespace WUAManager
{
    internal class WUASettingRegistry : WUASetting
    {
        protected String _RegistryKey;
        protected String _valueName;

        /// <summary>
        /// Probes the value once; if it is missing, empty or unparsable, the field's value at
        /// construction is written so the value exists, and a failed write throws out of the
        /// constructor.
        /// </summary>
        public WUASettingRegistry(FieldInfo fi, String RegKey, String valName, Object currValue) : base(fi)
        {
            _RegistryKey = RegKey;
            _valueName = valName;

            try
            {
                GetCurrentValue();
            }
            catch
            {
                SetCurrentValue(currValue);
            }
        }

        protected override Object GetCurrentValue()
        {
            // Boolean fields come back as Int32 here, not Boolean; WUASetting.Update converts them
            // before comparing.
            if ((_FieldInfo.FieldType == typeof(Int32)) || (_FieldInfo.FieldType == typeof(Boolean)))
            {
                String numRes = RegistryUtil.ReadRegKey64Numeric(RegistryUtil.Hive.HKEY_LOCAL_MACHINE, _RegistryKey, _valueName);
                if (!String.IsNullOrEmpty(numRes))
                {
                    Int32 result;
                    if (Int32.TryParse(numRes, out result))
                        return result;
                    else
                        throw new Exception("Cannot Parse RegistryKey : " + _RegistryKey + @"\" + _valueName);
                }
                else
                    throw new Exception("Cannot read RegistryKey : " + _RegistryKey + @"\" + _valueName);
            }
            else
            {
                String result = RegistryUtil.ReadRegKey64(RegistryUtil.Hive.HKEY_LOCAL_MACHINE, _RegistryKey, _valueName);
                if (result == null)
                    throw new Exception("Cannot read RegistryKey : " + _RegistryKey + @"\" + _valueName);

                return result;
            }
        }

        protected override void SetCurrentValue(Object currValue)
        {
            // true is stored as 1 and false as 0, the same form GetCurrentValue reads back.
            if (currValue.GetType() == typeof(Boolean))
                currValue = ((Boolean)currValue) ? 1 : 0;

            if (!RegistryUtil.SetRegistryValue(RegistryUtil.Hive.HKEY_LOCAL_MACHINE, _RegistryKey, _valueName, currValue))
                throw new Exception("Cannot set registry value :" + _RegistryKey + @"\" + _valueName + " = " + currValue.ToString());
        }
    }
}
