using System;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Classifies where an entity sits across the lanes, relative to its team's side.
    /// </summary>
    public static class FxLaneConstraintTypeFxns
    {
        /// <summary>
        /// Returns null for a missing entity, for any target type other than creature, lane
        /// enchantment or lane, and for a negative lane.
        /// </summary>
        public static FxLaneConstraintType? GetLaneConstraintType(this FxEntity fxEntity) {
            if (fxEntity == null || fxEntity.Entity == null) {
                return null;
            }
            var iEntity = fxEntity.Entity.IEntity;    
            switch (iEntity.ActionTargetType) {
                case ActionTarget.Type.Creature:
                case ActionTarget.Type.LaneEnchantment:
                case ActionTarget.Type.Lane:
                    break;
                default:
                    return null;
            }

            var lane = iEntity.Lane;
            if (lane < 0) {
                return null;
            }

            var isOnFrontTeam = GameController.Instance.Players[iEntity.PlayerIdx].IsOnFrontTeam;
            var isLaneOuterMost = lane == 0;
            var isLaneInnerMost = lane == GameController.Instance.SGame.LanesPerSide - 1;

            // Outer and inner lanes swap meaning between teams: lane 0 is Left for the
            // front team but Right for the other, so both teams map the same board edge to
            // the same value. With one lane per side both flags are true and the outer-most check
            // wins. Every middle lane is Middle.
            return 
                isOnFrontTeam && isLaneOuterMost  ? FxLaneConstraintType.Left : 
                !isOnFrontTeam && isLaneOuterMost ? FxLaneConstraintType.Right : 
                isOnFrontTeam && isLaneInnerMost  ? FxLaneConstraintType.Right : 
                !isOnFrontTeam && isLaneInnerMost ? FxLaneConstraintType.Left : 
                /*otherwise*/                       FxLaneConstraintType.Middle; 
        }
    }
}
