/*
 * Drives one board lane. It is a drop and hover target for creatures and a target for cards, and
 * it turns pointer input into game actions. Init stores the lane's team, player and index, hooks
 * the TargetableObject callback and registers the lane with GameController; OnDestroy unregisters
 * it by the same IID. While a card or creature is targeting, the lane keeps Animator bools in step
 * with private fields. It also shows or hides the ModalSelectionCanvas. On hover it builds an
 * attack, move, summon or enchant action against a GameActionPreview and shows the result. On drop
 * or click it builds the same kind of action against GameController's live SGame and hands it to
 * GamePerformer.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using BrisaTec;
using BrisaTec.Ccg;
using BrisaTec.Util;
using Moona;
using Action = System.Action;
using Object = UnityEngine.Object;

namespace BrisaTec.Ccg
{
	public class Lane : Entity, IEntity, IPointerEnterHandler, IPointerExitHandler, IDropHandler, IPointerClickHandler
	{
		/// <summary>
		/// Hashed once so the Animator calls use int IDs. Each hash pairs with one private bool
		/// below through SetAnimatorBool.
		/// </summary>
		private static readonly int AnimatorParamSummonTargeting = Animator.StringToHash("SummonTargeting");
		private static readonly int AnimatorParamSummonThreaten = Animator.StringToHash("SummonThreaten");
		private static readonly int AnimatorParamSummoning = Animator.StringToHash("Summoning");
		private static readonly int AnimatorParamEnchantTargeting = Animator.StringToHash("EnchantTargeting");
		private static readonly int AnimatorParamEnchantThreaten = Animator.StringToHash("EnchantThreaten");
		private static readonly int AnimatorParamEnchanting = Animator.StringToHash("Enchanting");
		private static readonly int AnimatorParamAttackTargeting = Animator.StringToHash("AttackTargeting");
		private static readonly int AnimatorParamAttackThreaten = Animator.StringToHash("AttackThreaten");
		private static readonly int AnimatorParamMoveTargeting = Animator.StringToHash("MoveTargeting");
		private static readonly int AnimatorParamMoveThreaten = Animator.StringToHash("MoveThreaten");
		private static readonly int AnimatorParamShowAttackRange = Animator.StringToHash("ShowAttackRange");

		/// <summary>
		/// Init overwrites this field, and OnDestroy removes the entity using the value it holds at
		/// that time.
		/// </summary>
		public IID iid;
		public Texture2D EnchantmentMask;
		public bool EnchantmentMaskFlipX = false;
		public GameObject ModalSelectionCanvas;
		public Animator Animator;
		[Tooltip("The contact point when attacking the player through this lane.")]
		public Transform PlayerAttackTarget;
		[Tooltip("Minion offset when sitting in this lane.")]
		public Vector3 MinionOffset = new Vector3(0, 0, 5);
		public Transform FxTarget;

		private int teamIndex;
		private int playerIndex;
		private int index;
		/// <summary>
		/// Only IsLaneController reads this, to let allies of the owner also control the lane.
		/// </summary>
		private bool shared = false;

		#region Animator

		/// <summary>
		/// Mirrors of the Animator bools. SetAnimatorBool compares against these, so the Animator
		/// is written only when a value changes.
		/// </summary>
		private bool summonTargeting = false;
		private bool summonThreaten = false;
		private bool enchantTargeting = false;
		private bool enchantThreaten = false;
		private bool attackTargeting = false;
		private bool attackThreaten = false;
		private bool moveTargeting = false;
		private bool moveThreaten = false;
		private bool showAttackRange = false;

		#endregion

		/// <summary>
		/// Exists only on neighbouring lanes during a trident attack preview. It is created lazily
		/// and destroyed by HideAttackPreviewOnDefenderOrPlayer.
		/// </summary>
		private TargetingArrowBase tridentAttackArrow;

		//----------------------------------------------

		#region IEntity Implementation

		public override IEntity IEntity => this;

		public IID Iid => iid;
		public string Desc => $"Lane [Team:{teamIndex} Index:{index} IID:{iid}]";
		public int PlayerIdx => playerIndex;
		public int TeamIndex => teamIndex;
		
		/// <summary>
		/// A lane holds no card, so the card members return false, null or GUID.Invalid. Abilities
		/// returns a new empty SAbilities on every read.
		/// </summary>
		public bool HasCard => false;
		public BaseCard Card => null;
		public GUID CardGuid => GUID.Invalid;
		public CardData CardData => null;
		/// <summary>
		/// Explicit implementation, so IEntity.Lane reports this lane's own index.
		/// </summary>
		int IEntity.Lane => Index;
		public SAbilities Abilities => new SAbilities();

		public ActionTarget.Type ActionTargetType => ActionTarget.Type.Lane;
		/// <summary>
		/// Built from the team index and lane index, not from the player index.
		/// </summary>
		public ActionTarget BuildActionTarget() => ActionTarget.BuildLane(teamIndex, index);

		public MonoBehaviour ToMonoBehaviour() => this;
		public Transform Transform => transform;

		public RectTransform PointerHitRect
		{
			get
			{
				// Verify reports a missing canvas, and the getter then returns null instead of
				// throwing.
				if (XDebug.Verify(ModalSelectionCanvas != null)) {
					var canvasRectTransform = ModalSelectionCanvas.GetComponent<RectTransform>();
					XDebug.Verify(canvasRectTransform != null);
					return canvasRectTransform;
				}
				return null;
			}
		}

		#endregion

		#region Animator Properties (Helpers)

		public bool SummonTargeting {
			get => summonTargeting;
			set => SetAnimatorBool(ref summonTargeting, value, AnimatorParamSummonTargeting);
		}

		public bool SummonThreaten {
			get => summonThreaten;
			set => SetAnimatorBool(ref summonThreaten, value, AnimatorParamSummonThreaten);
		}

		public bool EnchantTargeting {
			get => enchantTargeting;
			set => SetAnimatorBool(ref enchantTargeting, value, AnimatorParamEnchantTargeting);
		}

		public bool EnchantThreaten {
			get => enchantThreaten;
			set => SetAnimatorBool(ref enchantThreaten, value, AnimatorParamEnchantThreaten);
		}

		public bool AttackTargeting {
			get => attackTargeting;
			set
			{
				// The flag is written only on change, but the occupying creature is told its
				// targetable state on every set.
				SetAnimatorBool(ref attackTargeting, value, AnimatorParamAttackTargeting);
				var creature = CreatureInLane;
				if (creature != null) {
					creature.SetTargetable(value);
				}
			}
		}

		public bool AttackThreaten {
			get => attackThreaten;
			set => SetAnimatorBool(ref attackThreaten, value, AnimatorParamAttackThreaten);
		}

		public bool MoveTargeting {
			get => moveTargeting;
			set => SetAnimatorBool(ref moveTargeting, value, AnimatorParamMoveTargeting);
		}

		public bool MoveThreaten {
			get => moveThreaten;
			set => SetAnimatorBool(ref moveThreaten, value, AnimatorParamMoveThreaten);
		}

		private bool ShowAttackRange {
			get => showAttackRange;
			set => SetAnimatorBool(ref showAttackRange, value, AnimatorParamShowAttackRange);
		}

		/// <summary>
		/// No null check here, so ModalSelectionCanvas must be assigned before targeting or
		/// dragging reaches this lane.
		/// </summary>
		private bool ModalSelectionCanvasEnabled {
			get => ModalSelectionCanvas.activeSelf;
			set => ModalSelectionCanvas.SetActive(value);
		}

		#endregion

		public int Index => index;
		/// <summary>
		/// GetComponentInChildren runs on every read, so anything parented under the lane counts
		/// and the first one found wins.
		/// </summary>
		public LaneEnchantment Enchantment => GetComponentInChildren<LaneEnchantment>();
		public Player Player => GameController.GetPlayer(playerIndex);
		public Team Team => GameController.GetTeam(teamIndex);
		public Creature CreatureInLane => GetComponentInChildren<Creature>();
		public bool IsShared => shared;
		/// <summary>
		/// The owner always passes. Another player passes only when the lane is shared and
		/// GameController reports them as an ally of the owner. A null player fails the Verify and
		/// yields false.
		/// </summary>
		public bool IsLaneController(Player player) => XDebug.Verify(player != null) 
			&& (player.Index == playerIndex || (shared && GameController.Instance.GetRelation(player.Index, playerIndex) == Relation.Ally));

		public SCreature GetSCreatureInLane(SGame sgame) => sgame.teams[teamIndex].GetCreatureFromLane(Index);
		
		/// <summary>
		/// True when neither the scene nor the live SGame has a creature here, or when the SGame
		/// has an SCreature with the scene creature's IID. For example, if a creature is still
		/// shown after its simulated entity is gone, this returns false, so previews aim at the
		/// lane instead.
		/// </summary>
		public bool DoesCreatureInLaneMatchSim(SGame simulatedSgame = null)
		{
			var creature = CreatureInLane;
			var sCreature = creature != null ? GameController.Instance.SGame.GetEntity<SCreature>(creature.Iid) : null;
			return (creature == null && sCreature == null) || (creature != null && sCreature != null && sCreature.Iid == creature.Iid);
		}

		#region MonoBehaviour Methods

		/// <summary>
		/// Fields are set before the base Init so anything it calls sees the right indices. The
		/// lane is registered last so GameController finds a fully set-up entity.
		/// </summary>
		public void Init(int teamIndex, int playerIndex, int index, IID iid, bool shared)
		{
			this.teamIndex = teamIndex;
			this.playerIndex = playerIndex;
			this.index = index;
			this.iid = iid;
			this.shared = shared;
			Init();

			var targetableObj = GetComponent<TargetableObject>();
			if (XDebug.Verify(targetableObj != null)) {
				targetableObj.SetTargetState = setTargetState;
			}
			GameController.AddEntity(this);
		}

		public void OnDestroy() => GameController.RemoveEntity(iid);

		#endregion

		/// <summary>
		/// Lanes of the back team use a fixed Euler rotation. Other lanes align with the lane
		/// transform's forward and up.
		/// </summary>
		public Quaternion GetEntityRotation() => Team.Lanes.Back
			? Quaternion.Euler(+90f, 0f, +180f)
			: Quaternion.LookRotation(transform.forward, transform.up);

		public void GetCreaturePosition(out Vector3 pos, out Quaternion rot, out Vector3 sca, int line = 1)
		{
			// Calculate offset
			var offset = Team.Lanes.LaneCreatureOffset;
			if (line == 0) {
				offset -= Team.Lanes.LaneBacklineOffset;
			} else if (line == 2) {
				offset += Team.Lanes.LaneBacklineOffset;
			}
			offset += MinionOffset;

			// Create transform, caching for performance whereever reasonable
			var worldSpace = transform;
			pos = worldSpace.TransformPoint(offset);
			rot = GetEntityRotation();
			sca = Vector3.one;
		}
		
		public Vector3 GetCreaturePosition(int line)
		{
			GetCreaturePosition(out var pos, out var rot, out var scale, line);
			return pos;
		}

		/// <summary>
		/// Identity for an owner on the front team, otherwise a 180 degree turn about Z.
		/// </summary>
		public Quaternion GetReadingOrientation() => Player.IsOnFrontTeam
			? Quaternion.identity
			: Quaternion.Euler(0f, 0f, -180f);

		/// <summary>
		/// Uses the team's enchantment offset only, with no row and no MinionOffset.
		/// </summary>
		public void GetEnchantmentPosition(out Vector3 pos, out Quaternion rot, out Vector3 sca)
		{
			var worldSpace = transform;
			var offset = Team.Lanes.LaneEnchantmentOffset;
			pos = worldSpace.TransformPoint(offset);
			rot = GetEntityRotation();
			sca = new Vector3(1f, 1f, 1f);
		}

		/// <summary>
		/// Writes the field and the Animator only when the value differs, so repeated sets send
		/// nothing.
		/// </summary>
		private void SetAnimatorBool(ref bool field, bool value, int animatorParam)
		{
			if (field != value)
			{
				field = value;
				Animator.SetBool(animatorParam, value);
			}
		}

		/// <summary>
		/// Callback from TargetableObject, driven by the card that TargetingController is targeting
		/// from. Targeted sets Threaten, and Targeted or Targetable sets Targeting, so Threaten is
		/// written first because Targeting reads it. The canvas follows Targeting. Path cards, and
		/// any type not listed, leave the state unchanged. With no source card, all summon and
		/// enchant state and the canvas are cleared.
		/// </summary>
		private void setTargetState(TargetableObject.TargetStateT targetState)
		{
			var card = SceneSingleton<TargetingController>.Instance.Source.Card;
			if (card != null) {
				switch (card.CardData.type) {
				case CardType.Creature:
				case CardType.Spell:
				case CardType.Artifact:
				case CardType.Item:
				case CardType.Brand:
				case CardType.Power:
					SummonThreaten = targetState == TargetableObject.TargetStateT.Targeted;
					SummonTargeting = SummonThreaten || targetState == TargetableObject.TargetStateT.Targetable;
					ModalSelectionCanvasEnabled = SummonTargeting;
					break;
				case CardType.Path:
					break;
				case CardType.LaneEnchantment:
					EnchantThreaten = targetState == TargetableObject.TargetStateT.Targeted;
					EnchantTargeting = EnchantThreaten || targetState == TargetableObject.TargetStateT.Targetable;
					ModalSelectionCanvasEnabled = EnchantTargeting;
					break;
				}
			} else {
				SummonThreaten = false;
				SummonTargeting = false;
				EnchantThreaten = false;
				EnchantTargeting = false;
				ModalSelectionCanvasEnabled = false;
			}
		}

		#region Summon/Enchant Animations & Handling

		/// <summary>
		/// Fires a one-shot Animator trigger. The card argument does not affect it.
		/// </summary>
		public void OnCreatureSummoning(Card card) => Animator.SetTrigger(AnimatorParamSummoning);

		public void OnEnchanting(Card card) => Animator.SetTrigger(AnimatorParamEnchanting);

		#endregion

		#region Attack Handling

		/// <summary>
		/// Aims the attacker at the occupying creature only when scene and simulation agree, and
		/// otherwise at the lane. A trident attack covers lanes attacker.Lane-1 through
		/// attacker.Lane+1 of this lane's Team, skipping indices outside the count. For example, an
		/// attacker in lane 0 covers lanes 0 and 1. Lanes other than this one also get a reused or
		/// newly made arrow from the attacker.
		/// </summary>
		public void ShowAttackPreview(Creature attacker)
		{
			var creature = CreatureInLane;
			if (creature != null && DoesCreatureInLaneMatchSim()) {
				attacker.SetActionTarget(creature.gameObject);
			} else {
				attacker.SetActionTarget(this.gameObject);
			}

			if (attacker.HasEffectFlag(CardEffectFlag.TridentAttack))
			{
				for (var i = attacker.Lane - 1; i < attacker.Lane + 2; ++i)
				{
					if (i >= 0 && i < attacker.Controller.Team.Lanes.Count)
					{
						var lane = Team.Lanes.Get(i);
						lane.ShowAttackPreviewOnDefenderOrPlayer(attacker);
						if (lane != this)
						{
							if (lane.tridentAttackArrow == null)
							{
								lane.tridentAttackArrow = Object.Instantiate(GameDatabase.Instance.prefabs.TargetingArrow);
							}
							lane.tridentAttackArrow.Begin(GameDatabase.Instance.uiData.SpellAbilityTargetingArrowColor, attacker.AnimationRoot.transform, lane.transform);
						}
					}
				}
			}
			else
			{
				ShowAttackPreviewOnDefenderOrPlayer(attacker);
			}
			
			ShowCombatPreview(attacker);
		}
		
		public void ShowMovePreview(Creature creature)
		{
			// The move preview is skipped entirely when the scene creature and the simulation
			// disagree.
			if (!DoesCreatureInLaneMatchSim())
				return;

			var occupier = CreatureInLane;
			if (occupier != null)
				creature.SetActionTarget(occupier.gameObject);
			else
				creature.SetActionTarget(this.gameObject);
			
			showMovePreview(creature);
		}

		/// <summary>
		/// Marks the lane threatened. It then tells the matching occupant, or, when the lane is
		/// empty or out of sync, has the owner's shield preview an attack at this index.
		/// </summary>
		private void ShowAttackPreviewOnDefenderOrPlayer(Creature attacker)
		{
			AttackThreaten = true;
			var creature = CreatureInLane;
			if (creature != null && DoesCreatureInLaneMatchSim())
			{
				creature.OnThreatenAttackBy(attacker, true);
			}
			else
			{
				Player.PlayerShieldTarget.ShowAttackPreview(index);
			}
		}

		/// <summary>
		/// Undoes ShowAttackPreview over the same lane span and then hides the shared combat
		/// preview.
		/// </summary>
		public void HideAttackPreview(Creature attacker)
		{
			attacker.SetActionTarget(null);

			if (attacker.HasEffectFlag(CardEffectFlag.TridentAttack))
			{
				for (var i = attacker.Lane - 1; i < attacker.Lane + 2; ++i)
				{
					if (i >= 0 && i < attacker.Controller.Team.Lanes.Count)
					{
						var lane = Team.Lanes.Get(i);
						lane.HideAttackPreviewOnDefenderOrPlayer(attacker);
					}
				}
			}
			else
			{
				HideAttackPreviewOnDefenderOrPlayer(attacker);
			}
			
			HideCombatPreview();
		}

		/// <summary>
		/// The shield preview is hidden even when a creature is present. The creature is notified
		/// without a simulation check, because clearing is harmless.
		/// </summary>
		private void HideAttackPreviewOnDefenderOrPlayer(Creature attacker)
		{
			AttackThreaten = false;
			var creature = CreatureInLane;
			Player.PlayerShieldTarget.HideAttackPreview(index);
			if (creature != null)
			{
				creature.OnThreatenAttackBy(attacker, false);
			}
			if (tridentAttackArrow != null)
			{
				Destroy(tridentAttackArrow.gameObject);
				tridentAttackArrow = null;
			}
		}
		
		/// <summary>
		/// The action is built against preview.AfterSGame and applied there. If building fails
		/// nothing is shown, and if applying fails a warning is logged and nothing is shown. For a
		/// trident attack, each covered lane adds its defender, or else this lane's Player. The set
		/// keeps that player from being added twice when several covered lanes are empty.
		/// </summary>
		private void ShowCombatPreview(Creature attacker)
		{
			// Build up preview by adding the whole turn (sim turn up to action)
			var preview = new GameActionPreview(GameController.Instance.SGame, attacker.PlayerIdx, Index, true);
			var action = buildAttack(preview.AfterSGame, attacker);
			if (action.type == GameAction.Type.Invalid)
				return;
			
			var err = preview.ApplyAction(attacker.PlayerIdx, action);
			if (XDebug.VerifyWarn(err == null, "Failed to preview attack: {0}", err))
			{
				// Only add the attacker and the first target when extended combat preview is turned off
				preview.SpecificOnly = !ClientController.Instance.ExtendedCombatPreview;
				preview.AddSpecific(attacker);

				if (attacker.HasEffectFlag(CardEffectFlag.TridentAttack))
				{
					var addedPlayers = new HashSet<IID>();
					for (var i = attacker.Lane - 1; i < attacker.Lane + 2; ++i)
					{
						if (i >= 0 && i < attacker.Controller.Team.Lanes.Count)
						{
							var defender = Team.Lanes.Get(i).CreatureInLane;
							if (defender != null)
							{
								preview.AddSpecific(defender);
							}
							else
							{
								if (addedPlayers.Add(Player.Iid))
								{
									preview.AddSpecific(Player);
								}
							}
						}
					}
				}
				else
				{
					var defender = CreatureInLane;
					if (defender != null) {
						preview.AddSpecific(defender);
					} else {
						preview.AddSpecific(Player);
					}
				}

				// Show combat preview
				preview.Show();
			}
		}

		#endregion

		#region Move/ Swap handling
		/// <summary>
		/// Sets ActingPlayer on the given sgame. It returns a swap when this lane's creature exists
		/// in that sgame, otherwise a move to this team and index. It returns Invalid for a null
		/// creature or one missing from the sgame.
		/// </summary>
		private GameAction buildMoveOrSwap(SGame sgame, Creature creature)
		{
			if(!XDebug.Verify(creature != null)) return GameAction.Invalid;
			var sCreature = sgame.GetEntity<SCreature>(creature.Iid);
			if (sCreature == null)
				return GameAction.Invalid;

			sgame.ActingPlayer = GameController.GetActiveController(creature);

			var myCreature = CreatureInLane;
			SCreature otherCreature = null;
			if (myCreature != null)
				otherCreature = sgame.GetEntity<SCreature>(myCreature.Iid);
			
			return otherCreature != null
				? GameAction.BuildSwapMove(sCreature, otherCreature)
				: GameAction.BuildMove(sCreature, TeamIndex, Index);
		}
		
		/// <summary>
		/// Same shape as ShowCombatPreview: build, apply, then limit the shown entities to the
		/// mover and the occupant unless extended preview is on.
		/// </summary>
		private void showMovePreview(Creature creature)
		{
			var preview = new GameActionPreview(GameController.Instance.SGame, creature.PlayerIdx, Index, ClientController.Instance.ExtendedCombatPreview);
			var action = buildMoveOrSwap(preview.AfterSGame, creature);
			if (action.type == GameAction.Type.Invalid)
				return;

			var err = preview.ApplyAction(creature.PlayerIdx, action);
			if (XDebug.VerifyWarn(err == null, "Failed to preview move: {0}", err))
			{
				// Only add the mover and the occupying creature when extended combat preview is turned off
				preview.SpecificOnly = !ClientController.Instance.ExtendedCombatPreview;
				preview.AddSpecific(creature);

				var defender = CreatureInLane;
				if (defender != null)
					preview.AddSpecific(defender);

				// Show combat preview
				preview.Show();
			}
		}
		#endregion

		/// <summary>
		/// Shows every affected entity. An invalid action or an apply error returns quietly.
		/// </summary>
		public void ShowSummonPreview(Card card)
		{
			if (card == null)
				return;
			
			var preview = new GameActionPreview(GameController.Instance.SGame, card.PlayerIdx, Index, ClientController.Instance.ExtendedCombatPreview);
			var action = GameAction.BuildSummonOrSummonOutOfTurn(card, this);
			if (action.type == GameAction.Type.Invalid)
				return;

			var err = preview.ApplyAction(card.PlayerIdx, action);
			if (err != null)
				return;

			preview.SpecificOnly = false;
			preview.Show();
		}
		
		/// <summary>
		/// Like ShowSummonPreview, except an apply error is logged as a warning.
		/// </summary>
		public void ShowEnchantPreview(Card card)
		{
			if (card == null)
				return;

			var preview = new GameActionPreview(GameController.Instance.SGame, card.PlayerIdx, Index, ClientController.Instance.ExtendedCombatPreview);
			var action = GameAction.BuildEnchantLaneOrEnchantLaneOutOfTurn(card, this);
			if (action.type == GameAction.Type.Invalid)
				return;

			var err = preview.ApplyAction(card.PlayerIdx, action);
			if(XDebug.VerifyWarn(err == null, "Failed to preview summon: {0}", err))
			{
				preview.SpecificOnly = false;
				preview.Show();
			}
		}

		private void HideCombatPreview() => GameActionPreview.Hide();

		#region Pointer Events

		/// <summary>
		/// Attack and move targeting take priority over summon and enchant. During a drag, attack
		/// is tried before move and ActingPlayer is set first because the Can checks read the
		/// simulation. Without a drag, the creature action menu path runs instead. Summon and
		/// enchant previews appear only with extended preview on.
		/// </summary>
		public void OnPointerEnter(PointerEventData data)
		{
			if (AttackTargeting || MoveTargeting) {
				// NOTE: This looks a bit weird unless you know Creature does the DragHandling upon IBeginDrag and does execute these handlers once
				if (data.pointerDrag != null) {
					var sgame = GameController.Instance.SGame;
					// Only show hover effect for one creature at a time
					var creature = data.pointerDrag.GetComponent<Creature>();
					if (creature && creature.Dragging) {
						sgame.ActingPlayer = GameController.GetActiveController(creature);

						if (creature.CanAttackLane(this)) {
							ShowAttackPreview(creature);
							GlobalSingleton<AudioData>.Instance.GameplayTargetHover?.Play2D();
							return;
						}
						if (creature.CanMoveToLane(this)) {
							MoveThreaten = true;
							creature.SetActionTarget(this.gameObject);
							ShowMovePreview(creature);
							GlobalSingleton<AudioData>.Instance.GameplayTargetHover?.Play2D();
							return;
						}
					}
				} else if (ModalStates.Instance.IsActive(ModalState.CreatureActionMenu)) {
					OnCreatureActionTargetingPointerEnter();
					return;
				}
			} else if (SummonTargeting || SummonThreaten) {
				if (ClientController.Instance.ExtendedCombatPreview) {
					ShowSummonPreview(SceneSingleton<TargetingController>.Instance.Source.Card as Card);
				}
			} else if (EnchantTargeting || EnchantThreaten) {
				if (ClientController.Instance.ExtendedCombatPreview) {
					ShowEnchantPreview(SceneSingleton<TargetingController>.Instance.Source.Card as Card);
				}
			}
		}
		
		/// <summary>
		/// This menu path checks move before attack, the reverse of the drag path.
		/// </summary>
		private void OnCreatureActionTargetingPointerEnter()
		{
			var actor = ModalStates.Instance.GetActorForState<Creature>(ModalState.CreatureActionMenu);
			if (actor != null) {
				if (actor.CanMoveToLane(this)) {
					MoveThreaten = true;
					actor.SetActionTarget(this.gameObject);
					ShowMovePreview(actor);
					GlobalSingleton<AudioData>.Instance.GameplayTargetHover?.Play2D();
				} else if(actor.CanAttackLane(this)) {
					ShowAttackPreview(actor);
					GlobalSingleton<AudioData>.Instance.GameplayTargetHover?.Play2D();
				}
			}
		}

		public void OnPointerExit(PointerEventData data)
		{
			// Returns early when GameController reports the game invalid, so exit events during
			// teardown do nothing.
			if (!GameController.IsGameValid) return;

			if (AttackThreaten || MoveThreaten) {
				if (data.pointerDrag != null) {
					var creature = data.pointerDrag.GetComponent<Creature>();
					if (creature && creature.Dragging) {
						creature.SetActionTarget(null);
						// HideAttackPreview also clears AttackThreaten and the combat preview, so
						// only MoveThreaten needs resetting here.
						HideAttackPreview(creature);
						MoveThreaten = false;
					}
				} else if (ModalStates.Instance.IsActive(ModalState.CreatureActionMenu)) {
					var actor = ModalStates.Instance.GetActorForState<Creature>(ModalState.CreatureActionMenu);
					if (actor != null) {
						actor.SetActionTarget(null);
						// An actor that could attack this lane had an attack preview to remove,
						// and otherwise only the move preview needs hiding.
						if(actor.CanAttackLane(this))
							HideAttackPreview(actor);
						else
							HideCombatPreview();
						MoveThreaten = false;
					}
				}
			} else if (SummonTargeting || SummonThreaten) {
				if (ClientController.Instance.ExtendedCombatPreview) {
					HideCombatPreview();
				}
			} else if (EnchantTargeting || EnchantThreaten) {
				if (ClientController.Instance.ExtendedCombatPreview) {
					HideCombatPreview();
				}
			}
		}

		#endregion

		#region Drop handling

		/// <summary>
		/// Only creature drags are handled, and other dragged objects are ignored.
		/// </summary>
		public void OnDrop(PointerEventData data)
		{
			var creature = data.pointerDrag != null ? data.pointerDrag.GetComponent<Creature>() : null;
			if (creature != null)
			{
				OnDrop(creature);
			}
		}

		/// <summary>
		/// Runs only for a creature whose controller is local. Targeting flags and the action
		/// target are cleared before acting. Attack wins over move. The occupant is looked up in
		/// the acting player's team lanes at this index, which decides swap versus plain move. If
		/// neither action is possible, the preview is hidden and the drop is logged.
		/// </summary>
		public void OnDrop(Creature creature)
		{
			if (creature != null && XDebug.Verify(creature.Controller.IsLocal))
			{
				var sgame = GameController.Instance.SGame;
				var actingPlayerIdx = sgame.ActingPlayer = GameController.GetActiveController(creature);
				AttackTargeting = false;
				MoveTargeting = false;
				creature.SetActionTarget(null);

				var sCreature = sgame.GetEntity<SCreature>(creature.Iid);
				if (sCreature == null)
					return;

				if (creature.CanAttackLane(this))
				{
					buildAndPerformAttack(sgame, actingPlayerIdx, creature);
				}
				else if (creature.CanMoveToLane(this))
				{
					var occupyingCreature = sgame.GetPlayer(actingPlayerIdx).Team.lanes.GetCreature(index);
					SCreature sOccupingCreature = null;
					if (occupyingCreature != null)
						sOccupingCreature = sgame.GetEntity<SCreature>(occupyingCreature.Iid);

					var moveAction = sOccupingCreature != null
						? GameAction.BuildSwapMove(sCreature, sOccupingCreature)
						: GameAction.BuildMove(sCreature, TeamIndex, Index);

					GamePerformer.Instance.Perform(GameController.GetPlayer(actingPlayerIdx), moveAction);
				}
				else
				{
					HideAttackPreview(creature);
					XDebug.Log("Dropped creature {0} into lane: {1}. Cannot move and cannot attack into", creature, this);
				}
			}
		}

		#endregion

		/// <summary>
		/// Active only in the creature action menu. An alt click closes the menu. The preview and
		/// menu are cleared before acting, and PerformedTargetedAction is set even if no action
		/// follows. The attack and move checks are independent, so both run when both hold. The
		/// occupant comes from the scene team and is then looked up in the SGame.
		/// </summary>
		public void OnPointerClick(PointerEventData eventData)
		{
			// Here's the logic for clicking to attack a player or creature. For attacking a lane with the left mouse button
			// see CreatureActionMenuButtons.HandleEventAttack()
			if (ModalStates.Instance.Mode != ModalState.CreatureActionMenu)
				return;

			if (InputNormalizer.IsAltMouseButtonClicked(eventData)) {
				ModalStates.Instance.Clear(ModalState.CreatureActionMenu);
				return;
			}

			var creature = ModalStates.Instance.GetActorForState<Creature>(ModalState.CreatureActionMenu);

			if (creature == null)
				return;

			creature.SetActionTarget(null);
			HideAttackPreview(creature);
			creature.PerformedTargetedAction = true;

			ModalStates.Instance.Clear(ModalState.CreatureActionMenu);

			var sgame = GameController.Instance.SGame;
			var actingPlayerIdx = sgame.ActingPlayer = GameController.GetActiveController(creature);

			var sCreature = sgame.GetEntity<SCreature>(creature.Iid);
			if (sCreature == null)
				return;

			if (creature.CanAttackLane(this))
			{
				buildAndPerformAttack(GameController.Instance.SGame, actingPlayerIdx, creature);
			}

			if (creature.CanMoveToLane(this))
			{
				var player = GameController.GetPlayer(actingPlayerIdx);
				var occupyingCreature = player.Team.GetCreatureInLaneByIndex(index);
				SCreature sOccupingCreature = null;
				if (occupyingCreature != null)
					sOccupingCreature = sgame.GetEntity<SCreature>(occupyingCreature.Iid);

				var moveAction = sOccupingCreature != null
					? GameAction.BuildSwapMove(sCreature, sOccupingCreature)
					: GameAction.BuildMove(sCreature, TeamIndex, Index);

				GamePerformer.Instance.Perform(player, moveAction);
			}
		}

		#region Drag drop targeting
		
		/// <summary>
		/// Move is preferred over attack, and only one flag is set for a drag.
		/// </summary>
		public void OnBeginDragCreature(Creature creature)
		{
			if (creature.CanMoveToLane(this))
			{
				MoveTargeting = true;
				ModalSelectionCanvasEnabled = true;
			}
			else if (creature.CanAttackLane(this))
			{
				AttackTargeting = true;
				ModalSelectionCanvasEnabled = true;
			}
		}

		public void OnEndDragCreature(Creature creature)
		{
			endCreatureTargeting(creature);
		}
		
		/// <summary>
		/// Clears both flags and the canvas, then hides any attack and combat preview for the
		/// creature.
		/// </summary>
		private void endCreatureTargeting(Creature creature)
		{
			AttackTargeting = false;
			MoveTargeting = false;
			ModalSelectionCanvasEnabled = false;
			HideAttackPreview(creature);
		}

		#endregion
		
		#region Creature Action Menu targeting
		
		/// <summary>
		/// Unlike dragging, both flags can be set. When the lane is targetable, a coroutine checks
		/// on the next frame whether the pointer is already over it, so the hover preview shows
		/// without the pointer moving.
		/// </summary>
		public bool TryCreatureActionTargeting(Creature creature)
		{
			var targetable = false;
			if (creature.CanAttackLane(this))
			{
				AttackTargeting = true;
				ModalSelectionCanvasEnabled = true;
				targetable = true;
			}
			if (creature.CanMoveToLane(this))
			{
				MoveTargeting = true;
				ModalSelectionCanvasEnabled = true;
				targetable = true;
			}
			if (targetable)
				StartCoroutine(CheckNextFrameCreatureActionTargetingPointerEnter());
			return targetable;
		}

		/// <summary>
		/// Scans this frame's pointer raycast hits for the selection canvas. A hit runs the same
		/// logic as a pointer enter.
		/// </summary>
		private IEnumerator CheckNextFrameCreatureActionTargetingPointerEnter()
		{
			// Wait for other ICursorCanvasGraphicRaycasters to hide/destroy. The other targetting
			// systems would have taken over if/when necessary at this point anyway.
			yield return null;

			bool isHit = false;
			foreach (var result in FramePointerData.Current.GetRaycastResults())
			{
				if (result.gameObject == ModalSelectionCanvas)
				{
					isHit = true;
					break;
				}
			}

			if (isHit)
				OnCreatureActionTargetingPointerEnter();
		}

		public void EndCreatureActionTargeting(Creature creature) => endCreatureTargeting(creature);

		#endregion

		#region Mouse selection logic

		/// <summary>
		/// Returns 1 when the lane shows the attack range and 0 otherwise. It acts only when no
		/// targeting, action menu or drag is active. ActingPlayer is set to the creature's
		/// controller before ThreatensLane, and the range shows when the result cast to int is at
		/// least 8.
		/// </summary>
		public int OnSelectCreature(Creature creature)
		{
			if (creature != null && 
			    !SceneSingleton<TargetingController>.Instance.IsTargeting && 
			    !ModalStates.Instance.IsActive(ModalState.CreatureActionMenu) && 
			    !ModalStates.Instance.IsActive(ModalState.CreatureDragging)) {
				var sgame = GameController.Instance.SGame;
				sgame.ActingPlayer = creature.Controller.Index;
				var sCreature = sgame.GetEntity<SCreature>(creature.Iid);
				if (sCreature != null && (int)sCreature.ThreatensLane(sgame, TeamIndex, Index) >= 8) {
					ShowAttackRange = true;
					return 1;
				}
			}
			return 0;
		}

		public void OnUnselectCreature(Creature creature)
		{
			ShowAttackRange = false;
		}
		#endregion

		#region Attack handling

		/// <summary>
		/// Sets ActingPlayer on the given sgame and targets whatever GetActionTarget finds in that
		/// same sgame.
		/// </summary>
		private GameAction buildAttack(SGame sgame, Creature attacker)
		{
			if (!XDebug.Verify(attacker != null)) 
				return GameAction.Invalid;

			var sCreature = sgame.GetEntity<SCreature>(attacker.Iid);
			if (sCreature == null)
				return GameAction.Invalid;

			sgame.ActingPlayer = GameController.GetActiveController(attacker);
			return GameAction.BuildAttack(sCreature, GetActionTarget(sgame));
		}

		/// <summary>
		/// The attacker is marked pending only when GamePerformer returns no error.
		/// </summary>
		private void buildAndPerformAttack(SGame sgame, int actingPlayerIdx, Creature attacker)
		{
			var action = buildAttack(sgame, attacker);
			if (XDebug.Verify(action.type != GameAction.Type.Invalid)) {
				var err = GamePerformer.Instance.Perform(GameController.GetPlayer(actingPlayerIdx), action);
				if (err == null) {
					// NOTE: Only mark the attack as pending when it was performed successfully.
					attacker.SetIsPendingAttack(true);
				}
			}
		}

		/// <summary>
		/// Targets this lane's creature in the given sgame, or this lane's Player at this index
		/// when the lane is empty.
		/// </summary>
		private ActionTarget GetActionTarget(SGame sgame)
		{
			var entity = GetSCreatureInLane(sgame);
			return entity == null ? ActionTarget.BuildPlayer(Player, Index) : ActionTarget.BuildCreature(entity);
		}
		#endregion

		/// <summary>
		/// Steps by dir around the team's lanes. Adding Count before the modulo keeps the index
		/// non-negative for dir down to -Count. Example with 4 lanes, Index 0 and dir -1: it tries
		/// 3, then 2, then 1, then stops at 0. It returns true at the first creature the front
		/// player's SelectionController accepts. A dir of 0 returns false at once.
		/// </summary>
		public bool SelectNext(int dir)
		{
			for (var i = Index;;)
			{
				i = (i + dir + Team.Lanes.Count) % Team.Lanes.Count;
				if (i == Index)
					break;

				var creature = Team.GetCreatureInLaneByIndex(i);
				if (creature != null && GameController.Instance.FrontPlayer.SelectionController.TrySelect(creature))
					return true;
			}
			return false;
		}

		/// <summary>
		/// Zooms the occupant and the enchantment unless either belongs to the given card.
		/// </summary>
		public void Zoom(Card card)
		{
			var creature = CreatureInLane;
			if (creature != null && creature.Card != card)
			{
				creature.AltZoom();
			}

			var enchantment = Enchantment;
			if (enchantment != null && enchantment.Card != card)
			{
				enchantment.AltZoom();
			}
		}

		public override string ToString() => $"Lane(Team: {teamIndex}, Idx: {index})";
	}
}
