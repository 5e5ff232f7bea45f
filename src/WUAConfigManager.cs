/*
 * Forwards a server configuration array unchanged to the shared WUAConfigData instance, which
 * parses, saves and applies it.
 */
namespace WUAManager
{
    public class WUAConfigManager
    {
        public static void GenerateConfigData(dradaria.agent.framework.serverproxy.T_Config[] tconfig)
        {
            WUAConfigData.Instance.SetWUAConfigData(tconfig);
        }
    }
}
