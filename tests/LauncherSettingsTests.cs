/*
 * Tests LauncherSettings as loaded from the embedded launcher.cfg: its source and lock state, Get
 * with and without a fallback, GetInt parsing, the words IsTrue accepts, and LocalFile returning a
 * path only for a file that exists.
 */
using System;
using System.IO;
using DorleNex.Components;
using Xunit;

namespace DorleNex.Tests
{
    public class LauncherSettingsTests
    {
        [Fact]
        public void EmbeddedLauncherCfgApplies()
        {
            Assert.Equal("beágyazott launcher.cfg", LauncherSettings.Source);
            Assert.False(LauncherSettings.Locked);
            Assert.Equal("https://patch.pelda.hu/", LauncherSettings.Get("PATCH_BASE"));
        }

        [Fact]
        public void FallbacksAndTrueWords()
        {
            // A key with no value returns the given fallback. A missing key with no fallback
            // returns an empty string.
            Assert.Equal("x", LauncherSettings.Get("FOOTER_TEXT", "x"));
            Assert.Equal("", LauncherSettings.Get("NINCS_ILYEN"));
            // CHANNELS parses as 4. NAME is not an integer, so the fallback 9 is returned.
            Assert.Equal(4, LauncherSettings.GetInt("CHANNELS", 9));
            Assert.Equal(9, LauncherSettings.GetInt("NAME", 9));
            // "1", "true" and "igen" count as true in any letter case. "yes", empty and null are
            // false.
            foreach (string w in new[] { "1", "true", "TRUE", "igen", "Igen" }) Assert.True(LauncherSettings.IsTrue(w), w);
            foreach (string w in new[] { "0", "yes", "", null }) Assert.False(LauncherSettings.IsTrue(w), w);
        }

        [Fact]
        public void LocalFileOnlyForAnExistingFile()
        {
            // The file is created and then deleted, so the same key is tested both when the file
            // exists and when it does not.
            string p = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, LauncherSettings.Get("RENDERER_CFG"));
            File.WriteAllText(p, "dx9");
            try { Assert.Equal(p, LauncherSettings.LocalFile("RENDERER_CFG")); }
            finally { File.Delete(p); }
            Assert.Null(LauncherSettings.LocalFile("RENDERER_CFG"));
            Assert.Null(LauncherSettings.LocalFile("LOGO"));
        }
    }
}
