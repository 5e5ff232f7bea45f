using System;
using System.Collections.Generic;

using dradaria.agent.framework.serverproxy;

using WUAManager;

namespace WUAExample
{
    /// <summary>
    /// Plays the agent's part: hands the settings given as key=value arguments to the module, then
    /// keeps running so that the module's timer passes run, until Enter is pressed.
    /// </summary>
    public class Program
    {
        public static void Main(String[] args)
        {
            log4net.Config.BasicConfigurator.Configure();

            // One entry per argument; no argument gives an empty list, which turns management off.
            List<T_Config> settings = new List<T_Config>();
            foreach (String argument in args)
            {
                String[] pair = argument.Split(new Char[] { '=' }, 2);
                T_Config setting = new T_Config();
                setting.key1 = pair[0];
                setting.values = new String[] { pair.Length > 1 ? pair[1] : "" };
                settings.Add(setting);
            }

            T_Config config = new T_Config();
            config.complexValues = settings.ToArray();
            WUAConfigManager.GenerateConfigData(new T_Config[] { config });

            Console.WriteLine("Press Enter to stop.");
            Console.ReadLine();
        }
    }
}
