/*
 * Builds one clickable tile in a visual action history. Init stores a private clone of the game
 * state with the acting player, entity and action, picks card art (or generic stealth art when the
 * actor stays hidden after the action), and sets the bar, icon and toggle visuals. Pointer events
 * are forwarded to the owning VisualHistory. The Text caption and the target and defender queries
 * read that stored pre-action state, and several of them apply the action to a further clone
 * through GameSimulator to compare before and after. Init must run first: until then sgame is null
 * and most queries return null or an empty caption.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using BrisaTec;
using BrisaTec.Util;
using BrisaTec.Ccg;

namespace BrisaTec.Ccg {
public class VisualHistoryTile : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler {

	public UnityEngine.UI.Image Bar;
	public UnityEngine.UI.Image Icon;
	public UnityEngine.UI.RawImage Art;
	/// <summary>
	/// Switched on as the last step of a successful Init.
	/// </summary>
	public LerpToggleBase Lerp;
	public GameAction    Action { get; set; }
	/// <summary>
	/// Rebuilt on every read; when SimulateAction is set, each read clones the game and applies the
	/// action again.
	/// </summary>
	public string        Text { get { return generateCaption(); } }
	public SGame         SGame { get { return sgame; } private set { sgame = value; } }
	/// <summary>
	/// Kept out of serialization; it only ever holds the clone made in Init.
	/// </summary>
	[NonSerialized]
	private SGame        sgame;
	public ISEntity      SActor { get; private set; }
	public int           PlayerIdx { get; private set; }
	public bool          HasTarget { get { return Action.TargetCount > 0; } }
	public bool          SimulateAction { get; private set; }
	/// <summary>
	/// Prefers the entity handed to Init; otherwise resolves the action's actor id in the stored
	/// game, and gives null when there is no game yet or the id is invalid.
	/// </summary>
	public ISEntity      Actor { get {
		if (SActor != null) {
			return SActor;
		}

		if (sgame == null || Action.actor.iid == IID.Invalid) {
			return null;
		}

		ISEntity actor = sgame.GetEntity(Action.actor.iid);
		XDebug.Verify(actor != null);
		return actor;
	} }
	private VisualHistory visualHistory;
	/// <summary>
	/// Only the first of the action's targets is resolved, from the stored pre-action state.
	/// </summary>
	public ISEntity      Target {
		get {
			if (!XDebug.Verify(sgame != null && Action.TargetCount > 0)) {
				return null;
			}

			ISEntity targetEntity = sgame.GetEntity(Action.targets[0].iid);
			XDebug.Verify(targetEntity != null);
			return targetEntity;
		}
	}

	/// <summary>
	/// Recomputed on each read, so every read may run a full simulation.
	/// </summary>
	private bool isSActorPostRevealedStealthToLocalPlayer { get { return getIsSActorPostRevealedStealthToLocalPlayer(SimulateAction, SGame, PlayerIdx, Action, Actor); } }

	/// <summary>
	/// Without simulation the actor always counts as revealed. With it, the actor's entity is
	/// fetched from a clone before the action is applied and checked afterwards. A missing entity
	/// or one without a card also counts as revealed, so stealth art and names are used only when a
	/// card is known to stay concealed.
	/// </summary>
	private static bool getIsSActorPostRevealedStealthToLocalPlayer(bool simulateAction, SGame sgame, int playerIdx, GameAction action, ISEntity actor) {
		if (!simulateAction) {
			return true;
		}

		// Simulating on a clone leaves the caller's game untouched.
		SGame clone = sgame.Clone();
		// - We need to get a specific card from the clone that we will check for stealth.
		// - To get the right card we need to get it before applying the action.
		// - Once we have it, we do an apply action and then check the revealed stealth.
		ISEntity sentity = clone.GetEntity(actor.Iid);
		GameSimulator.ApplyAction(clone, playerIdx, action);
		// The error string from ApplyAction is ignored here; the check runs on whatever state the
		// clone reached.
		return sentity == null || sentity.SCard == null || Player.IsRevealedToLocalPlayer(sentity.SCard.revealedStealth);
	}

	/// <summary>
	/// Returns false when any required piece is missing. The stored fields are assigned before the
	/// checks, so a failed Init can still leave them set. They must be set before Actor and the
	/// stealth check are read, because both read these fields.
	/// </summary>
	public bool Init(VisualHistory visualHistory, SGame sgame, ISEntity sactor, int playerIdx, Sprite bar, Sprite icon, GameAction action, bool simulateAction) {
		if (!XDebug.Verify(sgame != null)) {
			return false;
		}

		this.visualHistory = visualHistory;
		PlayerIdx = playerIdx;
		// The tile keeps its own snapshot, so later changes to the live game do not alter what it
		// shows.
		SGame = sgame.Clone();
		SGame.IsPopulateOnReload = false;
		SActor = sactor;
		Action = action;
		SimulateAction = simulateAction;

		ISEntity actor = Actor ?? sactor;
		if (actor == null) {
			return false;
		}

		if (!XDebug.Verify(Art != null)) {
			return false;
		}

		// A concealed actor shows the shared stealth creature art instead of its own card.
		CardData cardData = isSActorPostRevealedStealthToLocalPlayer ? CardDatabase.Instance.GetCardData(actor.CardGuid) : CardDatabase.Instance.StealthCreatureCardData;

		if (!XDebug.Verify(cardData != null)) {
			return false;
		}

		// Falls back to the square framing when the mini is invalid; for example, a card with only
		// a square framing uses that square. If both are invalid, Init fails.
		GUID framing = cardData.mini != GUID.Invalid ? cardData.mini : cardData.square;
		if (!XDebug.Verify(framing.IsValid)) {
			XDebug.LogWarning("Failed to find mini or square framing for {0}", cardData);
			return false;
		}

		Texture2D cardArt = CardUtil.LoadTexture(framing);
		Art.texture = cardArt;
		Art.uvRect = ArtDatabase.Instance.GetUVRect(framing, cardArt, 1, false);

		if (XDebug.Verify(Icon != null)) {
			// A null icon hides the icon object instead of leaving the previous sprite visible.
			if (icon != null) {
				Icon.SetGameObjectActive(true);
				Icon.sprite = icon;
			} else {
				Icon.SetGameObjectActive(false);
			}
		}

		if (XDebug.Verify(Bar != null)) {
			Bar.sprite = bar;
		}

		if (XDebug.Verify(Lerp != null)) {
			Lerp.IsOn = true;
		}
		return true;
	}

	/// <summary>
	/// Places the tile horizontally inside its parent; y and z are always reset to 0.
	/// </summary>
	public void SetPosition(float x) {
		RectTransform rectTransform = GetComponent<RectTransform>();
		if (XDebug.Verify(rectTransform != null)) {
			rectTransform.anchoredPosition = new Vector3(x, 0, 0);
		}
	}

	public void OnPointerEnter(PointerEventData eventData) {
		if (XDebug.Verify(visualHistory != null)) {
			visualHistory.OnPointerEnter(this);
		}
	}

	public void OnPointerExit(PointerEventData eventData) {
		// Unlike enter and click, exit is dropped while the game is not valid.
		if (!GameController.IsGameValid) {
			return;
		}

		if (XDebug.Verify(visualHistory != null)) {
			visualHistory.OnPointerExit(this);
		}
	}

	public void OnPointerClick(PointerEventData eventData) {
		if (XDebug.Verify(visualHistory != null)) {
			visualHistory.OnPointerClick(this);
		}
	}

	// Returns the spell's target if and only if there is a valid one
	public ISEntity GetSpellTarget() {
		// Pillage is accepted alongside the two cast types, and the card is read from the stored
		// pre-action state.
		if (!XDebug.Verify(sgame != null && (Action.type == GameAction.Type.CastSpell || Action.type == GameAction.Type.CastSpellOutOfTurn || Action.type == GameAction.Type.Pillage))) {
			return null;
		}

		SCard scard = sgame.GetEntity<SCard>(Action.actor.iid);
		if (!XDebug.Verify(scard != null && scard.HasCard)) {
			return null;
		}

		Trigger trigger;
		if (!scard.CardData.TryGetCastSpellOrItemTrigger(out trigger)) {
			return null;
		}

		CardAbilityData abilityData = SAbilities.GetFirstAbilityWithTrigger(scard, trigger);
		if (!XDebug.Verify(abilityData != null)) {
			return null;
		}

		// Only abilities using the cast_avo history format with at least one target report a
		// target; any other spell returns null.
		if (abilityData.HistoryFormat != HistoryFormat.cast_avo || Action.TargetCount <= 0) {
			return null;
		}

		return sgame.GetEntity(Action.Target.iid);
	}

	/// <summary>
	/// isEnergyAction is set from the ability's cost before the format checks. A later null return
	/// can therefore still report true, while failures before that point leave it false.
	/// </summary>
	public ISEntity GetActivateAbilityTarget(out bool isEnergyAction) {
		isEnergyAction = false;

		if (!XDebug.Verify(sgame != null && (Action.type == GameAction.Type.ActivateAbility || Action.type == GameAction.Type.ActivateTriggeredAbility))) {
			return null;
		}

		// Falls back to the entity given to Init when the actor is no longer found in the stored
		// state.
		ISEntity entity = sgame.GetEntity(Action.actor.iid) ?? SActor;
		if (!XDebug.Verify(entity != null)) {
			return null;
		}

		SCardAbility[] abilities = entity.Abilities.GetAbilities(entity.CardData);
		// value0 is used as the index of the activated ability within the card's ability array.
		if (!XDebug.Verify(abilities != null && Action.value0 < abilities.Length)) {
			return null;
		}

		var sabililty = abilities[Action.value0];
		if (!XDebug.Verify(sabililty != null)) {
			return null;
		}
		CardAbilityData abilityData = abilities[Action.value0].Data;
		if (!XDebug.Verify(abilityData != null)) {
			return null;
		}

		var cost = sabililty.Cost;
		if(sabililty.Cost != null) {
			if (cost.costEnergyAction || cost.costEnergy != 0) {
				isEnergyAction = true;
			}
		}

		// Only the act_avo and act_ao formats expose a target; their local_* variants do not.
		if (abilityData.HistoryFormat != HistoryFormat.act_avo
			&& abilityData.HistoryFormat != HistoryFormat.act_ao) {
			return null;
		}

		if (Action.TargetCount <= 0) {
			return null;
		}

		var entityFlag = sgame.GetEntity(Action.Target.iid);
		// A missing entity hits the default branch through the null-conditional. Kinds not listed,
		// such as Lane or LibraryCard, are discarded, so the method returns null for them.
		switch (entityFlag?.ActionTargetType) {
			case ActionTarget.Type.Card:
			case ActionTarget.Type.Creature:
			case ActionTarget.Type.LaneEnchantment:
			case ActionTarget.Type.Player:
			case ActionTarget.Type.PlayerModifier:
			case ActionTarget.Type.Brand:
				break;
			default:
				entityFlag = null;
				break;
		}

		return entityFlag;
	}

	/// <summary>
	/// Returns null rather than an empty list when nobody defends.
	/// </summary>
	public List<ISEntity> GetAttackDefenders() {
		if (!XDebug.Verify(sgame != null && Action.type == GameAction.Type.Attack)) {
			return null;
		}

		SCreature attacker = sgame.GetEntity<SCreature>(Action.actor.iid);
		if (!XDebug.Verify(attacker != null && attacker.HasCard)) {
			return null;
		}

		List<ISEntity> defenders = null;
		if (attacker.HasEffectFlag(CardEffectFlag.TridentAttack)) {
			// The team opposing PlayerIdx holds the lanes that are scanned for defenders.
			STeam attackerTeam = sgame.GetOpposingTeamFromPlayerIndex(PlayerIdx);
			if (!XDebug.Verify(attackerTeam != null)) {
				return null;
			}

			// Covers the attacker's lane and both neighbours; an attacker in lane 2 checks lanes
			// 1, 2 and 3, while lane 0 checks -1, 0 and 1, and -1 is skipped by IsValidIdx.
			for (int laneIdx = attacker.Lane - 1; laneIdx < attacker.Lane + 2; ++laneIdx) {
				if (attackerTeam.lanes.IsValidIdx(laneIdx)) {
					SCreature defender = attackerTeam.GetCreatureFromLane(laneIdx);
					if (defender != null) {
						// The list is created only on the first add, so it stays null when no
						// defender is found.
						XList.GetAndCreateIfNull(ref defenders).Add(defender);
					}
				}
			}
			addDefendingPlayer(attacker, ref defenders);
		} else {
			// A normal attack uses the first target. When that target is not a player, the
			// defending player is added only if the attack changes their health.
			ISEntity defender = sgame.GetEntity(Action.Target.iid);
			if (defender != null) {
				XList.GetAndCreateIfNull(ref defenders).Add(defender);

				if (defender.ActionTargetType != ActionTarget.Type.Player) {
					addDefendingPlayer(attacker, ref defenders);
				}
			}
		}

		return defenders?.Count > 0 ? defenders : null;
	}

	/// <summary>
	/// Adds the opposite player's pre-action entity only when simulating the action changes their
	/// CurHealth; for example, 20 before and 17 after adds the player, while 20 and 20 adds
	/// nothing. A failed simulation adds nothing.
	/// </summary>
	private void addDefendingPlayer(SCreature attacker, ref List<ISEntity> defenders) {
		SGame sgame = this.SGame;
		SGame result = GetResultingGame();
		if (!XDebug.Verify(sgame != null && result != null)) {
			return;
		}

		SPlayer defender = sgame.GetOppositePlayer(PlayerIdx);
		SPlayer resultDefender = result.GetOppositePlayer(PlayerIdx);
		if (!XDebug.Verify(defender != null && resultDefender != null)) {
			return;
		}

		if (defender.CurHealth != resultDefender.CurHealth) {
			XList.GetAndCreateIfNull(ref defenders).Add(defender);
		}
	}

	/// <summary>
	/// Each call applies the action to a fresh clone. A non-null string from ApplyAction is treated
	/// as failure and yields null.
	/// </summary>
	public SGame GetResultingGame() {
		if (sgame == null) {
			return null;
		}

		SGame result = sgame.Clone();
		if (GameSimulator.ApplyAction(result, PlayerIdx, Action) != null) {
			return null;
		}
		return result;
	}


	private string generateCaption() {
		return GenerateCaption(SimulateAction, sgame, PlayerIdx, Action, Actor);
	}

	/// <summary>
	/// Static so captions can be built without a tile. Any failed check, or an action type with no
	/// case, returns the empty string. actor is used only for the stealth check in the play cases
	/// and by the Event case.
	/// </summary>
	public static string GenerateCaption(bool simulateAction, SGame sgame, int playerIdx, GameAction action, ISEntity actor) {
		string caption = "";
		if (!XDebug.Verify(sgame != null)) {
			return caption;
		}

		SPlayer player = sgame.GetPlayer(playerIdx);
		if (!XDebug.Verify(player != null)) {
			return caption;
		}

		switch (action.type) {
			case GameAction.Type.Burn:
				// The card is looked up through the acting player, not the whole game.
				SCard scard = player.GetCardFromIid(sgame, action.actor.iid);
				if (!XDebug.Verify(scard != null && scard.HasCard)) {
					return caption;
				}

				caption = Localization.GetFormatted("Burn_AV", player.Name, Localization.Get(scard.Name));
				break;
			case GameAction.Type.CastSpell:
			case GameAction.Type.CastSpellOutOfTurn:
				scard = player.GetCardFromIid(sgame, action.actor.iid);
				if (!XDebug.Verify(scard != null && scard.HasCard)) {
					return caption;
				}

				Trigger trigger;
				if (!scard.CardData.TryGetCastSpellOrItemTrigger(out trigger)) {
					return caption;
				}

				CardAbilityData abilityData = SAbilities.GetFirstAbilityWithTrigger(scard, trigger);
				if (!XDebug.Verify(abilityData != null)) {
					return caption;
				}

				string cardName = Localization.Get(scard.Name);

				if (abilityData.HistoryFormat == HistoryFormat.cast_avo && action.TargetCount > 0) {
					// Only the target is named here, so its name is at index 0.
					string target = getDisplayNames(simulateAction, sgame, playerIdx, action, action.Target)[0];
					caption = Localization.GetFormatted("Cast_AVO", player.Name, cardName, target);
				} else {
					caption = Localization.GetFormatted("Cast_AV", player.Name, cardName);
				}
				break;
			case GameAction.Type.CastArtifact:
			case GameAction.Type.Summon:
			case GameAction.Type.EnchantLane:
			case GameAction.Type.CastArtifactOutOfTurn:
			case GameAction.Type.SummonOutOfTurn:
			case GameAction.Type.EnchantLaneOutOfTurn:
				scard = player.GetCardFromIid(sgame, action.actor.iid);
				if (!XDebug.Verify(scard != null)) {
					return caption;
				}

				string cardNamePlay = scard.Name;
				// A play whose actor stays concealed after the action is captioned with the
				// stealth card's name.
				if (!getIsSActorPostRevealedStealthToLocalPlayer(simulateAction, sgame, playerIdx, action, actor)) {
					cardNamePlay = CardDatabase.Instance.StealthCreatureCardData.name;
				}

				caption = Localization.GetFormatted("Play_AV", player.Name, Localization.Get(cardNamePlay));
				break;
			case GameAction.Type.Attack:
				// Index 0 holds the attacker's name and index 1 the target's, in the order the
				// targets are passed.
				List<string> attackerNames = getDisplayNames(simulateAction, sgame, playerIdx, action, action.actor, action.Target);
				SCreature attackerCard = sgame.GetEntity<SCreature>(action.actor.iid);
				if (attackerNames[0] == null || !XDebug.Verify(attackerCard != null && attackerCard.HasCard)) {
					return caption;
				}

				// If the card is a trident, we generate a different caption
				if (attackerCard.HasEffectFlag(CardEffectFlag.TridentAttack)) {
					caption = Localization.GetFormatted("Attack_AV", attackerNames[0]);
				} else {
					caption = Localization.GetFormatted("Attack_AVO", attackerNames[0], attackerNames[1]);
				}
				break;
			case GameAction.Type.ActivateAbility:
			case GameAction.Type.ActivateTriggeredAbility:
				ISEntity actorEntity = sgame.GetEntity(action.actor.iid);
				if (actorEntity == null || !XDebug.Verify(actorEntity.HasCard)) {
					return caption;
				}

				SCardAbility[] abilities = actorEntity.Abilities.GetAbilities(actorEntity.CardData);
				HistoryFormat historyFormat = HistoryFormat.none;
				// An out-of-range ability index leaves the format at none, which logs a warning
				// and falls through to the Activate_AV key.
				if (action.value0 < abilities.Length) {
					CardAbilityData abilityDataActor = abilities[action.value0].Data;
					if (XDebug.Verify(abilityDataActor != null)) {
						historyFormat = abilityDataActor.HistoryFormat;
					}
				}

				switch(historyFormat) {
					case HistoryFormat.local_act_avo:
					case HistoryFormat.local_act_av:
					case HistoryFormat.local_act_ao:
					case HistoryFormat.local_act_ult:
						// local_* formats get a caption only for a player who is not a spectator,
						// and then only in a replay or when the acting player is not hostile to
						// the local player; otherwise the caption stays empty.
						int localPlayerIdx = GameController.Instance.LocalPlayer.Index;
						Relation relation = GameController.Instance.GetRelation(localPlayerIdx, playerIdx);
						if (!GameController.Instance.IsSpectator && (GameController.Instance.IsReplay || !relation.IsRelationHostile())) {
							break;
						}
						return caption;

					case HistoryFormat.act_avo:
					case HistoryFormat.act_av:
					case HistoryFormat.act_ao:
					case HistoryFormat.act_ult:
					case HistoryFormat.discard_voa:
						break;
					default:
						// An unexpected format is only logged; a caption is still built with the
						// default key.
						XDebug.LogWarning("Invalid format type: {0}. Expected act_av, act_avo, act_ult, act_ao or local_* variants", historyFormat);
						break;
				}

				List<string> actorNames = getDisplayNames(simulateAction, sgame, playerIdx, action, action.actor, action.Target);
				string formatItem = "Activate_AV";
				// The target-bearing keys need a target name. An act_avo ability whose target name
				// is null keeps Activate_AV.
				if (historyFormat == HistoryFormat.act_avo || historyFormat == HistoryFormat.local_act_avo) {
					if (actorNames[1] != null) {
						formatItem = "Activate_AVO";
					}
				} else if (historyFormat == HistoryFormat.act_ao || historyFormat == HistoryFormat.local_act_ao) {
					if (actorNames[1] != null) {
						formatItem = "Activate_AO";
					}
				} else if (historyFormat == HistoryFormat.act_ult || historyFormat == HistoryFormat.local_act_ult) {
					formatItem = "Activate_ULT";
				} else if (historyFormat == HistoryFormat.discard_voa && actorNames[1] != null) {
					formatItem = "Discard_VOA";
				}

				// Both names are passed whichever key was chosen, even when the second is null or
				// empty.
				caption = Localization.GetFormatted(formatItem, player.Name, actorNames[0], actorNames[1]);
				break;
			case GameAction.Type.Move:
				SCreature moveCreature = sgame.GetEntity<SCreature>(action.actor.iid);
				List<string> moveActorNames = getDisplayNames(simulateAction, sgame, playerIdx, action, action.actor);
				if (!XDebug.Verify(moveCreature != null && moveCreature.HasCard && moveActorNames[0] != null)) {
					return caption;
				}

				caption = Localization.GetFormatted("Move_AV", moveActorNames[0]);
				break;
			case GameAction.Type.SwapMove:
				SCreature swapCreature = sgame.GetEntity<SCreature>(action.actor.iid);
				List<string> swapActorNames = getDisplayNames(simulateAction, sgame, playerIdx, action, action.actor, action.Target);
				// A swap needs exactly one target and names for both creatures.
				if (!XDebug.Verify(swapCreature != null && swapCreature.HasCard && action.TargetCount == 1 && swapActorNames[0] != null && swapActorNames[1] != null)) {
					return caption;
				}

				caption = Localization.GetFormatted("Swap_AVO", swapActorNames[0], swapActorNames[1]);
				break;
			case GameAction.Type.Event:
				// Only the depletion card's event is captioned, and the card comes from the actor
				// argument rather than from the action's actor id.
				SCard depleteCard = actor as SCard;
				if (!XDebug.Verify(depleteCard != null)) {
					return caption;
				}

				if (!XDebug.Verify(depleteCard.HasCard && depleteCard.CardData == CardDatabase.Instance.DepletionCardData)) {
					return caption;
				}

				SPlayer depleteCardOwner = sgame.GetPlayer(playerIdx);
				if (!XDebug.Verify(depleteCardOwner != null)) {
					return caption;
				}

				string owner = depleteCardOwner.Name;
				// Finds the depletion ability's index on this card by its guid; a negative index
				// means it is absent.
				int abilityDepleteIdx = depleteCard.abilities.GetFirstAbilityWithGuid(depleteCard.CardData, CardAbilityDatabase.Instance.Depletion.guid);
				if (!XDebug.Verify(abilityDepleteIdx >= 0)) {
					return caption;
				}

				SCardAbility[] abilitiesDeplete = depleteCard.GetAbilities();
				if (!XDebug.Verify(abilitiesDeplete != null && abilityDepleteIdx < abilitiesDeplete.Length)) {
					return caption;
				}

				SCardAbility abilityDeplete = abilitiesDeplete[abilityDepleteIdx];
				if (!XDebug.Verify(abilityDeplete != null && abilityDeplete.Values != null)) {
					return caption;
				}

				// The caption shows the first stored value of the depletion ability.
				caption = Localization.GetFormatted("Depletion_AD", owner, abilityDeplete.Values[0].ToString());
				break;
		}

		return caption;
	}

	/// <summary>
	/// Turns an action target into the entity it refers to inside the given game. Lane and
	/// player-modifier-slot targets get new wrapper objects, and None and untyped sources give
	/// null.
	/// </summary>
	private static ISEntity getEntityFromActionTarget(SGame sgame, ActionTarget actionTarget) {
		switch (actionTarget.type) {
			case ActionTarget.Type.None: return null;
			case ActionTarget.Type.Card: return sgame.GetPlayer(actionTarget.PlayerIdx).GetCardFromIid(sgame, actionTarget.iid);
			case ActionTarget.Type.LibraryCard:
				var cardiid = actionTarget.iid;
				var owner = sgame.GetPlayer(actionTarget.PlayerIdx);
				// Library cards are found by iid, not by the target's index field.
				var topCardIdx = owner.library.FindIndex(ii => ii.iid == cardiid);
				if (topCardIdx < 0) {
					return null;
				}
				return owner.library.GetLibCardEntity(topCardIdx);

			case ActionTarget.Type.Creature: return sgame.GetPlayer(actionTarget.PlayerIdx).Team.GetCreatureFromLane(actionTarget.index);
			case ActionTarget.Type.LaneEnchantment: return sgame.GetPlayer(actionTarget.PlayerIdx).Team.GetEnchantmentFromLane(actionTarget.index);
			case ActionTarget.Type.Lane: return new SLaneEntity(sgame, actionTarget.TeamIdx, actionTarget.index);
			case ActionTarget.Type.Player: return sgame.GetPlayer(actionTarget.PlayerIdx);
			case ActionTarget.Type.PlayerModifier:
			case ActionTarget.Type.Brand:
				return sgame.GetPlayer(actionTarget.PlayerIdx).GetPlayerModifier(actionTarget.index);
			case ActionTarget.Type.PlayerModifierSlot: return new SPlayerModifierSlot(sgame, actionTarget.PlayerIdx, actionTarget.index);
			case ActionTarget.Type.Path: return sgame.GetPlayer(actionTarget.PlayerIdx)?.Path;
			case ActionTarget.Type.Power: return sgame.GetPlayer(actionTarget.PlayerIdx)?.Power;
			case ActionTarget.Type.UntypedSource: return null;
			default: return null;
		}
	}

	/// <summary>
	/// Returns one name per target in argument order, so callers can index 0 and 1. Each target is
	/// resolved in both the original and the clone before the action is applied. The name comes
	/// from the original, while the stealth check reads the clone's entity after the action when
	/// simulating.
	/// </summary>
	private static List<string> getDisplayNames(bool simulateAction, SGame sgame, int playerIdx, GameAction action, params ActionTarget[] actionTargets) {
		List<string> displayNames = new List<string>();
		List<STuple<ISEntity, ISEntity>> sEntities = new List<STuple<ISEntity, ISEntity>>();
		SGame clone = sgame.Clone();

		// We want to compare the state before and after the action, so we need to populate sEntites with the pre-action values
		foreach (ActionTarget actionTarget in actionTargets) {
			sEntities.Add(STuple.Create(getEntityFromActionTarget(sgame, actionTarget), getEntityFromActionTarget(clone, actionTarget)));
		}

		if (simulateAction) {
			string result = GameSimulator.ApplyAction(clone, playerIdx, action);
			// A failed simulation is only verified; names are still built from whatever state the
			// clone reached.
			XDebug.Verify(result == null, "Failed to apply game action: " + result);
		}

		foreach (var sEntity in sEntities) {
			displayNames.Add(getDisplayName(sEntity.Item1, sEntity.Item2));
		}

		return displayNames;
	}

	/// <summary>
	/// A null entity gives the empty string, None and a creature without a card give null, and an
	/// entity of the wrong class gives "unknown". Callers that test for null therefore still accept
	/// "" and "unknown".
	/// </summary>
	private static string getDisplayName(ISEntity sentity, ISEntity sentityPost) {
		if (sentity == null) {
			return "";
		}
		switch (sentity.ActionTargetType) {
			case ActionTarget.Type.None: return null;
			case ActionTarget.Type.Card:
				SCard scard = sentity as SCard;
				SCard scardPost = sentityPost as SCard;
				if (scard == null) {
					return "unknown";
				}

				string cardName = scard.Name;
				// A card that the action leaves concealed from the local player is named as the
				// stealth card instead.
				if (scardPost != null && !Player.IsRevealedToLocalPlayer(scardPost.revealedStealth)) {
					cardName = CardDatabase.Instance.StealthCreatureCardData.name;
				}

				return Localization.Get(cardName);
			case ActionTarget.Type.LibraryCard:
				SLibCardEntity slib = sentity as SLibCardEntity;
				if (slib == null || slib.CardData == null) {
					return "unknown";
				}
				return Localization.Get(slib.CardData.name);
			case ActionTarget.Type.Creature:
				SCreature screature = sentity as SCreature;
				SCreature screaturePost = sentityPost as SCreature;
				if (screature == null) {
					return "unknown";
				}

				// An empty lane slot gives null, so an attack or move naming it gets no caption.
				if (!screature.HasCard) {
					return null;
				}

				string creatureName = screature.Name;
				if (screaturePost != null && !Player.IsRevealedToLocalPlayer(screaturePost.RevealedStealth)) {
					creatureName = CardDatabase.Instance.StealthCreatureCardData.name;
				}
				return Localization.Get(creatureName);
			case ActionTarget.Type.LaneEnchantment:
				SLaneEnchantment senchantment = sentity as SLaneEnchantment;
				if (senchantment == null) {
					return "unknown";
				}
				return Localization.Get(senchantment.Name);
			case ActionTarget.Type.Lane:
				SLaneEntity slane = sentity as SLaneEntity;
				if (slane == null) {
					return "unknown";
				}
				return Localization.GetFormatted("LaneNumber", slane.Lane);
			case ActionTarget.Type.Player:
				SPlayer splayer = sentity as SPlayer;
				if (splayer == null) {
					return "unknown";
				}
				return splayer.Name;
			case ActionTarget.Type.PlayerModifier:
			case ActionTarget.Type.Brand:
				SPlayerModifier splayerModifier = sentity as SPlayerModifier;
				if (splayerModifier == null) {
					return "unknown";
				}
				return Localization.Get(splayerModifier.CardData.name);
			case ActionTarget.Type.PlayerModifierSlot:
				SPlayerModifierSlot splayerModifierSlot = sentity as SPlayerModifierSlot;
				if (splayerModifierSlot == null) {
					return "unknown";
				}
				return Localization.GetFormatted("SlotNumber", splayerModifierSlot.Lane);
			case ActionTarget.Type.Path:
			case ActionTarget.Type.Power:
				SRelic srelic = sentity as SRelic;
				if (srelic == null) {
					return "unknown";
				}
				return srelic.LocalizedName;
			case ActionTarget.Type.UntypedSource:
				return "untyped source";
			default: return null;
		}
	}
}
}
