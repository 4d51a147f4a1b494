/*
 * Base for scene objects that represent game entities. Subclasses supply IEntity, and this class
 * links a TargetableObject, plays effects with itself as source, and answers targeting questions
 * against the simulation SGame. AbilityCanTargetEntity looks up both this entity and the target by
 * Iid in SGame and sets the acting player. It then tries the library check, the graveyard check
 * and finally the ability's own trigger test on the target. EntityExtensions formats entity
 * collections as text and converts them to action targets or current simulation entities.
 */
using BrisaTec;
using BrisaTec.Util;

using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BrisaTec.Ccg {

	public abstract class Entity : MonoBehaviour {
		public abstract IEntity IEntity { get; }

		/// <summary>
		/// Must be called explicitly. It hands this Entity to a TargetableObject on the same
		/// GameObject when one exists.
		/// </summary>
		public void Init() {
			var targetableObject = gameObject.GetComponent<TargetableObject>();
			if (targetableObject != null) {
				targetableObject.Init(this);
			}
		}

		/// <summary>
		/// In every overload this entity is the effect source. This one returns the played FxRoot,
		/// the string overload loads by resource name, and the FxEntity overload takes a non-Entity
		/// target.
		/// </summary>
		public FxRoot PlayFxFromPrefab(FxRoot fxPrefab, Entity target = null,
				int intensity = 0) {
			return FxRoot.PlayFromPrefab(fxPrefab,
					new FxParams(this, target, intensity), null);
		}

		public void PlayFxFromPrefab(string fxName, Entity target = null,
				int intensity = 0) {
			FxRoot.PlayFromResource(fxName, new FxParams(this, target, intensity));
		}

		public void PlayFxFromPrefab(FxRoot fxPrefab, FxEntity target,
				int intensity = 0) {
			FxRoot.PlayFromPrefab(fxPrefab,
					new FxParams(this, target, intensity), null);
		}

		public bool AbilityCanTargetEntity(Player actingPlayer, int abilityIndex, IEntity target) {
			if (!XDebug.Verify(actingPlayer != null)) {
				return false;
			}

			SGame sgame = GameController.Instance.SGame;
			ISEntity card = sgame.GetEntity(IEntity.Iid);
			if (card == null) {
				return false;
			}

			int playerIdx = actingPlayer.Index;
			// This assignment to SGame.ActingPlayer is not reset before returning, so later
			// queries on sgame see this player as acting.
			sgame.ActingPlayer = playerIdx;

			ISEntity istarget = sgame.GetEntity(target.Iid);
			if (istarget == null) {
				// A target with no simulation entity becomes NullSEntity.Instance, so the
				// activation context below still gets a target object and a lane.
				istarget = NullSEntity.Instance;
			}

			SCardAbility[] abilities = card.Abilities.GetAbilities(card.CardData);
			// If the ability list is missing or the index is outside it, the answer is false and
			// Verify reports it.
			if (!XDebug.Verify(abilities != null) || !XDebug.Verify(abilities.IsValidIdx(abilityIndex))) {
				return false;
			}

			// Library and graveyard targets are containers: the zone counts as targetable when any
			// card inside qualifies.
			if (AbilityCanTargetCardInTargetLibrary(sgame, playerIdx, abilities, abilityIndex, istarget)) {
				return true;
			}
			if (AbilityCanTargetCardInTargetGraveyard(sgame, playerIdx, card, abilities, abilityIndex, istarget)) {
				return true;
			}
			// Fallback: the ability's trigger test with an Activate trigger on the target itself,
			// passing both the caster's and the target's lanes.
			return abilities[abilityIndex].IsTriggeredOnTarget(new SActivationContext(sgame, card,
					(TriggerSet)Trigger.Activate, istarget, new ACTargets(istarget), card.Lane, istarget.Lane, null));
		}

		protected bool AbilityCanTargetCardInTargetLibrary(SGame sgame, int player, SCardAbility[] abilities, int abilityIndex, ISEntity istarget) {
			TargetFlagSet targetFlags = abilities[abilityIndex].Data.targetFlags;
			if (targetFlags.HasAnyFlags(TargetFlagPreset.CardsInLibrary)) {
				SLibrary library = istarget as SLibrary;
				if (library != null && targetFlags.CanTargetRelation(sgame.GetRelation(player, library.GetPlayerIdx(sgame)))) {
					foreach (SLibCard libCard in library) {
						// Library cards are matched only by relation and card type, without
						// running the ability's trigger. Slots whose iid is IID.Invalid are
						// skipped.
						if (libCard.iid != IID.Invalid && targetFlags.CanTargetType(TargetZone.Library, libCard.Data.ActionTargetType)) {
							return true;
						}
					}
				}
			}
			return false;
		}

		protected bool AbilityCanTargetCardInTargetGraveyard(SGame sgame, int player, ISEntity sentity, SCardAbility[] abilities, int abilityIndex, ISEntity istarget) {
			TargetFlagSet targetFlags = abilities[abilityIndex].Data.targetFlags;
			if (targetFlags.HasAnyFlags(TargetFlagPreset.CardsInGraveyard)) {
				SGraveyard graveyard = istarget as SGraveyard;
				if (graveyard != null && targetFlags.CanTargetRelation(sgame.GetRelation(player, graveyard.GetPlayerIdx(sgame)))) {
					foreach (SCard graveyardCard in graveyard.Cards) {
						// Unlike the library check, each graveyard card is tested with the
						// ability's full trigger test as the target.
						if (abilities[abilityIndex].IsTriggeredOnTarget(new SActivationContext(sgame, sentity, (TriggerSet)Trigger.Activate, graveyardCard, null))) {
							return true;
						}
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Same pattern as the graveyard check, but the target must be an SPlayer, and each card in
		/// its hand is tried as the target.
		/// </summary>
		protected bool AbilityCanTargetCardInTargetHand(SGame sgame, int player, ISEntity sentity, SCardAbility[] abilities, int abilityIndex, ISEntity istarget) {
			TargetFlagSet targetFlags = abilities[abilityIndex].Data.targetFlags;
			if (targetFlags.HasAnyFlags(TargetFlagPreset.CardsInHand)) {
				SPlayer hand = istarget as SPlayer;
				if (hand != null && targetFlags.CanTargetRelation(sgame.GetRelation(player, hand.GetPlayerIdx(sgame)))) {
					foreach (SCard handCard in hand.hand) {
						if (abilities[abilityIndex].IsTriggeredOnTarget(new SActivationContext(sgame, sentity, (TriggerSet)Trigger.Activate, handCard, null))) {
							return true;
						}
					}
				}
			}
			return false;
		}

		public void ShowTargetingLines(Player caster, IEnumerable<ISEntity> targets) {
			if (targets == null) {
				return;
			}

			// The arrow colour depends on the relation between the front player and the caster,
			// not the target, so every arrow from one caster shares a colour.
			bool isFriendlyArrow = SceneSingleton<GameController>.Instance.GetRelation(SceneSingleton<GameController>.Instance.FrontPlayerIdx, caster.PlayerIdx).IsRelationFriendly();
			Color arrowColor = isFriendlyArrow ? GameDatabase.UiData.TargetingLineFriendly : GameDatabase.UiData.TargetingLineEnemy;
			foreach (ISEntity target in targets) {
				// Only the listed target types get arrows; any other type is skipped.
				switch (target.ActionTargetType) {
					case ActionTarget.Type.Card:
					case ActionTarget.Type.Creature:
					case ActionTarget.Type.Player:
					case ActionTarget.Type.LaneEnchantment:
					case ActionTarget.Type.PlayerModifier:
					case ActionTarget.Type.Brand: {
							Entity targetEntity = SceneSingleton<GameController>.Instance.TryGetObject<Entity>(target.Iid);
							// Targets that have no scene object are skipped without an arrow.
							if (targetEntity != null) {
								SceneSingleton<TargetingController>.Instance.CreateCastingArrow(arrowColor, IEntity, targetEntity.IEntity);
							}
							break;
						}
				}
			}
		}
	}

	internal static class EntityExtensions {
		public static string FormatEntitiesIids(this IEnumerable<IEntity> entities) {
			// A null collection gives "(none)", while an empty one gives an empty string from
			// Join.
			if (entities == null) {
				return "(none)";
			}

			List<string> iids = new List<string>();
			foreach (IEntity entity in entities) {
				iids.Add(entity.Iid.ToString());
			}
			return string.Join(", ", iids.ToArray());
		}

		public static string FormatEntitiesName(this IEnumerable<IEntity> entities) {
			if (entities == null) {
				return "(none)";
			}

			List<string> names = new List<string>();
			foreach (IEntity entity in entities) {
				names.Add(entity.Card.Name);
			}
			return string.Join(", ", names.ToArray());
		}

		public static ActionTarget[] ToActionTargetArray(this IEnumerable<IEntity> entities) {
			if (entities == null) {
				return null;
			}

			// Count() and the foreach each enumerate the sequence, so it must yield the same items
			// both times. Empty input gives a one-element array holding ActionTarget.None, and
			// null input gives null.
			int count = entities.Count();
			if (count == 0) {
				return new ActionTarget[] { ActionTarget.None };
			}

			ActionTarget[] actionTargets = new ActionTarget[count];
			int index = 0;
			foreach (IEntity entity in entities) {
				actionTargets[index++] = entity.BuildActionTarget();
			}
			return actionTargets;
		}

		public static ISEntity[] ToISEntityArray(this IEnumerable<ISEntity> entities) {
			if (entities == null) {
				return null;
			}

			// Each entity is looked up again in the current SGame by Iid. Ones no longer found are
			// dropped, so the result can be shorter than the input.
			List<ISEntity> result = new List<ISEntity>();
			SGame sgame = GameController.Instance.SGame;
			foreach (ISEntity entity in entities) {
				SEntity sentity = sgame.GetEntity<SEntity>(entity.Iid);
				if (sentity != null) {
					result.Add(sentity.ISEntity);
				}
			}
			return result.ToArray();
		}
	}
}
