// Stand-in for the agent framework's registry helper: the members that WUAManager calls.
using System;
using System.Globalization;

using Microsoft.Win32;

using dradaria.agent.framework.native;

namespace dradaria.agent.framework.util
{
    /// <summary>
    /// Reads and writes registry values in the 64-bit view; value names match without regard to
    /// case, as on Windows.
    /// </summary>
    public static class RegistryUtil
    {
        public enum Hive
        {
            HKEY_LOCAL_MACHINE
        }

        /// <summary>
        /// Returns the value as a String, or null when the key or the value is missing.
        /// </summary>
        public static String ReadRegKey64(Hive hive, String keyName, String valueName)
        {
            Object value = ReadValue(hive, keyName, valueName);
            if (value == null)
                return null;

            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns a numeric value as its decimal String, or null when it is missing or not
        /// numeric.
        /// </summary>
        public static String ReadRegKey64Numeric(Hive hive, String keyName, String valueName)
        {
            Object value = ReadValue(hive, keyName, valueName);
            if (!(value is Int32) && !(value is Int64))
                return null;

            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Creates the key when missing and writes an Int32 as a DWORD and a String as a string
        /// value; returns false when the write fails.
        /// </summary>
        public static Boolean SetRegistryValue(Hive hive, String keyName, String valueName, Object value)
        {
            try
            {
                using (RegistryKey baseKey = OpenHive(hive))
                using (RegistryKey key = baseKey.CreateSubKey(keyName))
                {
                    key.SetValue(StoredName(key, valueName), value);
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Deletes the value; a missing key or value is not an error.
        /// </summary>
        public static void DeleteRegistryValue(Hive hive, String keyName, String valueName)
        {
            using (RegistryKey baseKey = OpenHive(hive))
            using (RegistryKey key = baseKey.OpenSubKey(keyName, true))
            {
                if (key != null)
                    key.DeleteValue(StoredName(key, valueName), false);
            }
        }

        public static void CreateRegistryKey(Hive hive, String keyName)
        {
            using (RegistryKey baseKey = OpenHive(hive))
            {
                baseKey.CreateSubKey(keyName).Close();
            }
        }

        /// <summary>
        /// Deletes the key with its subkeys; a missing key is not an error.
        /// </summary>
        public static void DeleteRegistryKey(Hive hive, String keyName)
        {
            using (RegistryKey baseKey = OpenHive(hive))
            {
                baseKey.DeleteSubKeyTree(keyName, false);
            }
        }

        private static RegistryKey OpenHive(Hive hive)
        {
            // HKEY_LOCAL_MACHINE is the only hive the agent uses.
            return NativeRegistry.OpenLocalMachine64();
        }

        private static Object ReadValue(Hive hive, String keyName, String valueName)
        {
            using (RegistryKey baseKey = OpenHive(hive))
            using (RegistryKey key = baseKey.OpenSubKey(keyName))
            {
                if (key == null)
                    return null;

                return key.GetValue(StoredName(key, valueName));
            }
        }

        /// <summary>
        /// The name under which the key stores the value, matched without regard to case; the
        /// given name when the key has no such value.
        /// </summary>
        private static String StoredName(RegistryKey key, String valueName)
        {
            foreach (String name in key.GetValueNames())
            {
                if (String.Equals(name, valueName, StringComparison.OrdinalIgnoreCase))
                    return name;
            }
            return valueName;
        }
    }
}
