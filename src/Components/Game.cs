/*
 * Launches the game client and its configuration tool from the launcher's own directory, and
 * offers a small built-in dialog for choosing the graphics renderer. StartGame checks that the
 * executable exists and refreshes the file list through MscHackShield. It joins the configured
 * arguments with the start argument MscHackShield builds, grants foreground rights, starts the
 * process and shuts the launcher down. StartInterface runs the configuration program, or opens the
 * renderer dialog when that program is missing. RendererSettings keeps a single renderer word in a
 * text file next to the launcher.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;

namespace DorleNex.Components
{
    public static class Game
    {
        [DllImport("user32.dll")]
        private static extern bool AllowSetForegroundWindow(int dwProcessId);

        /// <summary>
        /// -1 lets any process take the foreground, so the game may activate its window before its
        /// process id is known.
        /// </summary>
        private const int ASFW_ANY = -1;

        // AllowSetForegroundWindow: az elindított játék az előtérbe kerülhessen.
        public static void StartGame()
        {
            try
            {
                string dir = AppDomain.CurrentDomain.BaseDirectory;
                // The game is expected directly beside the launcher, in its base directory.
                string exe = Path.Combine(dir, Interface.exename);
                if (!File.Exists(exe))
                {
                    MessageBox.Show("A játék nem található!\n\nKeresett fájl:\n" + exe, LauncherSettings.Title,
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // Runs inside the try, before the process starts, so an exception here shows the
                // launch error and the game is not started.
                MscHackShield.FetchFileList();

                var psi = new ProcessStartInfo();
                psi.FileName = exe;
                psi.WorkingDirectory = dir;
                psi.UseShellExecute = true;
                // The two parts are joined without a separator and then trimmed; if either is
                // empty, the result is just the other one.
                psi.Arguments = (LauncherSettings.Get("GAME_ARGS") + MscHackShield.BuildStartArgument()).Trim();
                AllowSetForegroundWindow(ASFW_ANY);
                Process p = Process.Start(psi);
                if (p != null)
                {
                    // A most elindított saját játékfolyamat is jogosult legyen
                    // ráhozni magát az előtérbe -> nem marad háttérben.
                    try { AllowSetForegroundWindow(p.Id); } catch { }
                }
                // The launcher exits after the start call returns, even when no process object
                // comes back; if Process.Start throws, this is skipped and the launcher stays open
                // showing the error.
                Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                MessageBox.Show("A játék indítása sikertelen!\n\nFájl: " + Interface.exename + "\n\nHiba:\n" + ex.Message, LauncherSettings.Title,
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        public static void StartInterface()
        {
            try
            {
                string dir = AppDomain.CurrentDomain.BaseDirectory;
                // The configuration program is also looked up only in the launcher's base
                // directory.
                string path = Path.Combine(dir, Interface.configname);

                // Ha a konfigurációs program hiányzik, a grafikus mód
                // beállítása kerül felajánlásra.
                if (!File.Exists(path))
                {
                    RendererSettings.Show(dir);
                    return;
                }

                var psi = new ProcessStartInfo();
                psi.FileName = path;
                psi.WorkingDirectory = dir;
                psi.UseShellExecute = true;
                Process.Start(psi);
            }
            catch (Exception ex)
            {
                MessageBox.Show("A konfiguráció indítása sikertelen!\n\n" + ex.Message, LauncherSettings.Title,
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }

    // Grafikus mód (DirectX) beállítása, külön fájlban tárolva.
    public static class RendererSettings
    {
        /// <summary>
        /// Static readonly, so the file name is read from settings once, when RendererSettings is
        /// first used.
        /// </summary>
        private static readonly string FileName = LauncherSettings.Get("RENDERER_CFG", "renderer.cfg");
        /// <summary>
        /// Values and Labels are parallel arrays: index i of one matches index i of the other, so
        /// both must change together.
        /// </summary>
        private static readonly string[] Values = { "auto", "dx11", "dx9" };
        private static readonly string[] Labels = {
            "Automatikus (ajánlott)",
            "DirectX 11",
            "DirectX 9 (tartalék)"
        };

        /// <summary>
        /// Returns "dx9" or "dx11" only when the first whitespace-separated word of the file is one
        /// of them, ignoring case, so " DX9\n" gives "dx9". A missing file, an empty file, any
        /// other word or a read error all give "auto".
        /// </summary>
        private static string Read(string dir)
        {
            try
            {
                string p = Path.Combine(dir, FileName);
                if (File.Exists(p))
                {
                    string[] parts = File.ReadAllText(p).Split(new[] { '\r', '\n', ' ', '\t' },
                        StringSplitOptions.RemoveEmptyEntries);
                    string v = parts.Length > 0 ? parts[0].ToLowerInvariant() : "";
                    if (v == "dx9" || v == "dx11") return v;
                }
            }
            catch (Exception ex)
            {
                Interface.Log(FileName + " olvasás: " + ex.Message);
            }

            return "auto";
        }

        public static void Show(string dir)
        {
            string current = Read(dir);
            var win = new Window
            {
                Title = LauncherSettings.Name + " – Beállítások",
                Width = 420,
                SizeToContent = SizeToContent.Height,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = Application.Current != null ? Application.Current.MainWindow : null,
                Background = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0x10, 0x1A, 0x15))
            };
            var text = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0xDD, 0xE8, 0xE0));

            var panel = new System.Windows.Controls.StackPanel { Margin = new Thickness(18) };
            panel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "Grafikus mód",
                Foreground = text,
                FontWeight = FontWeights.Bold,
                FontSize = 14
            });

            var combo = new System.Windows.Controls.ComboBox { Margin = new Thickness(0, 8, 0, 8) };
            foreach (string l in Labels)
                combo.Items.Add(l);
            // Read only returns a member of Values, so IndexOf always finds it; "auto" is index 0.
            combo.SelectedIndex = Array.IndexOf(Values, current);
            panel.Children.Add(combo);

            panel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "Automatikus: DirectX 11, de ha ezen a gépen nem ad képet, a játék " +
                       "magától DirectX 9-re vált.\nHa a játék indításkor fekete marad, válaszd " +
                       "a DirectX 9-et.\n\nA többi beállítás (grafika, felbontás, hang) a játékban: " +
                       "Rendszer menü → Beállítások.",
                Foreground = text,
                TextWrapping = TextWrapping.Wrap,
                FontSize = 12
            });

            var row = new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 14, 0, 0)
            };

            var save = new System.Windows.Controls.Button { Content = "Mentés", Width = 90, Margin = new Thickness(0, 0, 8, 0), IsDefault = true };
            var cancel = new System.Windows.Controls.Button { Content = "Mégse", Width = 90, IsCancel = true };
            save.Click += (s, e) =>
            {
                // Math.Max turns a SelectedIndex of -1, when nothing is selected, into index 0,
                // which is "auto".
                string sel = Values[Math.Max(0, combo.SelectedIndex)];
                // The file is written only when the choice changed; keeping "auto" with no file
                // writes nothing, and Read still reports "auto".
                if (sel != current)
                {
                    try
                    {
                        File.WriteAllText(Path.Combine(dir, FileName), sel + "\n");
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("A beállítás nem menthető:\n\n" + ex.Message, LauncherSettings.Title,
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                        // Returning without setting DialogResult keeps the dialog open, so the
                        // user can retry or cancel.
                        return;
                    }
                }
                win.DialogResult = true;
            };

            row.Children.Add(save);
            row.Children.Add(cancel);
            panel.Children.Add(row);
            win.Content = panel;
            // Blocks until Save or Cancel; IsDefault and IsCancel map Enter and Esc to those
            // buttons.
            win.ShowDialog();
        }
    }
}
