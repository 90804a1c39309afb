/*
 * Tests that MscLicense.Start enables extras on a fresh state file and writes first_seen, and
 * disables them once first_seen is moved 73 hours back. The state file lives under
 * LocalApplicationData\MscLauncher. Its name uses the first 12 hex digits of the SHA-256 of the
 * license key and domain joined by "|".
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using DorleNex.Components;
using Xunit;

namespace DorleNex.Tests
{
    public class MscLicenseTests
    {
        [Fact]
        public void ExtrasOnlyWithin72HoursOfTheFirstStart()
        {
            string hash = BitConverter.ToString(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(
                LauncherSettings.Get("LICENSE_KEY") + "|" + LauncherSettings.Get("LICENSE_DOMAIN")))).Replace("-", "").ToLowerInvariant();
            string state = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MscLauncher", "lic_" + hash.Substring(0, 12) + ".state");
            // Deleting the file makes the first Start behave as a first run.
            if (File.Exists(state)) File.Delete(state);

            MscLicense.Start();
            Assert.True(MscLicense.ExtrasEnabled);
            Assert.Contains("first_seen=", File.ReadAllText(state));

            // 73 hours is one hour past the 72-hour window. last_ok is set to 0 as well.
            long old = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds - 73 * 3600;
            File.WriteAllText(state, "first_seen=" + old + "\nlast_ok=0\n");
            MscLicense.Start();
            Assert.False(MscLicense.ExtrasEnabled);
        }
    }
}
