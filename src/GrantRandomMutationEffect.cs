/*
 * Grants a creature one ability drawn at random from a weighted table that each concrete subclass
 * fills in. PostProcess creates the table once and calls GenerateMutationTable, and entries go
 * into it through AddMutationToTable with cumulative weights. grantRandomMutation draws against
 * those weights, rejects a draw blocked by an exclusion group or by an exclusive ability the
 * creature already has, and draws again, up to ten times. A drawn transform ability runs at once
 * against the target; any other ability is built by setupGrantedAbility and added to the creature.
 */
using System;
using System.Collections.Generic;

using BrisaTec.Util;


namespace BrisaTec.Ccg
{


	public abstract class GrantRandomMutationEffect : CardEffect
	{


		/// <summary>
		/// One table entry. weight holds the running total of every weight up to and including this
		/// entry, not the entry's own weight; values has four slots, the same limit
		/// AddMutationToTable checks.
		/// </summary>
		protected class MutationData
		{
			public bool exclusive;
			public int abilityGroup;
			public CardAbilityData abilityData;
			public SCardAbilityCost cost;
			public AbilityValue[] values = new AbilityValue[4];
			public int weight;
			public SCardAbility.Flags AbilityFlags;
			public MutationData(bool exclusive, int abilityGroup, CardAbilityData abilityData, SCardAbility.Flags abilityFlags, int weight)
			{
				this.exclusive = exclusive;
				this.abilityGroup = abilityGroup;
				this.abilityData = abilityData;
				this.AbilityFlags = abilityFlags;
				this.weight = weight;
			}
		}

		/// <summary>
		/// Built once per effect instance and shared by every later activation; entries stay in
		/// insertion order, so their cumulative weights rise along the list.
		/// </summary>
		private List<MutationData> mutationsTable;
		/// <summary>
		/// Sum of all added weights; while it is zero grantRandomMutation fails before drawing.
		/// </summary>
		private int totalWeight;

		private const int MaxTries = 10;


		protected abstract void GenerateMutationTable();


		public override TargetFlagSet ValidTargetFlags { get { return TargetFlagPreset.AnyRelation | TargetFlag.Creature; } }


		public override string ToString()
		{
			return "GrantRandomMutationEffect";
		}


		/// <summary>
		/// The null check makes table generation run once per instance, so repeated PostProcess
		/// calls do not add entries or weight twice.
		/// </summary>
		public override void PostProcess(CardData cardData, int abilityIndex, CardAbilityData abilityData, int effectIndex)
		{
			if (mutationsTable == null)
			{
				mutationsTable = new List<MutationData>();
				GenerateMutationTable();
			}
		}


		/// <summary>
		/// An entry whose ability name is not found, or that has more than four values, is dropped
		/// and leaves totalWeight unchanged. Example: adding weights 3 then 5 stores cumulative
		/// weights 3 and 8 and leaves totalWeight at 8.
		/// </summary>
		protected void AddMutationToTable(bool exclusive, int abilityGroup, string name, int weight, SCardAbility.Flags abilityFlags, params AbilityValue[] values)
		{
			CardAbilityData abilityData = CardAbilityDatabase.Instance.GetByName(name);
			if (XDebug.Verify(abilityData != null) && XDebug.Verify(values.Length <= 4))
			{
				MutationData item = new MutationData(exclusive, abilityGroup, abilityData, abilityFlags, this.totalWeight + weight);
				// Only the ability's first effect decides this. For a transform, the single value
				// names a card, which is matched case-insensitively against every card name in the
				// database and stored as that card's guid; other abilities copy their values
				// unchanged.
				if (IsTransformEffect(abilityData.effects[0].effectType))
				{
					if (XDebug.Verify(values.Length == 1))
					{
						CardData cardData = null;
						foreach (KeyValuePair<GUID, CardData> byGuid in CardDatabase.Instance.byguid)
						{
							if (string.Compare(values[0].String, byGuid.Value.name, true) == 0)
							{
								cardData = byGuid.Value;
								break;
							}
						}

						if (XDebug.Verify(cardData != null))
						{
							item.values[0] = new AbilityValue((long)cardData.guid.value);
						}
					}
				}
				else
				{
					for (int index = 0; index < values.Length; index++)
					{
						item.values[index] = values[index];
					}
				}

				mutationsTable.Add(item);
				totalWeight += weight;
			}
		}


		private SCardAbility setupGrantedAbility(SActivationContext context, SCardAbility ability, int effectIndex, MutationData data)
		{
			// Flags combine the granting effect's secondary ability flags, only the suppression
			// flags of the granting ability, and the entry's own flags.
			SCardAbility.Flags flags = (ability.Data.effects[effectIndex].secondaryAbilityFlags
				| (ability.AbilityFlags & (SCardAbility.Flags.Suppressed
				| SCardAbility.Flags.SuppressedSourceAbility)));
			flags |= data.AbilityFlags;

			// Actor and target sharing an Iid means the creature is granting to itself.
			if ((flags & SCardAbility.Flags.ExpiresWhenSourceLeaves) != SCardAbility.Flags.None
				&& context.sactor.Iid == context.STarget.Iid)
			{
				// remove bad combination of flags that may be inherited from effectIndex
				flags &= ~SCardAbility.Flags.ExpiresWhenSourceLeaves;
			}

			// The granted ability starts with the reveal mask of the target's card, or with none
			// if the target has no card.
			uint revealed = 0;
			if (context.STarget != null && context.STarget.HasCard)
			{
				revealed = context.STarget.SCard.revealed;
			}

			SCardAbility grantedAbility = new SCardAbility(data.abilityData,
				ability.CardGuid,
				data.cost,
				flags,
				data.values,
				context.sactor.Iid,
				context.sgame.GenerateAbilityIid(flags, ability.Iid),
				revealed);
			grantedAbility.SetExpiry(context.sgame, context.sactor.GetPlayerIdx(context.sgame), context.STarget.GetPlayerIdx(context.sgame));
			return grantedAbility;
		}


		protected ActivationResult grantRandomMutation(ref SActivationContext context, SCardAbility ability, int effectIndex, HashSet<int> exclusionGroups = null)
		{
			// Drawing needs a positive range, so an empty table is reported as an error.
			if (this.totalWeight <= 0)
			{
				return new ActivationResult(ActivationResultType.Error, String.Format("simulate {0}: total weight was 0", this));
			}

			CardAbilityData.EffectData effectData = ability.Data.effects[effectIndex];
			if (!XDebug.Verify(effectData != null))
			{
				return new ActivationResult(ActivationResultType.Error, String.Format("grantRandomMutation() - null effect"));
			}

			// Each pass draws a fresh key; a rejected draw continues to the next pass, and ten
			// rejections end with the ran-out-of-tries error.
			for (int tryIndex = 0; tryIndex < 10; ++tryIndex)
			{
				int key = context.sgame.rng.GenerateInt(this.totalWeight);
				// The comparator places the key against each entry's cumulative weight: below it
				// gives -1, above it gives 1, equal gives 0.
				int pickIndex = Algorithm.Pick<MutationData, int>(this.mutationsTable, key, (pickKey, entry) =>
				{
					if (pickKey < entry.weight)
					return -1;
					return pickKey > entry.weight ? 1 : 0;
				});

				if (!XDebug.Verify(pickIndex < this.mutationsTable.Count))
				{
					return new ActivationResult(ActivationResultType.Error, String.Format("simulate {0}: invalid pick", this));
				}

				MutationData mutationData = this.mutationsTable[pickIndex];

				// excluded from granting because already have one of the abilities from this group
				if (mutationData.abilityGroup >= 0 && exclusionGroups != null && exclusionGroups.Contains(mutationData.abilityGroup))
				{
					continue;
				}

				// These target checks come after the group check, so a draw skipped by its group
				// never reaches them, while an invalid target fails the whole call instead of
				// drawing again.
				if (context.STarget.ActionTargetType != ActionTarget.Type.Creature)
				{
					return new ActivationResult(ActivationResultType.Error, String.Format("simulate {0}: invalid target type", this));
				}

				SCreature target = context.STarget as SCreature;
				if (target == null)
				{
					return new ActivationResult(ActivationResultType.Error, String.Format("simulate {0}: invalid target creature", this));
				}

				// if granting exclusive ability but creature already has one then try again later
				if (mutationData.exclusive && (mutationData.abilityData.effectFlags != CardEffectFlagSet.None && target.HasEffectFlag(mutationData.abilityData.effectFlags)))
				{
					continue;
				}

				// if granting exclusive ability with cache effect but creature already has one then try again later
				if (mutationData.exclusive && (mutationData.abilityData.effects[0].Effect.HasEffectCache && target.GetCachedValue(mutationData.abilityData.effects[0].Effect.CacheIndex) != 0))
				{
					continue;
				}

				// add group of the mutation to exclusion set
				if (mutationData.abilityGroup >= 0 && exclusionGroups != null)
				{
					// The caller's set is changed here, so later calls sharing the same set will
					// not grant a second ability from this group.
					exclusionGroups.Add(mutationData.abilityGroup);
				}

				ActivationResult ret = InitializeAndTryRevealStealthAndPresent(context.sgame, context.sactor, ability, context.STarget, null, true);
				// A transform runs its first effect immediately, in a fresh Activate context on
				// the creature with all players' reveal flags, and the value store it ends with is
				// copied back into the caller's context.
				if (IsTransformEffect(mutationData.abilityData.effects[0].effectType))
				{
					SActivationContext groupMutationContext = new SActivationContext(context.sgame, context.sactor, Trigger.Activate, target);

					SCardAbility groupMutationAbility = new SCardAbility(
						mutationData.abilityData, 
						ability.CardGuid, null,
						SCardAbility.Flags.None,
						mutationData.values, 
						context.sactor.Iid,
						context.sgame.GenerateAbilityIid(effectData.secondaryAbilityFlags, ability.Iid),
						context.sgame.AllPlayersRevealedFlags);

					ActivationResult mutationResult = mutationData.abilityData.effects[0].Effect.Activate0(
						ref groupMutationContext,
						groupMutationAbility,
						0);

					context.ValueStore = groupMutationContext.ValueStore;

					MergeStealthActivationResult(ref ret, mutationResult.Type);
				}
				else
				{
					// Any other ability is added to the creature as a granted ability whose expiry
					// depends on the actor's and target's players.
					SCardAbility ability2 = setupGrantedAbility(context, ability, effectIndex, mutationData);
					target.AddAbility(ref context, ability2);
				}

				ret.Success = true;

				return ret;
			}

			return new ActivationResult(ActivationResultType.Error, String.Format("simulate {0}: ran out of tries", this));
		}


	}


}
