// Stand-in for PluginRestart.exe, the camera maker's restarter that Far End Control starts from its
// own folder (tray menu "Restart", OK on the camera-fault prompt). It ends every running process
// named FarEndControl and starts FarEndControl.exe again from the folder this program runs from.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace PluginRestart
{
    public class Program
    {
        private const string ProgramName = "FarEndControl";
        private const int CloseTimeoutMs = 5000;
        private const int PollMs = 100;

        public static void Main()
        {
            foreach (Process process in Process.GetProcessesByName(ProgramName))
            {
                using (process)
                {
                    try
                    {
                        process.CloseMainWindow();
                        // Polled: Mono's WaitForExit does not wait for a process it did not start.
                        for (int waited = 0; !process.HasExited && waited < CloseTimeoutMs; waited += PollMs)
                        {
                            Thread.Sleep(PollMs);
                        }
                        if (!process.HasExited)
                        {
                            process.Kill();
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.Error.WriteLine("[PluginRestart::Main] - " + process.Id + " - " + ex.Message);
                    }
                }
            }

            string folder = AppDomain.CurrentDomain.BaseDirectory;
            ProcessStartInfo startInfo = new ProcessStartInfo(Path.Combine(folder, ProgramName + ".exe"));
            startInfo.WorkingDirectory = folder;
            startInfo.UseShellExecute = false;
            Process.Start(startInfo).Dispose();
        }
    }
}
