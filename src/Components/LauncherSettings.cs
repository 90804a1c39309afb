/*
 * Holds the launcher's key-value configuration, built once in the static constructor from built-in
 * defaults, then an embedded launcher.cfg resource, then a launcher.cfg file next to the
 * executable. Later sources overwrite earlier ones key by key, and keys are case-insensitive. A
 * true LOCKED value in the defaults or the embedded file skips the external file entirely. Read
 * errors from either source go into Notes instead of being thrown, and Source names the last
 * source applied. The getters treat missing and blank values alike, which lets callers supply
 * fallbacks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;

namespace DorleNex.Components
{
    public static class LauncherSettings
    {
        public const string FileName = "launcher.cfg";
        private const string EmbeddedName = "DorleNex.launcher.cfg";

        /// <summary>
        /// Keys left empty here make Get(key, fallback) return the caller's fallback.
        /// </summary>
        private static readonly Dictionary<string,string> values = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase)
        {
            // <<SZERVERNEV>> → márkanév, <<KULCS>> → engedély-kulcs, <<DOMAIN>> → weboldal
            {"NAME","<<SZERVERNEV>>"},
            {"TAGLINE","A kaland itt kezdődik"},
            {"HEADLINE","A kaland itt kezdődik."},
            {"DESCRIPTION","A launcher automatikusan ellenőrzi és frissíti a kliensedet, hogy neked már csak egyetlen dolgod maradjon: belépni a játékba."},
            {"FOOTER_TEXT",""},
            {"NEWS_DEFAULT_TITLE","Hírek"},
            {"LOGO",""},
            {"BACKGROUND",""},
            {"ICON",""},
            {"CHANNELS","4"},
            {"LOCKED","0"},
            {"PATCH_BASE","https://patch.pelda.hu/"},
            {"CONTENT_BASE","https://www.pelda.hu/patcher/"},
            {"PATCH_FOLDER",""},
            {"PATCH_LIST",""},
            {"VERSION_URL",""},
            {"LAUNCHER_UPDATE_URL",""},
            {"NEWS_URL",""},
            {"STATUS_URL",""},
            {"PATCHNOTES_CONTENT_URL",""},
            {"WEBSITE_URL","https://www.pelda.hu/"},
            {"REGISTER_URL","https://www.pelda.hu/regisztracio"},
            {"DISCORD_URL",""},
            {"ITEMSHOP_URL",""},
            {"PATCHNOTES_URL",""},
            {"SUPPORT_URL",""},
            {"GAME_EXE","Metin2Client.exe"},
            {"GAME_ARGS",""},
            {"PROTECTED_FILES",""},
            {"CONFIG_EXE","config.exe"},
            {"RENDERER_CFG","renderer.cfg"},
            {"REQUIRE_64BIT","1"},
            {"INSTALL_HINT","C:\\Games\\Jatek"},
            {"LOG","0"},
            {"LICENSE_KEY","<<KULCS>>"},
            {"LICENSE_DOMAIN","<<DOMAIN>>"},
            {"LICENSE_URL","https://license.example/api/lic.php"}
        };

        public static readonly List<string> Notes = new List<string>();
        public static bool Locked { get; private set; }
        public static string Source { get; private set; }

        /// <summary>
        /// Interface's field initialisers call Get, so this constructor has run before any of those
        /// URLs are computed.
        /// </summary>
        static LauncherSettings()
        {
            Source = "beépített alapértékek";
            // 1) beágyazott cfg (így a launcher működik önmagában is)
            try
            {
                string emb = ReadEmbedded();
                // Locked is read after the embedded text is applied, so it reflects only the
                // defaults and the embedded file; the external file cannot unlock itself.
                if (emb != null) { Apply(emb); Source = "beágyazott launcher.cfg"; Locked = IsTrue(Get("LOCKED")); }
            }
            catch (Exception ex) { Notes.Add("beágyazott cfg hiba: " + ex.Message); }

            // 2) mellette lévő fájl — csak ha nincs lezárva
            if (!Locked)
            {
                try
                {
                    string p = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, FileName);
                    // The external file overwrites only the keys it names and keeps all other
                    // values from the earlier layers.
                    if (File.Exists(p)) { Apply(File.ReadAllText(p, Encoding.UTF8)); Source = p; }
                }
                catch (Exception ex) { Notes.Add("launcher.cfg hiba: " + ex.Message); }
            }
        }

        private static string ReadEmbedded()
        {
            Assembly a = Assembly.GetExecutingAssembly();
            using (Stream s = a.GetManifestResourceStream(EmbeddedName))
            {
                // GetManifestResourceStream returns null when the resource is absent, and the null
                // result tells the constructor to keep the defaults.
                if (s == null) return null;
                using (StreamReader r = new StreamReader(s, Encoding.UTF8)) return r.ReadToEnd();
            }
        }

        private static void Apply(string text)
        {
            foreach (string raw in text.Replace("\r", "").Split('\n'))
            {
                string line = raw.Trim();
                // Blank lines and lines starting with # or ; are comments.
                if (line.Length == 0 || line.StartsWith("#") || line.StartsWith(";")) continue;
                int i = line.IndexOf('=');
                // A line with no = or with = as its first character is skipped.
                if (i <= 0) continue;
                // The line is split at the first =, so a value may contain further = signs; for
                // example, URL=a?b=c stores a?b=c under URL. A repeated key keeps its last value.
                values[line.Substring(0, i).Trim()] = line.Substring(i + 1).Trim();
            }
        }

        /// <summary>
        /// Unknown keys return an empty string, never null.
        /// </summary>
        public static string Get(string key) { string v; return values.TryGetValue(key, out v) ? v : string.Empty; }
        /// <summary>
        /// Whitespace-only values count as missing.
        /// </summary>
        public static string Get(string key, string fallback) { string v = Get(key); return string.IsNullOrWhiteSpace(v) ? fallback : v; }
        /// <summary>
        /// A missing or non-numeric value returns the fallback.
        /// </summary>
        public static int GetInt(string key, int fallback) { int v; return int.TryParse(Get(key), out v) ? v : fallback; }
        public static bool IsTrue(string v) { return v == "1" || string.Equals(v, "true", StringComparison.OrdinalIgnoreCase) || string.Equals(v, "igen", StringComparison.OrdinalIgnoreCase); }
        /// <summary>
        /// Null or blank input is returned unchanged.
        /// </summary>
        public static string Slash(string url) { if (string.IsNullOrWhiteSpace(url)) return url; return url.EndsWith("/") ? url : url + "/"; }
        public static string Name { get { return Get("NAME", "Launcher"); } }
        public static string Title { get { return Name + " Launcher"; } }

        // plusz fájlok a ROOT-ból, ha vannak
        public static string LocalFile(string key)
        {
            string rel = Get(key);
            if (string.IsNullOrWhiteSpace(rel)) return null;
            try
            {
                // Absolute paths are used as given and relative ones are resolved against the
                // executable's folder. The method returns null when the file does not exist or the
                // path is invalid.
                string full = Path.IsPathRooted(rel) ? rel : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, rel);
                return File.Exists(full) ? full : null;
            }
            catch { return null; }
        }
    }
}
