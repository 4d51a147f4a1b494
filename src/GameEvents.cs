/*
 * Describes what a game event points at and passes events to the achievement and daily-mission
 * collections. GameEventTarget records a target type, a player index, an IID and one type-specific
 * integer. SGameEventDispatcher holds two collections it does not own, so InitializeRefereneces
 * must run before Fire. Each Fire call lets both collections add any update messages to the
 * caller's list.
 */
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// Identifies the target of a game event.
	/// </summary>
	public struct GameEventTarget
	{
		public GameEventTargetType Type;
		public int PlayerIndex;
		public IID Iid;

		/// <summary>
		/// Type specific data.
		/// </summary>
		public int Data0;

		public GameEventTarget(GameEventTargetType type, int playerIndex, IID iid, int data0 = 0)
		{
			this.Type = type;
			this.PlayerIndex = playerIndex;
			this.Iid = iid;
			this.Data0 = data0;
		}

		public static GameEventTarget BuildPlayer(Player player)
		{
			return new GameEventTarget(GameEventTargetType.Player, player.Index, player.Iid);
		}

		public static GameEventTarget BuildCardInHand(Card card)
		{
			// Data0 captures the card's logical index in its owner's hand when the target is
			// built; it is not updated if the hand later changes.
			return new GameEventTarget(GameEventTargetType.Card, card.Owner.Index, card.Iid, card.Owner.Hand.LogicalIndex(card));
		}

		public override string ToString()
		{
			return string.Format("Target({0}, PlayerIndex: {1}, Data0: {2}, Iid: {3})", Type, PlayerIndex, Data0, Iid);
		}
	}

	/// <summary>
	/// Package for Achievements and Daily Missions data.
	/// </summary>
	public class SGameEventDispatcher
	{
		/// <summary>
		/// Both references are set only by InitializeRefereneces, and Fire uses them without a null
		/// check.
		/// </summary>
		private SAchievementCollection SAchievementCollection;     // not owned!
		private SDailyMissionCollection SDailyMissionCollection;   // not owned!

		public void InitializeRefereneces(SAchievementCollection achievementCollection, SDailyMissionCollection dailyMissionCollection)
		{
			SAchievementCollection = achievementCollection;
			SDailyMissionCollection = dailyMissionCollection;
		}

		/// <summary>
		/// Wraps the single event in a GameScriptEventSet so both overloads share one path; value
		/// defaults to 1.
		/// </summary>
		public void Fire(ref List<NetMessage> updateMessages, GameScriptEvent gameEvent, MatchType matchType, object context, int value = 1)
		{
			Fire(ref updateMessages, new GameScriptEventSet(gameEvent), matchType, context, value);
		}

		public void Fire(ref List<NetMessage> updateMessages, GameScriptEventSet gameEvent, MatchType matchType, object context, int value = 1)
		{
			// Achievements are told first, then daily missions, and both add to the same list
			// through ref.
			SAchievementCollection.OnGameEvent(ref updateMessages, gameEvent, matchType, context, value);
			SDailyMissionCollection.OnGameEvent(ref updateMessages, gameEvent, matchType, context, value);
		}
	}

}
