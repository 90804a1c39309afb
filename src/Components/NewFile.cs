/*
 * Describes one file by its name, two hash strings and its size, held as plain public fields.
 */
namespace DorleNex.Components
{
    /// <summary>
    /// Egy fájl leírója: név, hash-ek és méret.
    /// </summary>
    public class NewFile {
        public string Name;
        public string Hash;
        public string Sha256;
        public long Size;
    }
}
