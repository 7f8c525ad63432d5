// Stand-in for AspectAnalyzerUpdater.exe, the updater program that the desktop's Update button
// starts just before the desktop shuts itself down. There is no update source here, so it installs
// nothing: it waits for the desktop to close and starts AspectAnalyzerDesktop.exe from its own
// folder again.
using System;
using System.Diagnostics;
using System.IO;

namespace AspectAnalyzerUpdater
{
    class Program
    {
        static void Main()
        {
            Console.WriteLine("No update source is set up: nothing is installed.");
            foreach (Process desktop in Process.GetProcessesByName("AspectAnalyzerDesktop"))
            {
                desktop.WaitForExit();
            }
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AspectAnalyzerDesktop.exe");
            if (File.Exists(exe))
            {
                Process.Start(exe);
            }
        }
    }
}
