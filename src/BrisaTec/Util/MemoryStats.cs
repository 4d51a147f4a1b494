/*
 * Holds memory figures: current used size, its high-water mark, and a string context for that
 * mark.
 */
namespace BrisaTec.Util
{
    public struct MemoryStats
    {
        public long usedMemorySize;
        public long usedMemoryHighwaterMark;
        public string usedMemoryHighwaterContext;
    }
}
