/*
 * Copies display text, images and visibility flags from the launcher settings onto the main
 * window's named controls. Apply sets the title and text blocks, upper-casing the brand lines, and
 * loads the logo, background and icon from local files. It shows only the first N channel rows and
 * only the navigation buttons whose URL is configured. A single try covers the whole sequence, so
 * an exception is logged and stops the remaining steps. Everything assigned before the failure
 * stays, and the rest keeps its XAML values.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace DorleNex.Components
{
    // Márkázhatóság: a nevek, szövegek, képek és a csatornaszám a beállításokból
    // jönnek. Az ablak logikája és megjelenése ugyanaz – csak az adatok cserélődnek.
    public static class Branding
    {
        // OnLoad + Freeze: a kép azonnal betöltődik, így a fájl nem marad megnyitva.
        private static void SetImage(Image target, string path)
        {
            // A null path leaves the control's current source untouched.
            if (path == null)
                return;
            try
            {
                var img = new BitmapImage();
                img.BeginInit();
                img.CacheOption = BitmapCacheOption.OnLoad;
                // UriKind.Absolute needs a full path; a relative one throws here and only gets
                // logged below.
                img.UriSource = new Uri(path, UriKind.Absolute);
                img.EndInit();
                img.Freeze();
                target.Source = img;
            }
            catch (Exception ex)
            {
                MscLicense.Log("kép nem tölthető be (" + Path.GetFileName(path) + "): " + ex.Message);
            }
        }

        public static void Apply(MainWindow w)
        {
            try
            {
                string name = LauncherSettings.Name;
                w.Title                  = LauncherSettings.Title;
                w.brandNameText.Text     = name.ToUpperInvariant();
                w.brandTaglineText.Text  = LauncherSettings.Get("TAGLINE").ToUpperInvariant();
                w.brandLauncherText.Text = (name + " LAUNCHER").ToUpperInvariant();
                w.headlineText.Text      = LauncherSettings.Get("HEADLINE", "A kaland itt kezdődik.");
                w.descriptionText.Text   = LauncherSettings.Get("DESCRIPTION");
                w.newsTitleText.Text     = LauncherSettings.Get("NEWS_DEFAULT_TITLE", "Hírek");
                w.footerText.Text        = LauncherSettings.Get("FOOTER_TEXT");

                SetImage(w.helperLogo, LauncherSettings.LocalFile("LOGO"));
                SetImage(w.artworkA,   LauncherSettings.LocalFile("BACKGROUND"));
                // The icon has its own try so that a bad icon file does not abort the channel and
                // navigation steps that follow.
                try
                {
                    var iconPath = LauncherSettings.LocalFile("ICON");
                    if (iconPath != null)
                        w.Icon = BitmapFrame.Create(new Uri(iconPath, UriKind.Absolute));
                }
                catch { }

                // Csatornák száma: a be nem állított csatornák nem látszanak.
                int n = Math.Max(0, Math.Min(4, LauncherSettings.GetInt("CHANNELS", 4)));
                // n is clamped to 0..4 before use; for example CHANNELS=6 gives 4 and -1 gives 0,
                // and the loop below hides every row from index n on.
                var labels = new[] { w.ch1Label, w.ch2Label, w.ch3Label, w.ch4Label };
                var dots   = new[] { w.ch1Dot,   w.ch2Dot,   w.ch3Dot,   w.ch4Dot   };
                for (int i = 0; i < 4; i++)
                {
                    // Example: n = 2 shows rows 1 and 2 and collapses rows 3 and 4, label and dot
                    // together.
                    Visibility v = i < n ? Visibility.Visible : Visibility.Collapsed;
                    labels[i].Visibility = v;
                    dots[i].Visibility   = v;
                }

                // Nav: csak a kitöltött (konfigurált) URL-ű gomb látszik.
                w.navWebsite.Visibility   = string.IsNullOrWhiteSpace(Interface.WebsiteUrl)   ? Visibility.Collapsed : Visibility.Visible;
                w.navDiscord.Visibility   = string.IsNullOrWhiteSpace(Interface.DiscordUrl)   ? Visibility.Collapsed : Visibility.Visible;
                w.navItemshop.Visibility  = string.IsNullOrWhiteSpace(Interface.ItemshopUrl)  ? Visibility.Collapsed : Visibility.Visible;
                w.navPatchNotes.Visibility = string.IsNullOrWhiteSpace(Interface.PatchNotesUrl) ? Visibility.Collapsed : Visibility.Visible;
            }
            catch (Exception ex)
            {
                // Because this catch covers every step, a failure midway keeps the values already
                // assigned and defaults for the rest.
                MscLicense.Log("megjelenés beállítási hiba (alapértékek maradnak): " + ex.Message);
            }
        }
    }
}
