// Plain stand-in for the agent framework's Windows service helper: these machines have no Windows
// service manager, so each service's state is kept in memory (running until stopped) and each
// stop and start is logged.
using System;
using System.Collections.Generic;

using log4net;

namespace dradaria.agent.framework.util
{
    /// <summary>
    /// Stops and starts services by name.
    /// </summary>
    public static class ServiceUtil
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(ServiceUtil));

        private static HashSet<String> _StoppedServices = new HashSet<String>();

        public static Boolean IsRunning(String serviceName)
        {
            lock (_StoppedServices)
            {
                return !_StoppedServices.Contains(serviceName);
            }
        }

        public static void StopService(String serviceName, Boolean wait, TimeSpan timeout)
        {
            lock (_StoppedServices)
            {
                _StoppedServices.Add(serviceName);
            }
            Logger.InfoFormat("Service {0} stopped", serviceName);
        }

        public static void StartService(String serviceName, Boolean wait, TimeSpan timeout)
        {
            lock (_StoppedServices)
            {
                _StoppedServices.Remove(serviceName);
            }
            Logger.InfoFormat("Service {0} started", serviceName);
        }
    }
}
