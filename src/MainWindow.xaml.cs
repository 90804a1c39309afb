/*
 * Main launcher window: it hands itself to Interface and Network, applies branding, and on load
 * starts two dispatcher timers. One reloads remote content every 30 seconds, the other refreshes
 * countdowns every second, and the load also runs the self-repair check. Buttons start a normal or
 * a repair patch, open settings, or open configured links with the default handler. Closing
 * depends on Network.IsBusy: while busy, the user must confirm and shutdown waits until the
 * download is cancelled. closeConfirmed then lets that final close pass through OnClosing.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using DorleNex.Components;

namespace DorleNex
{
    public partial class MainWindow : Window
    {
        private DispatcherTimer contentTimer;
        private DispatcherTimer countdownTimer;
        /// <summary>
        /// Set just before Shutdown so that OnClosing lets the close through instead of asking
        /// again.
        /// </summary>
        private bool closeConfirmed;

        public MainWindow()
        {
            // Enables TLS 1.0, 1.1 and 1.2 for ServicePointManager-based requests before the
            // window starts any loading.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls |
                System.Net.SecurityProtocolType.Tls11 |
                System.Net.SecurityProtocolType.Tls12;

            InitializeComponent();
            // Interface and Network receive this instance before any content loading or patching
            // is started.
            Interface.Window = this;
            Network.Window = this;
            versionText.Text = Interface.selfversion;
            // Márkázás alkalmazása (név, szlogen, háttér, logo, ikon).
            Branding.Apply(this);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            StartContentRefresh();
            StartCountdownRefresh();
            // The first content load runs at once; the timer's first tick only comes after 30
            // seconds.
            RemoteContent.Load(this);
            LauncherSelfRepair.Check(this);

            // Automatikus indítás, ha a parancssor tartalmazza a --autostart kapcsolót.
            var args = Environment.GetCommandLineArgs();
            // The switch is matched ignoring case, and only the first match starts a single
            // normal, non-repair patch.
            foreach (var a in args)
            {
                if (string.Equals(a, "--autostart", StringComparison.OrdinalIgnoreCase))
                {
                    Network.StartPatch(false);
                    break;
                }
            }
        }

        private void StartContentRefresh()
        {
            contentTimer = new DispatcherTimer();
            contentTimer.Interval = TimeSpan.FromSeconds(30);
            contentTimer.Tick += ContentTimer_Tick;
            contentTimer.Start();
        }

        private void ContentTimer_Tick(object sender, EventArgs e)
        {
            RemoteContent.Load(this);
        }

        private void StartCountdownRefresh()
        {
            countdownTimer = new DispatcherTimer();
            countdownTimer.Interval = TimeSpan.FromSeconds(1);
            countdownTimer.Tick += CountdownTimer_Tick;
            countdownTimer.Start();
        }

        private void CountdownTimer_Tick(object sender, EventArgs e)
        {
            RemoteContent.UpdateCountdowns(this);
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, hence the check.
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void Exit_Click(object sender, RoutedEventArgs e)
        {
            RequestClose();
        }

        // Biztonságos bezárás: frissítés közben rákérdez, és leállítja a
        // letöltést, mielőtt a program kilép.
        private void RequestClose()
        {
            if (!Network.IsBusy)
            {
                closeConfirmed = true;
                Application.Current.Shutdown();
                return;
            }

            if (MessageBox.Show(this,
                    "A frissítés még folyamatban van.\n\nBiztosan kilépsz? A már letöltött rész megmarad, és a következő indításkor onnan folytatódik.",
                    LauncherSettings.Title,
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            // Disabling the window blocks further clicks while the cancel completes.
            IsEnabled = false;
            // closeConfirmed is set before Shutdown inside the callback, so OnClosing passes the
            // close through whatever Network.IsBusy reports by then.
            Network.CancelAndThen(() =>
            {
                closeConfirmed = true;
                Application.Current.Shutdown();
            });
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // A close from the title bar or the keyboard while busy is routed into the same
            // confirmation as the Exit button; when not busy, or already confirmed, it proceeds
            // normally.
            if (!closeConfirmed && Network.IsBusy)
            {
                e.Cancel = true;
                RequestClose();
                return;
            }
            base.OnClosing(e);
        }

        private void Minimize_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void Start_Click(object sender, RoutedEventArgs e)
        {
            Network.StartPatch(false);
        }

        private void Repair_Click(object sender, RoutedEventArgs e)
        {
            Network.StartPatch(true);
        }

        private void Settings_Click(object sender, RoutedEventArgs e)
        {
            // Ha a beállítások ablak kivételt dobna, a régi konfigurációs
            // útvonal indul, hogy a felhasználó mindenképp eljusson a beállításokhoz.
            try
            {
                var win = new SettingsWindow(this);
                win.ShowDialog();
            }
            catch
            {
                Game.StartInterface();
            }
        }

        private void Website_Click(object sender, RoutedEventArgs e)
        {
            OpenUrl(Interface.WebsiteUrl);
        }

        private void Discord_Click(object sender, RoutedEventArgs e)
        {
            OpenUrl(Interface.DiscordUrl);
        }

        private void Itemshop_Click(object sender, RoutedEventArgs e)
        {
            OpenUrl(Interface.ItemshopUrl);
        }

        private void PatchNotes_Click(object sender, RoutedEventArgs e)
        {
            OpenUrl(Interface.PatchNotesUrl);
        }

        private static void OpenUrl(string url)
        {
            // Blank URLs do nothing, matching the navigation buttons that Branding hides for them.
            if (string.IsNullOrWhiteSpace(url)) return;
            try
            {
                // UseShellExecute lets the system open the URL with its default handler instead of
                // treating it as an executable.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show("Nem sikerült megnyitni a hivatkozást.\n\n" + ex.Message, LauncherSettings.Name,
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
