/*
 * Carries the reward items for one node of a crucible event, sent with the
 * CrucibleEventRewardChest message type; its readonly fields can be assigned only by the
 * constructors.
 */
using System.Collections.Generic;
using BrisaTec;

namespace BrisaTec.Ccg
{
    public class CrucibleEventRewardChest_FeCl : NetMessage
    {
        public readonly DBID CrucibleId;
        public readonly int NodeId;
        public readonly List<Item> Items;

        private CrucibleEventRewardChest_FeCl()
            : base(EMessage.CrucibleEventRewardChest)
        {
        }

        public CrucibleEventRewardChest_FeCl(DBID crucibleId, int nodeId, List<Item> items)
            : base(EMessage.CrucibleEventRewardChest)
        {
            CrucibleId = crucibleId;
            NodeId = nodeId;
            // Stores the caller's list reference without copying it, so later changes to that list
            // show in this message.
            Items = items;
        }
    }
}
