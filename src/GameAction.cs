/*
 * Describes one player action as an immutable-style value: a type, an acting target, zero or more
 * targets, one integer and an optional dictionary of extra values. The private constructor leaves
 * the static Build methods as the only way to make one. Those pick the type and encode their
 * arguments into actor, targets and value0. The Card and Lane overloads of the "Or...OutOfTurn"
 * builders read the game from the scene's GameController, while the SCard overloads are given it.
 * Equality and hashing use type, actor, value0 and the targets but never the value store.
 * ActionType gives the AI another name for Invalid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// One player action, as applied by GameSimulator.ApplyAction and sent over the wire. actor is
	/// the card, creature, modifier, relic or player that acts; targets are what it acts on (the lane
	/// for summon and move, the creature or player attacked, the cards chosen...). value0 carries the
	/// ability index, the pillage slot, the end-turn stage, the casting choice or the emote id.
	/// </summary>
	[Serializable]
	public struct GameAction : IEquatable<GameAction>
	{
		/// <summary>
		/// The four CastArtifact, CastSpell, Summon and EnchantLane out-of-turn members are what
		/// the Or builders choose in the PlayCardOutOfTurn phase; NoActionOutOfTurn only comes from
		/// its own builder.
		/// </summary>
		public enum Type
		{
			/// <summary>
			/// Invalid is the first member, so it is also the type of default(GameAction), whose
			/// actor is default and whose targets are null.
			/// </summary>
			Invalid,
			Burn,
			CastArtifact,
			CastSpell,
			Summon,
			EnchantLane,
			Attack,
			Move,
			SwapMove,
			ActivateAbility,
			ActivateTriggeredAbility,
			DivinationChoice,
			ShuffleHandCardsIntoLibrary,
			Discard,
			DiscardEffect,
			Pillage,
			EndTurn,
			Concede,
			Retry,
			ForceDecision,
			NoActionOutOfTurn,
			CastArtifactOutOfTurn,
			CastSpellOutOfTurn,
			SummonOutOfTurn,
			EnchantLaneOutOfTurn,
			Event,
		}

		public Type type;
		public ActionTarget actor;
		/// <summary>
		/// Null for actions built without targets (end turn, burn, concede...) and empty from the
		/// list builders given null; Target and TargetCount treat both as no targets.
		/// </summary>
		public ActionTarget[] targets;
		/// <summary>
		/// Builders set it to the ability index, the pillage slot, the EndTurnStage as an int, 1 or
		/// 0 for an end-of-turn discard, or an emote id; every other builder leaves 0.
		/// </summary>
		public int value0;

		/// <summary>
		/// Optional values copied into the activation context (e.g. "CastingChoice").
		/// </summary>
		[SerializeToJson]
		Dictionary<string, object> valueStore;

		/// <summary>
		/// What the Or builders return when the game or a required argument is null, so callers
		/// test against this rather than null.
		/// </summary>
		public static readonly GameAction Invalid = new GameAction(Type.Invalid, ActionTarget.None, null, 0);

		GameAction(Type type, ActionTarget actor, ActionTarget[] targets, int value0, IDictionary<string, object> valueStore = null)
		{
			this.type = type;
			this.actor = actor;
			this.targets = targets;
			this.value0 = value0;
			// The store is copied into a new dictionary, so later changes to the caller's
			// dictionary do not reach the action; an empty one becomes null, which
			// EnumerateValueStore and TryGetValue answer the same way as no store.
			this.valueStore = valueStore != null && valueStore.Count > 0 ? new Dictionary<string, object>(valueStore) : null;
		}

		public ActionTarget Target => targets != null && targets.Length > 0 ? targets[0] : ActionTarget.None;

		public int TargetCount => targets != null ? targets.Length : 0;

		public IEnumerable<KeyValuePair<string, object>> EnumerateValueStore()
		{
			// The stored dictionary itself is returned, not a copy.
			return valueStore ?? Enumerable.Empty<KeyValuePair<string, object>>();
		}

		public bool TryGetValue<T>(string key, out T value)
		{
			object obj;
			// The type test is exact for boxed values: an int stored under a key read as long
			// gives false and default, and a stored null always gives false.
			if (valueStore != null && valueStore.TryGetValue(key, out obj) && obj is T)
			{
				value = (T)obj;
				return true;
			}
			value = default(T);
			return false;
		}

		/// <summary>
		/// Meant for logs: "type actor:name" with targets added only when there are any and value0
		/// only when it is not 0, so an ability index of 0 does not show.
		/// </summary>
		public string GetDesc(SGame sgame)
		{
			var strb = new StringBuilder();
			strb.AppendFormat("{0} actor:{1}", type, actor.GetName(sgame));
			if (TargetCount > 0)
				strb.AppendFormat(" targets:{0}", targets.GetNames(sgame));
			if (value0 != 0)
				strb.AppendFormat(" value0:{0}", value0);
			return strb.ToString();
		}

		public override string ToString()
		{
			// Needs no game: targets appear only as their count and the actor through its own
			// ToString.
			return $"GameAction({type}, actor:{actor}, targets:{TargetCount}, value0:{value0})";
		}

		#region Equality

		public bool Equals(GameAction other)
		{
			// Null and empty targets compare equal because both count 0. Two actions that differ
			// only in their value store, such as a casting choice, count as equal.
			if (type != other.type || actor != other.actor || value0 != other.value0 || TargetCount != other.TargetCount)
				return false;
			for (int i = 0; i < TargetCount; ++i)
			{
				if (targets[i] != other.targets[i])
					return false;
			}
			return true;
		}

		public override bool Equals(object obj) => obj is GameAction && Equals((GameAction)obj);

		/// <summary>
		/// Targets are left out of the hash; this stays consistent with Equals, since equal actions
		/// always share type, actor and value0.
		/// </summary>
		public override int GetHashCode() => Algorithm.HashCombine(Algorithm.HashCombine(type.GetHashCode(), actor.GetHashCode()), value0);

		public static bool operator ==(GameAction a, GameAction b) => a.Equals(b);

		public static bool operator !=(GameAction a, GameAction b) => !a.Equals(b);

		#endregion

		#region Build

		static ActionTarget[] one(ActionTarget target) => new ActionTarget[] { target };

		/// <summary>
		/// A null list gives an empty array rather than null, so list-based actions always have
		/// targets to count.
		/// </summary>
		static ActionTarget[] cards(IEnumerable<SCard> scards) => scards == null ? new ActionTarget[0] : scards.Select(c => ActionTarget.BuildCard(c)).ToArray();

		static ActionTarget[] cards(IEnumerable<Card> cards) => cards == null ? new ActionTarget[0] : cards.Select(c => c.BuildActionTarget()).ToArray();

		/// <summary>
		/// Null when there is no GameController instance or it has no game; the builders that use
		/// this then return Invalid.
		/// </summary>
		static SGame viewSGame => SceneSingleton<GameController>.Instance?.SGame;

		/// <summary>
		/// True only in the PlayCardOutOfTurn phase; a null game counts as in turn, though the
		/// builders have already returned Invalid for that.
		/// </summary>
		static bool isOutOfTurn(SGame sgame) => sgame != null && sgame.GamePhase == GamePhaseT.PlayCardOutOfTurn;

		public static GameAction BuildBurn(SCard scard) => new GameAction(Type.Burn, ActionTarget.BuildCard(scard), null, 0);
		public static GameAction BuildBurn(Card card) => new GameAction(Type.Burn, card.BuildActionTarget(), null, 0);

		public static GameAction BuildCastSpell(SCard scard, ActionTarget target) => BuildCastSpell(scard, one(target));
		public static GameAction BuildCastSpell(SCard scard, ActionTarget[] targets, IDictionary<string, object> valueStore = null) =>
			new GameAction(Type.CastSpell, ActionTarget.BuildCard(scard), targets, 0, valueStore);
		public static GameAction BuildCastSpellOutOfTurn(SCard scard, ActionTarget[] targets) =>
			new GameAction(Type.CastSpellOutOfTurn, ActionTarget.BuildCard(scard), targets, 0);

		public static GameAction BuildCastArtifact(SCard scard, SPlayerModifierSlot slot) =>
			new GameAction(Type.CastArtifact, ActionTarget.BuildCard(scard), one(slot.BuildActionTarget()), 0);
		public static GameAction BuildCastArtifactOutOfTurn(SCard scard, SPlayerModifierSlot slot) =>
			new GameAction(Type.CastArtifactOutOfTurn, ActionTarget.BuildCard(scard), one(slot.BuildActionTarget()), 0);

		public static GameAction BuildSummon(SCard scard, int team, int lane) =>
			new GameAction(Type.Summon, ActionTarget.BuildCard(scard), one(ActionTarget.BuildLane(team, lane)), 0);
		public static GameAction BuildSummonOutOfTurn(SCard scard, int team, int lane) =>
			new GameAction(Type.SummonOutOfTurn, ActionTarget.BuildCard(scard), one(ActionTarget.BuildLane(team, lane)), 0);

		public static GameAction BuildEnchantLane(SCard scard, int team, int lane) =>
			new GameAction(Type.EnchantLane, ActionTarget.BuildCard(scard), one(ActionTarget.BuildLane(team, lane)), 0);
		public static GameAction BuildEnchantLaneOutOfTurn(SCard scard, int team, int lane) =>
			new GameAction(Type.EnchantLaneOutOfTurn, ActionTarget.BuildCard(scard), one(ActionTarget.BuildLane(team, lane)), 0);

		/// <summary>
		/// The "Or...OutOfTurn" builders pick the out-of-turn action while the game waits on a
		/// play-card-out-of-turn decision, and the normal one otherwise.
		/// </summary>
		public static GameAction BuildCastSpellOrCastSpellOutOfTurn(SGame sgame, SCard scard, ActionTarget[] targets)
		{
			if (sgame == null || scard == null)
				return Invalid;
			// Only the card and game are checked; targets pass through as given, null included,
			// and unlike the Card overload this one takes no value store.
			return new GameAction(isOutOfTurn(sgame) ? Type.CastSpellOutOfTurn : Type.CastSpell, ActionTarget.BuildCard(scard), targets, 0);
		}
		public static GameAction BuildCastSpellOrCastSpellOutOfTurn(Card card, ActionTarget[] targets, IDictionary<string, object> valueStore = null)
		{
			SGame sgame = viewSGame;
			if (sgame == null || card == null)
				return Invalid;
			// The value store goes through the constructor, so it is copied here the same way as
			// in BuildCastSpell.
			return new GameAction(isOutOfTurn(sgame) ? Type.CastSpellOutOfTurn : Type.CastSpell, card.BuildActionTarget(), targets, 0, valueStore);
		}

		public static GameAction BuildCastArtifactOrCastArtifactOutOfTurn(SGame sgame, SCard scard, SPlayerModifierSlot slot)
		{
			if (sgame == null || scard == null || slot == null)
				return Invalid;
			return new GameAction(isOutOfTurn(sgame) ? Type.CastArtifactOutOfTurn : Type.CastArtifact, ActionTarget.BuildCard(scard), one(slot.BuildActionTarget()), 0);
		}
		public static GameAction BuildCastArtifactOrCastArtifactOutOfTurn(Card card, PlayerModifierSlot slot)
		{
			SGame sgame = viewSGame;
			if (sgame == null || card == null || slot == null)
				return Invalid;
			return new GameAction(isOutOfTurn(sgame) ? Type.CastArtifactOutOfTurn : Type.CastArtifact, card.BuildActionTarget(), one(slot.BuildActionTarget()), 0);
		}

		public static GameAction BuildSummonOrSummonOutOfTurn(Card card, Lane lane)
		{
			SGame sgame = viewSGame;
			if (sgame == null || card == null || lane == null)
				return Invalid;
			// The lane target is rebuilt from the view lane's team and index, the same encoding
			// BuildSummon gets from its int arguments.
			return new GameAction(isOutOfTurn(sgame) ? Type.SummonOutOfTurn : Type.Summon, card.BuildActionTarget(), one(ActionTarget.BuildLane(lane.TeamIndex, lane.Index)), 0);
		}

		public static GameAction BuildEnchantLaneOrEnchantLaneOutOfTurn(Card card, Lane lane)
		{
			SGame sgame = viewSGame;
			if (sgame == null || card == null || lane == null)
				return Invalid;
			return new GameAction(isOutOfTurn(sgame) ? Type.EnchantLaneOutOfTurn : Type.EnchantLane, card.BuildActionTarget(), one(ActionTarget.BuildLane(lane.TeamIndex, lane.Index)), 0);
		}

		public static GameAction BuildAttack(SCreature attacker, ActionTarget target) =>
			new GameAction(Type.Attack, ActionTarget.BuildCreature(attacker), one(target), 0);

		public static GameAction BuildMove(SCreature screature, int team, int lane) =>
			new GameAction(Type.Move, ActionTarget.BuildCreature(screature), one(ActionTarget.BuildLane(team, lane)), 0);

		public static GameAction BuildSwapMove(SCreature screature, SCreature other) =>
			new GameAction(Type.SwapMove, ActionTarget.BuildCreature(screature), one(ActionTarget.BuildCreature(other)), 0);

		/// <summary>
		/// The actor is a creature, an artifact or brand, or a relic; abilityIndex indexes its
		/// abilities.
		/// </summary>
		public static GameAction BuildActivateAbility(ISEntity sactor, ActionTarget target, int abilityIndex = 0) =>
			BuildActivateAbility(sactor.BuildActionTarget(), one(target), abilityIndex);
		/// <summary>
		/// abilityIndex is stored in value0, and the value store is copied by the constructor.
		/// </summary>
		public static GameAction BuildActivateAbility(ActionTarget actor, ActionTarget[] targets, int abilityIndex, IDictionary<string, object> valueStore = null) =>
			new GameAction(Type.ActivateAbility, actor, targets, abilityIndex, valueStore);

		public static GameAction BuildActivateTriggeredAbility(ActionTarget actor, ActionTarget target, int abilityIndex) =>
			BuildActivateTriggeredAbility(actor, one(target), abilityIndex);
		public static GameAction BuildActivateTriggeredAbility(ActionTarget actor, ActionTarget[] targets, int abilityIndex) =>
			new GameAction(Type.ActivateTriggeredAbility, actor, targets, abilityIndex);

		public static GameAction BuildDivinationChoice(SPlayer splayer, SCard scard) =>
			new GameAction(Type.DivinationChoice, splayer.BuildActionTarget(), scard != null ? one(ActionTarget.BuildCard(scard)) : new ActionTarget[0], 0);
		public static GameAction BuildDivinationChoice(SPlayer splayer, List<SCard> scards) =>
			new GameAction(Type.DivinationChoice, splayer.BuildActionTarget(), cards(scards), 0);
		public static GameAction BuildDivinationChoice(Player player, Card card) =>
			new GameAction(Type.DivinationChoice, player.BuildActionTarget(), card != null ? one(card.BuildActionTarget()) : new ActionTarget[0], 0);
		/// <summary>
		/// Each chosen view card is turned into a target through its BuildActionTarget; a null list
		/// gives no targets.
		/// </summary>
		public static GameAction BuildDivinationChoice(Player player, List<Card> choices) =>
			new GameAction(Type.DivinationChoice, player.BuildActionTarget(), cards(choices), 0);

		public static GameAction BuildShuffleHandCardsIntoLibrary(SPlayer splayer, List<SCard> scards) =>
			new GameAction(Type.ShuffleHandCardsIntoLibrary, splayer.BuildActionTarget(), cards(scards), 0);
		public static GameAction BuildShuffleHandCardsIntoLibrary(Player player, List<Card> choices) =>
			new GameAction(Type.ShuffleHandCardsIntoLibrary, player.BuildActionTarget(), cards(choices), 0);

		/// <summary>
		/// End-of-turn discard down to the hand limit (value0 is 1 for endOfTurn).
		/// </summary>
		public static GameAction BuildDiscard(SPlayer splayer, ActionTarget[] targets, bool endOfTurn = true) =>
			new GameAction(Type.Discard, splayer.BuildActionTarget(), targets, endOfTurn ? 1 : 0);
		public static GameAction BuildDiscard(Player player, ActionTarget[] targets, bool endOfTurn = true) =>
			new GameAction(Type.Discard, player.BuildActionTarget(), targets, endOfTurn ? 1 : 0);

		public static GameAction BuildDiscardEffect(SPlayer splayer, ActionTarget[] targets) =>
			new GameAction(Type.DiscardEffect, splayer.BuildActionTarget(), targets, 0);
		public static GameAction BuildDiscardEffect(Player player, ActionTarget[] targets) =>
			new GameAction(Type.DiscardEffect, player.BuildActionTarget(), targets, 0);

		/// <summary>
		/// The source is the actor, the modifier being pillaged is the single target, and the slot
		/// goes into value0.
		/// </summary>
		public static GameAction BuildPillage(ActionTarget source, ActionTarget targetModifier, int slot) =>
			new GameAction(Type.Pillage, source, one(targetModifier), slot);

		/// <summary>
		/// The stage travels as its integer value, so readers cast value0 back to EndTurnStage.
		/// </summary>
		public static GameAction BuildEndTurn(SPlayer splayer, EndTurnStage stage) =>
			new GameAction(Type.EndTurn, splayer.BuildActionTarget(), null, (int)stage);
		public static GameAction BuildEndTurn(Player player, EndTurnStage stage) =>
			new GameAction(Type.EndTurn, player.BuildActionTarget(), null, (int)stage);

		public static GameAction BuildNoActionOutOfTurn(SPlayer splayer) =>
			new GameAction(Type.NoActionOutOfTurn, splayer.BuildActionTarget(), null, 0);
		public static GameAction BuildNoActionOutOfTurn(Player player) =>
			new GameAction(Type.NoActionOutOfTurn, player.BuildActionTarget(), null, 0);

		public static GameAction BuildForceDecision(SPlayer splayer) =>
			new GameAction(Type.ForceDecision, splayer.BuildActionTarget(), null, 0);

		/// <summary>
		/// The emote id rides in value0 alongside the concession, as it does for BuildRetry.
		/// </summary>
		public static GameAction BuildConcede(Player player, int emoteId) =>
			new GameAction(Type.Concede, player.BuildActionTarget(), null, emoteId);

		public static GameAction BuildRetry(Player player, int emoteId) =>
			new GameAction(Type.Retry, player.BuildActionTarget(), null, emoteId);

		/// <summary>
		/// Not applied by the simulator: marks a card event (such as a depletion draw) in the
		/// visual history.
		/// </summary>
		public static GameAction BuildEvent(SCard scard) =>
			new GameAction(Type.Event, ActionTarget.BuildCard(scard), null, 0);

		#endregion
	}

	/// <summary>
	/// The AI's name for the action it hands back when the game is over or it found no move.
	/// </summary>
	public static class ActionType
	{
		/// <summary>
		/// Because this equals Invalid, comparing an action's type with GAME_OVER also matches
		/// GameAction.Invalid and default(GameAction).
		/// </summary>
		public const GameAction.Type GAME_OVER = GameAction.Type.Invalid;
	}
}
