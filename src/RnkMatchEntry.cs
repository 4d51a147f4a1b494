/*
 * Match entry with no match type, built from a game id and starting live.
 */
using System;

namespace BrisaTec.Ccg
{
    [Serializable]
    public class RnkMatchEntry : BaseMatchEntry
    {
        private RnkMatchEntry()
        {
        }

        public RnkMatchEntry(DBID gameId)
            :base(gameId)
        {
        }
    }
}
