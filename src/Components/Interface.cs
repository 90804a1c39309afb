/*
 * Resolves the launcher's endpoint URLs and file names into static fields and updates the main
 * window's progress, speed, status and server-status controls. The URL fields are computed once
 * from LauncherSettings when the class is first used. Each is chained onto Base or PatchBase, so a
 * key left blank falls back to a path under the content or patch root. Every UI helper returns
 * early while Window is null. ChangeCompleteProgress depends on totalsize being set first and
 * keeps its own running byte count in lastBytes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Media;

namespace DorleNex.Components
{
    public static class Interface
    {
        /// <summary>
        /// Every UI method below does nothing while this is null.
        /// </summary>
        public static MainWindow Window;

        public static string Base = LauncherSettings.Slash(LauncherSettings.Get("CONTENT_BASE", "https://www.pelda.hu/patcher/"));
        /// <summary>
        /// Field initialisers run in textual order, so Base must be declared above PatchBase, and
        /// PatchBase above Folder and List; otherwise the fallbacks would be built from null.
        /// </summary>
        public static string PatchBase = LauncherSettings.Slash(LauncherSettings.Get("PATCH_BASE", Base));
        public static string Folder = LauncherSettings.Slash(LauncherSettings.Get("PATCH_FOLDER", PatchBase + "client/"));
        public static string List = LauncherSettings.Get("PATCH_LIST", PatchBase + "patchlist.txt");
        public static string selfversion = "3";
        public static string VersionUrl = LauncherSettings.Get("VERSION_URL", Base + "version.txt");
        public static string WebsiteUrl = LauncherSettings.Get("WEBSITE_URL");
        public static string RegisterUrl = LauncherSettings.Get("REGISTER_URL");
        public static string DiscordUrl = LauncherSettings.Get("DISCORD_URL");
        public static string ItemshopUrl = LauncherSettings.Get("ITEMSHOP_URL");
        public static string PatchNotesUrl = LauncherSettings.Get("PATCHNOTES_URL");
        public static string SupportUrl = LauncherSettings.Get("SUPPORT_URL");
        public static string NewsUrl = LauncherSettings.Get("NEWS_URL", Base + "content/news.txt");
        public static string LauncherStatusUrl = LauncherSettings.Get("STATUS_URL", Base + "api/launcher/status.php");
        public static string PatchNotesContentUrl = LauncherSettings.Get("PATCHNOTES_CONTENT_URL", Base + "content/patchnotes.txt");
        /// <summary>
        /// A configured value of exactly "-" leaves this empty, and LauncherSelfRepair.Check then
        /// does nothing; a blank value instead falls back to launcher.txt under Base.
        /// </summary>
        public static string LauncherUpdateUrl = LauncherSettings.Get("LAUNCHER_UPDATE_URL") == "-" ? "" : LauncherSettings.Get("LAUNCHER_UPDATE_URL", Base + "launcher.txt");
        public static string exename = LauncherSettings.Get("GAME_EXE", "Metin2Client.exe");
        /// <summary>
        /// Both commas and semicolons separate entries, and empty pieces are dropped, so an unset
        /// key yields an empty array and no file is integrity-checked.
        /// </summary>
        public static string[] ProtectedFiles = LauncherSettings.Get("PROTECTED_FILES").Split(new[] {',', ';'}, StringSplitOptions.RemoveEmptyEntries);
        public static string configname = LauncherSettings.Get("CONFIG_EXE", "config.exe");
        public static string logname = "patchlog.txt";
        /// <summary>
        /// IsTrue accepts 1, true or igen; the two words are matched case-insensitively.
        /// </summary>
        public static bool enablelog = LauncherSettings.IsTrue(LauncherSettings.Get("LOG"));

        /// <summary>
        /// Total bytes of the current download run; ChangeCompleteProgress ignores updates while
        /// this is zero or negative.
        /// </summary>
        public static long totalsize;
        /// <summary>
        /// The last cumulative byte count seen by ChangeCompleteProgress, used to turn each
        /// cumulative value into an increment.
        /// </summary>
        public static long lastBytes = 0;
        public static string selfname = Process.GetCurrentProcess().ProcessName;

        public static void Log(string line)
        {
            if (!enablelog) return;
            // The log sits next to the executable and gets one timestamped line per call; write
            // failures are swallowed so logging cannot interrupt patching.
            try { File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, logname), DateTime.Now.ToString("HH:mm:ss") + " : " + line + Environment.NewLine); }
            catch { }
        }

        public static void ResetProgress()
        {
            // Only the controls are reset here; lastBytes and totalsize keep their values.
            if (Window == null) return;
            Window.completeProgress.Value = 0;
            Window.currentProgress.Value = 0;
            Window.currentProgress.Maximum = 100;
            Window.completeProgressText.Text = "0% kész • 0 / 0 MB";
            Window.download_speed.Text = "0,0 MB/s • hátralévő idő: –";
        }

        public static void ChangeCompleteProgress(long value)
        {
            if (totalsize <= 0 || Window == null) return;
            // value is cumulative, so a value lower than the previous one gives a negative delta,
            // which is clamped to zero so the bar never moves backwards.
            long delta = value - lastBytes;
            if (delta < 0) delta = 0;
            // Example: with totalsize 200 MB, lastBytes 50 MB and value 70 MB, the 20 MB delta
            // adds 10 points; the bar is capped at 100.
            Window.completeProgress.Value = Math.Min(100, Window.completeProgress.Value + (100.0 * delta / totalsize));
            lastBytes = value;

            // The done megabytes are derived from the percentage rather than from lastBytes, so
            // the text stays consistent with the bar after it hits the cap.
            double done = Window.completeProgress.Value / 100.0 * (totalsize / 1024.0 / 1024.0);
            double total = totalsize / 1024.0 / 1024.0;
            Window.completeProgressText.Text = string.Format("{0:0}% kész • {1:0.0} / {2:0.0} MB", Window.completeProgress.Value, done, total);
        }

        public static void ChangeCurrentProgress(long value, long maximum)
        {
            if (Window == null) return;
            // Raising maximum to at least 1 stops a zero-length file from producing an empty
            // range.
            maximum = Math.Max(1, maximum);
            Window.currentProgress.Maximum = maximum;
            Window.currentProgress.Value = Math.Min(value, maximum);
        }

        public static void ChangeDownloadSpeed(long bytes, double seconds, long remainingBytes)
        {
            if (Window == null) return;
            if (seconds <= 0 || bytes <= 0)
            {
                Window.download_speed.Text = "0,0 MB/s • hátralévő idő: –";
                return;
            }

            double mb = bytes / 1024.0 / 1024.0;
            double speed = mb / seconds;
            // Example: 10 MB in 4 s is 2.5 MB/s, and with 50 MB remaining the ETA is 20 s.
            double etaSeconds = speed > 0 ? (remainingBytes / 1024.0 / 1024.0) / speed : 0;
            Window.download_speed.Text = string.Format("{0:0.0} MB/s • hátralévő idő: {1}", speed, FormatTime(etaSeconds));
        }

        private static string FormatTime(double seconds)
        {
            // Values under one second, NaN and infinity all show a dash.
            if (seconds < 1 || double.IsNaN(seconds) || double.IsInfinity(seconds)) return "–";
            TimeSpan ts = TimeSpan.FromSeconds(seconds);
            // TotalHours is used so that 26 hours shows as 26ó instead of dropping the day.
            if (ts.TotalHours >= 1) return string.Format("{0}ó {1:00}p", (int)ts.TotalHours, ts.Minutes);
            // Example: 125 seconds becomes 2p 05mp.
            if (ts.TotalMinutes >= 1) return string.Format("{0:0}p {1:00}mp", ts.Minutes, ts.Seconds);
            return string.Format("{0:0}mp", ts.Seconds);
        }

        public static void SetStatus(string text)
        {
            if (Window != null) Window.statusText.Text = text;
        }

        public static void SetServerStatus(bool online, string text)
        {
            if (Window == null) return;
            // An empty or whitespace text falls back to a fixed online or offline label.
            Window.serverStatusText.Text = string.IsNullOrWhiteSpace(text) ? (online ? "SZERVER ONLINE" : "SZERVER OFFLINE") : text;
            // Green for online, red for offline; a new brush is built on every call.
            Window.serverStatusDot.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString(online ? "#6EF0A1" : "#FF657F"));
        }
    }
}
