using System;
using System.Collections.Generic;
using BrisaTec.Util;


namespace BrisaTec.Ccg
{


	/// <summary>
	/// Places a generated modifier card into a player's modifier slot, either stacking it onto a
	/// same-base stacking artifact already in that slot or destroying the occupant first.
	/// </summary>
	internal class GrantPlayerModifier : CardEffect
	{


		public override TargetFlagSet ValidTargetFlags { get { return TargetFlagPreset.AnyRelation | TargetFlag.PlayerModifierSlot; } }


		public override bool CanTarget(SActivationContext context, SCardAbility ability, int effectIndex, bool evaluateForTriggerScheduling)
		{
			// Validation runs the same path as activation with perform false, so every error check
			// here also gates targeting.
			return InternalActivate(ref context, ability, effectIndex, false).Error == null;
		}


		private ActivationResult InternalActivate(ref SActivationContext context, SCardAbility ability, int effectIndex, bool perform)
		{
			SPlayerModifierSlot sslot = context.STarget as SPlayerModifierSlot;
			if (sslot == null)
			{
				return new ActivationResult(ActivationResultType.Error, "simulate GrantPlayerModifier: invalid slot");
			}

			// The player is resolved through the slot itself, so the slot owner receives the card
			// whatever the acting player.
			SPlayer splayer = context.sgame.GetPlayer(sslot.GetPlayerIdx(context.sgame));
			if (splayer == null)
			{
				return new ActivationResult(ActivationResultType.Error, "simulate GrantPlayerModifier: invalid player");
			}

			// Slot index must lie in [0, PlayerModifiersMax); anything outside is rejected before
			// any lookup by index.
			if (sslot.SlotIndex < 0 || sslot.SlotIndex >= splayer.PlayerModifiersMax)
			{
				return new ActivationResult(ActivationResultType.Error, "simulate GrantPlayerModifier: invalid slot index");
			}

			GUID pmGuid = ability.Values[effectIndex].EvaluateGuid(ref context);
			if (!pmGuid.IsValid)
			{
				return new ActivationResult(ActivationResultType.Error, "simulate GrantPlayerModifier: invalid player modifier guid");
			}

			CardData pmCardData = CardDatabase.Instance.GetCardData(pmGuid);
			if (pmCardData == null)
			{
				return new ActivationResult(ActivationResultType.Error, "simulate GrantPlayerModifier: unknown player modifier");
			}

			// Grant single stacking artifact arg means mutable base and grant if artifact guid is the same as base guid 
			int slotIndex = sslot.SlotIndex;
			// Stacking applies only when the granted card carries the StackingArtifact flag;
			// otherwise the occupant is always destroyed.
			bool tryMutateStackingArtifact = pmCardData.EffectFlags.HasFlags(CardEffectFlag.StackingArtifact);
			GUID baseGuid = CardDatabase.Instance.GetBaseCard(pmGuid);

			// search overidable artifact
			if (tryMutateStackingArtifact)
			{
				// A same-base artifact in any other slot fails the whole grant, so at most one
				// stack of a given base exists per player.
				foreach (SPlayerModifier spm in splayer.PlayerModifiers)
				{
					// possible mutable artifact found
					if (spm != null && spm.BaseGuid == baseGuid)
					{
						// search successful if mutable artifact is at expected index
						if (spm.SlotIndex == slotIndex)
							break;

						// entire operation is invalid if stackable/mutable artifact exists somewhere else
						return new ActivationResult(ActivationResultType.Error, "simulate GrantPlayerModifier: invalid slot");
					}
				}
			}

			// check given slot and stackable/overridable conditions
			if (slotIndex >= 0)
			{
				// slotIndex was just copied from SlotIndex, so this check cannot fail at this
				// point.
				if (sslot.SlotIndex != slotIndex)
				{
					return new ActivationResult(ActivationResultType.Error, "simulate GrantPlayerModifier: unexpected slot");
				}
			}

			// Stealth reveal and presentation setup run for both validation and activation, before
			// any state changes.
			ActivationResult ret = InitializeAndTryRevealStealthAndPresent(context.sgame, context.sactor, ability, context.STarget, null, perform);

			if (perform)
			{
				SCard card = new SCard(context.sgame, pmGuid, splayer.Index, TargetZone.InPlay, 
					CardFlags.Generated, false, true);
				// The generated card is unburnable and revealed to all players as soon as it is
				// created.
				card.BurnState = BurnState.Unburnable;
				card.RevealAll(context.sgame);

				SPlayerModifier spm = null;
				List<SPlayerModifier.PlayerModifierToDestroy> destroyedPmData = null;
				bool hadAction = false;

				// check that player modifier slot we're trying to put player modifier is occupied
				SPlayerModifier occupyingPm = splayer.GetPlayerModifier(slotIndex);

				// for mutable artifact with base guid the same as player modifier guid mutate previous artifact instead of destroying it
				if (occupyingPm != null)  // if player modifier occupies this slot
				{
					// Mutation needs both the stacking flag and the occupant sharing the same base
					// guid; any other occupant is destroyed.
					tryMutateStackingArtifact = tryMutateStackingArtifact && occupyingPm.BaseGuid == baseGuid;

					// we've found overidable artifact - mutate it
					if (tryMutateStackingArtifact)
					{
						spm = new SPlayerModifier(context.sgame, card, slotIndex);
						// The previous modifier is kept as the sub-entity of the new one rather
						// than destroyed, and its HasAction carries over.
						spm.SubEntity = occupyingPm;
						// The slot is cleared before SetPlayerModifier so the new modifier goes
						// into an empty slot.
						splayer.PlayerModifiers[slotIndex] = null;
						splayer.SetPlayerModifier(context.sgame, spm, slotIndex);
						spm.HasAction = occupyingPm.HasAction;
					}
					else // destroy it
					{
						// destroy AbilityTarget.PlayerModifier action on occupying player modifier only if it hasn't already been started/targeted
						// and existing effect is not PlayerModifier action or effect that targets PlayerModifier
						// all other actions or effects should be interrupted 
						if (occupyingPm.ActionTargetType != ActionTarget.Type.PlayerModifier)
						{
							// hadAction is set only when the occupant's pending action does not
							// target a player modifier; such actions are interrupted on destroy.
							hadAction = true;
						}

						// Destroy data is collected here and replayed later by the presentation
						// sequence.
						string destroyPlayerModifierResult = GameSimulator.SimulateDestroyPlayerModifier(context.sgame, occupyingPm, hadAction, true, ref destroyedPmData);
						if (destroyPlayerModifierResult != null)
						{
							return new ActivationResult(ActivationResultType.Error, destroyPlayerModifierResult);
						}

						// after destroy redetermine free slot index for placing new player modifier
						slotIndex = splayer.GetOpenPlayerModifierSlotIndex();
					}
				}

				// Reached for an empty slot or after destroying the occupant; only the mutate path
				// has already placed the modifier.
				if (spm == null)
				{
					spm = new SPlayerModifier(context.sgame, card, slotIndex);
					splayer.SetPlayerModifier(context.sgame, spm, slotIndex);
				}

				using (Presentation p = Presentation.Build(context.sgame, "GrantArtifact.InternalActivate"))
				{
					// State is copied into locals so the deferred sequence lambdas capture values
					// as they are now, not later simulation state.
					if (context.sgame.IsPresentation)
					{
						IID playerModifierIid = spm.Iid;
						IID cardIid = card.Iid;
						int playerIndex = splayer.Index;
						BurnState burnState = card.BurnState;
						CardFlags cardFlags = card.Flags;
						uint revealed = card.revealed;
						uint revealedStealth = card.revealedStealth;

						// The destroy animation plays only when the occupant was actually
						// destroyed, never when it was stacked onto.
						if (occupyingPm != null && !tryMutateStackingArtifact)
						{
							PlayerModifier.SequenceDestroyPlayerModifier(context.sgame, playerIndex, destroyedPmData, hadAction, p, false);
						}

						// grant artifact animation time for existing artifacts removal
						float pmRemovalDelay = 0.1f;
						// Both blocks use 0.1s delays, so the card appears only after the removal
						// and add sequences.
						p.Block(cardIid, PresentationChannel.All, 0, pmRemovalDelay);
						p.Sequence(playerModifierIid, PresentationChannel.All, 0, pmRemovalDelay, () =>
						{
							bool validPlayerIdx = GameController.Instance.Players.IsValidIdx(playerIndex);
							if (XDebug.Verify(validPlayerIdx))
							{
								Player player = GameController.GetPlayer(playerIndex);
								if (XDebug.Verify(player!=null))
								{
									// The lambda checks the slot with the slot's original index,
									// while the add sequence uses slotIndex, which may have been
									// recomputed after a destroy.
									bool hasPmSlot = player.GetPlayerModifierSlot(sslot.SlotIndex) != null;
									if (XDebug.Verify(hasPmSlot))
									{
										BaseCard placed;

										if (pmCardData.UsePathCard)
										{
											placed = PathCard.Instantiate();
											if (XDebug.Verify(placed != null))
											{
												placed.Init(cardIid, pmCardData, playerIndex, cardFlags, true);
											}
										}
										else
										{
											Card newCard = Card.Instantiate(pmCardData);
											placed = newCard;
											if (XDebug.Verify(newCard!=null))
											{
												newCard.Init(cardIid, pmCardData, burnState, playerIndex, cardFlags, revealed, revealedStealth, false, true);
											}
										}

										if (XDebug.Verify(placed!=null))
										{
											placed.SetState(CardState.InPlay);
											placed.SetActive(false);
											placed.Setup(null);
										}
									}
								}
							}
						});
						PlayerModifier.SequenceAddPlayerModifier(playerModifierIid, cardIid, splayer, slotIndex, p);

						// play awaken fx once the add sequence has finished
						float pmCreateDelay = 0.1f;
						p.Block(cardIid, PresentationChannel.All, 0, pmCreateDelay);
						p.Sequence(playerModifierIid, 0, () =>
						{
							BaseCard baseCard = GameController.Instance.GetObject<BaseCard>(cardIid);
							PlayerModifier pm = GameController.Instance.GetObject<PlayerModifier>(playerModifierIid);
							if (XDebug.Verify(baseCard != null && pm != null))
							{
								FxUtil.Play(baseCard.CardData.AwakenFx, pm);
							}
						});

					}
				}
			}

			ret.Success = true;
			return ret;
		}


		public override ActivationResult Activate(ref SActivationContext context, SCardAbility ability, int effectIndex)
		{
			return InternalActivate(ref context, ability, effectIndex, true);
		}

	}


}
