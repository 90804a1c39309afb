/*
 * Checks for a newer launcher build and, when one is offered, downloads it, verifies its SHA-256
 * and hands over to a batch script that swaps the executable after this process exits. Check
 * fetches the update descriptor on a worker thread and continues with Apply on the caller's
 * synchronization context, so Check must be called from the UI thread. The descriptor is plain
 * KEY=value text with VERSION, URL and SHA256, and its integer VERSION is compared with
 * Interface.selfversion. A download or verification failure deletes the temporary file and leaves
 * the running launcher as it is.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;

namespace DorleNex.Components
{
    public static class LauncherSelfRepair
    {
        /// <summary>
        /// Returns the console OEM code page, which is used below to encode the batch file.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern int GetOEMCP();

        public static void Check(MainWindow window)
        {
            // An empty update URL, including one set to "-" in configuration, turns the check off.
            if (string.IsNullOrWhiteSpace(Interface.LauncherUpdateUrl)) return;
            if (!MscLicense.ExtrasEnabled) return; // engedély nélkül nincs frissítés-bejelentés sem
            // Download returns an empty string instead of throwing, so on failure t.Result is
            // empty and Apply returns at once.
            Task.Factory.StartNew(() => Download(Interface.LauncherUpdateUrl))
                .ContinueWith(t => Apply(window, t.Result),
                    TaskScheduler.FromCurrentSynchronizationContext());
        }

        private static string Download(string url)
        {
            try
            {
                using (WebClient web = new WebClient())
                {
                    // A null Proxy makes the request bypass the system proxy settings.
                    web.Proxy = null;
                    web.Encoding = Encoding.UTF8;
                    return web.DownloadString(url);
                }
            }
            catch { return string.Empty; }
        }

        private static void Apply(MainWindow window, string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return;
            string version = GetValue(text, "VERSION");
            string url = GetValue(text, "URL");
            string sha = GetValue(text, "SHA256");
            // All three keys are required; if any one is missing or blank, the update is skipped.
            if (string.IsNullOrWhiteSpace(version) || string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(sha)) return;

            int remote;
            int current;
            if (!int.TryParse(version, out remote) || !int.TryParse(Interface.selfversion, out current)) return;
            // Example: remote VERSION=4 against selfversion 3 proceeds; a version of 3 or lower,
            // or non-numeric text, stops here.
            if (remote <= current) return;

            // The download goes to a fixed name in the launcher folder.
            string temp = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Patcher.new.exe");
            try
            {
                using (WebClient web = new WebClient())
                {
                    web.Proxy = null;
                    web.DownloadFile(new Uri(url), temp);
                }

                // A file under 1024 bytes is treated as a failed download and removed.
                if (!File.Exists(temp) || new FileInfo(temp).Length < 1024) { SafeDelete(temp); return; }
                string actual = GetSha256(temp);
                // The downloaded bytes must match the descriptor's hash, ignoring case, before
                // anything is replaced.
                if (!sha.Equals(actual, StringComparison.OrdinalIgnoreCase)) { SafeDelete(temp); return; }

                string current_exe = Process.GetCurrentProcess().MainModule.FileName;
                string batch = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "update_launcher.cmd");
                string exeName = Path.GetFileName(current_exe);
                // In a batch file % starts variable expansion, so doubling it keeps paths that
                // contain percent signs literal.
                string escapedCurrent = current_exe.Replace("%", "%%");
                string escapedTemp = temp.Replace("%", "%%");
                string escapedBatch = batch.Replace("%", "%%");

                StringBuilder script = new StringBuilder();
                script.AppendLine("@echo off");
                script.AppendLine("setlocal");
                script.AppendLine(":wait");
                // The script checks once a second whether this process's PID is still listed,
                // because the running executable cannot be replaced until the process has exited.
                script.AppendLine("tasklist /FI \"PID eq " + Process.GetCurrentProcess().Id + "\" | find \"" + Process.GetCurrentProcess().Id + "\" >nul");
                script.AppendLine("if not errorlevel 1 (timeout /t 1 /nobreak >nul & goto wait)");
                // After the move the script starts the new executable and then deletes itself.
                script.AppendLine("move /Y \"" + escapedTemp + "\" \"" + escapedCurrent + "\" >nul");
                script.AppendLine("start \"\" \"" + escapedCurrent + "\"");
                script.AppendLine("del \"" + escapedBatch + "\" >nul 2>&1");
                // a cmd.exe a konzol (OEM) kódlapján olvassa a szkriptet
                File.WriteAllText(batch, script.ToString(), Encoding.GetEncoding(GetOEMCP()));

                // The script starts right away but stays in its wait loop until the shutdown below
                // ends this process.
                ProcessStartInfo psi = new ProcessStartInfo("cmd.exe", "/c \"" + batch + "\"");
                psi.CreateNoWindow = true;
                psi.UseShellExecute = false;
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                psi.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
                Process.Start(psi);

                // The notice and the shutdown are queued on the dispatcher, so they run after
                // Apply returns and the user sees the message before the launcher exits.
                window.Dispatcher.BeginInvoke((Action)(() =>
                {
                    MessageBox.Show(LauncherSettings.Title + " – új verzió érhető el. A launcher most frissíti magát.", LauncherSettings.Name, MessageBoxButton.OK, MessageBoxImage.Information);
                    Application.Current.Shutdown();
                }));
            }
            catch { SafeDelete(temp); }
        }

        private static string GetValue(string text, string key)
        {
            // Each line is trimmed and matched on a case-insensitive KEY= prefix, and the first
            // match wins; for example "URL = x" does not match because of the space before the
            // equals sign.
            foreach (string rawLine in text.Replace("\r", "").Split('\n'))
            {
                string line = rawLine.Trim();
                if (line.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase))
                    return line.Substring(key.Length + 1).Trim();
            }
            return string.Empty;
        }

        private static string GetSha256(string filename)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream fs = File.OpenRead(filename))
            {
                byte[] hash = sha.ComputeHash(fs);
                StringBuilder sb = new StringBuilder();
                foreach (byte b in hash) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        private static void SafeDelete(string filename)
        {
            // Errors while deleting are ignored, so cleanup never replaces the outcome the caller
            // has already chosen.
            try { if (File.Exists(filename)) File.Delete(filename); }
            catch { }
        }
    }
}
