/*
 * Holds a cached hash alongside the size and tick value stored with it, as plain public fields.
 */
namespace DorleNex.Components
{
    /// <summary>
    /// Egy hash-cache bejegyzés: méret, időbélyeg és a tárolt hash.
    /// </summary>
    internal class CacheEntry
    {
        public long Size;
        public long Ticks;
        public string Hash;
    }
}
