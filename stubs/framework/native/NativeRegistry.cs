// Stand-in for the agent framework's native layer: the one piece of it that RegistryUtil uses.
using System;

using Microsoft.Win32;

namespace dradaria.agent.framework.native
{
    /// <summary>
    /// Low-level access to the registry's base keys.
    /// </summary>
    public static class NativeRegistry
    {
        /// <summary>
        /// Opens HKEY_LOCAL_MACHINE in its 64-bit view, whatever the bitness of the process.
        /// </summary>
        public static RegistryKey OpenLocalMachine64()
        {
            return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        }
    }
}
