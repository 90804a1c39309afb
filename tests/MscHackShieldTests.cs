/*
 * Tests MscHackShield.BuildStartArgument with a msc_hackshield.cfg written into the base directory
 * and deleted afterwards. With a "key" entry, the result must be a leading space, then
 * --msc-start=v1, a Unix time, 16 hex digits and 64 hex digits. The last part must equal an
 * HMAC-SHA256 over "v1|time|field", keyed with the SHA-256 of "msc-launch-v1|" plus the key.
 * Without a key or without the file, the result is empty.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using DorleNex.Components;
using Xunit;

namespace DorleNex.Tests
{
    public class MscHackShieldTests
    {
        private static readonly string Cfg = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "msc_hackshield.cfg");

        private static string Hex(byte[] b) { return BitConverter.ToString(b).Replace("-", "").ToLowerInvariant(); }

        [Fact]
        public void StartArgumentIsSignedWithTheCfgKey()
        {
            // The space before the colon after "key" is part of the input the reader must accept.
            File.WriteAllText(Cfg, "{ \"pub\": \"AAAA\", \"key\" : \"titok\" }");
            string arg;
            try { arg = MscHackShield.BuildStartArgument(); }
            finally { File.Delete(Cfg); }

            Match m = Regex.Match(arg, @"^ --msc-start=v1\.(\d+)\.([0-9a-f]{16})\.([0-9a-f]{64})$");
            Assert.True(m.Success, arg);
            long now = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
            // The timestamp is taken before now, so it must be at most now and no more than 60
            // seconds earlier.
            Assert.InRange(long.Parse(m.Groups[1].Value), now - 60, now);
            byte[] dk = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("msc-launch-v1|titok"));
            string sig = Hex(new HMACSHA256(dk).ComputeHash(Encoding.UTF8.GetBytes("v1|" + m.Groups[1].Value + "|" + m.Groups[2].Value)));
            Assert.Equal(sig, m.Groups[3].Value);
        }

        [Fact]
        public void NoKeyOrNoCfgGivesNoArgument()
        {
            File.WriteAllText(Cfg, "{ \"pub\": \"AAAA\" }");
            try { Assert.Equal("", MscHackShield.BuildStartArgument()); }
            finally { File.Delete(Cfg); }
            // The file has been deleted by now, so this checks the case with no config at all.
            Assert.Equal("", MscHackShield.BuildStartArgument());
        }
    }
}
