/*
 * Holds the mutable progress of one achievement, keyed by its GUID. Clone returns a new instance
 * with the same GUID, progress, completed level and claimed reward values.
 */
using System;

namespace BrisaTec.Ccg
{
    [Serializable]
    public class AchievementState
    {
        public GUID Guid;
        public long Progress;
        public int LevelCompleted;
        public int RewardClaimed;

        public AchievementState() { }

        public AchievementState(GUID guid)
        {
            Guid = guid;
        }

        public AchievementState Clone()
        {
            return new AchievementState(Guid) { Progress = Progress, LevelCompleted = LevelCompleted, RewardClaimed = RewardClaimed };
        }
    }
}
