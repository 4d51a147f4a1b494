/*
 * Turns a creature in play into another card of the same type while keeping the same creature
 * entity. Activate checks the target and the resolved card guid, fires TransformBefore, and swaps
 * in a newly generated card. It then either queues a presentation sequence built from values
 * captured at that moment, or records card tracking when repopulating on reload. Next it re-adds
 * selected non-base abilities and attaches a transformation memento ability, which is carried over
 * or newly built by the two private helpers. Finally it banishes and removes the old card, can
 * restore the previous health, and fires TransformAfter.
 */
using BrisaTec;
using BrisaTec.Util;
using XDebug = BrisaTec.XDebug;

namespace BrisaTec.Ccg
{
	public class TransformEffect : CardEffect
	{
		/// <summary>
		/// When true, the creature's health from before the swap is written back afterwards, and
		/// sap modifier abilities survive the transform.
		/// </summary>
		private readonly bool KeepHealth;
		/// <summary>
		/// When true, every non-base ability other than the memento is re-added to the creature
		/// after the swap.
		/// </summary>
		private readonly bool KeepAbilities;

		public TransformEffect(bool keepHealth, bool keepAbilities)
		{
			KeepHealth = keepHealth;
			KeepAbilities = keepAbilities;
		}

		public override TargetFlagSet ValidTargetFlags
		{
			get { return new TargetFlagSet(TargetFlag.Creature); }
		}

		public override bool CanTarget(SActivationContext context, SCardAbility ability, int effectIndex, bool evaluateForTriggerScheduling)
		{
			// Only checks the target type; liveness, guid and type checks happen later in
			// Activate.
			return context.STarget.ActionTargetType == ActionTarget.Type.Creature;
		}

		public override ActivationResult Activate(ref SActivationContext context, SCardAbility ability, int effectIndex)
		{
			var sourceCreature = context.STarget as SCreature;
			if (sourceCreature == null)
			{
				return new ActivationResult(ActivationResultType.Error, "simulate TransformEffect: invalid target creature");
			}
			// A dead target yields Destroyed with no message instead of an Error.
			if (!sourceCreature.IsAlive)
			{
				return new ActivationResult(ActivationResultType.Destroyed, null);
			}

			BrisaTec.GUID variant = ability.Values[effectIndex].EvaluateGuid(ref context);
			if (!variant.IsValid)
			{
				return new ActivationResult(ActivationResultType.Error, "simulate TransformEffect: invalid card guid");
			}
			// Maps the resolved guid to the variant matching the source card's set and vanity
			// status before the card data is looked up.
			variant = CardDatabase.Instance.GetCardDataVariant(variant, sourceCreature.CardData.set, sourceCreature.CardData.IsVanity);
			CardData transformedCardData = CardDatabase.Instance.GetCardData(variant, "TransformEffect::Activate");
			if (transformedCardData == null)
			{
				return new ActivationResult(ActivationResultType.Error, string.Format("simulate TransformEffect: invalid transformed creature guid 0x{0:X}", variant.value));
			}
			if (transformedCardData.type != sourceCreature.SCard.CardData.type)
			{
				return new ActivationResult(ActivationResultType.Error, "simulate TransformEffect: card transformation type mismatch.");
			}
			if (sourceCreature.lane < 0)
			{
				return new ActivationResult(ActivationResultType.Error, "simulate TransformEffect: invalid lane index.");
			}

			// This result is what Activate returns at the end, after all the transform steps have
			// run.
			var result = InitializeAndTryRevealStealthAndPresent(context.sgame, context.sactor, ability, context.STarget, null, true);

			// Captured before the card swap, because the new card's stats replace the current
			// ones; it is only used when KeepHealth is set.
			int creatureHealthBeforeTransform = sourceCreature.CurHealth;
			// Collects ability removals made in the loop below so TryScheduleOnAbilitiesChanged
			// can act on them once.
			AddOrRemoveAbilityContext abilityUpdater = new AddOrRemoveAbilityContext(ref context, sourceCreature);

			var sabilities = sourceCreature.Abilities;
			bool hasOverride = sabilities.HasOverride;
			// This snapshot is taken while the old card is still attached, so the loop below walks
			// the old card's abilities.
			var abilities = sabilities.GetAbilities(sourceCreature.CardData);
			// Must run before SetSCard: when no earlier memento exists, the new memento stores
			// target.SCard's guid, which at this point is still the old card.
			var transformMementoAbility = getOrCreateMemento(context, sourceCreature, abilities, ability, effectIndex);

			SAbilities.TriggerAbilities(new SActivationContext(context.sgame, context.sactor, Trigger.TransformBefore, sourceCreature, null));

			SCard oldCard = sourceCreature.SCard;
			var transformedCard = new SCard(context.sgame, transformedCardData.guid,
				sourceCreature.OwnerIndex, TargetZone.InPlay, CardFlags.Generated, false, true);
			transformedCard.RevealCardFaceToAllAndStealthToTeam(context.sgame);
			// The burn state carries over from the replaced card to the new one.
			transformedCard.BurnState = oldCard.BurnState;
			sourceCreature.SetSCard(context.sgame, transformedCard);

			CardAbilityData transformMementoDef = CardAbilityDatabase.Instance.TransformationMemento;

			CardAbilityData sapModifier = CardAbilityDatabase.Instance.SapModifier;

			if (context.sgame.IsPresentation)
			{
				using (var presentation = new Presentation("TransformEffect"))
				{
					SceneSingleton<GameController>.Instance.PendingDestruction.Add(oldCard.Iid);
					// The sequenced callback runs later, so everything it needs is copied into
					// locals now rather than read from the simulation objects at that time.
					int owner = oldCard.owner;
					IID creatureIid = sourceCreature.Iid;
					int attack = sourceCreature.Attack;
					int curHealth = sourceCreature.CurHealth;
					int maxHealth = sourceCreature.MaxHealth;
					BurnState burnState = transformedCard.BurnState;
					CardFlags cardFlags = transformedCard.Flags;

					uint revealed = transformedCard.revealed;
					uint revealedStealth = transformedCard.revealedStealth;

					// Only the bits in PresentMask are passed on to the presentation creature.
					SCreature.CreatureFlags creatureFlags = sourceCreature.flags & SCreature.CreatureFlags.PresentMask;

					Creature.PresentationFlag presentationFlags = sourceCreature.GetPresentationFlags(context.sgame);
					ushort standardActions = sourceCreature.StandardActions;
					ushort moveActions = sourceCreature.MoveActions;
					// The clone is taken before the ability loop below adds or removes abilities.
					SAbilities creatureAbilities = sourceCreature.Abilities.Clone();

					IID oldCardIid = oldCard.iid;
					GUID oldCardGuid = oldCard.CardGuid;
					BurnState oldCardBurnState = oldCard.BurnState;
					CardFlags oldCardFlags = oldCard.Flags;

					IID transformedCardIid = transformedCard.Iid;
					CardData cardData = transformedCard.CardData;

					presentation.Block(sourceCreature.scard.Iid, PresentationChannel.Property, 0f, 0f);
					presentation.Sequence(creatureIid, 0f, () =>
					{
						Player owningPlayer = GameController.GetPlayer(owner);
						Creature sourceCreature2 = SceneSingleton<GameController>.Instance.GetObject<Creature>(creatureIid);
						// If the creature or player object cannot be found, the whole visual
						// update is skipped.
						if (XDebug.Verify(sourceCreature2 != null && owningPlayer != null))
						{
							Card transformedCardInstance = Card.Instantiate(cardData);
							if (XDebug.Verify(transformedCardInstance != null))
							{
								transformedCardInstance.Init(transformedCardIid, cardData, burnState, owner, cardFlags, revealed, revealedStealth, true, true);
								transformedCardInstance.SetState(CardState.InPlay);
								transformedCardInstance.SetActive(false);

								BaseCard oldCardInstance = sourceCreature2.Card;
								if (XDebug.Verify(oldCardInstance != null))
								{
									// The old card is tracked as banished before its game object
									// is destroyed.
									GameController.TrackCard(owner, owner, oldCardIid, oldCardGuid, oldCardBurnState, oldCardFlags, SceneSingleton<GameController>.Instance.SGame.AllPlayersRevealedFlags, CardTracker.TrackedZone.Banished);
									UnityEngine.Object.Destroy(oldCardInstance.gameObject);
								}

								GameController.TrackCard(owner, sourceCreature2.Controller.Index, transformedCardIid, cardData.guid, burnState, cardFlags, SceneSingleton<GameController>.Instance.SGame.AllPlayersRevealedFlags, CardTracker.TrackedZone.InPlay);

								sourceCreature2.PresentationFlags = presentationFlags;
								sourceCreature2.SetCard(transformedCardInstance);
								sourceCreature2.Attack = attack;
								sourceCreature2.SetHealth(curHealth, maxHealth);
								sourceCreature2.Flags = creatureFlags;
								sourceCreature2.StandardActions = standardActions;
								sourceCreature2.MoveActions = moveActions;
								sourceCreature2.OverwriteAbilities(creatureAbilities);

								sourceCreature2.SetupAttackHealthText();
								sourceCreature2.UpdateLaneLine();
								sourceCreature2.Team.UpdateCreatureActionIndicators();
							}
						}
					});
				}
			}
			else if (context.sgame.IsPopulateOnReload)
			{
				// On a reload repopulation, only the card tracker is updated, with the old card
				// moved to Banished and the new one to InPlay.
				if (oldCard != null)
				{
					GameController.TrackCard(oldCard.owner, oldCard.owner, oldCard.Iid, oldCard.cardguid, oldCard.BurnState, oldCard.Flags, context.sgame.AllPlayersRevealedFlags, CardTracker.TrackedZone.Banished);
				}
				GameController.TrackCard(transformedCard.owner, sourceCreature.GetPlayerIdx(context.sgame), transformedCard.Iid, transformedCard.cardguid, transformedCard.BurnState, transformedCard.Flags, context.sgame.AllPlayersRevealedFlags, CardTracker.TrackedZone.InPlay);
			}

			bool dontCopyKeyAbilities = KeepAbilities || KeepHealth;
			for (int i = 0; i < abilities.Length; ++i)
			{
				SCardAbility cardAbility = abilities[i];
				bool abilityRenewed = false;

				// The memento is excluded here because it is added once, after the loop.
				if (cardAbility.IsNonBase && cardAbility.Data != transformMementoDef)
				{
					// Kept when KeepAbilities is set, or when the ability expires with a source
					// other than this creature. For example, a buff granted by another creature
					// survives even without KeepAbilities. Otherwise, with KeepHealth set, sap
					// modifiers are kept.
					if (KeepAbilities || (cardAbility.ExpiresWhenSourceLeaves && cardAbility.Source != sourceCreature.Iid))
					{
						sourceCreature.AddAbility(ref context, cardAbility);
						abilityRenewed = true;
					}
					else if (KeepHealth && abilities[i].Data == sapModifier)
					{
						sourceCreature.AddAbility(ref context, cardAbility);
						abilityRenewed = true;
					}
				}

				// Abilities that were not renewed and carry the AbilitySource flag are removed
				// from the old card, and the removal is recorded in abilityUpdater.
				if (!abilityRenewed && (cardAbility.AbilityFlags & SCardAbility.Flags.AbilitySource) != 0)
				{
					oldCard.Abilities.RemoveAbility(oldCard.CardData, cardAbility, ref abilityUpdater);
				}
			}

			if (transformMementoAbility != null)
			{
				sourceCreature.AddAbility(ref context, transformMementoAbility);
			}
			SAbilities.TryScheduleOnAbilitiesChanged(ref abilityUpdater, sourceCreature);

			// Banishing comes after the loop because the loop still uses oldCard.Abilities for
			// removals.
			oldCard.Zone = TargetZone.Banished;
			context.sgame.RemoveEntity(oldCard.Iid);

			if (KeepHealth)
			{
				// Base and temporary health are zeroed and then raised by the captured value. For
				// example, a creature at 3 health gets 3 added back onto zero, whatever the new
				// card's own health is.
				sourceCreature.BaseHealth = 0;
				sourceCreature.TemporaryHealth = 0;
				sourceCreature.HealthIncrementBaseTemporary(context.sgame, creatureHealthBeforeTransform);

				sourceCreature.SequenceHealthUpdate(context.sgame, false);
			}

			// Unlike TransformBefore, this trigger receives the context's ValueStore.
			SAbilities.TriggerAbilities(new SActivationContext(context.sgame, context.sactor, Trigger.TransformAfter, sourceCreature, context.ValueStore));
			return result;
		}

		/// <summary>
		/// Reuses the values of a memento already among the old abilities, so repeated transforms
		/// keep the first stored values; otherwise null values make the helper build fresh ones.
		/// </summary>
		private SCardAbility getOrCreateMemento(SActivationContext context, SCreature target, SCardAbility[] oldAbilities, SCardAbility ability, int effectIndex)
		{
			if (!XDebug.Verify(CardAbilityDatabase.Instance.TransformationMemento != null
				&& target != null && target.HasCard))
			{
				return null;
			}

			AbilityValue[] mementoValues = null;
			var mementoData = CardAbilityDatabase.Instance.TransformationMemento;
			if (oldAbilities != null)
			{
				// The first matching memento wins; any later duplicates are ignored.
				foreach (var cardAbility in oldAbilities)
				{
					if (cardAbility.Data == mementoData)
					{
						mementoValues = cardAbility.Values;
						break;
					}
				}
			}

			return setupTransformMementoAbility(context, target, ability, effectIndex, mementoValues);
		}

		private SCardAbility setupTransformMementoAbility(SActivationContext context, SCreature target, SCardAbility ability, int effectIndex, AbilityValue[] values)
		{
			if (!XDebug.Verify(CardAbilityDatabase.Instance.TransformationMemento != null
				&& target != null && target.HasCard))
			{
				return null;
			}

			CardAbilityData data = CardAbilityDatabase.Instance.TransformationMemento;
			// These flags let the memento persist out of play, resist silencing, and count as
			// non-base, which is why the loop in Activate has to exclude it explicitly.
			SCardAbility.Flags flags = SCardAbility.Flags.PersistOutOfPlay | SCardAbility.Flags.Unsilenceable | SCardAbility.Flags.NonBaseAbility;
			if (values == null)
			{
				// Four slots are allocated, but only slot 0 is filled, with the guid of the card
				// the creature currently holds.
				values = new AbilityValue[4];
				values[0] = new AbilityValue((long)target.SCard.CardGuid.value);
			}

			// A new ability iid is generated on every call, even when the values are reused. The
			// card guid comes from the triggering ability, and the actor's iid is the source.
			return new SCardAbility(data, ability.CardGuid, null, flags, values,
				context.sactor.Iid, context.sgame.GenerateAbilityIid(flags, ability.Iid), context.sgame.AllPlayersRevealedFlags);
		}
	}
}
