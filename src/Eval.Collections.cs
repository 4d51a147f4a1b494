/*
 * Expression nodes that read values and collections of entities out of the game state through an
 * SActivationContext, returning a long, an entity, card data, or a sequence. Most classes wrap one
 * subexpression (Subexpression) or two (A and B), evaluate it first, then inspect the entity it
 * returns; boolean results come back as 1 or 0, and failed lookups fall back to 0, null or an
 * empty array. Checks go through XDebug.Verify, which reports a false condition and, as used
 * inside these if statements, also hands the condition back. Collection results come from iterator
 * methods, so the lanes, hands and graveyards are read when the caller enumerates them, not when
 * Evaluate returns. Each node also reports a TriggerSet and a TargetFlagSet, some fixed and some
 * derived from its subexpression's flags.
 */
#pragma warning disable
using System;
using System.Collections;
using System.Collections.Generic;
using BrisaTec;
using BrisaTec.Util;
using UnityEngine;
using System.Linq;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// EvalPropertyMovedThisTurn - Returns whether or not the target has been moved this turn.
	/// </summary>
	[UnityEngine.Scripting.Preserve]
	internal class EvalPropertyMovedThisTurn : EvalUnaryBase<ISEntity, long>
	{
		public override TriggerSet TriggerFlags => new TriggerSet(Trigger.Move);

		public override TargetFlagSet TargetFlags => new TargetFlagSet(TargetFlag.Creature) | TargetFlagPreset.AnyRelation;

		/// <summary>
		/// Passes null as the subexpression; Evaluate dereferences Subexpression, so an instance
		/// built this way needs one before it is evaluated.
		/// </summary>
		private EvalPropertyMovedThisTurn() : base(null) {}

		public EvalPropertyMovedThisTurn(IEval<ISEntity> subexpression) : base(subexpression) {}

		public override long Evaluate(ref SActivationContext context)
		{
			ISEntity sent = Subexpression.Evaluate(ref context);
			if(sent != null)
			{
				SCreature creature;
				// The cast to object makes the null test a plain reference comparison that ignores
				// any user-defined == operator. A non-creature entity skips this branch and
				// reaches the message-bearing Verify below before returning 0.
				if(XDebug.Verify(
				(object)(creature = sent as SCreature) != null))
				{
					return creature.MovedThisTurn ? 1 : 0;
				}

				XDebug.Verify(false,
					"Failed to get MovedThisTurn for sentity: {0}", sent);
			}
			// A null entity from the subexpression returns 0 without any Verify report.
			return 0;
		}
	}
	/// <summary>
	/// Treats the library's last index (Count - 1) as its top card and returns that card's entity.
	/// </summary>
	[UnityEngine.Scripting.Preserve]
	internal class EvalPropertyLibraryCardTop : EvalUnaryBase<ISEntity, ISEntity>
	{
		public override TriggerSet TriggerFlags => new TriggerSet(Trigger.Draw);

		public override TargetFlagSet TargetFlags => new TargetFlagSet(TargetFlag.Card) | TargetFlagPreset.AnyRelation;

		private EvalPropertyLibraryCardTop() : base(null) {}

		public EvalPropertyLibraryCardTop(IEval<ISEntity> subexpression) : base(subexpression) {}

		public override ISEntity Evaluate(ref SActivationContext context)
		{
			ISEntity entity = Subexpression.Evaluate(ref context);
			if(entity != null)
			{
				SPlayer player = context.sgame.GetPlayer(entity.GetPlayerIdx(context.sgame));
				// When the player can't be found or the library is empty, a placeholder
				// SLibCardEntity with IID.Invalid is built for the same player index instead. As a
				// result, only a null input entity makes this return null.
				if(player != null && player.library.Count > 0)
				{
					// Example: with 30 cards in the library this reads index 29.
					return player.library.GetLibCardEntity(player.library.Count - 1);
				}
				else
					return new SLibCardEntity(context.sgame, entity.GetPlayerIdx(context.sgame), IID.Invalid, null, BurnState.Unburnable, null);
			}
			return null;
		}
	}
	/// <summary>
	/// Same top-of-library lookup as above, but it returns the card's Data. An empty library or a
	/// missing player gives null here rather than a placeholder.
	/// </summary>
	[UnityEngine.Scripting.Preserve]
	internal class EvalPropertyLibraryCardTopCardData : EvalUnaryBase<ISEntity, CardData>
	{
		public override TriggerSet TriggerFlags => new TriggerSet(Trigger.Draw);

		public override TargetFlagSet TargetFlags => new TargetFlagSet(TargetFlag.Card) | TargetFlagPreset.AnyRelation;

		private EvalPropertyLibraryCardTopCardData() : base(null) {}

		public EvalPropertyLibraryCardTopCardData(IEval<ISEntity> subexpression) : base(subexpression) {}

		public override CardData Evaluate(ref SActivationContext context)
		{
			ISEntity entity = Subexpression.Evaluate(ref context);
			if(entity != null)
			{
				SPlayer player = context.sgame.GetPlayer(entity.GetPlayerIdx(context.sgame));
				if(player != null && player.library.Count > 0)
				{
					// Indexes the library directly and reads Data from that element, rather than
					// building an entity.
					return player.library[player.library.Count - 1].Data;
				}
			}
			return null;
		}
	}
	/// <summary>
	/// EvalPropertyIsCurrentTurn - Returns 1 if this player is the current turn player.
	/// </summary>
	[UnityEngine.Scripting.Preserve]
	internal class EvalPropertyIsCurrentTurn : EvalUnaryBase<ISEntity, long>
	{
		public override TriggerSet TriggerFlags => new TriggerSet(Trigger.PropertyChanged);

		public override TargetFlagSet TargetFlags => Subexpression.TargetFlags;

		private EvalPropertyIsCurrentTurn() : base(null) {}

		public EvalPropertyIsCurrentTurn(IEval<ISEntity> subexpression) : base(subexpression) {}

		public override long Evaluate(ref SActivationContext context)
		{
			ISEntity sent = Subexpression.Evaluate(ref context);
			// Both conditions must hold for the turn check: a non-null entity, and a player found
			// at its player index. If either fails, Verify reports it and evaluation falls through
			// to the lane branch below.
			if (XDebug.Verify(sent != null)
				&& XDebug.Verify(context.sgame.GetPlayer(sent.GetPlayerIdx(context.sgame)) != null))
			{
				return context.sgame.IsPlayersTurn(sent.GetPlayerIdx(context.sgame)) ? 1 : 0;
			}

			SLaneEntity lane;
			// Reached only when the player lookup failed. For a lane entity, the result is 1 when
			// the lane at lane.Lane on team lane.TeamIndex holds a creature, so the answer
			// concerns occupancy, not turns.
			if(XDebug.Verify(sent != null)
				&& XDebug.Verify((object)(lane = sent as SLaneEntity) != null))
			{
				return context.sgame.GetTeam(lane.TeamIndex).lanes[lane.Lane].creature != null ? 1 : 0;
			}
			// A null entity fails the sent != null Verify in both branches, so it is reported
			// twice before 0 is returned.
			return 0;
		}
	}

	/// <summary>
	/// EvalPropertyZone - Returns the zone of the target.
	/// </summary>
	[UnityEngine.Scripting.Preserve]
	internal class EvalPropertyZone : EvalUnaryBase<ISEntity, long>
	{
		public override TriggerSet TriggerFlags => new TriggerSet(Trigger.PropertyChanged);

		public override TargetFlagSet TargetFlags => Subexpression.TargetFlags;

		private EvalPropertyZone() : base(null) {}

		public EvalPropertyZone(IEval<ISEntity> subexpression) : base(subexpression) {}

		public override long Evaluate(ref SActivationContext context)
		{
			ISEntity sent = Subexpression.Evaluate(ref context);
			if(XDebug.Verify(sent != null))
			{
				// The Zone value is cast to int and then widened to long. A null entity also
				// returns 0, which callers can't tell apart from a zone whose numeric value is 0.
				return (int)sent.Zone;
			}
			return 0;
		}
	}

	/// <summary>
	/// EvalPropertyIsInGraveyard - Tells you whether or not the specified card is in the graveyard of its
	/// owner. Note that it's the owners' graveyard, not the owner of the card.
	/// </summary>
	[UnityEngine.Scripting.Preserve]
	internal class EvalPropertyIsInGraveyard : EvalUnaryBase<ISEntity, long>
	{
		public override TriggerSet TriggerFlags => new TriggerSet(Trigger.PropertyChanged);

		/// <summary>
		/// Keeps only the relation bits of the subexpression's flags and adds Graveyard, dropping
		/// whatever kind bits the subexpression reported.
		/// </summary>
		public override TargetFlagSet TargetFlags => (Subexpression.TargetFlags & TargetFlagPreset.AnyRelation) | TargetFlag.Graveyard;

		private EvalPropertyIsInGraveyard() : base(null) {}

		public EvalPropertyIsInGraveyard(IEval<ISEntity> subexpression) : base(subexpression) {}

		public override long Evaluate(ref SActivationContext context)
		{
			ISEntity sent = Subexpression.Evaluate(ref context);
			if(XDebug.Verify(sent != null))
			{
				// Resolves the card behind the entity. An SCard is used as is, while a creature or
				// lane enchantment contributes its SCard. Any other kind gives null and fails the
				// Verify below.
				var scard = sent as SCard ?? (sent as SCreature)?.SCard ?? (sent as SLaneEnchantment)?.SCard;
				// The graveyard searched belongs to the player the entity's player index resolves
				// to, not to the card itself.
				var player = context.sgame.GetPlayer(sent.GetPlayerIdx(context.sgame));
				if(XDebug.Verify(player != null)
					&& XDebug.Verify(scard != null))
				{
					return player.Graveyard.Contains(scard) ? 1 : 0;
				}
			}
			return 0;
		}
	}
	/// <summary>
	/// EvalPropertyGraveyardCardsAbove - Returns the cards that preceded the specified card in the graveyard.
	/// Order of these cards is unspecified.
	/// </summary>
	[UnityEngine.Scripting.Preserve]
	internal class EvalPropertyGraveyardCardsAbove : EvalUnaryBase<ISEntity, IEnumerable<ISEntity>>
	{
		public override TriggerSet TriggerFlags => new TriggerSet(Trigger.PropertyChanged);

		public override TargetFlagSet TargetFlags => (Subexpression.TargetFlags & TargetFlagPreset.AnyRelation) | TargetFlag.Graveyard;

		private EvalPropertyGraveyardCardsAbove() : base(null) {}

		public EvalPropertyGraveyardCardsAbove(IEval<ISEntity> subexpression) : base(subexpression) {}

		public override IEnumerable<ISEntity> Evaluate(ref SActivationContext context)
		{
			ISEntity sent = Subexpression.Evaluate(ref context);
			// A null entity or a non-SCard entity yields an empty array without a report; only a
			// missing player is verified.
			if(sent != null)
			{
				var player = context.sgame.GetPlayer(sent.GetPlayerIdx(context.sgame));
				var scard = sent as SCard;
				if(XDebug.Verify(player != null)
					&& scard != null)
				{
					// IndexOf gives -1 when the card is not in the graveyard, so an absent card
					// yields no cards.
					var index = player.Graveyard.IndexOf(scard);
					if(index < 0)
						return new ISEntity[0];
					// The index is fixed here, but the graveyard is read only when the result is
					// enumerated. Example: a graveyard of 5 with the card at index 2 yields the
					// entries at indexes 4 and 3, in that order.
					return InternalEvaluate(player.Graveyard, index);
				}
			}
			return new ISEntity[0];
		}

		/// <summary>
		/// Because this is an iterator, graveyard.Count is read when enumeration starts. Changes
		/// made to the graveyard after Evaluate returns are therefore reflected in the output.
		/// </summary>
		private IEnumerable<ISEntity> InternalEvaluate(SGraveyard graveyard, int index)
		{
			// Walks from the last index down and stops before index, so the card itself is never
			// yielded; an index at the last position yields nothing.
			for(int i = (graveyard.Count - 1); i > index && i >= 0; i--)
			{
				yield return graveyard.At(i);
			}
		}
	}
	/// <summary>
	/// EvalPropertyAbilityValues - Returns a bunch of unevaluated values that you
	/// should combine for some reason or another.
	/// </summary>
	[UnityEngine.Scripting.Preserve]
	internal class EvalPropertyAbilityValues : EvalUnaryBase<SCardAbility, IEnumerable<AbilityValue>>
	{
		private EvalPropertyAbilityValues() : base(null) {}

		public EvalPropertyAbilityValues(IEval<SCardAbility> subexpression) : base(subexpression) {}

		public override IEnumerable<AbilityValue> Evaluate(ref SActivationContext context)
		{
			// Returns the ability's Values collection as is, with no null check on the ability the
			// subexpression produced.
			return Subexpression.Evaluate(ref context).Values;
		}
	}
	/// <summary>
	/// EvalAbilityValueLong - Evaluates an ability value as a long in a certain context.
	/// </summary>
	[UnityEngine.Scripting.Preserve]
	internal class EvalAbilityValueLong : EvalUnaryBase<AbilityValue, long>
	{
		private EvalAbilityValueLong() : base(null) {}

		public EvalAbilityValueLong(IEval<AbilityValue> subexpression) : base(subexpression) {}

		public override long Evaluate(ref SActivationContext context)
		{
			// The same context is passed on by ref, so anything EvaluateLong changes in it is
			// visible to this node's caller.
			return Subexpression.Evaluate(ref context).EvaluateLong(ref context);
		}
	}
	/// <summary>
	/// EvalAbilityValueString - Evaluates an ability value as a string in a certain context.
	/// </summary>
	[UnityEngine.Scripting.Preserve]
	internal class EvalAbilityValueString : EvalUnaryBase<AbilityValue, string>
	{
		private EvalAbilityValueString() : base(null) {}

		public EvalAbilityValueString(IEval<AbilityValue> subexpression) : base(subexpression) {}

		public override string Evaluate(ref SActivationContext context)
		{
			// As with the long variant, the value is evaluated in the caller's context, passed by
			// ref.
			return Subexpression.Evaluate(ref context).EvaluateString(ref context);
		}
	}
	/// <summary>
	/// EvalManaCount - Returns the mana count for the specified mana type of the player.
	/// </summary>
	[UnityEngine.Scripting.Preserve]
	internal class EvalManaCount : EvalBinOpBase<ISEntity, long, long>
	{
		public override TriggerSet TriggerFlags => new TriggerSet(Trigger.PropertyChanged);

		/// <summary>
		/// Reports Player plus only the relation bits from the player subexpression A; B's flags
		/// are not consulted.
		/// </summary>
		public override TargetFlagSet TargetFlags => new TargetFlagSet(TargetFlag.Player) | (A.TargetFlags & TargetFlagPreset.AnyRelation);

		private EvalManaCount() : base(null, null) {}

		public EvalManaCount(IEval<ISEntity> splayer, IEval<long> manaColor) : base(splayer, manaColor) {}

		public override long Evaluate(ref SActivationContext context)
		{
			ISEntity sent = A.Evaluate(ref context);
			if(sent != null)
			{
				SPlayer splayer;
				if((object)(splayer = sent as SPlayer) != null)
				{
					long manaColor = B.Evaluate(ref context);
					// -1 requests the total: GetMana is summed over ManaType indexes 0 through 5.
					// Example: amounts 2, 0, 1, 0, 0, 0 give 3.
					if(manaColor == -1)
					{
						int mana = 0;
						for(int i = 0; i < 6; i++)
						{
							mana += splayer.GetMana((ManaType)i);
						}
						return mana;
					}
					else if(splayer.manaGems.IsValidIdx((int)manaColor))
					{
						return splayer.GetMana((ManaType)manaColor);
					}

					// Reached for colors such as -2 or an index past the end of manaGems; the
					// result is then 0.
					XDebug.Verify(false,
						"Failed to get mana count from mana type: {0} for {1}", manaColor, splayer);
				}
				else
				{
					// A non-null entity that isn't an SPlayer is reported; a null entity returns 0
					// silently.
					XDebug.Verify(false,
						"Failed to get {0} as splayer", sent);
				}
			}
			return 0;
		}
	}
	/// <summary>
	/// EvalManaGemCount - Returns the total mana gem count for the specified player.
	/// </summary>
	[UnityEngine.Scripting.Preserve]
	internal class EvalManaGemCount : EvalBinOpBase<ISEntity, long, long>
	{
		public override TriggerSet TriggerFlags => new TriggerSet(Trigger.Burn);

		/// <summary>
		/// Unlike EvalManaCount, these flags are fixed and ignore A's flags.
		/// </summary>
		public override TargetFlagSet TargetFlags => new TargetFlagSet(TargetFlag.Card, TargetFlag.Owner);

		private EvalManaGemCount() : base(null, null) {}

		public EvalManaGemCount(IEval<ISEntity> splayer, IEval<long> manaColor) : base(splayer, manaColor) {}

		public override long Evaluate(ref SActivationContext context)
		{
			ISEntity sent = A.Evaluate(ref context);
			if(sent != null)
			{
				SPlayer splayer;
				if((object)(splayer = sent as SPlayer) != null)
				{
					long manaColor = B.Evaluate(ref context);
					// Same -1 total and index rules as EvalManaCount, but it sums GetMaxMana
					// instead of current mana.
					if(manaColor == -1)
					{
						int mana = 0;
						for(int i = 0; i < 6; i++)
						{
							mana += splayer.GetMaxMana((ManaType)i);
						}
						return mana;
					}
					else if(splayer.manaGems.IsValidIdx((int)manaColor))
					{
						return splayer.GetMaxMana((ManaType)manaColor);
					}

					XDebug.Verify(false,
						"Failed to get mana gem count from mana type: {0} for {1}", manaColor, splayer);
				}
				else
				{
					XDebug.Verify(false,
						"Failed to get {0} as splayer", sent);
				}
			}
			return 0;
		}
	}
	/// <summary>
	/// EvalActorOccupied - A simple eval that just tells you whether or not the current actor is in the
	/// lane it's trying to target.  It doesn't tell you anything about discovering lanes, it just acts
	/// on what it currently believes the current laneindex is.  This is because gathering lane targets
	/// could potentially get expensive for some cards, and also because implementing it has lots of
	/// subtleties that aren't worth the trouble right now.
	/// </summary>
	[UnityEngine.Scripting.Preserve]
	internal class EvalActorOccupied : EvalBase<long>
	{
		public override TriggerSet TriggerFlags => new TriggerSet(Trigger.EnterPlay, Trigger.LeavePlay, Trigger.Move);

		public override TargetFlagSet TargetFlags => (TargetFlagPreset.AnyRelation | TargetFlag.Creature);

		public override long Evaluate(ref SActivationContext context)
		{
			// Uses the lane the actor currently holds in the context and the context's team; no
			// lane search is done.
			var laneIndex = context.sactor.Lane;
			var team = context.Team;
			// An out-of-range lane, such as -1, is reported and counts as unoccupied.
			if(XDebug.Verify(laneIndex >= 0 && laneIndex < team.lanes.Count))
			{
				return (team.GetCreatureFromLane(laneIndex) != null ? 1 : 0);
			}
			return 0;
		}
	}
	/// <summary>
	/// EvalCount - Counts the number of items in a collection.
	/// </summary>
	[UnityEngine.Scripting.Preserve]
	internal class EvalCount : EvalUnaryBase<IEnumerable, long>
	{
		private EvalCount() : base(null) {}

		public EvalCount(IEval<IEnumerable> subexpression) : base(subexpression) {}

		public override long Evaluate(ref SActivationContext context)
		{
			// Counts by walking the whole sequence. For the iterator-based results in this file,
			// that reads the game state at the moment of counting.
			int count = 0;
			var enumerator = Subexpression.Evaluate(ref context).GetEnumerator();
			while(enumerator.MoveNext())
			{
				count++;
			}
			return count;
		}
	}
	/// <summary>
	/// EvalEnumerableAdapater - A simple wrapper that converts an IEnumerable of T into an IEnumerable without a type.
	/// </summary>
	/// <typeparam name="T"></typeparam>
	[UnityEngine.Scripting.Preserve]
	internal class EvalEnumerableAdapater<T> : EvalUnaryBase<IEnumerable<T>, IEnumerable>
	{
		/// <summary>
		/// Unlike its siblings, this parameterless constructor is public; it too leaves the
		/// subexpression null.
		/// </summary>
		public EvalEnumerableAdapater() : base(null) {}

		public EvalEnumerableAdapater(IEval<IEnumerable<T>> subexpression) : base(subexpression) {}

		public override IEnumerable Evaluate(ref SActivationContext context)
		{
			// IEnumerable<T> already implements IEnumerable, so the same sequence object is
			// returned under the non-generic type, with no copy or wrapping.
			return Subexpression.Evaluate(ref context);
		}
	}
	/// <summary>
	/// EvalSum - A simple sum evaluator
	/// </summary>
	[UnityEngine.Scripting.Preserve]
	internal class EvalSum : EvalReduceBase<long, long>
	{
		private EvalSum() : base(null, null) {}

		public EvalSum(IEval<long> subexpression0, IEnumerable<IEval<long>> subexpressions) : base(subexpression0, subexpressions) {}

		/// <summary>
		/// Combines one parameter into the running value by addition. Example: a running value of 3
		/// and a parameter of 4 give 7.
		/// </summary>
		protected override long Aggregate(long subexpression0, long parameter)
		{
			return subexpression0 + parameter;
		}
	}
	/// <summary>
	/// EvalCreatures - Enumerates all of the creatures in the game (alive or currently being summoned).
	/// </summary>
	[UnityEngine.Scripting.Preserve]
	internal class EvalCreatures : EvalBase<IEnumerable<ISEntity>>
	{
		public override TriggerSet TriggerFlags => new TriggerSet(Trigger.EnterPlay, Trigger.LeavePlay);

		public override TargetFlagSet TargetFlags => (TargetFlagPreset.AnyRelation | TargetFlag.Creature);

		public override IEnumerable<ISEntity> Evaluate(ref SActivationContext context)
		{
			return InternalEvaluate(context);
		}

		/// <summary>
		/// Iterator methods can't take ref parameters, so the context is passed by value here.
		/// </summary>
		private IEnumerable<ISEntity> InternalEvaluate(SActivationContext context)
		{
			foreach(var team in context.sgame.teams)
			{
				// Null team slots are skipped. Lanes are walked in index order within each team,
				// in the order of sgame.teams.
				if(team != null)
				{
					for(int i = 0; i < team.lanes.Count; i++)
					{
						var creature = team.lanes.GetCreature(i);
						// Only creatures whose IsAlive is true are yielded.
						if(creature != null && creature.IsAlive)
						{
							yield return creature;
						}
					}
				}
			}
		}
	}
	/// <summary>
	/// EvalLaneEnchantments - Returns all the lane enchantments in the game.
	/// Equivalent to (PROPERTY_LANE_ENCHANTMENTS STEAM_PLAYER_ONE +
	///                PROPERTY_LANE_ENCHANTMENTS STEAM_PLAYER_TWO)
	/// </summary>
	[UnityEngine.Scripting.Preserve]
	internal class EvalLaneEnchantments : EvalBase<IEnumerable<ISEntity>>
	{
		public override TriggerSet TriggerFlags => new TriggerSet(Trigger.EnterPlay, Trigger.LeavePlay);

		public override TargetFlagSet TargetFlags => (TargetFlagPreset.AnyRelation | TargetFlag.LaneEnchantment);

		public override IEnumerable<ISEntity> Evaluate(ref SActivationContext context)
		{
			return InternalEvaluate(context);
		}

		private IEnumerable<ISEntity> InternalEvaluate(SActivationContext context)
		{
			// Each team's lanes are visited in index order, yielding the lane's enchantment when
			// one is present.
			foreach(var team in context.sgame.teams)
			{
				for(int i = 0; i < team.lanes.Count; i++)
				{
					var enchantment = team.lanes.GetEnchantment(i);
					if(enchantment != null)
					{
						yield return enchantment;
					}
				}
			}
		}
	}
	/// <summary>
	/// EvalPlayerModifiers - Returns all the player modifiers in the game.
	/// Equivalent to (PROPERTY_PLAYER_MODIFIERS STEAM_PLAYER_ONE +
	///                PROPERTY_PLAYER_MODIFIERS STEAM_PLAYER_TWO)
	/// </summary>
	[UnityEngine.Scripting.Preserve]
	internal class EvalPlayerModifiers : EvalBase<IEnumerable<ISEntity>>
	{
		public override TriggerSet TriggerFlags => new TriggerSet(Trigger.EnterPlay, Trigger.LeavePlay);

		public override TargetFlagSet TargetFlags => (TargetFlagPreset.AnyRelation | TargetFlag.PlayerModifier);

		public override IEnumerable<ISEntity> Evaluate(ref SActivationContext context)
		{
			return InternalEvaluate(context);
		}

		private IEnumerable<ISEntity> InternalEvaluate(SActivationContext context)
		{
			foreach(var splayer in context.sgame.players)
			{
				// Each top-level modifier is yielded first, followed by its SubEntity chain.
				// Example: M with sub S1, whose sub is S2, yields M, S1, S2.
				foreach(var playerModifier in splayer.PlayerModifiers)
				{
					if(playerModifier != null)
					{
						yield return playerModifier;
						var sub = playerModifier.SubEntity as SPlayerModifier;
						// The chain walk stops at the first SubEntity that is null or not an
						// SPlayerModifier.
						while(sub != null)
						{
							yield return sub;
							sub = sub.SubEntity as SPlayerModifier;
						}
					}
				}
			}
		}
	}
	/// <summary>
	/// EvalGraveyard - Returns all the cards in the graveyard for all players.
	/// </summary>
	[UnityEngine.Scripting.Preserve]
	internal class EvalGraveyard : EvalBase<IEnumerable<ISEntity>>
	{
		public override TriggerSet TriggerFlags => new TriggerSet(Trigger.PropertyChanged);

		public override TargetFlagSet TargetFlags => (TargetFlagPreset.AnyRelation | TargetFlag.Graveyard);

		public override IEnumerable<ISEntity> Evaluate(ref SActivationContext context)
		{
			return InternalEvaluate(context);
		}

		private IEnumerable<ISEntity> InternalEvaluate(SActivationContext context)
		{
			foreach(var splayer in context.sgame.players)
			{
				// Order follows sgame.players and then each graveyard's Cards order.
				foreach(var card in splayer.Graveyard.Cards)
				{
					yield return card;
				}
			}
		}
	}
	/// <summary>
	/// EvalHand - Returns all the not-in-play cards in all players hands.
	/// </summary>
	[UnityEngine.Scripting.Preserve]
	internal class EvalHand : EvalBase<IEnumerable<ISEntity>>
	{
		public override TriggerSet TriggerFlags => new TriggerSet(Trigger.CastSpell, Trigger.BeginPlayPhase, Trigger.EndPlayPhase, Trigger.EnterPlay);

		public override TargetFlagSet TargetFlags => new TargetFlagSet(TargetFlag.Creature, TargetFlag.LaneEnchantment, TargetFlag.Card) | TargetFlagPreset.AnyRelation;

		public override IEnumerable<ISEntity> Evaluate(ref SActivationContext context)
		{
			return InternalEvaluate(context);
		}

		private IEnumerable<ISEntity> InternalEvaluate(SActivationContext context)
		{
			foreach(var splayer in context.sgame.players)
			{
				// Yields each player's hand contents in turn, in player order.
				foreach(var card in splayer.hand)
				{
					yield return card;
				}
			}
		}
	}
	/// <summary>
	/// EvalPropertyHand - Returns all the not-in-play cards in the specified players' hand.
	/// </summary>
	[UnityEngine.Scripting.Preserve]
	internal class EvalPropertyHand : EvalUnaryBase<ISEntity, IEnumerable<ISEntity>>
	{
		public override TriggerSet TriggerFlags => new TriggerSet(Trigger.PropertyChanged);

		public override TargetFlagSet TargetFlags => Subexpression.TargetFlags;

		private EvalPropertyHand() : base(null) {}

		public EvalPropertyHand(IEval<ISEntity> subexpression) : base(subexpression) {}

		public override IEnumerable<ISEntity> Evaluate(ref SActivationContext context)
		{
			SPlayer splayer;
			// A subexpression result that isn't an SPlayer, including null, is reported and yields
			// an empty array.
			if(XDebug.Verify(
				(object)(splayer = Subexpression.Evaluate(ref context) as SPlayer) != null))
			{
				return InternalEvaluate(context.sgame, splayer);
			}
			return new ISEntity[0];
		}

		private IEnumerable<ISEntity> InternalEvaluate(SGame sgame, SPlayer splayer)
		{
			foreach(var card in splayer.hand)
			{
				yield return card;
			}
		}
	}
	/// <summary>
	/// EvalPropertyCreatures - Returns all the creatures in the specified players' team.
	/// </summary>
	[UnityEngine.Scripting.Preserve]
	internal class EvalPropertyCreatures : EvalUnaryBase<ISEntity, IEnumerable<ISEntity>>
	{
		public override TriggerSet TriggerFlags => new TriggerSet(Trigger.PropertyChanged);

		public override TargetFlagSet TargetFlags => Subexpression.TargetFlags;

		private EvalPropertyCreatures() : base(null) {}

		public EvalPropertyCreatures(IEval<ISEntity> subexpression) : base(subexpression) {}

		public override IEnumerable<ISEntity> Evaluate(ref SActivationContext context)
		{
			SPlayer splayer;
			if(XDebug.Verify(
				(object)(splayer = Subexpression.Evaluate(ref context) as SPlayer) != null))
			{
				return InternalEvaluate(splayer);
			}
			return new ISEntity[0];
		}

		private IEnumerable<ISEntity> InternalEvaluate(SPlayer splayer)
		{
			int i;
			int maxLane;
			// GetLaneIndexes supplies the first lane and an inclusive last lane, hence the <=
			// below. Example: 0 and 2 visit lanes 0, 1 and 2.
			splayer.GetLaneIndexes(out i, out maxLane);
			var team = splayer.Team;
			for(; i <= maxLane; i++)
			{
				// Empty lanes are skipped. These lanes are read from the player's Team, not from
				// the context's team.
				var creature = team.lanes.GetCreature(i);
				if(creature != null)
				{
					yield return creature;
				}
			}
		}
	}
	/// <summary>
	/// EvalPropertyLaneEnchantments - Returns all the lane enchantments in the specified players' lanes.
	/// </summary>
	[UnityEngine.Scripting.Preserve]
	internal class EvalPropertyLaneEnchantments : EvalUnaryBase<ISEntity, IEnumerable<ISEntity>>
	{
		public override TriggerSet TriggerFlags => new TriggerSet(Trigger.PropertyChanged);

		public override TargetFlagSet TargetFlags => Subexpression.TargetFlags;

		private EvalPropertyLaneEnchantments() : base(null) {}

		public EvalPropertyLaneEnchantments(IEval<ISEntity> subexpression) : base(subexpression) {}

		public override IEnumerable<ISEntity> Evaluate(ref SActivationContext context)
		{
			SPlayer splayer;
			if(XDebug.Verify(
				(object)(splayer = Subexpression.Evaluate(ref context) as SPlayer) != null))
			{
				return InternalEvaluate(splayer);
			}
			return new ISEntity[0];
		}

		private IEnumerable<ISEntity> InternalEvaluate(SPlayer splayer)
		{
			int i;
			int maxLane;
			// Uses the same inclusive lane range as EvalPropertyCreatures, but yields enchantments
			// instead of creatures.
			splayer.GetLaneIndexes(out i, out maxLane);
			var team = splayer.Team;
			for(; i <= maxLane; i++)
			{
				var creature = team.lanes.GetEnchantment(i);
				if(creature != null)
				{
					yield return creature;
				}
			}
		}
	}
	/// <summary>
	/// EvalPropertyPlayerModifiers - Returns all the player modifiers for the specefied player.
	/// </summary>
	[UnityEngine.Scripting.Preserve]
	internal class EvalPropertyPlayerModifiers : EvalUnaryBase<ISEntity, IEnumerable<ISEntity>>
	{
		public override TriggerSet TriggerFlags => new TriggerSet(Trigger.PropertyChanged);

		public override TargetFlagSet TargetFlags => Subexpression.TargetFlags;

		private EvalPropertyPlayerModifiers() : base(null) {}

		public EvalPropertyPlayerModifiers(IEval<ISEntity> subexpression) : base(subexpression) {}

		public override IEnumerable<ISEntity> Evaluate(ref SActivationContext context)
		{
			SPlayer splayer;
			// Non-player input is handled as in EvalPropertyHand: reported, with an empty array
			// returned.
			if(XDebug.Verify(
				(object)(splayer = Subexpression.Evaluate(ref context) as SPlayer) != null))
			{
				return InternalEvaluate(splayer);
			}
			return new ISEntity[0];
		}
		private IEnumerable<ISEntity> InternalEvaluate(SPlayer splayer)
		{
			foreach(var playerModifier in splayer.PlayerModifiers)
			{
				if(playerModifier != null)
				{
					yield return playerModifier;
					// The same SubEntity chain walk as EvalPlayerModifiers, limited to this one
					// player.
					var sub = playerModifier.SubEntity as SPlayerModifier;
					while(sub != null)
					{
						yield return sub;
						sub = sub.SubEntity as SPlayerModifier;
					}
				}
			}
		}
	}
	/// <summary>
	/// EvalPropertyGraveyard - Returns all of the cards in the specified player's graveyard.
	/// </summary>
	[UnityEngine.Scripting.Preserve]
	internal class EvalPropertyGraveyard : EvalUnaryBase<ISEntity, IEnumerable<ISEntity>>
	{
		public override TriggerSet TriggerFlags => new TriggerSet(Trigger.PropertyChanged);

		public override TargetFlagSet TargetFlags => Subexpression.TargetFlags;

		private EvalPropertyGraveyard() : base(null) {}

		public EvalPropertyGraveyard(IEval<ISEntity> subexpression) : base(subexpression) {}

		public override IEnumerable<ISEntity> Evaluate(ref SActivationContext context)
		{
			SPlayer splayer;
			// Only an SPlayer result is accepted; anything else is reported and returns an empty
			// array.
			if(XDebug.Verify(
				(object)(splayer = Subexpression.Evaluate(ref context) as SPlayer) != null))
			{
				return InternalEvaluate(splayer);
			}
			return new ISEntity[0];
		}
		private IEnumerable<ISEntity> InternalEvaluate(SPlayer splayer)
		{
			// Cards come out in the order of Graveyard.Cards for this player alone.
			foreach(var card in splayer.Graveyard.Cards)
			{
				yield return card;
			}
		}
	}
}
