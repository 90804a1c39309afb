/*
 * Tests LauncherSecurity.ValidatePatchManifest: a valid list passes with an empty error, each kind
 * of bad entry has its own message, and an empty list is refused. Md5 and Sha are well-formed 32-
 * and 64-hex-digit values. The same hash passes with sizes 0 and 12, so only the format of entries
 * is checked here. Theory inputs use "|" to separate lines.
 */
using DorleNex.Components;
using Xunit;

namespace DorleNex.Tests
{
    public class PatchManifestTests
    {
        private const string Md5 = "d41d8cd98f00b204e9800998ecf8427e";
        private const string Sha = "e3b0c44298fc1c149afbf4c8996fb92427ae41e4649b934ca495991b7852b855";

        [Fact]
        public void GoodListPassesWithAndWithoutSha256()
        {
            string error;
            // Blank lines, backslash subfolders and a missing fourth field are all accepted.
            Assert.True(LauncherSecurity.ValidatePatchManifest(new[] { "pack\\a.eix " + Md5 + " 0", "", "b.dll " + Md5 + " 12 " + Sha }, out error));
            Assert.Equal("", error);
        }

        /// <summary>
        /// The cases are: a parent-folder path, a rooted path, a 31-digit MD5, non-hex MD5
        /// characters, a negative size, a fractional size, and names that differ only in case
        /// (reported by the second spelling). Also: a 32-digit value in the SHA-256 position, and a
        /// line with no size.
        /// </summary>
        [Theory]
        [InlineData("..\\kivul.dll " + Md5 + " 1", "Érvénytelen fájlútvonal a patchlistában: ..\\kivul.dll")]
        [InlineData("\\Windows\\a.dll " + Md5 + " 1", "Érvénytelen fájlútvonal a patchlistában: \\Windows\\a.dll")]
        [InlineData("a.dll d41d8cd98f00b204e9800998ecf8427 1", "Érvénytelen MD5 érték: a.dll")]
        [InlineData("a.dll " + Md5 + "zz 1", "Érvénytelen MD5 érték: a.dll")]
        [InlineData("a.dll " + Md5 + " -1", "Érvénytelen fájlméret a patchlistában: a.dll")]
        [InlineData("a.dll " + Md5 + " 1.5", "Érvénytelen fájlméret a patchlistában: a.dll")]
        [InlineData("a.dll " + Md5 + " 1|A.DLL " + Md5 + " 1", "Duplikált fájl a patchlistában: A.DLL")]
        [InlineData("a.dll " + Md5 + " 1 " + Md5, "Érvénytelen SHA-256 érték: a.dll")]
        [InlineData("a.dll " + Md5, "Hibás patchlista-bejegyzés.")]
        public void EachRejectionGivesItsOwnError(string list, string expected)
        {
            string error;
            // Splitting on "|" turns the duplicate case into two separate lines.
            Assert.False(LauncherSecurity.ValidatePatchManifest(list.Split('|'), out error));
            Assert.Equal(expected, error);
        }

        [Fact]
        public void EmptyListIsRefused()
        {
            string error;
            // A list with no lines at all gets its own message, not an entry error.
            Assert.False(LauncherSecurity.ValidatePatchManifest(new string[0], out error));
            Assert.Equal("A biztonsági ellenőrzéshez nem érkezett patchlista.", error);
        }
    }
}
