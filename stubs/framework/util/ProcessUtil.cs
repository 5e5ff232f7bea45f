// Stand-in for the agent framework's process helper: the member that WUAManager calls.
using System;
using System.Diagnostics;

namespace dradaria.agent.framework.util
{
    /// <summary>
    /// Starts programs for the agent.
    /// </summary>
    public static class ProcessUtil
    {
        /// <summary>
        /// Starts the program and returns without waiting for it; when the start fails, results
        /// gets the error text.
        /// </summary>
        public static void ProcessLaunchNoWait(String fileName, String arguments, String workingDirectory, Boolean useShellExecute, ref String results)
        {
            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo(fileName, arguments);
                startInfo.UseShellExecute = useShellExecute;
                if (workingDirectory != null)
                    startInfo.WorkingDirectory = workingDirectory;

                Process.Start(startInfo);
            }
            catch (Exception ex)
            {
                results = ex.Message;
            }
        }
    }
}
