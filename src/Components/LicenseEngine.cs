/*
 * Verifies Ed25519 signatures with BigInteger arithmetic, and runs a periodic licence check that
 * decides whether optional extras stay on. Start loads the persisted timestamps, the cached policy
 * and the queued events, then arms a timer that calls Check. Check posts the key and a snapshot of
 * the queued events as JSON. On any parsable reply it drops the sent events, stores the returned
 * policy and, when the reply says valid, refreshes lastOk. ExtrasEnabled and Enforce read that
 * shared state under the sync lock. Network, HTTP and parse failures leave the 72-hour grace
 * window running instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace DorleNex.Components
{
    /// <summary>
    /// Ed25519 aláírás-ellenőrzés, BigInteger-alapú implementáció.
    /// </summary>
    internal static class Ed25519
    {
        /// <summary>
        /// P is the field prime 2^255-19; every coordinate is kept reduced into [0, P) by Mod.
        /// </summary>
        private static readonly BigInteger P;
        /// <summary>
        /// L is the prime order of the base point; signature scalars S must lie below it and hash
        /// scalars are reduced modulo it.
        /// </summary>
        private static readonly BigInteger L;
        private static readonly BigInteger D;
        private static readonly BigInteger I;
        /// <summary>
        /// Base point in extended coordinates [X, Y, Z, T] with Z = 1 and T = X*Y.
        /// </summary>
        private static readonly BigInteger[] B;

        static Ed25519()
        {
            P = BigInteger.Pow(2, 255) - 19;
            L = BigInteger.Pow(2, 252) + BigInteger.Parse("27742317777372353535851937790883648493");
            // Curve constant d = -121665/121666 mod P, computed with the modular inverse rather
            // than integer division.
            D = Mod(-121665 * Inv(121666));
            // 2^((P-1)/4) squares to -1 mod P, which is why it serves as I.
            I = BigInteger.ModPow(2, (P - 1) / 4, P);
            // The base point's y is 4/5 mod P; RecoverX with sign 0 then picks its even x.
            BigInteger by = Mod(4 * Inv(5));
            BigInteger bx = RecoverX(by, 0);
            B = new BigInteger[] { bx, by, BigInteger.One, Mod(bx * by) };
        }

        /// <summary>
        /// C# % keeps the sign of the dividend, so a negative remainder is shifted up by P; for
        /// example -3 becomes P-3.
        /// </summary>
        private static BigInteger Mod(BigInteger a)
        {
            BigInteger r = a % P;
            return r.Sign < 0 ? r + P : r;
        }

        /// <summary>
        /// Modular inverse by Fermat's little theorem: a^(P-2) mod P, valid because P is prime; an
        /// input of 0 yields 0.
        /// </summary>
        private static BigInteger Inv(BigInteger a)
        {
            return BigInteger.ModPow(Mod(a), P - 2, P);
        }

        /// <summary>
        /// Reads len bytes from off as an unsigned little-endian integer.
        /// </summary>
        private static BigInteger FromLE(byte[] b, int off, int len)
        {
            // egy 0 bájt hozzáfűzése, hogy az érték pozitívként értelmeződjön
            byte[] tmp = new byte[len + 1];
            Array.Copy(b, off, tmp, 0, len);
            return new BigInteger(tmp); // alapból kis-endian, pont ezt várja
        }

        /// <summary>
        /// Solves x^2 = (y^2-1)/(d*y^2+1) for x, choosing the root whose lowest bit equals sign;
        /// returns -1 when y is out of range or no root exists.
        /// </summary>
        private static BigInteger RecoverX(BigInteger y, int sign)
        {
            if (y >= P) return -1;
            BigInteger u = Mod((y * y - 1) * Inv(D * y * y + 1));
            // With u = 0 the only root is x = 0, which is even, so an odd sign cannot be encoded.
            if (u.IsZero)
            {
                return sign == 0 ? BigInteger.Zero : -1;
            }
            // Candidate root u^((P+3)/8); for this P it is either a true root or a true root times
            // sqrt(-1).
            BigInteger x = BigInteger.ModPow(u, (P + 3) / 8, P);
            if (!Mod(x * x - u).IsZero) x = Mod(x * I);
            if (!Mod(x * x - u).IsZero) return -1;
            // P - x is the other root and has the opposite parity, so this flips the low bit to
            // match sign.
            if ((x & 1) != sign) x = P - x;
            return x;
        }

        /// <summary>32 bájtos tömörített pontból [x, y, 1, x*y], vagy null, ha nincs a görbén.</summary>
        private static BigInteger[] Decode(byte[] b, int off)
        {
            // The copy keeps the caller's bytes intact while the top bit of byte 31, which carries
            // the sign of x, is cleared before y is read.
            byte[] tmp = new byte[32];
            Array.Copy(b, off, tmp, 0, 32);
            int sign = tmp[31] >> 7;
            tmp[31] &= 0x7F;
            BigInteger y = FromLE(tmp, 0, 32);
            BigInteger x = RecoverX(y, sign);
            if (x.Sign < 0) return null;
            return new BigInteger[] { x, y, BigInteger.One, Mod(x * y) };
        }

        /// <summary>
        /// Adds two points in extended coordinates using the d-based formulas with 2*d*T1*T2; the
        /// result is again [X, Y, Z, T] with T*Z = X*Y, and neither input is modified.
        /// </summary>
        private static BigInteger[] Add(BigInteger[] p, BigInteger[] q)
        {
            BigInteger A = Mod((p[1] - p[0]) * (q[1] - q[0]));
            BigInteger Bv = Mod((p[1] + p[0]) * (q[1] + q[0]));
            BigInteger Cv = Mod(2 * p[3] * q[3] * D);
            BigInteger Dv = Mod(2 * p[2] * q[2]);
            // E, F, G and H are left unreduced on purpose, because only their products are reduced
            // below.
            BigInteger E = Bv - A;
            BigInteger F = Dv - Cv;
            BigInteger G = Dv + Cv;
            BigInteger H = Bv + A;
            return new BigInteger[] { Mod(E * F), Mod(G * H), Mod(F * G), Mod(E * H) };
        }

        /// <summary>
        /// Right-to-left double-and-add starting from the neutral point (0, 1, 1, 0); s = 0 returns
        /// the neutral point, and each step produces a new array through Add.
        /// </summary>
        private static BigInteger[] Mul(BigInteger s, BigInteger[] p)
        {
            // skálázó szorzás kétszerezés-és-összeadás ciklussal
            BigInteger[] q = new BigInteger[] { BigInteger.Zero, BigInteger.One, BigInteger.One, BigInteger.Zero };
            BigInteger n = s;
            while (n > 0)
            {
                // For s = 5 (binary 101), 1*P is added on the first step and 4*P on the third,
                // giving 5*P.
                if (!n.IsEven)
                {
                    q = Add(q, p);
                }
                // After k rounds p holds 2^k times the original point, ready for the next bit of
                // n.
                p = Add(p, p);
                n >>= 1;
            }
            return q;
        }

        private static bool Equal(BigInteger[] p, BigInteger[] q)
        {
            // (X:Y:Z) = (x*Z, y*Z) azonosságnál
            return Mod(p[0] * q[2] - q[0] * p[2]).IsZero && Mod(p[1] * q[2] - q[1] * p[2]).IsZero;
        }

        /// <summary>Ed25519 aláírás-ellenőrzés. publicKey=32 bájt, message=tetszőleges, signature=64 bájt.</summary>
        public static bool Verify(byte[] pub, byte[] msg, byte[] sig)
        {
            // Only these shapes are accepted: a 32-byte key and a 64-byte signature, the first
            // half encoding R and the second half encoding S.
            if (pub == null || pub.Length != 32 || sig == null || sig.Length != 64) return false;
            BigInteger[] A = Decode(pub, 0);
            BigInteger[] R = Decode(sig, 0);
            if (A == null || R == null) return false;
            BigInteger S = FromLE(sig, 32, 32);
            // Requiring S < L makes S unique, so the same signature cannot be re-encoded with S +
            // L.
            if (S >= L) return false; // értelmetlen, vagy malleált aláírás
            byte[] h;
            using (SHA512 sha = SHA512.Create())
            {
                // R || A || üzenet összeillesztése
                byte[] joined = new byte[32 + pub.Length + msg.Length];
                // The hash input is R, then the public key, then the message, all as raw bytes.
                Array.Copy(sig, 0, joined, 0, 32);
                Array.Copy(pub, 0, joined, 32, pub.Length);
                Array.Copy(msg, 0, joined, 32 + pub.Length, msg.Length);
                h = sha.ComputeHash(joined);
            }
            // The 64-byte digest is read little-endian and reduced mod L to get the challenge k.
            BigInteger k = FromLE(h, 0, 64) % L;
            BigInteger[] left = Mul(S, B);
            BigInteger[] right = Add(R, Mul(k, A));
            // The signature is valid when S*B equals R + k*A, compared projectively so that
            // differing Z values still match.
            return Equal(left, right);
        }
    }

    /// <summary>
    /// Licencellenőrzés 72 órás türelmi idővel. A licencszerver óránként kapja a
    /// kulcsot és a sorban álló eseményeket, a válaszból jön a policy.
    /// Hiba esetén a launcher sosem áll le és nem blokkolódik.
    /// </summary>
    public static class MscLicense
    {
        /// <summary>
        /// Grace window of 259200 seconds, counted from lastOk or, before any valid reply, from
        /// firstSeen.
        /// </summary>
        private const long GraceSeconds = 3 * 24 * 3600; // 72 óra
        /// <summary>
        /// Upper bound on the queue held in memory and loaded from disk; events beyond it are
        /// dropped.
        /// </summary>
        private const int MaxEvents = 200;

        public const string Product = "launcher-es-patcher";
        public const string ModuleVersion = "1.0.0";

        /// <summary>
        /// Guards every static field below, and the timer callback and callers of the public
        /// members all take it.
        /// </summary>
        private static readonly object sync = new object();
        private static System.Threading.Timer timer;
        private static string lastStatus = "ismeretlen";
        /// <summary>
        /// Unix-second timestamps, where 0 means "never"; firstSeen is set once per state file.
        /// </summary>
        private static long firstSeen, lastOk, lastCheck;
        /// <summary>
        /// Policy defaults used until a reply or the state file supplies others: mode "learn", no
        /// enforcement, and no rules.
        /// </summary>
        private static string policyMode = "learn";
        private static bool policyEnforce;
        /// <summary>
        /// Last value reported by ExtrasEnabled, used so that a log line is written only when the
        /// value changes.
        /// </summary>
        private static bool? lastExtras;
        private static readonly List<string> enforceRules = new List<string>();
        /// <summary>
        /// Event payloads waiting to be sent, mirrored line by line in events.jsonl.
        /// </summary>
        private static readonly List<Dictionary<string, object>> pending = new List<Dictionary<string, object>>();
        public static string StatusText { get { lock (sync) { return lastStatus; } } }

        /// <summary>
        /// Seconds since the Unix epoch in UTC, truncated by the cast.
        /// </summary>
        private static long Now()
        {
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }

        /// <summary>
        /// Az extrák (hírek, szerverstátusz, önfrissítés) engedélyezettsége: a legutóbbi
        /// érvényes licencválasztól, vagy annak híján az első indítástól számított 72 órán belül.
        /// </summary>
        public static bool ExtrasEnabled
        {
            get
            {
                try
                {
                    bool v;
                    lock (sync)
                    {
                        // If lastOk = 1000, the extras stay on through 260200 and turn off from
                        // 260201; with both timestamps at 0 they are off.
                        long anchor = (lastOk > 0) ? lastOk : firstSeen;
                        v = anchor > 0 && (Now() - anchor) <= GraceSeconds;
                    }
                    // Read and written outside the lock, and compared with v through nullable
                    // equality, so the first call always logs.
                    bool? prev = lastExtras;
                    if (prev != v)
                    {
                        lastExtras = v;
                        Log(v
                            ? "licenc: az extrák bekapcsolva"
                            : "licenc: a 72 órás türelmi idő lejárt (nincs érvényes licencválasz) - a hírek/státusz/önfrissítés kikapcsolva, a patchelés és a játékindítás működik");
                    }
                    return v;
                }
                catch { return true; } // licenchiba sose tiltsa az extrákat
            }
        }

        /// <summary>
        /// Igaz, ha a szerver policy-ja kényszerítést kér, és a szabály szerepel az
        /// enforce_rules listában.
        /// </summary>
        public static bool Enforce(string rule)
        {
            // Both the global enforce flag and the named rule are required; the rule match is
            // case-sensitive and exact.
            lock (sync) { return policyEnforce && enforceRules.Contains(rule); }
        }

        /// <summary>
        /// Anomália-esemény sorba állítása a következő licencellenőrzéshez; a sor
        /// a lemezre is kiíródik.
        /// </summary>
        public static void Event(string type, int severity, Dictionary<string, object> features)
        {
            try
            {
                var meta = new Dictionary<string, object>();
                meta["rule_ver"] = "launcher-" + ModuleVersion;
                meta["score"] = 1.0;
                meta["features"] = features ?? new Dictionary<string, object>();
                // Identifies the machine only by a truncated hash of the machine name and user
                // name.
                meta["player"] = PlayerId();
                meta["map"] = "";
                meta["ts"] = Now();
                var payload = new Dictionary<string, object>();
                payload["type"] = type;
                // Severity is clamped into 0..3, so 7 is stored as 3 and -1 as 0.
                payload["severity"] = Math.Max(0, Math.Min(3, severity));
                payload["count"] = 1;
                payload["meta"] = meta;
                lock (sync)
                {
                    // Once the queue is full, new events are neither queued nor written to disk,
                    // but the log line below is still emitted.
                    if (pending.Count < MaxEvents)
                    {
                        pending.Add(payload);
                        try
                        {
                            // One JSON object per line, so that LoadEvents can restore the queue
                            // line by line after a restart.
                            File.AppendAllText(EventsPath(), new JavaScriptSerializer().Serialize(payload) + "\n", Encoding.UTF8);
                        }
                        catch { }
                    }
                }
                Log("esemény (csak napló): " + type);
            }
            catch { }
        }

        public static void Start()
        {
            // indítási hiba se sose döntse le/blokkolja a launchert
            try
            {
                // State must be loaded before the firstSeen check below, so that a persisted
                // firstSeen is kept instead of restarting the grace window.
                LoadState();
                LoadEvents();
                lock (sync)
                {
                    if (firstSeen == 0) { firstSeen = Now(); SaveState(); }
                }
                // The first check runs after a random 0-60 second delay, then every hour.
                int delay = new Random().Next(0, 60000);
                timer = new System.Threading.Timer(_ => SafeCheck(), null, delay, 3600 * 1000);
            }
            catch (Exception ex) { Log("licenc indítási hiba (a launcher fut tovább): " + ex.Message); }
        }

        private static void SafeCheck()
        {
            try { Check(); }
            // váratlan hiba esetén a türelmi idő marad
            catch (Exception ex) { Log("licenc: váratlan hiba (türelmi idő marad): " + ex.Message); }
        }

        private static void Check()
        {
            // The key and domain also select the state file, so each key/domain pair keeps its own
            // timestamps and policy.
            string key = LauncherSettings.Get("LICENSE_KEY");
            string url = LauncherSettings.Get("LICENSE_URL", "https://licensing.example/api/lic.php");
            // An empty key, or one still containing "<<", is treated as unconfigured; no request
            // is sent, and the grace window runs from firstSeen.
            if (string.IsNullOrWhiteSpace(key) || key.Contains("<<"))
            {
                // még nincs valódi kulcs beállítva (a csomag frissen kibontva)
                lock (sync) { lastStatus = "nincs licenckulcs a launcher.cfg-ben (türelmi idő az első indítástól)"; }
                Log("licenc: " + lastStatus);
                return;
            }

            List<Dictionary<string, object>> pendingNow;
            lock (sync)
            {
                // The snapshot is sent outside the lock; events queued during the request stay
                // behind the snapshot and are kept.
                pendingNow = new List<Dictionary<string, object>>(pending);
                lastCheck = Now();
            }
            var payload = new Dictionary<string, object>();
            payload["key"] = key;
            payload["domain"] = LauncherSettings.Get("LICENSE_DOMAIN");
            payload["version"] = ModuleVersion;
            payload["product"] = Product;
            payload["events"] = pendingNow;
            var ser = new JavaScriptSerializer();
            byte[] body = Encoding.UTF8.GetBytes(ser.Serialize(payload));

            string raw;
            int status;
            try
            {
                // The OR adds TLS 1.2 to whatever protocols are already enabled for the process.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                var req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "POST";
                req.ContentType = "application/json";
                req.Timeout = 15000;
                req.ReadWriteTimeout = 15000;
                req.UserAgent = "MscLauncher/" + ModuleVersion;
                // Setting Proxy to null makes the request connect directly, bypassing the system
                // proxy.
                req.Proxy = null;
                using (Stream rs = req.GetRequestStream())
                {
                    rs.Write(body, 0, body.Length);
                }
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    status = (int)resp.StatusCode;
                    raw = sr.ReadToEnd();
                }
            }
            catch (WebException wex)
            {
                // WebException is also thrown for HTTP error statuses; when it carries a response,
                // its status and body are handled like a normal reply.
                var resp = wex.Response as HttpWebResponse;
                if (resp == null)
                {
                    // igazi hálózati hiba: nincs HTTP válasz
                    lock (sync) { lastStatus = "nem érhető el (hálózat) - türelmi idő"; }
                    Log("licenc: a licencszerver nem érhető el (" + wex.Status + ") - türelmi idő");
                    return;
                }
                status = (int)resp.StatusCode;
                try { using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) raw = sr.ReadToEnd(); }
                catch { raw = ""; }
            }

            // Rate limiting and server errors change only the status text; the queue, policy and
            // lastOk stay untouched.
            if (status == 429 || status >= 500)
            {
                // szerverhiba vagy korlát: kliens nem "tiltott", csak a türelmi idő fut
                lock (sync) { lastStatus = "a licencszerver most nem válaszol (" + status + ") - türelmi idő"; }
                Log("licenc: HTTP " + status + " - türelmi idő");
                return;
            }

            Dictionary<string, object> vres = null;
            // A body that is empty or not a JSON object leaves vres null.
            try { vres = ser.Deserialize<Dictionary<string, object>>(raw); }
            catch { }
            if (vres == null)
            {
                lock (sync) { lastStatus = "értelmezhetetlen válasz (" + status + ") - türelmi idő"; }
                Log("licenc: értelmezhetetlen válasz, HTTP " + status);
                return;
            }

            // valid counts only when the value is a real JSON boolean true; the string "true" or
            // the number 1 do not count.
            bool valid = vres.ContainsKey("valid") && vres["valid"] is bool && ((bool)vres["valid"]);
            lock (sync)
            {
                // The sent events are removed from the front, and Math.Min prevents an
                // out-of-range removal if the queue shrank meanwhile.
                pending.RemoveRange(0, Math.Min(pendingNow.Count, pending.Count)); // az elküldött események törlése
                RewriteEvents();                                                   // a maradék is marad a helyén
                // The policy is taken even from an invalid reply; only a valid reply advances
                // lastOk and so restarts the grace window.
                ReadPolicy(vres);                                                  // a válaszból jön a policy
                if (valid) { lastOk = Now(); lastStatus = "érvényes (" + (vres.ContainsKey("status") ? Convert.ToString(vres["status"]) : "active") + ")"; }
                else { lastStatus = "érvénytelen: " + (vres.ContainsKey("reason") ? Convert.ToString(vres["reason"]) : "HTTP " + status); }
                SaveState();
            }
            // lastStatus and the policy are read here after the lock is released.
            Log("licenc: " + lastStatus + ", policy: mode=" + policyMode + " enforce=" + (policyEnforce ? "1" : "0"));
        }

        /// <summary>
        /// Runs under sync from Check; a reply without a policy object keeps the current policy
        /// unchanged.
        /// </summary>
        private static void ReadPolicy(Dictionary<string, object> res)
        {
            object pobj;
            if (!res.TryGetValue("policy", out pobj)) return;
            var pol = pobj as Dictionary<string, object>;
            if (pol == null) return;
            object v;
            policyEnforce = pol.TryGetValue("enforce", out v) && v is bool && (bool)v;
            // A policy object that lacks mode resets the mode to "learn", whereas a policy missing
            // entirely keeps the previous mode.
            policyMode = pol.TryGetValue("mode", out v) ? Convert.ToString(v) : "learn";
            enforceRules.Clear();
            // Any JSON array is accepted, with each element converted to a string; a string value
            // is excluded so it is not split into characters.
            if (pol.TryGetValue("enforce_rules", out v) && v is System.Collections.IEnumerable && !(v is string))
            {
                foreach (var r in (System.Collections.IEnumerable)v) enforceRules.Add(Convert.ToString(r));
            }
        }

        // --- utilok ---
        private static string Dir()
        {
            // Creates the per-user data folder on every call, which does nothing if it already
            // exists.
            string d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MscLauncher");
            Directory.CreateDirectory(d);
            return d;
        }

        private static string StatePath()
        {
            // The name uses the first 12 hex digits of SHA-256 over "key|domain", so the key
            // itself never appears in the file name.
            return Path.Combine(Dir(), "lic_" + Hash(LauncherSettings.Get("LICENSE_KEY") + "|" + LauncherSettings.Get("LICENSE_DOMAIN")).Substring(0, 12) + ".state");
        }

        private static string EventsPath()
        {
            return Path.Combine(Dir(), "events.jsonl");
        }

        private static void LoadEvents()
        {
            try
            {
                string p = EventsPath();
                if (!File.Exists(p)) return;
                var ser = new JavaScriptSerializer();
                lock (sync)
                {
                    foreach (string line in File.ReadAllLines(p, Encoding.UTF8))
                    {
                        // Lines past the cap are ignored, and unreadable lines are skipped one by
                        // one.
                        if (pending.Count >= MaxEvents) break;
                        try { var d = ser.Deserialize<Dictionary<string, object>>(line); if (d != null) pending.Add(d); }
                        catch { }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Overwrites events.jsonl with exactly the current queue, and is called under sync after
        /// sent events are removed.
        /// </summary>
        private static void RewriteEvents()
        {
            try
            {
                var ser = new JavaScriptSerializer();
                var sb = new StringBuilder();
                foreach (var p in pending) sb.Append(ser.Serialize(p)).Append('\n');
                // An empty queue leaves an empty file.
                File.WriteAllText(EventsPath(), sb.ToString(), Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// The file holds key=value lines; unknown keys are ignored, and an unparsable number
        /// becomes 0 because TryParse sets it on failure.
        /// </summary>
        private static void LoadState()
        {
            try
            {
                string p = StatePath();
                if (!File.Exists(p)) return;
                foreach (string line in File.ReadAllLines(p))
                {
                    int e = line.IndexOf('=');
                    // A line without '=' or with an empty key is skipped.
                    if (e <= 0) continue;
                    string k = line.Substring(0, e), v = line.Substring(e + 1);
                    long n; long.TryParse(v, out n);
                    // enforce_rules is appended with AddRange, so the load relies on the rule list
                    // still being empty, as it is when Start runs.
                    if (k == "first_seen") firstSeen = n;
                    else if (k == "last_ok") lastOk = n;
                    else if (k == "policy_enforce") policyEnforce = (v == "1");
                    else if (k == "policy_mode") policyMode = v;
                    else if (k == "enforce_rules") enforceRules.AddRange(v.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
                }
            }
            catch (Exception ex) { Log("licenc-állapot olvasási hiba (új állapot): " + ex.Message); }
        }

        /// <summary>
        /// Callers hold sync, so the written fields form one consistent snapshot.
        /// </summary>
        private static void SaveState()
        {
            // csak a policy-cache és az időpontok - a licenckulcs NINCS itt
            try
            {
                // Rules are joined with commas, which LoadState splits again.
                File.WriteAllLines(StatePath(), new[] {
                    "first_seen=" + firstSeen, "last_ok=" + lastOk, "last_check=" + lastCheck,
                    "policy_enforce=" + (policyEnforce ? "1" : "0"), "policy_mode=" + policyMode,
                    "enforce_rules=" + string.Join(",", enforceRules) });
            }
            catch { }
        }

        public static void Log(string line)
        {
            try
            {
                // The line goes to Interface.Log first, then to the file, and a failure in either
                // one is swallowed.
                Interface.Log(line);
                string path = Path.Combine(Dir(), "msc_launcher.log");
                // 256 KiB felett a napló újrakezdődik
                if (File.Exists(path) && new FileInfo(path).Length > 262144) File.Delete(path);
                // Local time is used here, unlike the UTC epoch seconds stored in state and
                // events.
                File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + line + Environment.NewLine, Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// Returns 16 lowercase hex digits derived from the machine name and user name, stable for
        /// the same machine and user.
        /// </summary>
        private static string PlayerId()
        {
            return Hash(Environment.MachineName + "|" + Environment.UserName).Substring(0, 16);
        }

        /// <summary>
        /// Produces the lowercase hex SHA-256 of the UTF-8 text, 64 characters long; null is hashed
        /// as an empty string.
        /// </summary>
        private static string Hash(string s)
        {
            using (SHA256 sha = SHA256.Create())
            {
                var sb = new StringBuilder();
                foreach (byte b in sha.ComputeHash(Encoding.UTF8.GetBytes(s ?? ""))) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }
    }
}
