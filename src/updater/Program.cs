/*
 * Starts the updater in its own folder, in automatic mode when the first argument is "autoupdate".
 * If this executable is already running, a manual launch quits and an automatic one waits. The
 * executable is then renamed to ".old" and copied back before Form1 opens.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using System.IO;

namespace updater
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Directory.SetCurrentDirectory(Application.StartupPath);

            bool isautoupdate = args.Length > 0 && args[0] == "autoupdate";

            Process[] ps = Process.GetProcessesByName("updater");

            foreach (var p in ps)
            {
                // Matches on full path, ignoring case and the current process, so copies elsewhere
                // don't count.
                if (p.MainModule != null && p.MainModule.FileName.ToUpper() == Application.ExecutablePath.ToUpper() && p.Id != Process.GetCurrentProcess().Id)
                {
                    if (isautoupdate)
                    {
                        p.WaitForExit();
                    }
                    else
                    {
                        return;
                    }
                }
            }

            // The backup is removed first because File.Move fails when the target exists.
            File.Delete(Application.ExecutablePath + ".old");
            File.Move(Application.ExecutablePath, Application.ExecutablePath + ".old");
            File.Copy(Application.ExecutablePath + ".old", Application.ExecutablePath);

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Form1(isautoupdate));
        }
    }
}
