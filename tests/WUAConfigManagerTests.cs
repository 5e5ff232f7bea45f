using System;
using System.IO;
using System.Threading;
using System.Xml;

using Microsoft.Win32;

using dradaria.agent.framework;
using dradaria.agent.framework.serverproxy;

using Xunit;

namespace WUAManager.Tests
{
    /// <summary>
    /// Each job through WUAConfigManager.GenerateConfigData as the agent calls it, read back from
    /// the registry and the config files. The module is made of singletons, so the tests share it;
    /// each starts by turning management off and applying the same settings.
    /// </summary>
    public class WUAConfigManagerTests
    {
        private const String PolicyKey = @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate";
        private const String AUKey = PolicyKey + @"\AU";
        private const String TagKey = @"SOFTWARE\Branovik Technologies\Windows Agent\PatchManagement";
        private static readonly String ConfigFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "config");

        /// <summary>
        /// Writes the config files before the module first loads them: the device's ID, and a
        /// timer pass every five seconds.
        /// </summary>
        static WUAConfigManagerTests()
        {
            if (Directory.Exists(ConfigFolder))
                Directory.Delete(ConfigFolder, true);
            Directory.CreateDirectory(ConfigFolder);
            File.WriteAllText(Path.Combine(ConfigFolder, "ApplianceConfig.xml"), "<ApplianceConfig><ApplianceID>4711</ApplianceID></ApplianceConfig>");
            File.WriteAllText(Path.Combine(ConfigFolder, "WUAConfig.xml"), "<WUAConfigData><WUATimerInterval>5000</WUATimerInterval></WUAConfigData>");
        }

        [Fact]
        public void ApplyWritesPolicyValuesAndMarksDeviceManaged()
        {
            ApplySettings();

            Assert.Equal(4, Policy(AUKey, "AUOptions"));
            Assert.Equal(3, Policy(AUKey, "ScheduledInstallDay"));
            Assert.Equal(1, Policy(AUKey, "NoAutoUpdate"));
            Assert.Equal(1, Policy(AUKey, "UseWUServer"));
            Assert.Equal("http://wsus.example", Policy(PolicyKey, "WUServer"));
            Assert.Equal("http://wsus.example", Policy(PolicyKey, "WUStatusServer"));
            Assert.Equal("4711", Policy(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate", "SusClientId"));
            Assert.NotNull(Registry.LocalMachine.OpenSubKey(TagKey));
            Assert.Equal("True", Stored("ApplianceConfig.xml", "WUAManaged"));
            Assert.Equal("4", Stored("WUAConfig.xml", "AUOptions"));
            Assert.Equal("http://wsus.example", Stored("WUAConfig.xml", "WUServer"));

            // Text that is no number keeps the current value.
            Generate("noautoupdate=0");
            Generate("auoptions=abc", "noautoupdate=true");
            Assert.Equal("4", Stored("WUAConfig.xml", "AUOptions"));
            Assert.Equal("False", Stored("WUAConfig.xml", "NoAutoUpdate"));

            // WUA names the Microsoft servers: no update server is used, whatever usewuserver says.
            Generate("wuserver=WUA", "usewuserver=1");
            Assert.Equal("False", Stored("WUAConfig.xml", "UseWUServer"));

            // A server given with https:// keeps its scheme.
            Generate("wuserver=https://wsus.example");
            Assert.Equal("https://wsus.example", Stored("WUAConfig.xml", "WUServer"));

            // Back to the shared settings before a pass finds the changes above and restarts.
            ApplySettings();
        }

        [Fact]
        public void EmptySettingsRemovePolicyValuesAndMarkDeviceUnmanaged()
        {
            ApplySettings();

            Generate();

            Assert.Null(Policy(AUKey, "UseWUServer"));
            Assert.Null(Policy(AUKey, "AUOptions"));
            Assert.Null(Policy(PolicyKey, "WUServer"));
            Assert.Null(Policy(PolicyKey, "WUStatusServer"));
            Assert.Null(Registry.LocalMachine.OpenSubKey(TagKey));
            Assert.Equal("False", Stored("ApplianceConfig.xml", "WUAManaged"));
        }

        [Fact]
        public void TimerPassPutsBackChangedValuesAndRemovesTargeting()
        {
            ApplySettings();
            ApplianceConfig.Instance.WUAConfigUpdated = false;
            ApplianceConfig.Instance.Save();

            Registry.LocalMachine.OpenSubKey(AUKey, true).SetValue("AUOptions", 2);
            Registry.LocalMachine.OpenSubKey(PolicyKey, true).SetValue("TargetGroup", "Pilot");

            // A pass comes every five seconds and waits a minute after launching WUAUCLT.EXE.
            DateTime deadline = DateTime.Now.AddSeconds(100);
            while (!Enforced() && DateTime.Now < deadline)
                Thread.Sleep(500);

            Assert.Equal(4, Policy(AUKey, "AUOptions"));
            Assert.Null(Policy(PolicyKey, "TargetGroup"));
            Assert.Equal("True", Stored("ApplianceConfig.xml", "WUAConfigUpdated"));
        }

        /// <summary>
        /// Turns management off, then on with the same settings for every test.
        /// </summary>
        private static void ApplySettings()
        {
            Generate();
            Generate("auoptions=4", "scheduledinstallday=3", "noautoupdate=1", "wuserver=wsus.example");
        }

        /// <summary>
        /// Hands the key=value settings to the module as the agent does.
        /// </summary>
        private static void Generate(params String[] settings)
        {
            T_Config config = new T_Config();
            config.complexValues = new T_Config[settings.Length];
            for (Int32 i = 0; i < settings.Length; i++)
            {
                String[] pair = settings[i].Split('=');
                config.complexValues[i] = new T_Config();
                config.complexValues[i].key1 = pair[0];
                config.complexValues[i].values = new String[] { pair[1] };
            }
            WUAConfigManager.GenerateConfigData(new T_Config[] { config });
        }

        private static Boolean Enforced()
        {
            return Equals(Policy(AUKey, "AUOptions"), 4) && Policy(PolicyKey, "TargetGroup") == null &&
                Stored("ApplianceConfig.xml", "WUAConfigUpdated") == "True";
        }

        private static Object Policy(String keyName, String valueName)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(keyName))
            {
                return key == null ? null : key.GetValue(valueName);
            }
        }

        private static String Stored(String fileName, String fieldName)
        {
            XmlDocument document = new XmlDocument();
            document.Load(Path.Combine(ConfigFolder, fileName));
            return document.DocumentElement[fieldName].InnerText;
        }
    }
}
