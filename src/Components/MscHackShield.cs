/*
 * Refreshes a signed file list from the patch server and builds a signed start argument for the
 * game client, both driven by msc_hackshield.cfg next to the executable. FetchFileList tries the
 * client folder and then the patch root, checks the Ed25519 signature and key id against the cfg's
 * pub value, and writes the list whatever the result, recording the verdict only in the log.
 * BuildStartArgument derives an HMAC key from the cfg's key value and returns a timestamped
 * argument carrying a random nonce, or an empty string so the client starts without it. Both
 * public methods catch their own exceptions and log them to syserr/msc_launcher.log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace DorleNex.Components
{
    public static class MscHackShield
    {
        private const string CfgName = "msc_hackshield.cfg";
        private const string ListName = "msc_filelist.json";

        private static string Dir { get { return AppDomain.CurrentDomain.BaseDirectory; } }

        public static void Log(string line)
        {
            try
            {
                // The syserr folder is created on demand, and any error is swallowed.
                string d = Path.Combine(Dir, "syserr");
                Directory.CreateDirectory(d);
                File.AppendAllText(Path.Combine(d, "msc_launcher.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + line + Environment.NewLine);
            }
            catch { }
        }

        // ---------- Config ----------
        private static string CfgValue(string cfg, string key)
        {
            // A regex reads a flat "key":"value" string pair, so only string values without
            // embedded quotes are found, and the first match anywhere in the text wins, even
            // inside a nested object.
            Match m = Regex.Match(cfg, "\"" + Regex.Escape(key) + "\"\\s*:\\s*\"([^\"]*)\"");
            return m.Success ? m.Groups[1].Value : null;
        }

        private static string ReadCfg()
        {
            try
            {
                string p = Path.Combine(Dir, CfgName);
                if (!File.Exists(p)) return null;
                return File.ReadAllText(p, Encoding.UTF8);
            }
            catch (Exception ex) { Log("cfg read error: " + ex.Message); return null; }
        }

        // ---------- File list letöltés (+ aláírásellenőrzés, TANULÓ MÓD) ----------
        private static string Hex(byte[] b)
        {
            // Two lowercase hex characters per byte.
            StringBuilder sb = new StringBuilder(b.Length * 2);
            foreach (byte x in b) sb.Append(x.ToString("x2"));
            return sb.ToString();
        }

        public static void FetchFileList()
        {
            try
            {
                // A legutóbb sikeres lista megmarad magától: sosem kerül hiányba.
                string cfg = ReadCfg();
                // Without the cfg file nothing is downloaded and any existing list stays.
                if (cfg == null) return;
                string pub = CfgValue(cfg, "pub");

                byte[] raw = null;
                string src = null;
                // The client folder is tried first, then the patch root; the first successful
                // download wins.
                string[] candidates = { Interface.Folder + ListName, Interface.PatchBase + ListName };
                foreach (string url in candidates)
                {
                    try
                    {
                        // The current tick count is appended as a query string so each request has
                        // a unique URL and caches cannot serve an old list.
                        using (WebClient wc = new WebClient()) { wc.Proxy = null; raw = wc.DownloadData(url + "?t=" + DateTime.UtcNow.Ticks); }
                        src = url;
                        break;
                    }
                    catch (Exception ex) { Log("list download failed: " + url + " - " + ex.Message); }
                }
                // If the download failed or returned fewer than 16 bytes, the previous list is
                // left in place.
                if (raw == null || raw.Length < 16) { Log("list: not downloaded - the existing msc_filelist.json stays"); return; }

                // TANULÓ MÓD: nem állítja meg a launchot, csak logol.
                string verdict = Verify(raw, pub);
                Log("list downloaded: " + src + " (" + raw.Length + " bytes) - " + verdict);

                string dest = Path.Combine(Dir, ListName);
                string tmp = dest + ".new";
                // The list is written to a .new file first so an interrupted write cannot leave a
                // truncated list under the real name; the old file is removed just before the
                // rename because File.Move does not overwrite.
                File.WriteAllBytes(tmp, raw);
                if (File.Exists(dest)) File.Delete(dest);
                File.Move(tmp, dest);
                Log("list written: " + dest);
            }
            catch (Exception ex) { Log("list error: " + ex.Message); }
        }

        private static string Verify(byte[] raw, string pubB64)
        {
            try
            {
                object root = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(Encoding.UTF8.GetString(raw));
                Dictionary<string, object> d = root as Dictionary<string, object>;
                // The expected JSON is an object with payload and sig; key_id and alg are
                // optional.
                if (d == null || !d.ContainsKey("payload") || !d.ContainsKey("sig"))
                    return "BAD FORMAT (learning mode: written anyway)";

                string payload = d["payload"] as string;
                string sig = d["sig"] as string;
                string keyId = d.ContainsKey("key_id") ? d["key_id"] as string : "";
                string alg = d.ContainsKey("alg") ? d["alg"] as string : "";
                string ver = "?";
                // The version number is taken from the payload text by regex and is only used in
                // the log message.
                Match vm = Regex.Match(payload ?? "", "\"ver\"\\s*:\\s*(\\d+)");
                if (vm.Success) ver = vm.Groups[1].Value;

                if (string.IsNullOrEmpty(pubB64))
                    return "ver " + ver + ", cfg has no pub - not verified";

                byte[] pub = Convert.FromBase64String(pubB64);
                string curKeyId;
                // The key id is the first 16 hex characters, that is the first 8 bytes, of SHA-256
                // over the decoded public key.
                using (SHA256 sha = SHA256.Create()) { curKeyId = Hex(sha.ComputeHash(pub)).Substring(0, 16); }
                bool keyIdOk = string.Equals(curKeyId, keyId, StringComparison.OrdinalIgnoreCase);

                // Only alg "ed25519" can pass. The signature is checked against the UTF-8 bytes of
                // the payload string exactly as received.
                bool sigOk = alg == "ed25519" && Ed25519.Verify(pub, Encoding.UTF8.GetBytes(payload), Convert.FromBase64String(sig));

                return "ver " + ver + ", key_id " + (keyIdOk ? "ok" : "MISMATCH (" + keyId + " != " + curKeyId + ")") + ", signature " + (sigOk ? "ok" : "BAD (learning mode: written anyway)");
            }
            catch (Exception ex)
            {
                // Bad base64, a payload or sig that is not a string, and failures inside
                // verification all end up here.
                return "verify error: " + ex.Message + " (learning mode: written anyway)";
            }
        }

        // ---------- Launch nonce ----------
        // "--msc-start=v1.<unix_ts>.<nonce_hex16>.<sig_hex64>"
        // A sig = HMAC_SHA256(down_key, "v1|ts|nonce"), down_key = SHA256("msc-launch-v1|" + cfg.key)
        // Régi cfg (nincs key) → üres, régi viselkedés.
        public static string BuildStartArgument()
        {
            try
            {
                string cfg = ReadCfg();
                if (cfg == null) return string.Empty;
                string key = CfgValue(cfg, "key");
                if (string.IsNullOrEmpty(key))
                {
                    Log("launch code: cfg has no key - old start");
                    return string.Empty;
                }

                // Whole seconds since the Unix epoch, in UTC.
                long ts = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
                byte[] nb = new byte[8];
                // Eight random bytes give the 16-character nonce.
                using (RandomNumberGenerator rnd = RandomNumberGenerator.Create()) { rnd.GetBytes(nb); }
                string nonce = Hex(nb);

                byte[] dk;
                using (SHA256 sha = SHA256.Create())
                { dk = sha.ComputeHash(Encoding.UTF8.GetBytes("msc-launch-v1|" + key)); }
                string sig;
                using (HMACSHA256 h = new HMACSHA256(dk))
                { sig = Hex(h.ComputeHash(Encoding.UTF8.GetBytes("v1|" + ts + "|" + nonce))); }

                Log("launch code made (ts " + ts + ", nonce " + nonce + ")");
                // The leading space lets a caller append this directly to other arguments; an
                // empty result adds nothing.
                return " --msc-start=v1." + ts + "." + nonce + "." + sig;
            }
            catch (Exception ex)
            {
                Log("launch code error: " + ex.Message + " - old start");
                return string.Empty;
            }
        }
    }
}
