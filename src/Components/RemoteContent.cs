/*
 * Fetches three plain-text key=value documents over HTTP in the background and shows them in the
 * launcher window: server and channel status with event names and countdowns, a news title and
 * body, and a patch notes title. Each download runs on a pool task, and its continuation runs on
 * the synchronization context captured when Load is called, so the Apply methods touch controls on
 * that thread. A failed download becomes an empty string, which each Apply method treats as
 * nothing to show. Event times stay in static fields so UpdateCountdowns can be called again later
 * to refresh the remaining time.
 */
using System;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Collections.Generic;

namespace DorleNex.Components
{
    public static class RemoteContent
    {
        /// <summary>
        /// Set by ApplyLauncherStatus and read by UpdateCountdowns; null means no usable time was
        /// given, and the countdown text is then cleared.
        /// </summary>
        private static DateTime? currentEventEnd;
        private static DateTime? nextEventStart;

        public static void Load(MainWindow window)
        {
            // With extras off nothing is downloaded, so the status texts are left as they are and
            // Start and Repair are not enabled here.
            if (!MscLicense.ExtrasEnabled) return;

            // Load needs a current synchronization context, such as the UI thread, because
            // FromCurrentSynchronizationContext captures it. Download catches its own exceptions,
            // so t.Result is always a string and never a faulted task.
            Task.Factory.StartNew(() => Download(Interface.LauncherStatusUrl))
                .ContinueWith(t => ApplyLauncherStatus(window, t.Result),
                    TaskScheduler.FromCurrentSynchronizationContext());

            Task.Factory.StartNew(() => Download(Interface.NewsUrl))
                .ContinueWith(t => ApplyNews(window, t.Result),
                    TaskScheduler.FromCurrentSynchronizationContext());

            Task.Factory.StartNew(() => Download(Interface.PatchNotesContentUrl))
                .ContinueWith(t => ApplyPatchNotes(window, t.Result),
                    TaskScheduler.FromCurrentSynchronizationContext());
        }

        private static string Download(string url)
        {
            try
            {
                using (WebClient http = new WebClient())
                {
                    // A blank URL returns an empty string without sending any request.
                    if (string.IsNullOrWhiteSpace(url)) return string.Empty;
                    // A null proxy sends the request directly, and UTF-8 is used to decode the
                    // response text.
                    http.Proxy = null;
                    http.Encoding = Encoding.UTF8;
                    return http.DownloadString(url);
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged with its message and reduced to an empty string.
                Interface.Log("Launcher API/content hiba: " + ex.Message);
                return string.Empty;
            }
        }

        /// <summary>
        /// Carriage returns are dropped and each line is trimmed. Blank lines and lines starting
        /// with # are skipped, and so is a line with no = or with = as its first character. Only
        /// the first = splits the line, so "a=b=c" gives key "a" and value "b=c". Keys ignore case,
        /// and a later duplicate key overwrites an earlier one.
        /// </summary>
        private static Dictionary<string, string> Parse(string text)
        {
            Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(text)) return values;

            foreach (string rawLine in text.Replace("\r", "").Split('\n'))
            {
                string line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                int pos = line.IndexOf('=');
                if (pos <= 0) continue;
                string key = line.Substring(0, pos).Trim();
                string value = line.Substring(pos + 1).Trim();
                values[key] = value;
            }
            return values;
        }

        private static void ApplyLauncherStatus(MainWindow window, string text)
        {
            if (window == null || string.IsNullOrWhiteSpace(text)) return;
            Dictionary<string, string> data = Parse(text);

            // Both flags start false, so a missing STATUS shows offline. An online STATUS wins
            // over MAINTENANCE, and maintenance shows MESSAGE only when it is non-blank.
            bool serverOnline = false;
            bool maintenance = false;
            string value;

            if (data.TryGetValue("STATUS", out value)) serverOnline = IsTrue(value);
            if (data.TryGetValue("MAINTENANCE", out value)) maintenance = IsTrue(value);

            if (serverOnline)
                Interface.SetServerStatus(true, "SZERVER ONLINE");
            else if (maintenance)
                Interface.SetServerStatus(false, data.TryGetValue("MESSAGE", out value) && !string.IsNullOrWhiteSpace(value) ? value : "KARBANTARTÁS ALATT");
            else
                Interface.SetServerStatus(false, "SZERVER OFFLINE");

            // A missing channel key counts as offline and gets the red fill.
            SetChannel(window.ch1Dot, data, "CH1", false);
            SetChannel(window.ch2Dot, data, "CH2", false);
            SetChannel(window.ch3Dot, data, "CH3", false);
            SetChannel(window.ch4Dot, data, "CH4", false);

            if (data.TryGetValue("CURRENT", out value))
                window.currentEventText.Text = string.IsNullOrWhiteSpace(value) ? "Nincs aktív event" : value;
            else
                window.currentEventText.Text = "Nincs aktív event";

            if (data.TryGetValue("NEXT", out value))
                window.nextEventText.Text = string.IsNullOrWhiteSpace(value) ? "Nincs következő event" : value;
            else
                window.nextEventText.Text = "Nincs következő event";

            // Unix seconds are preferred. The text date keys are tried only when the Unix value is
            // missing, non-numeric, not positive or out of range. For example, 86400 becomes
            // midnight UTC on 2 January 1970, converted to local time.
            currentEventEnd = TryParseUnix(data, "CURRENT_END_UNIX");
            nextEventStart = TryParseUnix(data, "NEXT_START_UNIX");

            if (!currentEventEnd.HasValue)
            {
                DateTime endValue;
                currentEventEnd = TryParseDate(data, "CURRENT_END", out endValue) ? endValue : (DateTime?)null;
            }

            if (!nextEventStart.HasValue)
            {
                DateTime startValue;
                nextEventStart = TryParseDate(data, "NEXT_START", out startValue) ? startValue : (DateTime?)null;
            }

            UpdateCountdowns(window);
            // Start and Repair are enabled only after a status text was applied and while no
            // network operation is busy.
            if (!Network.IsBusy) window.Start.IsEnabled = true;
            if (!Network.IsBusy) window.RepairButton.IsEnabled = true;
        }

        private static bool IsTrue(string value)
        {
            // "1" must match exactly and the words ignore case. Any other value, including "0" or
            // "OFF", is false.
            return value.Equals("ONLINE", StringComparison.OrdinalIgnoreCase) ||
                   value.Equals("ON", StringComparison.OrdinalIgnoreCase) ||
                   value.Equals("1") ||
                   value.Equals("TRUE", StringComparison.OrdinalIgnoreCase) ||
                   value.Equals("YES", StringComparison.OrdinalIgnoreCase);
        }

        private static void SetChannel(Ellipse dot, Dictionary<string, string> data, string key, bool defaultOnline)
        {
            string value;
            bool online = defaultOnline;
            if (data.TryGetValue(key, out value)) online = IsTrue(value);
            dot.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString(online ? "#6EF0A1" : "#FF657F"));
        }

        /// <summary>
        /// A time that is now or already past shows a fixed "soon" message instead of a countdown.
        /// </summary>
        public static void UpdateCountdowns(MainWindow window)
        {
            if (window == null) return;

            if (currentEventEnd.HasValue)
            {
                TimeSpan left = currentEventEnd.Value - DateTime.Now;
                window.currentEventCountdown.Text = left.TotalSeconds > 0 ? "Hátralévő idő: " + FormatRemaining(left) : "Az event hamarosan véget ér";
            }
            else window.currentEventCountdown.Text = "";

            if (nextEventStart.HasValue)
            {
                TimeSpan left = nextEventStart.Value - DateTime.Now;
                window.nextEventCountdown.Text = left.TotalSeconds > 0 ? "Kezdés: " + FormatRemaining(left) : "Hamarosan indul";
            }
            else window.nextEventCountdown.Text = "";
        }

        private static DateTime? TryParseUnix(Dictionary<string, string> data, string key)
        {
            string value;
            long seconds;
            // Non-positive values return null. AddSeconds throws when the result falls outside the
            // DateTime range, and the catch turns that into null.
            if (!data.TryGetValue(key, out value) || !long.TryParse(value, out seconds) || seconds <= 0) return null;
            try
            {
                return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(seconds).ToLocalTime();
            }
            catch
            {
                return null;
            }
        }

        private static bool TryParseDate(Dictionary<string, string> data, string key, out DateTime value)
        {
            value = DateTime.MinValue;
            string text;
            if (!data.TryGetValue(key, out text) || string.IsNullOrWhiteSpace(text)) return false;
            // Invariant culture is tried first, then the current culture. The result is compared
            // with DateTime.Now as local time.
            return DateTime.TryParse(text, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AllowWhiteSpaces, out value) ||
                   DateTime.TryParse(text, out value);
        }

        /// <summary>
        /// Seconds are truncated toward zero. For example, 90061 gives "1n 01ó 01p", 3725 gives
        /// "01ó 02p 05mp", and 65 gives "01p 05mp". When days are shown, the seconds are left out.
        /// </summary>
        private static string FormatRemaining(TimeSpan span)
        {
            if (span.TotalSeconds <= 0) return "most";
            int total = Math.Max(0, (int)span.TotalSeconds);
            int days = total / 86400;
            int afterDays = total % 86400;
            int hours = afterDays / 3600;
            int afterHours = afterDays % 3600;
            int minutes = afterHours / 60;
            int seconds = afterHours % 60;

            if (days > 0) return string.Format("{0}n {1:00}ó {2:00}p", days, hours, minutes);
            if (hours > 0) return string.Format("{0:00}ó {1:00}p {2:00}mp", hours, minutes, seconds);
            return string.Format("{0:00}p {1:00}mp", minutes, seconds);
        }

        /// <summary>
        /// Each text is replaced only when its key exists. A key that is present but empty clears
        /// the text.
        /// </summary>
        private static void ApplyNews(MainWindow window, string text)
        {
            if (window == null || string.IsNullOrWhiteSpace(text)) return;
            Dictionary<string, string> data = Parse(text);
            string value;
            if (data.TryGetValue("TITLE", out value)) window.newsTitleText.Text = value;
            if (data.TryGetValue("BODY", out value)) window.newsBodyText.Text = value;
        }

        /// <summary>
        /// Only TITLE is used, and it is shown with a fixed prefix.
        /// </summary>
        private static void ApplyPatchNotes(MainWindow window, string text)
        {
            if (window == null || string.IsNullOrWhiteSpace(text)) return;
            Dictionary<string, string> data = Parse(text);
            string value;
            if (data.TryGetValue("TITLE", out value))
                window.patchNotesPreview.Text = "Legutóbbi patch notes: " + value;
        }
    }
}
