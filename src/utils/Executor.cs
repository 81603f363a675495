/*
 * Starts an external program directly rather than through the shell, waits a bounded time if
 * asked, and logs any failure instead of throwing.
 */
using System;
using System.Diagnostics;
using ucplugin.logging;

namespace ucplugin.utils
{
    public class Executor
    {
        /// <summary>
        /// Starts the program; with wait it waits for its end, at most timeoutMs.
        /// </summary>
        public static void ExecuteCommand(string workingDirectory, string fileName, string arguments, bool wait, int timeoutMs)
        {
            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo(fileName, arguments);
                startInfo.WorkingDirectory = workingDirectory;
                startInfo.UseShellExecute = false;
                // Disposing the Process only releases the handle; a program still running after
                // the timeout keeps running.
                using (Process process = Process.Start(startInfo))
                {
                    if (wait && process != null)
                    {
                        // The result of WaitForExit is not used, so a timeout and a normal exit
                        // look the same to the caller.
                        process.WaitForExit(timeoutMs);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Write("[Executor::ExecuteCommand] - " + fileName + " - " + e.Message, Log.LOGTYPE.Error);
            }
        }
    }
}
