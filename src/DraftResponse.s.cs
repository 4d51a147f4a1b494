namespace BrisaTec.Ccg
{
    using System.Collections.Generic;

    /// <summary>
    /// This is sent back to the client after handling a DraftRequest
    /// </summary>
    public class DraftResponse
    {
        public int TargetRounds;
        public int ConcurrentPicks;

        public int Round;

        public CardList Selections;

        public GUID PickedCard = GUID.Invalid;

        public List<GUID> CurrentOptions;
        /// <summary>
        /// Bitmask of picked option slots, in the same form as SDraft.CurrentPicks.
        /// </summary>
        public uint CurrentPicks;

        public string Error;

        public bool PickRoundDone;

        public bool DraftDone;
    }
}
