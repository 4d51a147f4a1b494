/*
 * Records an entity's state just before abilities are added to or removed from it, so the result
 * can be compared afterwards. Each public constructor first runs the private one, which resets
 * every field, then copies the tags and whichever keyword flags, lane line, hand-reveal flag or
 * packed mana apply to that entity kind. The GUID sets collect granted abilities as the change
 * proceeds. HasManaChanged repacks a player's current mana and compares it with the snapshot.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using BrisaTec.Ccg;
using UnityEngine;
using BrisaTec;

namespace BrisaTec.Ccg
{
	public struct AddOrRemoveAbilityContext
	{
		public SActivationContext ActivationContext;

		public readonly int OldLaneLine;

		public readonly HashSet<string> OldTags;

		public HashSet<GUID> SuppressedSourceAbilities;

		public HashSet<GUID> ReinstatedSourceAbilities;

		public HashSet<GUID> RemovedSourceAbilities;

		public HashSet<GUID> AddedConditionEvalAbilities;

		public HashSet<GUID> RemovedConditionEvalAbilities;

		public bool Unsilenced;

		public readonly bool HadHaste;

		public readonly bool HadDoubleStrike;

		public readonly bool HadSwift;

		public readonly bool WasHandRevealed;

		public readonly bool HadStealth;

		public readonly bool HadBrokenStealth;

		public readonly ulong PlayerMana0;

		public readonly ulong PlayerMana1;

		/// <summary>
		/// Gives every field a default so each public constructor only overwrites what its entity
		/// has; an OldLaneLine of -1 means no lane line was recorded.
		/// </summary>
		private AddOrRemoveAbilityContext(ref SActivationContext activationContext)
		{
			ActivationContext = activationContext;
			OldLaneLine = -1;
			OldTags = null;
			SuppressedSourceAbilities = null;
			ReinstatedSourceAbilities = null;
			RemovedSourceAbilities = null;
			AddedConditionEvalAbilities = null;
			RemovedConditionEvalAbilities = null;
			Unsilenced = false;
			HadHaste = false;
			HadDoubleStrike = false;
			HadSwift = false;
			WasHandRevealed = false;
			HadStealth = false;
			HadBrokenStealth = false;
			PlayerMana0 = 0uL;
			PlayerMana1 = 0uL;
		}

		public AddOrRemoveAbilityContext(ref SActivationContext activationContext, SCreature creature)
			: this(ref activationContext)
		{
			// A creature without a card keeps all the defaults from the private constructor.
			if (!creature.HasCard)
			{
				return;
			}
			OldLaneLine = creature.GetLaneLine();
			OldTags = creature.Tags;
			HadHaste = creature.Haste;
			HadDoubleStrike = creature.DoubleStrike;
			HadSwift = creature.Swift;
			HadStealth = creature.HasStealth;
			HadBrokenStealth = creature.HasBrokenStealth;
		}

		public AddOrRemoveAbilityContext(ref SActivationContext activationContext, SLaneEnchantment slaneEnchantment)
			: this(ref activationContext)
		{
			OldTags = slaneEnchantment.Tags;
		}

		public AddOrRemoveAbilityContext(ref SActivationContext activationContext, SPlayerModifier sartifact)
			: this(ref activationContext)
		{
			OldTags = sartifact.Tags;
		}

		/// <summary>
		/// Packs each mana array as seven 4-bit digits, keeping only the low 4 bits of each entry.
		/// For example, mana {3,1,0,0,0,0,0} gives 0x3100000. Temporary mana, when present, adds
		/// seven more digits, for 56 bits in pmana0. pmana1 holds the seven gem digits followed by
		/// the low 8 bits of the cached ModifyAttack value, for 36 bits.
		/// </summary>
		private static void getManaBits(SPlayer splayer, out ulong pmana0, out ulong pmana1)
		{
			pmana0 = 0uL;
			for (int i = 0; i < 7; i++)
			{
				pmana0 = (pmana0 << 4) | ((uint)splayer.mana[i] & 0xFu);
			}
			if (splayer.ManaTemporary != null)
			{
				for (int j = 0; j < 7; j++)
				{
					pmana0 = (pmana0 << 4) | ((uint)splayer.ManaTemporary[j] & 0xFu);
				}
			}
			pmana1 = 0uL;
			for (int k = 0; k < 7; k++)
			{
				pmana1 = (pmana1 << 4) | ((uint)splayer.manaGems[k] & 0xFu);
			}
			pmana1 = (pmana1 << 8) | ((uint)splayer.GetCachedValue(CardEffect.EffectCache.ModifyAttack) & 0xFFu);
		}

		public AddOrRemoveAbilityContext(ref SActivationContext activationContext, SPlayer splayer)
			: this(ref activationContext)
		{
			OldTags = splayer.Tags;
			WasHandRevealed = splayer.IsHandRevealed;
			// Only the player constructor fills the mana snapshot; for other entity kinds both
			// values stay 0.
			getManaBits(splayer, out PlayerMana0, out PlayerMana1);
		}

		public AddOrRemoveAbilityContext(ref SActivationContext activationContext, SCard scard)
			: this(ref activationContext)
		{
			OldTags = scard.Tags;
			HadStealth = scard.HasStealth;
		}

		public AddOrRemoveAbilityContext(ref SActivationContext activationContext, SRelic srelic)
			: this(ref activationContext)
		{
			OldTags = srelic.Tags;
		}

		public AddOrRemoveAbilityContext(ref SActivationContext activationContext, SLibCardEntity slibcard)
			: this(ref activationContext)
		{
		}

		public void AddSuppressedSourceAbility(CardAbilityData abilityData)
		{
			if (XDebug.Verify(abilityData != null && abilityData.grantedAbilities != null))
			{
				// The set is created on first use, so a context that never suppresses anything
				// keeps it null.
				XHashSet.GetOrCreate(ref SuppressedSourceAbilities);
				SuppressedSourceAbilities.UnionWith(abilityData.grantedAbilities);
			}
		}

		public void AddReinstatedSourceAbility(CardAbilityData abilityData)
		{
			if (XDebug.Verify(abilityData != null && abilityData.grantedAbilities != null))
			{
				XHashSet.GetOrCreate(ref ReinstatedSourceAbilities);
				ReinstatedSourceAbilities.UnionWith(abilityData.grantedAbilities);
			}
		}

		public void AddRemovedSourceAbility(CardAbilityData abilityData)
		{
			if (XDebug.Verify(abilityData != null && abilityData.grantedAbilities != null))
			{
				XHashSet.GetOrCreate(ref RemovedSourceAbilities);
				// Adding GUIDs one by one has the same effect as a union: duplicates are ignored.
				foreach (GUID grantedAbility in abilityData.grantedAbilities)
				{
					RemovedSourceAbilities.Add(grantedAbility);
				}
			}
		}

		/// <summary>
		/// Runs the same packing on the player's current state, so any difference in the packed
		/// bits counts as a change.
		/// </summary>
		public bool HasManaChanged(SPlayer splayer)
		{
			getManaBits(splayer, out var pmana, out var pmana2);
			if (PlayerMana0 == pmana && PlayerMana1 == pmana2)
			{
				return false;
			}
			return true;
		}
	}
}
