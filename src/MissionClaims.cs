using System;
using BrisaTec;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// Sent from client to server when generating the next daily mission
	/// </summary>
	[Readable(MaxLen = 50)]
	public class DailyMissionGenerateNext_ClFe : NetMessage
    {
		/// <summary>
		/// Public and field-less: the request carries only its message id.
		/// </summary>
		public DailyMissionGenerateNext_ClFe()
			: base(EMessage.DailyMissionGenerateNext)
		{
		}
	}

	/// <summary>
	/// Sent from client to server when claiming a daily mission
	/// </summary>
	[Readable(MaxLen = 80)]
	public class DailyMissionClaim_ClFe : NetMessage
    {
		public GUID DailyMissionGuid;

		private DailyMissionClaim_ClFe()
			: base(EMessage.DailyMissionClaim)
		{
		}

		/// <summary>
		/// The token lets the client match the DailyMissionClaimResponse_FeCl, which reuses
		/// EMessage.DailyMissionClaim.
		/// </summary>
		public DailyMissionClaim_ClFe(ulong token, GUID dailyMissionGuid)
			: base(EMessage.DailyMissionClaim, token)
		{
			DailyMissionGuid = dailyMissionGuid;
		}
	}

    /// <summary>
    /// Sent from server to client in response to a DailyMissionClaim operation.
    /// </summary>
    public class DailyMissionClaimResponse_FeCl : NetMessage
	{
		public GUID Guid;
		public Rewards Rewards;

		private DailyMissionClaimResponse_FeCl()
			: base(EMessage.DailyMissionClaim)
		{
		}

		/// <summary>
		/// Guid echoes the claimed mission so the client knows which entry the rewards belong to.
		/// </summary>
		public DailyMissionClaimResponse_FeCl(ulong token, GUID guid, Rewards rewards)
			: base(EMessage.DailyMissionClaim, token)
		{
			Guid = guid;
			Rewards = rewards;
		}
	}

    /// <summary>
    /// Sent from the server to the client periodically and whenever progress is made towards an achievement
    /// </summary>
    public class AchievementProgressUpdate_FeCl : NetMessage
	{
		public GUID AchievementGuid;
		public long Progress;
		public int Level;
		public int Reward;

		private AchievementProgressUpdate_FeCl()
			: base(EMessage.AchievementProgressUpdate)
		{
		}

		/// <summary>
		/// Constructor parameters are named levelCompleted and rewardClaimed, while the fields are
		/// just Level and Reward.
		/// </summary>
		public AchievementProgressUpdate_FeCl(GUID achievementGuid, long progress, int levelCompleted, int rewardClaimed)
			: this()
		{
			AchievementGuid = achievementGuid;
			Progress = progress;
			Level = levelCompleted;
			Reward = rewardClaimed;
		}
	}

    /// <summary>
    /// Sent from client to server when claiming an achievement reward
    /// </summary>
    [Readable(MaxLen = 80)]
    public class AchievementRewardClaim_ClFl : NetMessage
	{
		public GUID AchievementGuid;

		private AchievementRewardClaim_ClFl()
			: base(EMessage.AchievementRewardClaim)
		{
		}

		/// <summary>
		/// The token pairs this request with the server's reply under
		/// EMessage.AchievementRewardClaim.
		/// </summary>
		public AchievementRewardClaim_ClFl(ulong token, GUID achievementGuid)
			: base(EMessage.AchievementRewardClaim, token)
		{
			AchievementGuid = achievementGuid;
		}
	}

    /// <summary>
    /// Sent from client to server when claiming an level up reward
    /// </summary>
    [Readable(MaxLen = 80)]
    public class LevelUpRewardClaim_ClFe : NetMessage
	{
		public int Level;

		private LevelUpRewardClaim_ClFe()
			: base(EMessage.LevelUpRewardClaim)
		{
		}

		/// <summary>
		/// Level names which level's reward is being claimed; the server's reply echoes it in
		/// LevelUpRewardClaim_FeCl.
		/// </summary>
		public LevelUpRewardClaim_ClFe(ulong token, int level)
			: base(EMessage.LevelUpRewardClaim, token)
		{
			Level = level;
		}
	}

    /// <summary>
    /// Sent from server to client in response to a level up reward claim operation
    /// </summary>
    public class LevelUpRewardClaim_FeCl : NetMessage
	{
		public int Level;
		public Rewards Rewards;

		private LevelUpRewardClaim_FeCl()
			: base(EMessage.LevelUpRewardClaim)
		{
		}

		/// <summary>
		/// Shares EMessage.LevelUpRewardClaim with the request; the token pairs the two.
		/// </summary>
		public LevelUpRewardClaim_FeCl(ulong token, int level, Rewards rewards)
			: base(EMessage.LevelUpRewardClaim, token)
		{
			Level = level;
			Rewards = rewards;
		}
	}

    /// <summary>
    /// Sent from client to server when claiming a MAAT reward
    /// </summary>
    [Readable(MaxLen = 80)]
    public class MaatRewardClaim_ClFe : NetMessage
	{
		public int Index;

		private MaatRewardClaim_ClFe()
			: base(EMessage.MaatRewardClaim)
		{
		}

		/// <summary>
		/// Index picks which MAAT reward to claim; the reply echoes it back.
		/// </summary>
		public MaatRewardClaim_ClFe(ulong token, int index)
			: base(EMessage.MaatRewardClaim, token)
		{
			Index = index;
		}
	}

    /// <summary>
    /// Sent from server to client in response to a MAAT reward claim operation
    /// </summary>
    public class MaatRewardClaim_FeCl : NetMessage
	{
		public int Index;
		public Rewards Rewards;

		private MaatRewardClaim_FeCl()
			: base(EMessage.MaatRewardClaim)
		{
		}

		/// <summary>
		/// Same message id as the request, so the token and Index tie rewards to the claim.
		/// </summary>
		public MaatRewardClaim_FeCl(ulong token, int index, Rewards rewards)
			: base(EMessage.MaatRewardClaim, token)
		{
			Index = index;
			Rewards = rewards;
		}
	}
}
