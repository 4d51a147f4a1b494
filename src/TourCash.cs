/*
 * Pairs a coin amount with a pack count as plain int fields.
 */
namespace BrisaTec.Ccg
{
    public struct TourCash
    {
        public int coin;
        public int packs;
    }
}
