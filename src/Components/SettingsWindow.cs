/*
 * Builds a localized settings window for the game. It reads metin2.cfg and the profile files in
 * the executable's folder, offers drop-downs for screen mode, resolution, FPS limit and graphics
 * profile, and writes the choices back. The constructor picks the language, loads the config, and
 * fills each ComboBox from lists that stay index-aligned with it: resolutions for res and Fps for
 * fps. Save turns the selected indices back into values through those same lists. It rewrites only
 * five keys in metin2.cfg, keeping every other line, and writes the profile index to its own file.
 */
using System;
using System.IO;
using System.Text;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Collections.Generic;

namespace DorleNex.Components
{
    /// <summary>
    /// Borderless, fixed-width settings dialog centred on its owner; its height follows its
    /// content.
    /// </summary>
    public class SettingsWindow : Window
    {
        public SettingsWindow(Window owner)
        {
            // Every config file is resolved against dir, the folder of the executing assembly, not
            // the working directory.
            Owner = owner; dir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            // A missing or unreadable language file leaves the code at "hu"; an unknown code falls
            // back to the English table on the next line.
            string lang = "hu"; try { lang = File.ReadAllText(Path.Combine(dir, "msc_nyelv.cfg")).Trim(); } catch { }
            t = T.ContainsKey(lang) ? T[lang] : T["en"];
            Title = t[0]; Width = 440; SizeToContent = SizeToContent.Height; WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize; WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = Brush(16, 22, 19); BorderBrush = Brush(232, 195, 106); BorderThickness = new Thickness(1);
            // Lets the user drag the window, which has no title bar. DragMove can throw when the
            // left button is no longer pressed, so the exception is ignored.
            MouseLeftButtonDown += (s, e) => { try { DragMove(); } catch { } };

            StackPanel root = new StackPanel { Margin = new Thickness(26, 20, 26, 20) };
            root.Children.Add(new TextBlock { Text = t[0], Foreground = Brush(232, 195, 106), FontFamily = new FontFamily("Georgia"), FontSize = 22, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 14) });

            Dictionary<string, string> cfg = ReadCfg();
            // A missing WINDOWED key counts as 1, so the default is index 0 (windowed). WINDOWED=0
            // with WINDOWED_FULLSCREEN=1 gives 1 (borderless), and both at 0 give 2 (full screen).
            int windowMode = Get(cfg, "WINDOWED", 1) != 0 ? 0 : (Get(cfg, "WINDOWED_FULLSCREEN", 0) != 0 ? 1 : 2);
            foreach (int i in new int[] { 5, 6, 7 }) mode.Items.Add(t[i]);
            mode.SelectedIndex = windowMode;

            LoadResolutions(Get(cfg, "WIDTH", 1280), Get(cfg, "HEIGHT", 720));
            foreach (Tuple<int, int> r in resolutions) res.Items.Add(r.Item1 + " x " + r.Item2);
            // LoadResolutions was passed the same defaults, so the current size is always in the
            // list and this lookup finds it. The fallback to 0 only guards the -1 case.
            int current = resolutions.FindIndex(r => r.Item1 == Get(cfg, "WIDTH", 1280) && r.Item2 == Get(cfg, "HEIGHT", 720));
            res.SelectedIndex = current < 0 ? 0 : current;

            // Fps value 0 shows the "monitor rate" text and -1 the "unlimited" text; every other
            // value shows its number.
            foreach (int f in Fps) fps.Items.Add(f == 0 ? t[8] : (f < 0 ? t[9] : f.ToString()));
            // FPS_LIMIT=144 selects index 4. A value not in Fps, such as 100, selects index 0.
            int fpsIndex = Array.IndexOf(Fps, Get(cfg, "FPS_LIMIT", 0)); fps.SelectedIndex = fpsIndex < 0 ? 0 : fpsIndex;
            foreach (int i in new int[] { 10, 11, 12, 13 }) gfx.Items.Add(t[i]);
            gfx.SelectedIndex = CurrentProfile(cfg);

            // Each row is a fixed-width label plus the ComboBox that the constructor has already
            // filled.
            root.Children.Add(Row(t[1], mode)); root.Children.Add(Row(t[2], res)); root.Children.Add(Row(t[3], fps)); root.Children.Add(Row(t[4], gfx));
            root.Children.Add(new TextBlock { Text = t[16], Foreground = Brush(143, 161, 153), FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 14) });
            StackPanel buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            buttons.Children.Add(Btn(t[14], true, (s, e) => Save())); buttons.Children.Add(Btn(t[15], false, (s, e) => Close()));
            root.Children.Add(buttons); Content = root;
        }

        private static SolidColorBrush Brush(byte r, byte g, byte b) { return new SolidColorBrush(Color.FromRgb(r, g, b)); }
        /// <summary>
        /// Two-column grid: the label gets 140 pixels and the ComboBox takes the remaining width.
        /// </summary>
        private UIElement Row(string label, ComboBox box)
        {
            Grid g = new Grid { Margin = new Thickness(0, 5, 0, 5) };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(140) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            TextBlock l = new TextBlock { Text = label, Foreground = Brush(223, 231, 226), FontSize = 13, VerticalAlignment = VerticalAlignment.Center };
            box.Height = 28; box.FontSize = 12.5; Grid.SetColumn(box, 1); g.Children.Add(l); g.Children.Add(box); return g;
        }
        /// <summary>
        /// Primary buttons (Save) are green; the other style is the dark Cancel button.
        /// </summary>
        private Button Btn(string text, bool primary, RoutedEventHandler click)
        {
            Button b = new Button { Content = text, Width = 110, Height = 34, Margin = new Thickness(8, 0, 0, 0), FontWeight = FontWeights.SemiBold, Cursor = System.Windows.Input.Cursors.Hand };
            b.Background = primary ? Brush(46, 125, 85) : Brush(28, 38, 33); b.Foreground = Brush(242, 245, 243);
            b.BorderBrush = primary ? Brush(79, 209, 139) : Brush(58, 74, 66); b.Click += click; return b;
        }

        /// <summary>
        /// Ansi marshalling matches the DEVMODE layout below, where the two ByValTStr fields are
        /// 32-character fixed buffers.
        /// </summary>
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
        private void LoadResolutions(int curW, int curH)
        {
            // Windows reads dmSize to learn which DEVMODE layout it was given, so it must be set
            // before the first call.
            DEVMODE dm = new DEVMODE(); dm.dmSize = (short)System.Runtime.InteropServices.Marshal.SizeOf(typeof(DEVMODE));
            // A null device name means the current display. The loop walks the mode numbers until
            // EnumDisplaySettings returns false.
            for (int i = 0; EnumDisplaySettings(null, i, ref dm); i++)
            {
                // Keeps 32-bit modes of at least 1024x720. The same size usually appears once per
                // refresh rate, so duplicates are skipped by width and height.
                if (dm.dmBitsPerPel == 32 && dm.dmPelsWidth >= 1024 && dm.dmPelsHeight >= 720)
                    if (!resolutions.Any(r => r.Item1 == dm.dmPelsWidth && r.Item2 == dm.dmPelsHeight)) resolutions.Add(Tuple.Create(dm.dmPelsWidth, dm.dmPelsHeight));
            }
            // Adds the configured size even if the display does not report it, so the saved value
            // can always be selected.
            if (!resolutions.Any(r => r.Item1 == curW && r.Item2 == curH)) resolutions.Add(Tuple.Create(curW, curH));
            // Sorts by width, then height. For example, 1280x720 comes before 1280x1024, which
            // comes before 1920x1080.
            resolutions.Sort((a, b) => a.Item1 == b.Item1 ? a.Item2.CompareTo(b.Item2) : a.Item1.CompareTo(b.Item1));
        }

        private readonly string dir;
        private readonly string[] t;
        /// <summary>
        /// Created with the instance, filled in the constructor, and read back in Save.
        /// </summary>
        private readonly ComboBox mode = new ComboBox(), res = new ComboBox(), fps = new ComboBox(), gfx = new ComboBox();
        /// <summary>
        /// Index i here is item i of the res ComboBox.
        /// </summary>
        private readonly List<Tuple<int,int>> resolutions = new List<Tuple<int,int>>();
        /// <summary>
        /// Order must match the fps ComboBox items. 0 and -1 are the special values behind the two
        /// text labels.
        /// </summary>
        private static readonly int[] Fps = { 0, 60, 75, 120, 144, 165, 240, -1 };
        /// <summary>
        /// Each array holds 17 strings in a fixed order: 0 title, 1–4 row labels, 5–7 screen modes,
        /// 8–9 FPS labels, 10–13 graphics levels, 14–15 buttons, 16 the note. A new language must
        /// keep this order and length.
        /// </summary>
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
        /// Splits each line at the first run of spaces or tabs, so "WIDTH 1920" becomes WIDTH→1920.
        /// Lines without a value are skipped, later duplicates overwrite earlier ones, and a
        /// missing file yields an empty dictionary.
        /// </summary>
        private Dictionary<string, string> ReadCfg() { Dictionary<string,string> d=new Dictionary<string,string>(); try { foreach (string l in File.ReadAllLines(CfgPath)) { string[] p=l.Split(new char[]{' ','\t'}, 2, StringSplitOptions.RemoveEmptyEntries); if(p.Length==2)d[p[0].Trim()]=p[1].Trim(); } } catch {} return d; }
        /// <summary>
        /// Returns def when the key is absent or its value is not an integer.
        /// </summary>
        private static int Get(Dictionary<string,string> d, string k, int def) { int v; return d.ContainsKey(k) && int.TryParse(d[k], out v) ? v : def; }
        /// <summary>
        /// Tries the three files in order and returns the first whose leading token parses to 0–3.
        /// Otherwise GRAPHICS_LEVEL is clamped to 0–2, so 5 becomes 2 and -1 becomes 0.
        /// </summary>
        private int CurrentProfile(Dictionary<string,string> cfg) { foreach (string f in new string[]{"mscdemo_profil_uj.cfg","mscdemo_profil.cfg","mscdemo_autoprofile.done"}) try { int v; if(int.TryParse(File.ReadAllText(Path.Combine(dir,f)).Trim().Split(' ','\n','\r')[0], out v) && v>=0 && v<=3)return v; } catch {} return Math.Max(0,Math.Min(2,Get(cfg,"GRAPHICS_LEVEL",1))); }

        private void Save()
        {
            try {
                int windowMode = mode.SelectedIndex;
                // Math.Max turns a SelectedIndex of -1 (nothing selected) into the first entry
                // instead of an out-of-range index.
                Tuple<int,int> sel = resolutions[Math.Max(0,res.SelectedIndex)];
                Dictionary<string,string> keys = new Dictionary<string,string> { { "WIDTH", sel.Item1.ToString() }, { "HEIGHT", sel.Item2.ToString() }, { "WINDOWED", windowMode==0?"1":"0" }, { "WINDOWED_FULLSCREEN", windowMode==1?"1":"0" }, { "FPS_LIMIT", Fps[Math.Max(0,fps.SelectedIndex)].ToString() } };
                List<string> lines = File.Exists(CfgPath) ? File.ReadAllLines(CfgPath).ToList() : new List<string>();
                foreach (KeyValuePair<string,string> kv in keys) {
                    // A line matches when its first whitespace-separated token equals the key
                    // exactly, case-sensitively. Only the first match is replaced, and a key with
                    // no match is appended.
                    int idx = lines.FindIndex(l => (l.Split(new char[]{' ','\t'}, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()) == kv.Key);
                    // The key is padded to 24 characters before the tab, so rewritten keys line up
                    // in a column.
                    string row = kv.Key.PadRight(24) + "\t" + kv.Value; if (idx >= 0) lines[idx]=row; else lines.Add(row);
                }
                File.WriteAllLines(CfgPath, lines, Encoding.ASCII);
                // Writes the graphics index to the first file that CurrentProfile checks, so
                // reopening the window shows this choice.
                File.WriteAllText(Path.Combine(dir,"mscdemo_profil_uj.cfg"), gfx.SelectedIndex.ToString()+"\n", Encoding.ASCII);
                // Passes a one-line summary of the saved values to MscHackShield.Log.
                MscHackShield.Log("settings saved: mode " + windowMode + ", " + sel.Item1 + "x" + sel.Item2 + ", fps " + keys["FPS_LIMIT"] + ", profile " + gfx.SelectedIndex);
            } catch (Exception ex) { MessageBox.Show(ex.Message, t[0], MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            Close();
        }
    }
}
