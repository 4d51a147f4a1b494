/*
 * Changes the health of players and creatures, where harmOrHeal picks the mode: negative harms,
 * positive heals, and zero heals a creature to full. The instance methods evaluate the amount from
 * the ability and work out piercing, then pass everything to the static Activate; CanTarget calls
 * it with perform false to simulate without changing state. For each target, Activate adjusts the
 * amount for invulnerability, wards, damage reduction, frailty and tag immunity, then, when
 * performing, applies it, fires damage triggers and script events, and kills creatures left
 * without health.
 */
using System;
using System.Collections.Generic;

using BrisaTec;
using BrisaTec.Ccg;
using BrisaTec.Util;


namespace BrisaTec.Ccg
{


	public class HarmOrHealEffect : CardEffect
	{


		/// <summary>
		/// The sign picks the mode; the value 2 also turns off script events for player targets.
		/// </summary>
		private int harmOrHeal;
		/// <summary>
		/// Passed to ModifyHealth for players, and for creatures it gates the invulnerable and
		/// warded checks; when false, harm ignores both.
		/// </summary>
		private bool isDamage;


		public HarmOrHealEffect(int harmOrHeal, bool isDamage)
		{
			this.harmOrHeal = harmOrHeal;
			this.isDamage = isDamage;
		}


		public override TargetFlagSet ValidTargetFlags { get { return TargetFlagPreset.AnyBeing; } }


		private static bool IsHarm(int harmOrHeal)
		{
			return harmOrHeal < 0;
		}


		private static bool IsHeal(int harmOrHeal)
		{
			return harmOrHeal > 0;
		}


		private static bool IsHealAll(int harmOrHeal)
		{
			return harmOrHeal == 0;
		}


		private static bool IsHealOrHealAll(int harmOrHeal)
		{
			return IsHeal(harmOrHeal) || IsHealAll(harmOrHeal);
		}


		/// <summary>
		/// Only the player branch checks this; damage to a creature always fires its script events.
		/// </summary>
		private static bool TriggerScriptEvent(int harmOrHeal)
		{
			return harmOrHeal != 2;
		}


		public override bool CanTarget(SActivationContext context, SCardAbility ability, int effectIndex, bool evaluateForTriggerScheduling)
		{
			return InternalActivate(ref context, ability, effectIndex, false).Error == null;
		}


		private ActivationResult InternalActivate(ref SActivationContext context, SCardAbility ability, int effectIndex, bool perform)
		{
			// Heal-all needs no amount, so the ability value is not evaluated and the delta stays
			// 0.
			int healthDelta = 0;
			if (harmOrHeal != 0)
			{
				healthDelta = ability.Values[effectIndex].EvaluateInteger(ref context);
			}

			// Piercing comes from the ability's own flags or from an actor that carries the
			// piercing flag.
			bool piercing = ability.Data.effectFlags.HasFlags(CardEffectFlag.Piercing)
				|| (context.sactor != null && context.sactor.HasEffectFlag(CardEffectFlag.Piercing));

			return Activate(
				context.sgame, 
				context.ActingPlayer, 
				context.sactor, 
				Algorithm.ToList(context.GetTargets()), 
				healthDelta, 
				harmOrHeal, 
				piercing, 
				isDamage, 
				ability.revealedStealth, 
				perform);
		}


		public override ActivationResult Activate(ref SActivationContext context, SCardAbility ability, int effectIndex)
		{
			return InternalActivate(ref context, ability, effectIndex, true);
		}


		// Simulate abilities
		public static ActivationResult Activate(
			SGame sgame,
			SPlayer activatingPlayer,
			ISEntity sactor,
			IEnumerable<ISEntity> stargets,
			int healthDelta,
			int harmOrHeal,
			bool piercing, 
			bool isDamage,
			uint abilityRevealedStealth,
			bool perform)
		{
			// Only checks that one target exists; NullSEntity entries count here but are skipped
			// in the loop.
			if (!stargets.GetEnumerator().MoveNext())
			{
				return new ActivationResult(ActivationResultType.Error, "simulate HarmOrHealEffect: no targets");
			}

			// Harm amounts arrive positive and are negated, so from here damage is a negative
			// delta.
			if (IsHarm(harmOrHeal))
			{
				healthDelta = -healthDelta;
			}

			// Each target starts again from this full amount, because the steps below shrink
			// healthDelta for the current target.
			int maxHealthDelta = healthDelta;

			using (Presentation pres = Presentation.Build(sgame, "HarmOrHealEffect"))
			{
				// The result loses NoTargets only when some target's health changes; Zero,
				// Destroyed, Invulnerable and Warded record why targets were passed over.
				ActivationResult ret = new ActivationResult(ActivationResultType.NoTargets);
				InitializeActivationResultStealth(ref ret, sactor, abilityRevealedStealth);

				foreach (ISEntity starget in stargets)
				{
					healthDelta = maxHealthDelta;
					if (starget != NullSEntity.Instance)
					{
						TryRevealStealthAndPresent(ref ret, sgame, sactor, starget, pres, perform);
						if (starget.ActionTargetType == ActionTarget.Type.Player)
						{
							if (IsHealAll(harmOrHeal))
							{
								// An error return here drops the remaining targets and the result,
								// even though earlier targets may already have been changed when
								// perform is true.
								return new ActivationResult(ActivationResultType.Error, "simulate HarmOrHealEffect: can't healAll player");
							}

							SPlayer target = starget as SPlayer;
							if (target == null)
							{
								return new ActivationResult(ActivationResultType.Error, "simulate HarmOrHealEffect: invalid target player");
							}
							else if (healthDelta == 0)
							{
								ret.Zero = true;
							}
							else
							{
								if (perform)
								{
									bool triggerScriptEvent = TriggerScriptEvent(harmOrHeal);
									int playerHealthDelta = healthDelta;
									// ModifyHealth can adjust the delta through the ref argument;
									// triggers and events use the adjusted value and fire only
									// when it ends up negative.
									target.ModifyHealth(sgame, sactor, ref playerHealthDelta, isDamage, triggerScriptEvent); 

									if (IsHarm(playerHealthDelta))
									{
										IDictionary<string, object> dealDamageValueStore = EvalValueStore.Create();
										dealDamageValueStore.Add("DamageDealt", -playerHealthDelta);

										IDictionary<string, object> takeDamageValueStore = EvalValueStore.Create();
										takeDamageValueStore.Add("DamageTaken", -playerHealthDelta);

										// DealDamage runs with the actor as source and the player
										// as target, then TakeDamage runs on the player with no
										// target; each value store holds the damage as a positive
										// number.
										SActivationContext dealDamageActivationContext = new SActivationContext(sgame, sactor, Trigger.DealDamage, target, dealDamageValueStore);
										SActivationContext takeDamageActivationContext = new SActivationContext(sgame, target, Trigger.TakeDamage, NullSEntity.Instance, takeDamageValueStore);

										// Simulate
										SAbilities.TriggerAbilities(dealDamageActivationContext);
										SAbilities.TriggerAbilities(takeDamageActivationContext);

										if (triggerScriptEvent)
										{
											ScenarioScript.FireEvent(GameScriptContext.TakeDamage(sgame, starget, -playerHealthDelta, pres));
											ScenarioScript.FireEvent(GameScriptContext.DealDamage(sgame, activatingPlayer, starget, -playerHealthDelta, pres));
										}
									}
								}

								ret.NoTargets = false;
								ret.Success = true;
							}
						}
						else if (starget.ActionTargetType == ActionTarget.Type.Creature)
						{
							SCreature creature = starget as SCreature;
							if (creature == null)
							{
								return new ActivationResult(ActivationResultType.CantTarget, "simulate HarmOrHealEffect: invalid target creature");
							}

							// A creature that is already dead is left alone and only marks the
							// result Destroyed.
							if (!creature.IsAlive)
							{
								ret.Destroyed = true;
							}
							else
							{
								if (IsHarm(harmOrHeal) && perform)
								{
									creature.TryRevealStealthAndPresent(sgame, pres);
								}

								if (isDamage && IsHarm(harmOrHeal)
									&& creature.HasEffectFlag(CardEffectFlag.Invulnerable))
								{
									ret.Invulnerable = true;
								}
								else if (IsHealOrHealAll(harmOrHeal) && !creature.CanBeHealed)
								{
									// For heal-all the delta is still 0 here, so the cannot-heal
									// feedback plays only for a positive heal.
									if (healthDelta > 0 && perform)
									{
										creature.CantHealEffect(sgame);
									}
									ret.Zero = true;
								}
								else
								{
									int thickSkinnedValue = 0;

									if (IsHealAll(harmOrHeal))
									{
										// Heals exactly the missing health: max 10, current 4
										// gives 6; a current above max gives 0.
										healthDelta = XMath.Max(0, creature.MaxHealth - creature.CurHealth);
									}
									else if (IsHarm(harmOrHeal))
									{
										if (!creature.IsAlive)
										{
											continue;
										}

										if (healthDelta == 0)
										{
											ret.Zero = true;
											continue;
										}

										// A ward blocks the whole hit; with perform it also plays
										// the ward effect.
										if (isDamage && creature.HasEffectFlag(CardEffectFlag.Warded))
										{
											if (perform)
												creature.WardEffect(sgame);
											ret.Warded = true;
											continue;
										}

										// Damage 5 is delta -5. Reduction 2, frailty 0:
										// thickSkinnedValue 2, delta -3. Reduction 0, frailty 3:
										// thickSkinnedValue -3, delta -8. Reduction 7:
										// thickSkinnedValue 5, delta 0, marked Zero. Piercing
										// drops reduction but frailty still applies.
										int damageReducedBy = piercing ? 0 : creature.GetCachedValue(EffectCache.DamageReduction);
										damageReducedBy -= creature.GetCachedValue(EffectCache.Frailty);

										thickSkinnedValue += XMath.Min(-healthDelta, damageReducedBy);
										healthDelta = XMath.Min(0, healthDelta + thickSkinnedValue);

										if (healthDelta < 0)
										{
											// If any tag on the acting card is in the creature's
											// immunity set, all remaining damage is absorbed and
											// added to thickSkinnedValue.
											HashSet<string> damageImmunityFromTags = creature.DamageImmunityFromTags;

											if ((damageImmunityFromTags != null)
												&& sactor != null
												&& sactor.HasCard
												&& sactor.SCard.Tags != null
												&& damageImmunityFromTags.Overlaps(sactor.SCard.Tags))
											{
												thickSkinnedValue += -healthDelta;
												healthDelta = 0;
											}
										}
									}
									else
									{
										// A plain heal is capped at missing health: max 10,
										// current 7, heal 5 gives 3; a negative evaluated heal
										// becomes 0.
										healthDelta = XMath.Clamp(healthDelta, 0, creature.MaxHealth - creature.CurHealth);
									}

									if (healthDelta == 0)
									{
										ret.Zero = true;
									}
									else
									{
										if (perform)
										{
											if (healthDelta != 0)
											{
												creature.HealthModify(sgame, healthDelta);
											}

											if (IsHarm(harmOrHeal))
											{
												IDictionary<string, object> dealDamageValueStore = EvalValueStore.Create();
												dealDamageValueStore.Add("DamageDealt", -healthDelta);

												IDictionary<string, object> takeDamageValueStore = EvalValueStore.Create();
												takeDamageValueStore.Add("DamageTaken", -healthDelta);

												SActivationContext dealDamageActivationContext = new SActivationContext(sgame, sactor, Trigger.DealDamage, creature, dealDamageValueStore);
												SActivationContext takeDamageActivationContext = new SActivationContext(sgame, creature, Trigger.TakeDamage, NullSEntity.Instance, takeDamageValueStore);

												// Simulate
												SAbilities.TriggerAbilities(dealDamageActivationContext);
												SAbilities.TriggerAbilities(takeDamageActivationContext);

												ScenarioScript.FireEvent(GameScriptContext.TakeDamage(sgame, starget, -healthDelta, pres));
												ScenarioScript.FireEvent(GameScriptContext.DealDamage(sgame, activatingPlayer, starget, -healthDelta, pres));

												// The thick-skinned effect shows only when reduction
												// or immunity absorbed damage, the creature survived
												// and a presentation is running; when frailty
												// outweighs reduction the value is negative and
												// nothing shows.
												if (creature.IsAlive && thickSkinnedValue > 0 && sgame.IsPresentation)
												{
													creature.SequenceFx("ThickSkinned", 
														GlobalSingleton<GameDatabase>.Instance.prefabs.ThickSkinnedFx,
														PresentationChannel.Property);
												}
											}

											if (healthDelta != 0)
											{
												creature.SequenceHealthUpdate(sgame, true);
											}

											if (!creature.IsAlive)
											{
												// Killing uses its own presentation, moved later by
												// the death delay so the death plays after the
												// damage shown above; a kill error returns at once.
												using (Presentation pres2 = Presentation.Build(sgame, "HarmOrHealEffect - Kill"))
												{
													float thisDeathFlashDuration = GlobalSingleton<GameDatabase>.Instance.uiData.CreatureDeathRemovalDelaySec;

													// wait for rush smoke overlays to fade out before death animation/particle emission
													pres2.IncrementCurrentTime(thisDeathFlashDuration);
													string responseKill = GameSimulator.KillCreature(sgame, creature);
													if (responseKill != null)
														return new ActivationResult(ActivationResultType.Error, responseKill);
												}
											}
										}

										ret.NoTargets = false;
										ret.Success = true;
									}
								}
							}
						}
						else
						{
							// Any target that is neither a player nor a creature ends the call
							// with an error.
							return new ActivationResult(ActivationResultType.Error, "simulate HarmOrHealEffect: invalid target type");
						}
					}
				}
			
				return ret;
			}
		}


	}


}
