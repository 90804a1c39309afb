using System;
using System.IO;
using System.Net;
using System.Text;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Collections.Generic;
using Path = System.IO.Path;

namespace DorleNex.Components
{
    public static class RemoteContent
    {
        private static DateTime? currentEventEnd;
        private static DateTime? nextEventStart;

        public static void Load(MainWindow window)
        {
            // With extras disabled nothing is fetched, and every remote-fed control keeps its
            // initial content.
            if (!MscLicense.ExtrasEnabled) return;

            // Each download runs on a pool thread. Its continuation runs on the synchronization
            // context captured here, so Load must be called from the UI thread for the Apply
            // methods to touch controls. The three files are independent and are applied in
            // whatever order they arrive.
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

        /// <summary>
        /// Returns an empty string for a blank URL or any failure, after logging it. Every Apply
        /// method treats empty text as "leave the UI unchanged".
        /// </summary>
        private static string Download(string url)
        {
            try
            {
                using (WebClient http = new WebClient())
                {
                    if (string.IsNullOrWhiteSpace(url)) return string.Empty;
                    http.Proxy = null;
                    http.Encoding = Encoding.UTF8;
                    return http.DownloadString(url);
                }
            }
            catch (Exception ex)
            {
                Interface.Log("Launcher API/content hiba: " + ex.Message);
                return string.Empty;
            }
        }

        /// <summary>
        /// Reads one key=value pair per line, with either LF or CRLF endings. Blank lines, lines
        /// starting with '#', lines with no '=' and lines starting with '=' are skipped. Only the
        /// first '=' splits, so " TITLE = a=b " stores TITLE -&gt; "a=b". Keys ignore case, and a
        /// repeated key keeps its last value.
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
            // An empty status file leaves server status, channels and countdowns untouched. It
            // also leaves Start and Repair in their current enabled state.
            if (window == null || string.IsNullOrWhiteSpace(text)) return;
            Dictionary<string, string> data = Parse(text);

            bool serverOnline = false;
            bool maintenance = false;
            string value;

            if (data.TryGetValue("STATUS", out value)) serverOnline = IsTrue(value);
            if (data.TryGetValue("MAINTENANCE", out value)) maintenance = IsTrue(value);

            // STATUS wins over MAINTENANCE. MESSAGE is shown only when the server is in
            // maintenance and not online. A missing STATUS counts as offline.
            if (serverOnline)
                Interface.SetServerStatus(true, "SZERVER ONLINE");
            else if (maintenance)
                Interface.SetServerStatus(false, data.TryGetValue("MESSAGE", out value) && !string.IsNullOrWhiteSpace(value) ? value : "KARBANTARTÁS ALATT");
            else
                Interface.SetServerStatus(false, "SZERVER OFFLINE");

            // defaultOnline is false, so a channel missing from the file is drawn red.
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

            // Unix seconds take precedence. The text dates are read only when the unix key is
            // missing, non-numeric, zero or negative.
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
            // These buttons are enabled only here, after a non-empty status file is applied, and
            // only while no Network operation is busy.
            if (!Network.IsBusy) window.Start.IsEnabled = true;
            if (!Network.IsBusy) window.RepairButton.IsEnabled = true;
        }

        private static bool IsTrue(string value)
        {
            // The value must not be null. Parse never stores null, so that holds for dictionary
            // values.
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
        /// Recomputes from DateTime.Now on each call, so the caller must call it repeatedly to make
        /// the countdown tick. A missing date clears the text, and a time already past shows a
        /// fixed message rather than a negative span.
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

        /// <summary>
        /// Seconds past the range DateTime can hold make AddSeconds throw, and that returns null.
        /// The result is converted to local time because it is later subtracted from DateTime.Now.
        /// For example, 86400 is one day after the epoch.
        /// </summary>
        private static DateTime? TryParseUnix(Dictionary<string, string> data, string key)
        {
            string value;
            long seconds;
            if (!data.TryGetValue(key, out value) || !long.TryParse(value, out seconds) || seconds <= 0) return null;
            try
            {
                DateTime date = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                date = date.AddSeconds(seconds);
                return date.ToLocalTime();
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
            // Invariant culture is tried first, so one file format parses the same way on every
            // machine. The current culture is the fallback. A value without an offset is treated
            // as local time.
            return DateTime.TryParse(text, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AllowWhiteSpaces, out value) ||
                   DateTime.TryParse(text, out value);
        }

        /// <summary>
        /// Fractional seconds are truncated. Spans of a day or more drop seconds: 90061 s gives "1n
        /// 01ó 01p". 3725 s gives "01ó 02p 05mp", and 59 s gives "00p 59mp".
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

        private static void ApplyNews(MainWindow window, string text)
        {
            if (window == null || string.IsNullOrWhiteSpace(text)) return;
            Dictionary<string, string> data = Parse(text);
            string value;
            // A missing key keeps the existing text, while a key with an empty value clears it.
            if (data.TryGetValue("TITLE", out value)) window.newsTitleText.Text = value;
            if (data.TryGetValue("BODY", out value)) window.newsBodyText.Text = value;
        }

        private static void ApplyPatchNotes(MainWindow window, string text)
        {
            if (window == null || string.IsNullOrWhiteSpace(text)) return;
            Dictionary<string, string> data = Parse(text);
            string value;
            if (data.TryGetValue("TITLE", out value))
                window.patchNotesPreview.Text = "Legutóbbi patch notes: " + value;
        }
    }

    /// <summary>
    /// Settings dialog built entirely in code. It reads and writes metin2.cfg and the profile files
    /// in the directory of the executing assembly.
    /// </summary>
    public class SettingsWindow : Window
    {
        public SettingsWindow(Window owner)
        {
            Owner = owner; dir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            // If the language file is missing or unreadable, the language stays "hu". An unknown
            // code falls back to English.
            string lang = "hu"; try { lang = File.ReadAllText(Path.Combine(dir, "msc_nyelv.cfg")).Trim(); } catch { }
            // String indices are: 0 title, 1-4 row labels, 5-7 display modes, 8-9 FPS labels,
            // 10-13 profiles, 14-15 buttons, 16 note. Every language must keep all 17 entries in
            // this order.
            t = T.ContainsKey(lang) ? T[lang] : T["en"];
            Title = t[0]; Width = 440; SizeToContent = SizeToContent.Height; WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize; WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = Brush(16, 22, 19); BorderBrush = Brush(232, 195, 106); BorderThickness = new Thickness(1);
            // DragMove throws when the left button is no longer pressed, so the exception is
            // swallowed.
            MouseLeftButtonDown += (s, e) => { try { DragMove(); } catch { } };

            StackPanel root = new StackPanel { Margin = new Thickness(26, 20, 26, 20) };
            root.Children.Add(new TextBlock { Text = t[0], Foreground = Brush(232, 195, 106), FontFamily = new FontFamily("Georgia"), FontSize = 22, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 14) });

            Dictionary<string, string> cfg = ReadCfg();
            // A nonzero WINDOWED means windowed (0) whatever the borderless flag says. Otherwise a
            // nonzero WINDOWED_FULLSCREEN means borderless (1), and anything else means full
            // screen (2). With no cfg, WINDOWED defaults to 1. Save writes the inverse of this
            // mapping.
            int windowMode = Get(cfg, "WINDOWED", 1) != 0 ? 0 : (Get(cfg, "WINDOWED_FULLSCREEN", 0) != 0 ? 1 : 2);
            foreach (int i in new int[] { 5, 6, 7 }) mode.Items.Add(t[i]);
            mode.SelectedIndex = windowMode;

            LoadResolutions(Get(cfg, "WIDTH", 1280), Get(cfg, "HEIGHT", 720));
            foreach (Tuple<int, int> r in resolutions) res.Items.Add(r.Item1 + " x " + r.Item2);
            // LoadResolutions always adds the configured size, so it normally appears here. Index
            // 0 is only a fallback.
            int current = resolutions.FindIndex(r => r.Item1 == Get(cfg, "WIDTH", 1280) && r.Item2 == Get(cfg, "HEIGHT", 720));
            res.SelectedIndex = current < 0 ? 0 : current;

            // Combo indices match Fps indices, and Save relies on that. An unlisted FPS_LIMIT
            // selects index 0.
            foreach (int f in Fps) fps.Items.Add(f == 0 ? t[8] : (f < 0 ? t[9] : f.ToString()));
            int fpsIndex = Array.IndexOf(Fps, Get(cfg, "FPS_LIMIT", 0)); fps.SelectedIndex = fpsIndex < 0 ? 0 : fpsIndex;
            foreach (int i in new int[] { 10, 11, 12, 13 }) gfx.Items.Add(t[i]);
            gfx.SelectedIndex = CurrentProfile(cfg);

            root.Children.Add(Row(t[1], mode)); root.Children.Add(Row(t[2], res)); root.Children.Add(Row(t[3], fps)); root.Children.Add(Row(t[4], gfx));
            root.Children.Add(new TextBlock { Text = t[16], Foreground = Brush(143, 161, 153), FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 14) });
            StackPanel buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            buttons.Children.Add(Btn(t[14], true, (s, e) => Save())); buttons.Children.Add(Btn(t[15], false, (s, e) => Close()));
            root.Children.Add(buttons); Content = root;
        }

        private static SolidColorBrush Brush(byte r, byte g, byte b) { return new SolidColorBrush(Color.FromRgb(r, g, b)); }
        private UIElement Row(string label, ComboBox box)
        {
            Grid g = new Grid { Margin = new Thickness(0, 5, 0, 5) };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(140) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            TextBlock l = new TextBlock { Text = label, Foreground = Brush(223, 231, 226), FontSize = 13, VerticalAlignment = VerticalAlignment.Center };
            box.Height = 28; box.FontSize = 12.5; Grid.SetColumn(box, 1); g.Children.Add(l); g.Children.Add(box); return g;
        }
        private Button Btn(string text, bool primary, RoutedEventHandler click)
        {
            Button b = new Button { Content = text, Width = 110, Height = 34, Margin = new Thickness(8, 0, 0, 0), FontWeight = FontWeights.SemiBold, Cursor = System.Windows.Input.Cursors.Hand };
            b.Background = primary ? Brush(46, 125, 85) : Brush(28, 38, 33); b.Foreground = Brush(242, 245, 243);
            b.BorderBrush = primary ? Brush(79, 209, 139) : Brush(58, 74, 66); b.Click += click; return b;
        }

        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        static extern bool EnumDisplaySettings(string deviceName, int modeNum, ref DEVMODE devMode);
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        struct DEVMODE
        {
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
            public short dmSpecVersion; public short dmDriverVersion; public short dmSize; public short dmDriverExtra;
            public int dmFields; public int dmPositionX; public int dmPositionY; public int dmDisplayOrientation; public int dmDisplayFixedOutput;
            public short dmColor; public short dmDuplex; public short dmYResolution; public short dmTTOption; public short dmCollate;
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
            public short dmLogPixels; public int dmBitsPerPel; public int dmPelsWidth; public int dmPelsHeight; public int dmDisplayFlags; public int dmDisplayFrequency;
            public int dmICMMethod; public int dmICMIntent; public int dmMediaType; public int dmDitherType; public int dmReserved1; public int dmReserved2; public int dmPanningWidth; public int dmPanningHeight;
        }
        /// <summary>
        /// Walks the primary display's modes until EnumDisplaySettings returns false. It keeps
        /// 32-bit modes of at least 1024x720 and collapses refresh rates into one entry per size.
        /// The current size is added even when it fails the filter, so it can be reselected. The
        /// list is sorted by width, then height.
        /// </summary>
        private void LoadResolutions(int curW, int curH)
        {
            // dmSize must hold the struct size before the first call.
            DEVMODE dm = new DEVMODE(); dm.dmSize = (short)System.Runtime.InteropServices.Marshal.SizeOf(typeof(DEVMODE));
            for (int i = 0; EnumDisplaySettings(null, i, ref dm); i++)
            {
                if (dm.dmBitsPerPel == 32 && dm.dmPelsWidth >= 1024 && dm.dmPelsHeight >= 720)
                    if (!resolutions.Any(r => r.Item1 == dm.dmPelsWidth && r.Item2 == dm.dmPelsHeight)) resolutions.Add(Tuple.Create(dm.dmPelsWidth, dm.dmPelsHeight));
            }
            if (!resolutions.Any(r => r.Item1 == curW && r.Item2 == curH)) resolutions.Add(Tuple.Create(curW, curH));
            resolutions.Sort((a, b) => a.Item1 == b.Item1 ? a.Item2.CompareTo(b.Item2) : a.Item1.CompareTo(b.Item1));
        }

        private readonly string dir;
        private readonly string[] t;
        private readonly ComboBox mode = new ComboBox(), res = new ComboBox(), fps = new ComboBox(), gfx = new ComboBox();
        private readonly List<Tuple<int,int>> resolutions = new List<Tuple<int,int>>();
        /// <summary>
        /// 0 shows the monitor-rate label and -1 shows the unlimited label. The order defines the
        /// combo indices.
        /// </summary>
        private static readonly int[] Fps = { 0, 60, 75, 120, 144, 165, 240, -1 };
        private static readonly Dictionary<string, string[]> T = new Dictionary<string, string[]> {
            { "hu", new string[] { "Beállítások", "Képernyő", "Felbontás", "FPS-korlát", "Grafika", "Ablakos", "Teljes ablak", "Teljes képernyő", "Monitor szerint", "Nincs korlát", "Alacsony", "Közepes", "Magas", "Ultra", "Mentés", "Mégse", "A játék a következő indításkor ezekkel a beállításokkal indul." } },
            { "en", new string[] { "Settings", "Screen", "Resolution", "FPS limit", "Graphics", "Windowed", "Borderless", "Full screen", "Monitor rate", "Unlimited", "Low", "Medium", "High", "Ultra", "Save", "Cancel", "The game starts with these settings next time." } },
            { "de", new string[] { "Einstellungen", "Bildschirm", "Auflösung", "FPS-Limit", "Grafik", "Fenster", "Randlos", "Vollbild", "Wie Monitor", "Unbegrenzt", "Niedrig", "Mittel", "Hoch", "Ultra", "Speichern", "Abbrechen", "Das Spiel startet beim nächsten Mal mit diesen Einstellungen." } },
            { "tr", new string[] { "Ayarlar", "Ekran", "Çözünürlük", "FPS sınırı", "Grafik", "Pencere", "Kenarlıksız", "Tam ekran", "Monitöre göre", "Sınırsız", "Düşük", "Orta", "Yüksek", "Ultra", "Kaydet", "İptal", "Oyun bir sonraki açılışta bu ayarlarla başlar." } },
            { "pl", new string[] { "Ustawienia", "Ekran", "Rozdzielczość", "Limit FPS", "Grafika", "Okno", "Bez ramki", "Pełny ekran", "Wg monitora", "Bez limitu", "Niska", "Średnia", "Wysoka", "Ultra", "Zapisz", "Anuluj", "Gra uruchomi się z tymi ustawieniami następnym razem." } },
            { "ro", new string[] { "Setări", "Ecran", "Rezoluţie", "Limită FPS", "Grafică", "Fereastră", "Fără margini", "Ecran complet", "După monitor", "Nelimitat", "Scăzută", "Medie", "Ridicată", "Ultra", "Salvează", "Anulează", "Jocul porneşte data viitoare cu aceste setări." } },
            { "it", new string[] { "Impostazioni", "Schermo", "Risoluzione", "Limite FPS", "Grafica", "Finestra", "Senza bordi", "Schermo intero", "Come il monitor", "Illimitato", "Bassa", "Media", "Alta", "Ultra", "Salva", "Annulla", "Il gioco partirà con queste impostazioni la prossima volta." } },
            { "fr", new string[] { "Paramètres", "Écran", "Résolution", "Limite FPS", "Graphismes", "Fenêtré", "Sans bordure", "Plein écran", "Selon l'écran", "Illimité", "Basse", "Moyenne", "Haute", "Ultra", "Enregistrer", "Annuler", "Le jeu démarrera avec ces paramètres la prochaine fois." } },
            { "cs", new string[] { "Nastavení", "Obrazovka", "Rozlišení", "Limit FPS", "Grafika", "Okno", "Bez okrajů", "Celá obrazovka", "Podle monitoru", "Bez omezení", "Nízká", "Střední", "Vysoká", "Ultra", "Uložit", "Zrušit", "Hra se příště spustí s tímto nastavením." } },
            { "sk", new string[] { "Nastavenia", "Obrazovka", "Rozlíšenie", "Limit FPS", "Grafika", "Okno", "Bez okrajov", "Celá obrazovka", "Podľa monitora", "Bez obmedzenia", "Nízka", "Stredná", "Vysoká", "Ultra", "Uložiť", "Zrušiť", "Hra sa nabudúce spustí s týmito nastaveniami." } }
        };
        private string CfgPath { get { return Path.Combine(dir, "metin2.cfg"); } }
        /// <summary>
        /// Each line splits at the first run of spaces or tabs. Lines without a value are skipped,
        /// keys are case-sensitive and the last duplicate wins. A read failure yields an empty
        /// dictionary, so every default applies.
        /// </summary>
        private Dictionary<string, string> ReadCfg() { Dictionary<string,string> d=new Dictionary<string,string>(); try { foreach (string l in File.ReadAllLines(CfgPath)) { string[] p=l.Split(new char[]{' ','\t'}, 2, StringSplitOptions.RemoveEmptyEntries); if(p.Length==2)d[p[0].Trim()]=p[1].Trim(); } } catch {} return d; }
        /// <summary>
        /// A missing or non-integer value returns def.
        /// </summary>
        private static int Get(Dictionary<string,string> d, string k, int def) { int v; return d.ContainsKey(k) && int.TryParse(d[k], out v) ? v : def; }
        /// <summary>
        /// The first file whose first token parses to 0..3 wins. Otherwise GRAPHICS_LEVEL is
        /// clamped to 0..2, so Ultra (3) only comes from a profile file.
        /// </summary>
        private int CurrentProfile(Dictionary<string,string> cfg) { foreach (string f in new string[]{"mscdemo_profil_uj.cfg","mscdemo_profil.cfg","mscdemo_autoprofile.done"}) try { int v; if(int.TryParse(File.ReadAllText(Path.Combine(dir,f)).Trim().Split(' ','\n','\r')[0], out v) && v>=0 && v<=3)return v; } catch {} return Math.Max(0,Math.Min(2,Get(cfg,"GRAPHICS_LEVEL",1))); }

        private void Save()
        {
            try {
                int windowMode = mode.SelectedIndex;
                // Math.Max turns a -1 (no selection) into the first entry.
                Tuple<int,int> sel = resolutions[Math.Max(0,res.SelectedIndex)];
                Dictionary<string,string> keys = new Dictionary<string,string> { { "WIDTH", sel.Item1.ToString() }, { "HEIGHT", sel.Item2.ToString() }, { "WINDOWED", windowMode==0?"1":"0" }, { "WINDOWED_FULLSCREEN", windowMode==1?"1":"0" }, { "FPS_LIMIT", Fps[Math.Max(0,fps.SelectedIndex)].ToString() } };
                List<string> lines = File.Exists(CfgPath) ? File.ReadAllLines(CfgPath).ToList() : new List<string>();
                foreach (KeyValuePair<string,string> kv in keys) {
                    // Matches on an exact, case-sensitive first token, and only the first matching
                    // line is replaced. All other lines are kept, and missing keys are appended as
                    // the key padded to 24 characters, a tab, then the value.
                    int idx = lines.FindIndex(l => (l.Split(new char[]{' ','\t'}, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()) == kv.Key);
                    string row = kv.Key.PadRight(24) + "\t" + kv.Value; if (idx >= 0) lines[idx]=row; else lines.Add(row);
                }
                File.WriteAllLines(CfgPath, lines, Encoding.ASCII);
                // This is the first file CurrentProfile checks, so the saved profile wins over
                // GRAPHICS_LEVEL the next time the dialog opens.
                File.WriteAllText(Path.Combine(dir,"mscdemo_profil_uj.cfg"), gfx.SelectedIndex.ToString()+"\n", Encoding.ASCII);
                MscHackShield.Log("settings saved: mode " + windowMode + ", " + sel.Item1 + "x" + sel.Item2 + ", fps " + keys["FPS_LIMIT"] + ", profile " + gfx.SelectedIndex);
            } catch (Exception ex) { MessageBox.Show(ex.Message, t[0], MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            Close();
        }
    }
}
