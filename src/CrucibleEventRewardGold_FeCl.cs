/*
 * Carries a gold reward for one node of a crucible event, sent with the CrucibleEventRewardGold
 * message type.
 */
using BrisaTec;

namespace BrisaTec.Ccg
{
    public class CrucibleEventRewardGold_FeCl : NetMessage
    {
        public readonly DBID CrucibleId;
        public readonly int NodeId;
        public readonly long Amount;

        /// <summary>
        /// Leaves every field at its default, for example NodeId 0 and Amount 0.
        /// </summary>
        private CrucibleEventRewardGold_FeCl()
            : base(EMessage.CrucibleEventRewardGold)
        {
        }

        public CrucibleEventRewardGold_FeCl(DBID crucibleId, int nodeId, long amount)
            : base(EMessage.CrucibleEventRewardGold)
        {
            CrucibleId = crucibleId;
            NodeId = nodeId;
            Amount = amount;
        }
    }
}
