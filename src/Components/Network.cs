/*
 * Brings the game client up to date and then starts it. StartPatch disables the Start and Repair
 * buttons and runs Run on a pool thread. Run calls Patch, saves the hash cache to patchcache.json
 * and queues Finish on the UI thread. Patch downloads and validates the list, uses IsCurrent to
 * collect the files that differ, and downloads each one through Fetch into a ".part" file. It
 * checks that file's hashes, then moves it into place and records it with Remember. The worker and
 * the UI share the static cancel flag, the cache, and the done/fetched/lastTick counters and watch
 * that Progress reads. Window must be set before the first call, because every UI change is queued
 * through its Dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;

namespace DorleNex.Components
{
    // Patchelés: a patchlista letöltése és ellenőrzése, a változott fájlok letöltése
    // (megszakítás után folytatható), végül a játék indítása.
    public static class Network
    {
        /// <summary>
        /// StartPatch changes this window's buttons, and UI() uses its Dispatcher, so it must be
        /// assigned before any patch runs.
        /// </summary>
        public static MainWindow Window;
        /// <summary>
        /// Set to true in StartPatch and back to false in Finish, both on the UI thread, so two
        /// runs never overlap.
        /// </summary>
        public static bool IsBusy { get; private set; }

        private const string CacheName = "patchcache.json";
        /// <summary>
        /// Written by CancelAndThen on the UI thread and read by the worker loops in Patch and
        /// Fetch, hence volatile. Only the next StartPatch clears it.
        /// </summary>
        private static volatile bool cancel;
        private static Action afterCancel;
        private static Dictionary<string, CacheEntry> cache;
        private static Stopwatch watch;
        /// <summary>
        /// done counts bytes of changed files treated as complete, including resumed .part data.
        /// fetched counts only bytes received in this run. lastTick is the stopwatch time, in ms,
        /// of the last progress push.
        /// </summary>
        private static long done, fetched, lastTick;

        private static string Dir { get { return AppDomain.CurrentDomain.BaseDirectory; } }

        public static void StartPatch(bool repair)
        {
            // A second request during a run is dropped, not queued.
            if (IsBusy) return;
            IsBusy = true;
            cancel = false;
            Window.Start.IsEnabled = false;
            Window.RepairButton.IsEnabled = false;
            Interface.totalsize = 0;
            Interface.lastBytes = 0;
            Interface.ResetProgress();
            // Not awaited. Run catches anything that Patch throws.
            Task.Run(() => Run(repair));
        }

        // Nem fut patch: azonnal. Különben a letöltés a következő darabnál áll le, és a then
        // a UI szálon fut.
        public static void CancelAndThen(Action then)
        {
            // When idle, the action runs at once on the caller's thread and no flag is set.
            if (!IsBusy) { then(); return; }
            afterCancel = then;
            // Finish checks cancel before it checks for errors and success. So even if the worker
            // has already passed its last check, the callback still runs and the game is not
            // started.
            cancel = true;
        }

        private static void Run(bool repair)
        {
            string error;
            // Patch returns null both for success and for cancellation. Finish tells them apart
            // through the cancel flag.
            try { error = Patch(repair); }
            catch (Exception ex) { error = ex.Message; }
            if (error != null) Interface.Log("patch hiba: " + error);
            // The cache is saved even after an error or cancel, so hashes computed so far are
            // reused next time. A failed save is ignored.
            if (cache != null)
                try { File.WriteAllText(Path.Combine(Dir, CacheName), new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(cache)); }
                catch { }
            UI(() => Finish(repair, error));
        }

        private static void Finish(bool repair, string error)
        {
            IsBusy = false;
            Window.Start.IsEnabled = true;
            Window.RepairButton.IsEnabled = true;
            Window.fajlnev.Text = "";
            // Cancellation wins over an error: no message box appears, and afterCancel runs
            // instead.
            if (cancel) { Interface.SetStatus("A frissítés leállítva."); afterCancel(); return; }
            if (error != null)
            {
                // The status line shows only the first line. The message box shows the full text,
                // including exception details.
                Interface.SetStatus("Hiba: " + error.Split('\n')[0]);
                MessageBox.Show(Window, error, LauncherSettings.Title, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            if (repair) { Interface.SetStatus("A javítás kész, a kliens fájljai rendben vannak."); return; }
            Interface.SetStatus("A kliens naprakész, a játék indul...");
            // The game starts only after a normal (non-repair) run that ends with no error and no
            // cancel.
            Game.StartGame();
        }

        // null: kész vagy leállítva, különben a hibaüzenet.
        private static string Patch(bool repair)
        {
            string error;
            // Anomaly returns true only when the rule is enforced. Otherwise the patch carries on
            // even though the game is running.
            if (LauncherSecurity.IsGameAlreadyRunning(out error) && Anomaly("game_running", 1, error)) return error;

            Status("Patchlista letöltése...");
            string[] lines;
            try
            {
                using (WebClient web = new WebClient())
                {
                    web.Proxy = null;
                    web.Encoding = Encoding.UTF8;
                    // Removing CR and splitting on LF gives the same lines for CRLF and LF lists.
                    // Blank lines remain and are skipped below.
                    lines = web.DownloadString(Interface.List).Replace("\r", "").Split('\n');
                }
            }
            catch (Exception ex) { return "A patchlista nem tölthető le.\n\n" + ex.Message; }
            // The parsing below indexes three fields and calls long.Parse on the size, so it
            // depends on this check passing first.
            if (!LauncherSecurity.ValidatePatchManifest(lines, out error)) return error;

            // hash-cache: változatlan méret és időbélyeg esetén nem kell újra hash-elni
            try { cache = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Deserialize<Dictionary<string, CacheEntry>>(File.ReadAllText(Path.Combine(Dir, CacheName))); }
            catch { cache = null; }
            if (cache == null) cache = new Dictionary<string, CacheEntry>();

            Status(repair ? "Javítás: minden fájl ellenőrzése..." : "Fájlok ellenőrzése...");
            List<NewFile> files = new List<NewFile>();
            foreach (string raw in lines)
            {
                if (string.IsNullOrWhiteSpace(raw)) continue;
                string[] s = raw.Split(new[] {' '}, StringSplitOptions.RemoveEmptyEntries);
                // Fields are name, MD5, size and an optional SHA-256. RemoveEmptyEntries allows
                // runs of spaces, but a name can never contain a space.
                NewFile f = new NewFile { Name = s[0].Trim(), Hash = s[1].Trim(), Size = long.Parse(s[2]), Sha256 = s.Length >= 4 ? s[3].Trim() : null };
                // a launcher saját magát nem patcheli
                if (string.Equals(f.Name, Interface.selfname + ".exe", StringComparison.OrdinalIgnoreCase)) continue;
                // Checked once per entry. Returning null here leads Finish into the cancelled
                // branch.
                if (cancel) return null;
                UI(() => Window.fajlnev.Text = f.Name);
                // totalsize adds the full size of every outdated file, including ones with a
                // partial .part already on disk. Progress subtracts done from it to get the
                // remaining bytes.
                if (!IsCurrent(f, repair)) { files.Add(f); Interface.totalsize += f.Size; }
            }

            // Reset here so progress and speed cover only the download phase of this run.
            done = fetched = lastTick = 0;
            watch = Stopwatch.StartNew();
            for (int i = 0; i < files.Count; i++)
            {
                NewFile f = files[i];
                string path = Path.Combine(Dir, f.Name);
                // The existing file is left untouched until the download is verified. A .part left
                // over from an earlier run is resumed by Fetch.
                string part = path + ".part";
                Status("Frissítés letöltése... (" + (i + 1) + " / " + files.Count + ")");
                UI(() => Window.fajlnev.Text = f.Name);
                try
                {
                    // Entries such as pack\a.eix need their subfolder created first.
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    Fetch(f, part);
                }
                catch (Exception ex) { return "A fájl nem tölthető le: " + f.Name + "\n\n" + ex.Message; }
                // A cancelled download leaves its .part on disk, so the next run resumes from that
                // length.
                if (cancel) return null;

                // The whole .part is checked against the MD5 and, when the list gives one, the
                // SHA-256. On a mismatch the .part is deleted, so the next run downloads from zero
                // instead of resuming bad data.
                if (!string.Equals(FileHash(MD5.Create(), part), f.Hash, StringComparison.OrdinalIgnoreCase) ||
                    (f.Sha256 != null && !string.Equals(FileHash(SHA256.Create(), part), f.Sha256, StringComparison.OrdinalIgnoreCase)))
                {
                    File.Delete(part);
                    return "A letöltött fájl sérült (ellenőrzőösszeg-eltérés): " + f.Name;
                }
                // File.Move fails if the target exists, so the old file is deleted first.
                if (File.Exists(path)) File.Delete(path);
                File.Move(part, path);
                // The verified list hash is stored with the new file's size and timestamp, so the
                // next IsCurrent check can skip hashing it.
                Remember(f.Name, path, f.Hash);
            }

            // Runs after all downloads. Like the running-game check, it stops the patch only when
            // the rule is enforced.
            if (!LauncherSecurity.ValidateProtectedFiles(lines, out error) && Anomaly("protected_files", 2, error)) return error;
            return null;
        }

        // Esemény a licencszervernek; megállítani csak a kényszerített szabály állít meg
        // (különben tanuló mód: csak napló).
        private static bool Anomaly(string rule, int severity, string error)
        {
            // The event is sent whether or not the rule is enforced.
            MscLicense.Event(rule, severity, new Dictionary<string, object> { { "error", error } });
            if (MscLicense.Enforce(rule)) return true;
            MscLicense.Log("tanuló mód, a patch folytatódik: " + error);
            return false;
        }

        /// <summary>
        /// A file with the wrong size or no file at all is outdated without being hashed. Example:
        /// the list says 12 bytes and the disk file has 12 bytes, and the cache entry matches that
        /// size and timestamp. Then the cached hash is compared and the file is not read.
        /// </summary>
        private static bool IsCurrent(NewFile f, bool repair)
        {
            string path = Path.Combine(Dir, f.Name);
            FileInfo info = new FileInfo(path);
            if (!info.Exists || info.Length != f.Size) return false;
            CacheEntry c;
            // In repair mode, or when the cache entry is missing or stale, the file is rehashed
            // and the cache is updated before comparing.
            if (repair || !cache.TryGetValue(f.Name, out c) || c.Size != info.Length || c.Ticks != info.LastWriteTimeUtc.Ticks)
                c = Remember(f.Name, path, FileHash(MD5.Create(), path));
            return string.Equals(c.Hash, f.Hash, StringComparison.OrdinalIgnoreCase);
        }

        private static CacheEntry Remember(string name, string path, string hash)
        {
            FileInfo info = new FileInfo(path);
            return cache[name] = new CacheEntry { Size = info.Length, Ticks = info.LastWriteTimeUtc.Ticks, Hash = hash };
        }

        // A félbemaradt .part fájl Range kéréssel folytatódik, ha a szerver engedi.
        private static void Fetch(NewFile f, string part)
        {
            // The length of any existing .part is where the download resumes.
            long offset = File.Exists(part) ? new FileInfo(part).Length : 0;
            // If the .part is already full size, no request is made. Example: 1000 of 1000 bytes
            // adds 1000 to done, and Patch still checks its hashes.
            if (offset == f.Size && File.Exists(part)) { done += offset; Progress(offset, f.Size); return; }
            // A .part longer than expected is downloaded again; FileMode.Create then truncates it.
            if (offset > f.Size) offset = 0;

            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(Interface.Folder + f.Name.Replace('\\', '/'));
            req.Proxy = null;
            // Asks for the bytes from offset to the end of the file.
            if (offset > 0) req.AddRange(offset);
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (Stream rs = resp.GetResponseStream())
            {
                // If the server ignores the range and sends the whole file, offset becomes 0 and
                // the .part is recreated. Example: with 400 of 1000 bytes and a full reply, all
                // 1000 bytes are written anew.
                if (resp.StatusCode != HttpStatusCode.PartialContent) offset = 0;
                // Resumed bytes are counted once here, so overall progress includes them while
                // speed does not.
                done += offset;
                using (FileStream fs = new FileStream(part, offset > 0 ? FileMode.Append : FileMode.Create))
                {
                    byte[] buf = new byte[65536];
                    long cur = offset;
                    int n;
                    // Cancel is checked before each read of up to 64 KiB, and the bytes written so
                    // far stay in the .part.
                    while (!cancel && (n = rs.Read(buf, 0, buf.Length)) > 0)
                    {
                        fs.Write(buf, 0, n);
                        cur += n; done += n; fetched += n;
                        Progress(cur, f.Size);
                    }
                }
            }
        }

        // legfeljebb 10 frissítés másodpercenként, a fájl végén mindig
        private static void Progress(long cur, long max)
        {
            long ms = watch.ElapsedMilliseconds;
            // The UI is updated at most once per 100 ms, but always once a file is complete.
            // Example: pushes happen at 0, 100 and 200 ms, and calls at 30 or 150 ms are skipped.
            if (cur < max && ms - lastTick < 100) return;
            lastTick = ms;
            // These are copied into locals so that the queued lambda shows this moment's values,
            // not later ones.
            long d = done, got = fetched;
            double sec = watch.Elapsed.TotalSeconds;
            UI(() =>
            {
                Interface.ChangeCurrentProgress(cur, max);
                Interface.ChangeCompleteProgress(d);
                // Speed uses only the bytes fetched in this run. The remaining count is totalsize
                // minus done.
                Interface.ChangeDownloadSpeed(got, sec, Interface.totalsize - d);
            });
        }

        private static string FileHash(HashAlgorithm alg, string path)
        {
            // The algorithm passed in is disposed here, so each caller creates a new one.
            using (alg)
            using (FileStream fs = File.OpenRead(path))
            {
                StringBuilder sb = new StringBuilder();
                // Two lowercase hex digits per byte. Comparisons elsewhere ignore case anyway.
                foreach (byte b in alg.ComputeHash(fs)) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        private static void Status(string text) { UI(() => Interface.SetStatus(text)); }

        /// <summary>
        /// BeginInvoke queues the action without waiting, so the worker never blocks on the UI.
        /// </summary>
        private static void UI(Action a) { Window.Dispatcher.BeginInvoke(a); }
    }
}
