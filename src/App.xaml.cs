/*
 * Decides at startup whether the launcher must restart itself with administrator rights. That
 * happens when the process is not elevated, cannot write a probe file into its own directory, and
 * was not already restarted with the marker argument. In that case it explains why and starts a
 * copy of its executable with the "runas" verb and the marker. It then shuts the current instance
 * down. If the elevation prompt fails, it warns and carries on unelevated, which is also the
 * normal path: it starts logging, records the settings notes and source, then hands over to the
 * base startup.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using DorleNex.Components;

namespace DorleNex
{
    public partial class App : Application
    {
        private const string ElevatedArg = "--elevated";

        protected override void OnStartup(StartupEventArgs e)
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // The marker stops an endless restart loop: a restarted copy that still cannot write
            // goes on instead of prompting again.
            bool isElevatedRestart = e.Args.Any(a => string.Equals(a, ElevatedArg, StringComparison.OrdinalIgnoreCase));

            if (!IsElevated() && !CanWrite(dir) && !isElevatedRestart)
            {
                MessageBox.Show("A kliens egy védett mappában van (pl. Program Files), ezért a frissítéshez rendszergazdai jog kell.\n\nJavasolt áthelyezni pl. a " + LauncherSettings.Get("INSTALL_HINT", @"C:\Games") + " mappába – ott a launcher nem kér rendszergazdai jogot.",
                    LauncherSettings.Title, MessageBoxButton.OK, MessageBoxImage.Information);
                try
                {
                    // Each original argument is re-quoted so paths with spaces survive; with no
                    // arguments the leading space is removed by the Trim below.
                    var arguments = string.Join(" ", e.Args.Select(a => "\"" + a + "\"")) + " " + ElevatedArg;
                    var psi = new ProcessStartInfo(Process.GetCurrentProcess().MainModule.FileName, arguments.Trim());
                    psi.UseShellExecute = true;
                    psi.Verb = "runas";
                    psi.WorkingDirectory = dir;
                    Process.Start(psi);
                    // Clearing StartupUri before Shutdown keeps this instance from creating the
                    // main window.
                    StartupUri = null;
                    Shutdown();
                    return;
                }
                catch (System.ComponentModel.Win32Exception)
                {
                    // Reached when Process.Start fails, for example when the elevation prompt is
                    // declined; the launcher then falls through and runs in this folder without
                    // elevation.
                    MessageBox.Show("Rendszergazdai jog nélkül a kliens nem frissíthető ebben a mappában. Helyezd át a klienst egy saját mappába (pl. " + LauncherSettings.Get("INSTALL_HINT", @"C:\Games") + ").",
                        LauncherSettings.Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }

            MscLicense.Start();
            foreach (string note in LauncherSettings.Notes)
                MscLicense.Log(note);
            MscLicense.Log("launcher indul, beállítások: " + LauncherSettings.Source + (LauncherSettings.Locked ? " (zárolt)" : ""));
            base.OnStartup(e);
        }

        /// <summary>
        /// Any failure while querying the current identity counts as not elevated.
        /// </summary>
        public static bool IsElevated()
        {
            try
            {
                return new System.Security.Principal.WindowsPrincipal(System.Security.Principal.WindowsIdentity.GetCurrent()).IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Tests real write access by creating and deleting a file in dir; any exception, including
        /// a failed delete, gives false.
        /// </summary>
        public static bool CanWrite(string dir)
        {
            string probe = System.IO.Path.Combine(dir, "launcher_irasproba.tmp");
            try
            {
                System.IO.File.WriteAllText(probe, "ok");
                System.IO.File.Delete(probe);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
