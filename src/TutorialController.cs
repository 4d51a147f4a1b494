/*
 * Runs scripted, turn-by-turn tutorials for particular story missions and puzzle openings, and
 * one-off contextual hints, on top of a running match. Init fills a list of TutorialInfo entries,
 * and Update polls their start predicates each frame. The first ready entry becomes
 * currentTutorial, and its start action begins a chain of step methods. The steps are linked by
 * dialog completion callbacks, one-shot TutorialEvent handlers raised by the static On* hooks, and
 * changeDialogParent. While a tutorial is running or pending, the static Can* queries read the
 * LockoutHelper state, so steps can restrict the card, target, lane or action the player may use.
 * EndCurrentTutorial removes all dialogs, hints, helpers, handlers and locks so the next entry can
 * start.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using System.Collections.Generic;
using System.Collections;
using System;

using BrisaTec;
using BrisaTec.Util;
using Moona;

using System.Linq;

namespace BrisaTec.Ccg {

/**
 * This class controls playing/stepping through a PVE tutorial
 * as well as sequencing contextual tutorial popups/hints,
 * when its tutorial is active.
 */
public class TutorialController : SceneSingleton<TutorialController> {

	/// <summary>
	/// Fixed card identities the scripted steps look for: in hand when forcing a burn or cast,
	/// among creatures on the board, or in a cast event. When a step's card is absent, the step
	/// either falls back to another card or skips ahead, depending on the step.
	/// </summary>
	public static readonly GUID MinitaurCardGuid = new GUID( 71156249580506694UL );
	public static readonly GUID ForlornSpiritCardGuid = new GUID( 560685073740385621UL );
	public static readonly GUID MelpomeneMuseCardGuid = new GUID( 929189124613062323UL );
	public static readonly GUID StoneMotherCardGuid = new GUID( 807180978756029077UL );
	public static readonly GUID ShadowTrapezeCardGuid = new GUID( 522268443829171608UL );

	/// <summary>
	/// Two creatures the fourth story mission's tutorial needs on the tutorial player's board; if
	/// either is absent, that tutorial ends without showing anything.
	/// </summary>
	public static readonly GUID GreaseMonkeyCardGuid = new GUID( 80210880438279823UL );
	public static readonly GUID ValkyrieToughCardGuid = new GUID( 729796096687527279UL );

	/// <summary>
	/// Fallback highlight colour used by ConvertToRichText when no controller instance exists; each
	/// instance starts its TextHighlightColor from this value.
	/// </summary>
	public static Color DefaultTextHighlightColor = new Color( 0.533333f, 0.533333f, 1f );
	public Color TextHighlightColor = DefaultTextHighlightColor;

	public const float HelperCardAlpha = 0.65f;
	/// <summary>
	/// Minimum seconds a dialog text stays before it advances by itself; 0 or less turns the timed
	/// advance off, leaving clicks or the DefaultClickActionDelay fallback in onAutoAdvanceText.
	/// When a voice line plays, the wait stretches to the clip length plus one second if that is
	/// longer.
	/// </summary>
	public float AutoAdvanceTextDelay;
	public const float HelperAnimationInitialDelay = 1.5f;
	public const float HelperAnimationCycleDelay = 5f;
	/// <summary>
	/// Extra gap between a hint box and the point it marks; createTutorialHintInfo adds it to half
	/// the box's width or height.
	/// </summary>
	private const float TutorialInfoHintArrowOffset = 100f;
	/// <summary>
	/// Seconds before a dialog click is accepted after new text appears. It is also the wait before
	/// non-clickable text advances by itself when no timed advance is set.
	/// </summary>
	private const float DefaultClickActionDelay = 2f;

	public LerpToggleCanvasGroup TutorialInfoHintMutedPrefab, TutorialInfoHintPrefab, TutorialPopupPrefab;
	/// <summary>
	/// Hint boxes created through ShowTutorialHintInfo, kept so HideAllTutorialHintInfos can fade
	/// them out; auto-hiding hints are not added here and remove themselves.
	/// </summary>
	private List<LerpToggleCanvasGroup> TutorialInfoHints = new List<LerpToggleCanvasGroup>();

	public TutorialHelperAttack AttackHelperPrefab;
	public TutorialHelperAttackArrows AttackArrowsHelperPrefab;
	public TutorialHelperBurn BurnHelperPrefab;
	public TutorialHelperCastCard CastHelperPrefab;

	public CharacterDialog CharacterDialogPrefab;

	/// <summary>
	/// TutorialArea is the parent and local coordinate space for hints and the popup;
	/// TutorialBurnTarget is the parent of every helper animation instance.
	/// </summary>
	public RectTransform TutorialArea, TutorialBurnTarget;
	/// <summary>
	/// Anchors the single CharacterDialog is moved between by changeDialogParent; each step picks
	/// one before showing its text.
	/// </summary>
	public RectTransform TopDialog, CenterDialog, BottomDialog;

	public Texture2D PercyPortrait, IngridPortrait;

	/// <summary>
	/// The only character dialog, created in Init under TopDialog. Every step reuses it, changing
	/// its text, portrait and parent rather than creating new dialogs.
	/// </summary>
	private CharacterDialog CurrentDialog;
	private LerpToggleCanvasGroup TutorialPopup;

	/// <summary>
	/// Coroutine running the current voice clip sequence, and the handle of the clip playing now.
	/// stopVoiceSequence stops both, and every place that starts a sequence calls it first.
	/// </summary>
	private Coroutine tutorialVoicePlayer;
	private MHandle tutorialVoiceHandle;
	/// <summary>
	/// Maps a full localization key, including the Tutorial_ prefix, to a comma-separated list of
	/// voice asset names played in order. playVoiceSequence tries the key with the text counter
	/// appended first, then the bare key. Entries with no names play nothing. Keys resolved under
	/// one of the survey prefixes find no entry here.
	/// </summary>
	private Dictionary<string, string> tableVoiceLookup = new Dictionary<string, string> {
		{ "Tutorial_Hint_Deckout", "Tut_87_Percy_WatchOut" },
		
		{ "Tutorial_Hint_BurnCard", "" },
		{ "Tutorial_Hint_ManaCount", "" },
		{ "Tutorial_Hint_ManaGems", "" },
		{ "Tutorial_Hint_ManaRefresh", "" },
		{ "Tutorial_Hint_Lanes", "" },
		{ "Tutorial_Hint_EndTurn", "" },
		{ "Tutorial_Hint_CreatureSummoningSickness", "" },
		{ "Tutorial_Hint_CreatureAttackReady", "" },
		{ "Tutorial_Hint_CreatureAttackPlayer", "" },
		{ "Tutorial_Hint_EnemyPlayerHealth", "" },
		{ "Tutorial_Hint_PlayableCardsInHand", "" },
		{ "Tutorial_Hint_AwakenAbility", "" },
		{ "Tutorial_Hint_Attacker", "" },
		{ "Tutorial_Hint_Blocker", "" },
		{ "Tutorial_Hint_IgnitionCreatureHealth", "" },
		{ "Tutorial_Hint_CreatureStrength", "" },
		{ "Tutorial_Hint_CreatureHealth", "" },
		{ "Tutorial_Hint_Move", "" },
		{ "Tutorial_Hint_BurntCardDrawn", "" },
		{ "Tutorial_Hint_MultiColorGems", "" },
		{ "Tutorial_Hint_CardBurnGem", "" },
		{ "Tutorial_Hint_CardCost", "" },
		{ "Tutorial_Hint_Burn_Embers", "" },

		{ "Tutorial_Story001_Intro", "" },
		{ "Tutorial_BurnCard_Intro", "Tut_01_Percy_TheFirst,Tut_02_Percy_BurningA,Tut_03_Percy_ManaAnd" },
		{ "Tutorial_BurnCard_CardBurned", "Tut_04_Percy_AlrightThat,Tut_05_Percy_NowLets" },
		{ "Tutorial_BurnCard_AttemptFail0", "Tut_06_Percy_IDont" },
		{ "Tutorial_BurnCard_AttemptFail1", "Tut_07_Percy_TheChloe" },
		{ "Tutorial_BurnCard_AttemptFail2", "Tut_08_Percy_ThisText,Tut_09_Percy_TrustMe" },
		{ "Tutorial_Summon_Intro", "Tut_10_Percy_StartBy" },
		{ "Tutorial_Summon_SummonAttemptFail0", "Tut_11_Percy_IllGet" },
		{ "Tutorial_Summon_SummonAttemptFail1", "Tut_12_Percy_HeyNow" },
		{ "Tutorial_Summon_SummonAttemptFail2", "Tut_13_Percy_MinitaurFor" },
		{ "Tutorial_Summon_Outro", "Tut_14_Percy_MostMinions" },
		{ "Tutorial_Summon_Outro1", "Tut_15_Percy_ThatsA" },
		{ "Tutorial_TurnTwo_Intro", "Tut_16_Percy_CardsAlways" },
		{ "Tutorial_BurnCard2_Intro", "Tut_17_Percy_BurningCards,Tut_18_Percy_IShould" },
		{ "Tutorial_BurnCard2_AttemptFail0", "Tut_19_Percy_YouKnow" },
		{ "Tutorial_BurnCard2_AttemptFail1", "Tut_20_Percy_HavingOne" },
		{ "Tutorial_Summon2_Intro", "Tut_21_Percy_AlrightNow" },
		{ "Tutorial_Summon2_Intro1", "Tut_22_Percy_DragThe" },
		{ "Tutorial_Summon2_SummonAttemptFail0", "Tut_23_Percy_ThatForlorn" },
		{ "Tutorial_Summon2_SummonAttemptFail1", "Tut_24_Percy_YoureBringing" },
		{ "Tutorial_Attack_Intro", "Tut_25_Percy_ItLooks" },
		{ "Tutorial_Attack_Threaten", "Tut_26_Percy_MinionsThreaten" },
		{ "Tutorial_Attack_Attack", "Tut_27_Percy_TellThe" },
		{ "Tutorial_Attack_AttemptFail0", "Tut_28_Percy_WhatAre" },
		{ "Tutorial_Attack_AttemptFail1", "Tut_29_Percy_DragThat" },
		{ "Tutorial_Attack_AttemptFail2", "Tut_30_Percy_YoullBe" },
		{ "Tutorial_TurnTwo_Outro", "Tut_31_Percy_NiceA" },
		{ "Tutorial_TurnThree_Intro", "Tut_32_Percy_HePlayed,Tut_33_Percy_INeed" },
		{ "Tutorial_Cast_Intro", "Tut_34_Percy_ICould" },
		{ "Tutorial_Cast_AttemptFail0", "Tut_35_Percy_WereBurnin" },
		{ "Tutorial_Cast_AttemptFail1", "Tut_36_Percy_SingsYou" },
		{ "Tutorial_Attack2_Intro", "Tut_37_Percy_NothingStands" },
		{ "Tutorial_Attack2_Next", "Tut_38_Percy_YesKeep" },
		{ "Tutorial_Burn3_Intro", "Tut_39_Percy_OopsI" },
		{ "Tutorial_Burn3_Outro", "Tut_40_Percy_FinishOff" },
		
		{ "Tutorial_Story002_Intro", "Tut_41_Percy_UseYour" },
		{ "Tutorial_Game2_BurnA", "Tut_42_Percy_JustLike,Tut_43_Percy_CardsI" },
		{ "Tutorial_Hint_Game2_BurnA", "Tut_44_Percy_BurnA" },
		{ "Tutorial_Game2_Burn_AttemptFail0", "Tut_45_Percy_ReallyBurning" },
		{ "Tutorial_Game2_Burn_AttemptFail1", "Tut_46_Percy_TheFail" },
		{ "Tutorial_Game2_SummonA", "Tut_47_Percy_ThatStrigoi" },
		{ "Tutorial_Game2_SummonB", "Tut_47b_Percy_INeed,Tut_48_Percy_SummonA" },
		{ "Tutorial_Game2_Summon_AttemptFail0", "Tut_49_Percy_StepOne" },
		{ "Tutorial_Game2_Summon_AttemptFail1", "Tut_50_Percy_MyBoss" },
		{ "Tutorial_Game2_Summon_WrongLane", "Tut_51_Percy_UmThe" },
		{ "Tutorial_Hint_Game2_AttackBlocked", "Tut_52_Percy_WhenThe" },
		{ "Tutorial_Hint_Game2_AttackNotBlocked", "Tut_53_Percy_ThatStrigoi" },
		{ "Tutorial_Game2_EndTurnBeforeBurn", "Tut_54_Percy_IMight" },
		{ "Tutorial_Game2_EndTurnBeforePlayBlockerMinion", "Tut_55_Percy_MaybeI" },
		{ "Tutorial_Game2_EndTurnBeforePlayMinion", "Tut_56_Percy_ImNot" },
		{ "Tutorial_Hint_Game2_MultiBlocker", "Tut_57_Percy_WhenA" },
		{ "Tutorial_Game2_MultiBlocker", "Tut_58_Percy_MyMinion" },
		{ "Tutorial_Game2_EndTurnBeforeAttackMultiBlockers", "Tut_59_Percy_IfYou" },
		{ "Tutorial_Game2_Lurker", "Tut_60_Percy_ThatScruffy" },
		{ "Tutorial_Hint_Game2_Lurker", "Tut_61_Percy_MinionsMust" },
		{ "Tutorial_Game2_Outro", "" },
		
		{ "Tutorial_Game3_Zoom", "Tut_63_Percy_DidYou" },
		{ "Tutorial_Hint_Zoom", "" },
		{ "Tutorial_Hint_ZoomTouch", "" },
		{ "Tutorial_Hint_DemiseAbility", "Tut_64_Percy_DemiseAbilities" },
		{ "Tutorial_Game3_Defender", "Tut_65_Percy_ThatStone" },
		{ "Tutorial_Hint_Game3_Defender", "Tut_66_Percy_MinionsWith" },
		{ "Tutorial_Game3_LaneEnchantment", "Tut_67_Percy_IShould" },
		{ "Tutorial_Hint_Game3_LaneEnchantment", "Tut_68_Percy_LaneEnchantments" },
		{ "Tutorial_Game3_LaneEnchantmentCast", "Tut_69_Percy_UseThe" },
		{ "Tutorial_Game3_LaneEnchantmentCastStoneMother", "Tut_70_Percy_MinionsWith,Tut_71_Percy_YouCan" },
		{ "Tutorial_Hint_Game3_LaneEnchantmentCast", "Tut_72_Percy_IfYou" },
		{ "Tutorial_Game3_LaneEnchantment_AttemptFail0", "Tut_73_Percy_LaneEnchantments" },
		{ "Tutorial_Game3_LaneEnchantment_AttemptFail1", "Tut_74_Percy_IfYou" },
		
		{ "Tutorial_Game4_WoundedMinion", "Tut_75_Ingrid_MyValkyrie" },
		{ "Tutorial_Hint_Game4_AbilityMinion", "Tut_76_Ingrid_YouCan" },
		{ "Tutorial_Hint_Game4_AbilityCost", "Tut_77_Ingrid_SomeAbilities" },
		{ "Tutorial_Hint_Game4_WoundedMinion", "Tut_78_Ingrid_TargetThe" },
		{ "Tutorial_Game4_HealedMinion", "Tut_79_Ingrid_NowThat" },
		
		{ "Tutorial_Game7_Intro", "Tut_80_Percy_ThisLittle" },
		{ "Tutorial_Story008_Intro", "Tut_81_Percy_PowersAre" },
		{ "Tutorial_Power", "Tut_82_Percy_ThatMana" },
		{ "Tutorial_Hint_Power", "Tut_88_Percy_PowersCan" },
		{ "Tutorial_Story010_Intro", "Tut_83_Ingrid_PathsAre" },
		{ "Tutorial_Path", "Tut_84_Ingrid_EveryBattle" },
		{ "Tutorial_Hint_Path", "Tut_85_Ingrid_PathsProvide" },
		{ "Tutorial_Hint_PathZoom", "Tut_86_Ingrid_YouCan" },
	};

	#region Tutorial Godsends
	/// <summary>
	/// One schedulable tutorial. Update polls canStartAction every frame while nothing is running
	/// and runs startAction once when the predicate passes. Contextual hints create entries with a
	/// null startAction only to mark a tutorial as running.
	/// </summary>
	private class TutorialInfo {
		public System.Action startAction = null;
		public Func<bool> canStartAction = null;
	}

	/// <summary>
	/// Pending tutorials in priority order. Update removes an entry when it starts it, and
	/// repeating steps add a fresh entry for themselves at end of turn.
	/// </summary>
	private List<TutorialInfo> Tutorials = new List<TutorialInfo>();

	/// <summary>
	/// Non-null while a tutorial runs; this alone decides isTutorialActive, which stops Update from
	/// starting another. EndCurrentTutorial sets it back to null, waiting for the dialog to finish
	/// hiding if one is shown.
	/// </summary>
	private TutorialInfo currentTutorial = null;
	private bool isTutorialActive { get { return currentTutorial != null; } }

	// here's where we track tutorial locks that prevent certain actions during the tutorial
	private struct LockoutHelper {
		/// <summary>
		/// Lockout flags read by the static Can* queries. This is a struct stored in the Lockouts
		/// field, so its mutating methods must be called on that field directly; calling them on a
		/// copied local would change only the copy. Each Force* and lock-all method sets every
		/// action flag and every restriction together, so the last such call fully defines what the
		/// player may do.
		/// </summary>
		private Player TutorialPlayer;

		/// <summary>
		/// Restrictions layered on the action flags: GUID.Invalid means any card, IID.Invalid any
		/// target, BitSet64.All every lane. CanBurn, CanCast, CanMove and CanAttack compare against
		/// the card restriction; CanTarget checks the target and lanes.
		/// </summary>
		public GUID lockoutRestrictedCard { get; private set; }
		public IID lockoutRestrictedTarget { get; private set; }
		public BitSet64 lockoutRestrictedLanes { get; private set; }

		/// <summary>
		/// True blocks the action. These flags are set as a group by the Force* methods,
		/// LockAllGameActions and UnlockAllGameActions.
		/// </summary>
		public bool lockoutBurn { get; private set; }
		public bool lockoutCast { get; private set; }
		public bool lockoutCreatureAttack { get; private set; }
		public bool lockoutCreatureMove { get; private set; }
		public bool lockoutCreatureCanActivateAbilities { get; private set; }

		/// <summary>
		/// Independent of the action flags: no Force* or lock-all method touches them, so end turn
		/// and the opponent AI keep their state until explicitly locked or unlocked.
		/// </summary>
		public bool lockoutEndTurn { get; private set; }
		public bool lockoutAI { get; private set; }

		/// <summary>
		/// Starts with everything allowed and nothing restricted. It does not call onUpdate, so
		/// highlights are not refreshed when the struct is built.
		/// </summary>
		public LockoutHelper( Player tutorialPlayer ) {
			TutorialPlayer = tutorialPlayer;

			lockoutBurn = false;
			lockoutCast = false;
			lockoutCreatureAttack = false;
			lockoutCreatureMove = false;
			lockoutCreatureCanActivateAbilities = false;

			lockoutRestrictedCard = GUID.Invalid;
			lockoutRestrictedTarget = IID.Invalid;
			lockoutRestrictedLanes = BitSet64.All;

			lockoutEndTurn = false;
			lockoutAI = false;
		}

		/// <summary>
		/// Allows only burning, limited to cardGuid (GUID.Invalid allows any card). Example: after
		/// ForceBurn(X), CanBurn is true for a card with guid X and false for any other card.
		/// CanCast, CanAttack and CanMove are false for everything.
		/// </summary>
		public void ForceBurn( GUID cardGuid ) {
			lockoutBurn = false;
			lockoutCast = true;
			lockoutCreatureAttack = true;
			lockoutCreatureMove = true;
			lockoutCreatureCanActivateAbilities = true;

			lockoutRestrictedCard = cardGuid;
			lockoutRestrictedTarget = IID.Invalid;
			lockoutRestrictedLanes = BitSet64.All;

			onUpdate();
		}

		/// <summary>
		/// Allows only creature attacks, by any creature, with no card, target or lane limits.
		/// </summary>
		public void ForceAttack() {
			lockoutBurn = true;
			lockoutCast = true;
			lockoutCreatureAttack = false;
			lockoutCreatureMove = true;
			lockoutCreatureCanActivateAbilities = true;

			lockoutRestrictedCard = GUID.Invalid;
			lockoutRestrictedTarget = IID.Invalid;
			lockoutRestrictedLanes = BitSet64.All;

			onUpdate();
		}

		/// <summary>
		/// Allows only casting cardGuid, with targets limited to restrictedTarget (IID.Invalid for
		/// any) and to the lanes set in restrictedLanes. Every call in the steps passes
		/// BitSet64.All, so lanes stay unrestricted there.
		/// </summary>
		public void ForceCast( GUID cardGuid, IID restrictedTarget, BitSet64 restrictedLanes ) {
			lockoutBurn = true;
			lockoutCast = false;
			lockoutCreatureAttack = true;
			lockoutCreatureMove = true;
			lockoutCreatureCanActivateAbilities = true;

			lockoutRestrictedCard = cardGuid;
			lockoutRestrictedTarget = restrictedTarget;
			lockoutRestrictedLanes = restrictedLanes;

			onUpdate();
		}

		/// <summary>
		/// Allows only ability activation. CanActivateAbilities ignores the card restriction, which
		/// this clears anyway.
		/// </summary>
		public void ForceAbility() {
			lockoutBurn = true;
			lockoutCast = true;
			lockoutCreatureAttack = true;
			lockoutCreatureMove = true;
			lockoutCreatureCanActivateAbilities = false;

			lockoutRestrictedCard = GUID.Invalid;
			lockoutRestrictedTarget = IID.Invalid;
			lockoutRestrictedLanes = BitSet64.All;

			onUpdate();
		}

		/// <summary>
		/// Sets the end-turn lock without calling onUpdate. Update applies it when each scheduled
		/// tutorial starts, and steps release it when the player should end the turn.
		/// </summary>
		public void LockEndTurn() {
			lockoutEndTurn = true;
		}

		public void UnlockEndTurn() {
			lockoutEndTurn = false;
		}

		/// <summary>
		/// Holds the opponent AI through CanThinkAI; the second mission's opponent-turn steps
		/// release it on a timer.
		/// </summary>
		public void LockAI() {
			lockoutAI = true;
		}

		public void UnlockAI() {
			lockoutAI = false;
		}

		/// <summary>
		/// Blocks every action, clears the restrictions, then refreshes highlights. Steps call it
		/// while dialogs play, then re-open one specific action with a Force* call.
		/// </summary>
		public void LockAllGameActions() {
			lockoutBurn = true;
			lockoutCast = true;
			lockoutCreatureAttack = true;
			lockoutCreatureMove = true;
			lockoutCreatureCanActivateAbilities = true;

			lockoutRestrictedCard = GUID.Invalid;
			lockoutRestrictedTarget = IID.Invalid;
			lockoutRestrictedLanes = BitSet64.All;

			onUpdate();
		}

		/// <summary>
		/// Allows every action again. Steps often call this just before re-checking what the player
		/// can do, then lock again if a dialog will be shown.
		/// </summary>
		public void UnlockAllGameActions() {
			lockoutBurn = false;
			lockoutCast = false;
			lockoutCreatureAttack = false;
			lockoutCreatureMove = false;
			lockoutCreatureCanActivateAbilities = false;

			lockoutRestrictedCard = GUID.Invalid;
			lockoutRestrictedTarget = IID.Invalid;
			lockoutRestrictedLanes = BitSet64.All;

			onUpdate();
		}

		/// <summary>
		/// Refreshes the tutorial player's castable-card highlights and creature action indicators
		/// so the board reflects the new flags at once.
		/// </summary>
		private void onUpdate() {
			TutorialPlayer.Hand.UpdateCastableHighlights();
			TutorialPlayer.UpdateCreatureActionIndicators();
		}
	}

	/// <summary>
	/// Replaced in Init with a fresh instance bound to the front player; before that it holds the
	/// default struct value.
	/// </summary>
	private LockoutHelper Lockouts;

	/// <summary>
	/// Activates the nearest Canvas above TutorialBurnTarget, the parent of every helper animation
	/// instance.
	/// </summary>
	private void Start() {
		//this is a hack to display the burn gem that's in the prefab
		if( XDebug.Verify( TutorialBurnTarget != null ) ) {
			Canvas parent = MonoBehaviourUtil.GetComponentInParent<Canvas>( TutorialBurnTarget );
			if( XDebug.Verify( parent != null ) ) {
				MonoBehaviourUtil.SetGameObjectActive( parent, true );
			}
		}
	}

	/// <summary>
	/// State for wrong-action messages: the fully prefixed key stem, its format arguments, and the
	/// index of the next variant. SetAttemptFailTextKey arms it, ClearAttemptFailTextKey disarms
	/// it, and each rejected card drop in HandleCardDropError shows the next variant.
	/// </summary>
	private string lockoutAttemptFailTextKey = null;
	private string[] lockoutAttemptFailTextKeyArgs = null;
	private int lockoutAttemptFailTextCounter = 0;

	/// <summary>
	/// Gate for non-scripted hints: false while a tutorial is running, while the card wheel is
	/// open, or in puzzle and demo matches. The card wheel and match type checks consult the game
	/// controller only if it exists.
	/// </summary>
	public static bool AllowHints {
		get {
			// no hints during tutorial
			if( IsTutorialActive() ) {
				return false;
			}

			// no hints during card wheel
			if( SceneSingleton<GameController>.IsInstantiated && SceneSingleton<GameController>.Instance.CardWheel != null && SceneSingleton<GameController>.Instance.CardWheel.IsActive ) {
				return false;
			}

			// no hints during puzzle or demo matches
			if( SceneSingleton<GameController>.IsInstantiated && ( SceneSingleton<GameController>.Instance.MatchType == MatchType.Puzzle || SceneSingleton<GameController>.Instance.MatchType == MatchType.Demo ) ) {
				return false;
			}

			return true;
		}
	}

	/// <summary>
	/// True when a controller exists and its object is active. Init and Stop deactivate the object,
	/// which turns every lockout and hint query off.
	/// </summary>
	public static bool IsActive() {
		return SceneSingleton<TutorialController>.IsInstantiated && SceneSingleton<TutorialController>.Instance.gameObject.activeInHierarchy;
	}

	public static bool IsTutorialActive() {
		return IsActive() && SceneSingleton<TutorialController>.Instance.isTutorialActive;
	}

	/// <summary>
	/// Lockouts apply while a tutorial runs and also while one is pending, meaning its start
	/// condition passed before the turn began. The pending case keeps actions locked during the
	/// turn transition.
	/// </summary>
	private static bool AllowLockouts() {
		return IsActive() && ( IsTutorialActive() || SceneSingleton<TutorialController>.Instance.pendingTutorial );
	}

	/// <summary>
	/// Each Can* query returns true when lockouts do not apply. Otherwise the action flag must be
	/// clear and, if a card restriction is set, the creature or card must match it. Example: after
	/// ForceAttack, CanMove is false for every creature while CanAttack is true for all of them.
	/// </summary>
	public static bool CanMove( Creature creature ) {
		return !AllowLockouts() || ( !SceneSingleton<TutorialController>.Instance.Lockouts.lockoutCreatureMove && ( SceneSingleton<TutorialController>.Instance.Lockouts.lockoutRestrictedCard == GUID.Invalid || SceneSingleton<TutorialController>.Instance.Lockouts.lockoutRestrictedCard == creature.CardGuid ) );
	}

	public static bool CanAttack( Creature creature ) {
		return !AllowLockouts() || ( !SceneSingleton<TutorialController>.Instance.Lockouts.lockoutCreatureAttack && ( SceneSingleton<TutorialController>.Instance.Lockouts.lockoutRestrictedCard == GUID.Invalid || SceneSingleton<TutorialController>.Instance.Lockouts.lockoutRestrictedCard == creature.CardGuid ) );
	}

	/// <summary>
	/// Only the ability flag is consulted; no card restriction applies here.
	/// </summary>
	public static bool CanActivateAbilities( Creature creature ) {
		return !AllowLockouts() || ( !SceneSingleton<TutorialController>.Instance.Lockouts.lockoutCreatureCanActivateAbilities );
	}

	public static bool CanBurn( Card card ) {
		return !AllowLockouts() || ( !SceneSingleton<TutorialController>.Instance.Lockouts.lockoutBurn && ( SceneSingleton<TutorialController>.Instance.Lockouts.lockoutRestrictedCard == GUID.Invalid || SceneSingleton<TutorialController>.Instance.Lockouts.lockoutRestrictedCard == card.CardGuid ) );
	}

	public static bool CanCast( Card card ) {
		return !AllowLockouts() || ( !SceneSingleton<TutorialController>.Instance.Lockouts.lockoutCast && ( SceneSingleton<TutorialController>.Instance.Lockouts.lockoutRestrictedCard == GUID.Invalid || SceneSingleton<TutorialController>.Instance.Lockouts.lockoutRestrictedCard == card.CardGuid ) );
	}

	/// <summary>
	/// Fails when a target restriction is set and the target is null or has a different id. It also
	/// fails when a non-null target's lane is not in the allowed set. A null target skips the lane
	/// check, so with only lanes restricted it is allowed.
	/// </summary>
	public static bool CanTarget( IEntity target ) {
		if( AllowLockouts() ) {
			if( SceneSingleton<TutorialController>.Instance.Lockouts.lockoutRestrictedTarget != IID.Invalid && ( target == null || SceneSingleton<TutorialController>.Instance.Lockouts.lockoutRestrictedTarget != target.Iid ) ) {
				return false;
			}
			if( target != null && !SceneSingleton<TutorialController>.Instance.Lockouts.lockoutRestrictedLanes.IsSet( target.Lane ) ) {
				return false;
			}
		}

		return true;
	}

	/// <summary>
	/// CanEndTurn and CanThinkAI read their own lock flags, which the Force* and lock-all methods
	/// do not change.
	/// </summary>
	public static bool CanEndTurn() {
		return !AllowLockouts() || !SceneSingleton<TutorialController>.Instance.Lockouts.lockoutEndTurn;
	}

	public static bool CanThinkAI() {
		return !AllowLockouts() || !SceneSingleton<TutorialController>.Instance.Lockouts.lockoutAI;
	}

	/// <summary>
	/// Called when a card drop is rejected. While a tutorial runs with its dialog showing, it shows
	/// the next wrong-action message if one is armed, returns the card to hand, and reports the
	/// drop as handled. It returns true even when no further message exists. Otherwise it returns
	/// false and leaves the drop to the caller.
	/// </summary>
	public static bool HandleCardDropError( Card card ) {
		// here's where we let the tutorial show some error text to the player that explains what they're trying to do wrong
		// intercept the snap back to hand to do this
		if( SceneSingleton<TutorialController>.IsInstantiated && SceneSingleton<TutorialController>.Instance.isTutorialActive && SceneSingleton<TutorialController>.Instance.CurrentDialog.Shown ) {
			SceneSingleton<TutorialController>.Instance.TryAdvanceAttemptFailText();
			card.SnapBackToHand();
			return true;
		}
		return false;
	}

	/// <summary>
	/// Turns two literal markers into colour tags: a backslash followed by 1 becomes an opening
	/// tag, and a backslash followed by 0 becomes the closing tag. Example: marker-1 before a card
	/// name and marker-0 after it give &lt;color=#RRGGBB&gt;name&lt;/color&gt;. The colour is this
	/// instance's highlight colour or, with no instance, the static default.
	/// </summary>
	public static string ConvertToRichText( string text ) {
		if( SceneSingleton<TutorialController>.IsInstantiated ) {
			return text
				// first token is start of highlight color, second is end of highlight color
				.Replace( "\\1", string.Format( "<color=#{0}>", ColorUtility.ToHtmlStringRGB( SceneSingleton<TutorialController>.Instance.TextHighlightColor ) ) ).Replace( "\\0", "</color>" );
		}
		else {
			return text
				// first token is start of highlight color, second is end of highlight color
				.Replace( "\\1", string.Format( "<color=#{0}>", ColorUtility.ToHtmlStringRGB( TutorialController.DefaultTextHighlightColor ) ) ).Replace( "\\0", "</color>" );
		}
	}


	/// <summary>
	/// Looks up a tutorial string by key stem. It tries a survey-specific prefix first, then
	/// Tutorial_, then the bare stem, and returns the prefix that matched so callers can build
	/// related keys under it. Example: for a player who answered neither survey question, stem
	/// Hint_Lanes resolves Tutorial_Hint_Lanes. If every lookup fails, text holds what the last
	/// lookup left and prefix is empty.
	/// </summary>
	private bool TryGetTutorialLoc( string keybase, out string text, out string prefix ) {
		if( GlobalSingleton<ClientController>.Instance.PlayerData.PlayerSurvey.PlayedMagicTheGathering ) {
			prefix = "TutorialMG_";
			if( Localization.TryGet( prefix + keybase, out text ) ) {
				text = ConvertToRichText( text );
				return true;
			}
		} else if( GlobalSingleton<ClientController>.Instance.PlayerData.PlayerSurvey.PlayedHearthstone ) {
			prefix = "TutorialHS_";
			if( Localization.TryGet( prefix + keybase, out text ) ) {
				text = ConvertToRichText( text );
				return true;
			}
		}
		// A survey prefix with no string for this stem falls through to here, so only strings that
		// differ per audience need their own entries.
		prefix = "Tutorial_";
		if( Localization.TryGet( prefix + keybase, out text ) ) {
			text = ConvertToRichText( text );
			return true;
		}
		prefix = "";
		if( Localization.TryGet( keybase, out text ) ) {
			text = ConvertToRichText( text );
			return true;
		}
		return false;
	}

	private bool TryGetTutorialLoc( string keybase, out string text ) {
		string prefix;
		return TryGetTutorialLoc( keybase, out text, out prefix );
	}

	/// <summary>
	/// Returns the resolved text, or whatever the failed lookup left in text when no key exists.
	/// </summary>
	private string GetTutorialLoc( string keybase ) {
		string text;
		TryGetTutorialLoc( keybase, out text );
		return text;
	}

	/// <summary>
	/// Reports whether a wrong-action message is armed; the card argument plays no part in the
	/// result.
	/// </summary>
	private bool HasAttemptFailTextForAction( Card card ) {
		return ( !String.IsNullOrEmpty( lockoutAttemptFailTextKey ) );
	}

	/// <summary>
	/// Shows the next armed message variant. It looks up the stored key with the counter appended,
	/// formats it with the stored arguments, starts its voice line and replaces the dialog text.
	/// Example: with stem Tutorial_BurnCard_AttemptFail armed, the first rejected drop shows
	/// ...AttemptFail0 and the second ...AttemptFail1. Once no next variant exists it returns false
	/// and the dialog keeps its last text.
	/// </summary>
	private bool TryAdvanceAttemptFailText() {
		string text;
		if( !String.IsNullOrEmpty( lockoutAttemptFailTextKey ) && Localization.TryGet( lockoutAttemptFailTextKey + lockoutAttemptFailTextCounter, out text ) && !String.IsNullOrEmpty( text ) ) {
			if( lockoutAttemptFailTextKeyArgs != null ) {
				text = ConvertToRichText( String.Format( text, lockoutAttemptFailTextKeyArgs ) );
			}
			else {
				text = ConvertToRichText( text );
			}
			//alert player to dialog
			stopVoiceSequence();
			// The voice lookup uses the same prefixed key and counter, so variant 0 of
			// Tutorial_BurnCard_AttemptFail plays the clips listed for
			// Tutorial_BurnCard_AttemptFail0.
			playVoiceSequence( lockoutAttemptFailTextKey, lockoutAttemptFailTextCounter );

			//update visible dialog text
			CurrentDialog.ChangeText( text );
			// The counter advances only after a variant was shown, so when no variant exists it
			// stays put and every later drop retries the same key.
			lockoutAttemptFailTextCounter++;
			return true;
		}
		return false;
	}

	/// <summary>
	/// Disarms wrong-action messages. Steps call this as soon as the expected action begins, so
	/// later rejected drops change no text.
	/// </summary>
	private void ClearAttemptFailTextKey() {
		lockoutAttemptFailTextKey = null;
		lockoutAttemptFailTextKeyArgs = null;
		lockoutAttemptFailTextCounter = 0;
	}

	/// <summary>
	/// Arms a wrong-action message sequence only if variant 0 exists under some prefix, and stores
	/// that prefix with the stem. Example: stem Summon_SummonAttemptFail, with only
	/// Tutorial_Summon_SummonAttemptFail0 present, stores Tutorial_Summon_SummonAttemptFail. If no
	/// variant 0 exists, any sequence armed earlier is cleared.
	/// </summary>
	private void SetAttemptFailTextKey( String errorTextKey, String[] args ) {
		string text;
		string prefix;
		if( TryGetTutorialLoc( errorTextKey + 0.ToString(), out text, out prefix ) ) {
			lockoutAttemptFailTextKey = ( prefix + errorTextKey );
			lockoutAttemptFailTextKeyArgs = args;
			lockoutAttemptFailTextCounter = 0;
		}
		else {
			this.ClearAttemptFailTextKey();
		}
	}

	/// <summary>
	/// Finds text number textCounter of a dialog by trying textKey with the counter appended. For
	/// counter 0 alone it falls back to the bare key and reports it as found whatever
	/// Localization.Get returns. So a dialog's first text always shows, and later texts exist only
	/// as numbered keys.
	/// </summary>
	private bool getAutoAdvanceText( string textKey, int textCounter, out string text ) {
		text = null;
		bool found = Localization.TryGet( textKey + textCounter.ToString(), out text );
		// Counter 0 is the only case with a fallback; a missing text 1 or later ends the dialog.
		if( found == false && textCounter == 0 ) {
			text = Localization.Get( textKey );
			found = true;
		}
		return found;
	}

	/// <summary>
	/// Starts the voice clips for one dialog text and returns their total length in seconds,
	/// counting only clips that loaded; 0 means nothing plays. Example: Tutorial_BurnCard_Intro
	/// with counter 0 has no numbered entry, falls back to the bare entry, and queues its three
	/// clips.
	/// </summary>
	private float playVoiceSequence( string textKey, int textCounter ) {
		string text_voices;
		if( tableVoiceLookup.TryGetValue( ( textKey + textCounter.ToString() ), out text_voices ) == false ) {
			tableVoiceLookup.TryGetValue( textKey, out text_voices );
		}

		float elapsedTime = 0;
		if( String.IsNullOrEmpty( text_voices ) == false ) {
			string[] voices = text_voices.Split( ',' );
			List<MPlayable> list_voicePlayables = new List<MPlayable>();
			foreach( string voice in voices ) {
				// Clips that fail to load are skipped and add nothing to the duration used for the
				// auto-advance delay.
				MPlayable mPlayable = GlobalSingleton<AssetBundleLoader>.Instance.Load<MPlayable>( voice );
				if( mPlayable != null ) {
					list_voicePlayables.Add( mPlayable );
					elapsedTime += mPlayable.Length;
				}
			}
			// Only the loaded clips go to the coroutine; storing it in tutorialVoicePlayer lets
			// stopVoiceSequence stop it later.
			MonoBehaviourUtil.SafeStartSingleCoroutine( this, ref tutorialVoicePlayer, playVoiceSequence( list_voicePlayables.ToArray() ) );
		}
		return elapsedTime;
	}

	/// <summary>
	/// Lowers the music volume cap for the whole sequence and plays each clip to its end, polling
	/// every tenth of a second. It then raises the cap back to full over FADE_TIME. Example: a
	/// quarter of the way into the fade, at 0.125 s, the cap is 0.2 + 0.25 × 0.8 = 0.4.
	/// </summary>
	private IEnumerator playVoiceSequence( MPlayable[] voicePlayables ) {
		const float FADE_TIME = 0.5f;
		const float MIN_FADE_TO_VOLUME = 0.2f;
		const float MAX_NORMAL_VOLUME = 1f;

		GlobalSingleton<AudioData>.Instance.MusicController.MusicVolumeCap = MIN_FADE_TO_VOLUME;
		WaitForSeconds delayYield = new WaitForSeconds( 0.1f );
		foreach( var voicePlayable in voicePlayables ) {
			tutorialVoiceHandle = voicePlayable.Play2D();
			while( tutorialVoiceHandle.IsPlaying() ) {
				yield return delayYield;
			}
		}
		// The lerp factor runs from 0 to just under 1 while fade time remains; the final
		// assignment below sets the cap to exactly 1 afterwards.
		float startTime = Time.time;
		float endTime = startTime + FADE_TIME;
		while( endTime > Time.time ) {
			float lerp_t = ( Time.time - startTime ) / ( endTime - startTime );
			GlobalSingleton<AudioData>.Instance.MusicController.MusicVolumeCap = XMath.Lerp( MIN_FADE_TO_VOLUME, MAX_NORMAL_VOLUME, lerp_t );
			yield return null;
		}
		GlobalSingleton<AudioData>.Instance.MusicController.MusicVolumeCap = MAX_NORMAL_VOLUME;
	}

	/// <summary>
	/// Restores full music volume at once and stops both the sequence coroutine and any playing
	/// clip, so an interrupted sequence never leaves the music ducked.
	/// </summary>
	private void stopVoiceSequence() {
		GlobalSingleton<AudioData>.Instance.MusicController.MusicVolumeCap = 1f;
		MonoBehaviourUtil.SafeStopCoroutine( this, ref tutorialVoicePlayer );
		if( tutorialVoiceHandle != null ) {
			tutorialVoiceHandle.Stop();
			tutorialVoiceHandle = null;
		}
	}

	/// <summary>
	/// Shows text number textCounter of a dialog and schedules the move to the next one; the timer
	/// or click calls this method again with textCounter + 1. When that text does not exist, it
	/// clears the click action and runs onComplete at the end of the frame. The first text is
	/// always found, so every dialog shows at least once.
	/// </summary>
	private void onAutoAdvanceText( string textKey, string[] args, bool clickToAdvance, bool clickToComplete, System.Action onComplete, int textCounter ) {
		// Any pending timed advance from the previous text is cancelled, so a click and a timer
		// cannot both advance the same text.
		MonoBehaviourUtil.SafeStopCoroutine( this, ref autoAdvanceTextCoroutine );
		string text;
		if( getAutoAdvanceText( textKey, textCounter, out text ) ) {
			// Null args become an empty array, so texts with no placeholders still pass through
			// String.Format.
			string textToShow = ConvertToRichText( String.Format( text, ( args ?? new string[0] ) ) );
			if( CurrentDialog.Shown ) {
				CurrentDialog.ChangeText( textToShow );
			}
			else {
				CurrentDialog.Show( textToShow, 0f );
			}

			stopVoiceSequence();
			float duration = playVoiceSequence( textKey, textCounter );
			// Timed advance: with AutoAdvanceTextDelay 3 and a 4.2 s voice line, the wait is
			// max(3, 5.2) = 5.2 s; with no voice it is 3 s.
			if( AutoAdvanceTextDelay > 0f ) {
				float delay = Mathf.Max( AutoAdvanceTextDelay, ( ( duration > 0 ) ? ( duration + 1f ) : 0 ) );
				autoAdvanceTextCoroutine = MonoBehaviourUtil.DoAfterDelay( this, delay, () => 
				{
					onAutoAdvanceText( textKey, args, clickToAdvance, clickToComplete, onComplete, ( textCounter + 1 ) );
				} );
			}

			string nextText;
			// Whether clicks are accepted depends on what comes next. clickToAdvance covers moving
			// on to a further text, and clickToComplete covers finishing the dialog. Example: a
			// one-text dialog shown with true, false ignores clicks and completes on a timer.
			bool hasNextText = getAutoAdvanceText( textKey, textCounter + 1, out nextText );
			bool acceptsClick = hasNextText ? clickToAdvance : clickToComplete;

			if( acceptsClick == true ) {
				SetDialogClickAction( () => {
					onAutoAdvanceText( textKey, args, clickToAdvance, clickToComplete, onComplete, ( textCounter + 1 ) );
				}, DefaultClickActionDelay );
			} else {
				// With no click accepted, the dialog still moves on by itself: after the timed
				// advance if one is set, otherwise after DefaultClickActionDelay. So with no timed
				// advance, a dialog with clickToComplete false completes about two seconds after
				// its last text appears.
				SetDialogClickAction( null, DefaultClickActionDelay );
				if( autoAdvanceTextCoroutine == null ) {
					autoAdvanceTextCoroutine = MonoBehaviourUtil.DoAfterDelay( this, DefaultClickActionDelay, () => {
						onAutoAdvanceText( textKey, args, clickToAdvance, clickToComplete, onComplete, ( textCounter + 1 ) );
					} );
				}
			}
		}
		else {
			// At the end of the texts the dialog itself stays visible and only the click action is
			// removed. Steps that want it gone call HideCharacterDialog.
			SetDialogClickAction( null, DefaultClickActionDelay );
			MonoBehaviourUtil.DoAtEndOfFrame( this, () => {
				if( onComplete != null ) {
					onComplete();
				}
			} );
		}
	}

	/// <summary>
	/// The single pending timed advance. onAutoAdvanceText and EndCurrentTutorial stop it before
	/// anything else schedules one.
	/// </summary>
	private Coroutine autoAdvanceTextCoroutine;

	/// <summary>
	/// Resolves the prefix once, from the bare stem or failing that from variant 0, then runs the
	/// dialog under the full key. All numbered texts and voice lookups therefore share that prefix.
	/// Example: stem Summon_Intro becomes Tutorial_Summon_Intro, read as Tutorial_Summon_Intro0,
	/// then ...1, and so on.
	/// </summary>
	private void ShowCharacterDialog( string textKey, string[] args, bool clickToAdvance, bool clickToComplete, System.Action onComplete ) {
		string key;
		string prefix;
		if( !TryGetTutorialLoc( textKey, out key, out prefix ) ) {
			TryGetTutorialLoc( textKey + 0.ToString(), out key, out prefix );
		}
		onAutoAdvanceText( prefix + textKey, args, clickToAdvance, clickToComplete, onComplete, 0 );
	}

	/// <summary>
	/// The voice stops along with the dialog, so a clip does not outlast its text.
	/// </summary>
	private void HideCharacterDialog() {
		stopVoiceSequence();
		CurrentDialog.Hide();
	}

	/// <summary>
	/// Creates the popup on first use and reuses it afterwards. Each call replaces its text and
	/// button handler, then darkens the screen through the TutorialDarken modal state.
	/// </summary>
	private void ShowTutorialPopup( string text, UnityAction onClick ) {
		if( TutorialPopup == null ) {
			TutorialPopup = Instantiate( TutorialPopupPrefab, TutorialArea );
			TutorialPopup.gameObject.SetActive( true );
			TutorialPopup.SnapTo( 0 );
		}
		Text textField = TutorialPopup.GetComponentInChildren<Text>();
		if( XDebug.Verify( textField != null ) ) {
			textField.text = text;
		}
		ProxyButton.VerifySetButtonClickHandler( TutorialPopup.GetComponentInChildren<ProxyButton>(), onClick );
		TutorialPopup.IsOn = true;
		ModalStates.Instance.Set( ModalState.TutorialDarken );
	}

	/// <summary>
	/// The darkening is cleared only if a popup was ever created; the popup object is kept for
	/// reuse.
	/// </summary>
	private void HideTutorialPopup() {
		if( TutorialPopup != null ) {
			TutorialPopup.IsOn = false;
			ModalStates.Instance.Clear( ModalState.TutorialDarken );
		}
	}

	/// <summary>
	/// Pending timer that enables click-to-clear for the fullscreen click state; each
	/// SetFullscreenClickToAdvance call cancels it first.
	/// </summary>
	private Coroutine delayedFullscreenClickAction;

	/// <summary>
	/// Sets up the Tutorial modal state so a click anywhere runs clickAction, with click-to-clear
	/// enabled after delay seconds. consumesClicks is passed on to that state. A null action clears
	/// the state. The state must not already be active, as it is after SetDialogClickAction; if it
	/// is, the current tutorial is ended and only the enabling step below still runs.
	/// </summary>
	private void SetFullscreenClickToAdvance( System.Action clickAction, float delay = DefaultClickActionDelay, bool consumesClicks = false ) {
		MonoBehaviourUtil.SafeStopCoroutine( this, ref delayedFullscreenClickAction );
		if( clickAction != null ) {
			if( XDebug.Verify( !ModalStates.Instance.IsActive( ModalState.Tutorial ) ) ) {
				ModalStates.Instance.Set( ModalState.Tutorial, null, clickAction );
				ModalStates.Instance.SetConsumesClicks( ModalState.Tutorial, consumesClicks );
			}
			else {
				EndCurrentTutorial();
			}
			// With delay 0, click-to-clear is enabled at once; otherwise a timer kept in
			// delayedFullscreenClickAction enables it later.
			if( delay > 0 ) {
				delayedFullscreenClickAction = MonoBehaviourUtil.DoAfterDelay( this, delay, () => {
					ModalStates.Instance.EnableClickToClear( ModalState.Tutorial );
				} );
			} 
			else {
				ModalStates.Instance.EnableClickToClear( ModalState.Tutorial );
			}
		}
		else {
			ModalStates.Instance.Clear( ModalState.Tutorial );
		}
	}

	/// <summary>
	/// Builds one hint box from the muted or normal prefab and sets its text. Only the arrow child
	/// matching arrowDir is shown, and the box moves from its prefab position by offset plus an
	/// arrow offset. It starts hidden and fades in at once or after delay. The prefab must contain
	/// Layout with ArrowUp, ArrowDown, ArrowLeft and ArrowRight children.
	/// </summary>
	private LerpToggleCanvasGroup createTutorialHintInfo( string text, Vector2 offset, TutorialHintInfoArrow arrowDir, bool greyed, float delay ) {
		LerpToggleCanvasGroup infoHint = Instantiate( greyed ? TutorialInfoHintMutedPrefab : TutorialInfoHintPrefab, TutorialArea );
		infoHint.gameObject.SetActive( true );
		infoHint.SnapTo( 0 );
		Text textField = infoHint.GetComponentInChildren<Text>();
		if( XDebug.Verify( textField != null ) ) {
			textField.text = text;
		}
		RectTransform hintTransform = infoHint.GetComponent<RectTransform>();
		// The layout is rebuilt now, so the rect size used for the arrow offset below reflects the
		// new text rather than the prefab's.
		LayoutRebuilder.ForceRebuildLayoutImmediate( hintTransform );

		Transform layoutRoot = infoHint.transform.Find( "Layout" );
		Transform arrowUp = layoutRoot.Find( "ArrowUp" );
		Transform arrowDown = layoutRoot.Find( "ArrowDown" );
		Transform arrowLeft = layoutRoot.Find( "ArrowLeft" );
		Transform arrowRight = layoutRoot.Find( "ArrowRight" );

		arrowUp.gameObject.SetActive( arrowDir == TutorialHintInfoArrow.Up );
		arrowDown.gameObject.SetActive( arrowDir == TutorialHintInfoArrow.Down );
		arrowLeft.gameObject.SetActive( arrowDir == TutorialHintInfoArrow.Left );
		arrowRight.gameObject.SetActive( arrowDir == TutorialHintInfoArrow.Right );

		// Pushes the box away from the marked point so its arrow sits next to that point. Example:
		// an Up arrow on a box 80 high moves it down by 40 + 100 = 140; a Left arrow on a box 300
		// wide moves it right by 250. None adds nothing.
		Vector2 arrowOffset = Vector2.zero;
		switch( arrowDir ) {
			case TutorialHintInfoArrow.Up: arrowOffset.y -= hintTransform.rect.size.y / 2f + TutorialInfoHintArrowOffset; break;
			case TutorialHintInfoArrow.Down: arrowOffset.y += hintTransform.rect.size.y / 2f + TutorialInfoHintArrowOffset; break;
			case TutorialHintInfoArrow.Left: arrowOffset.x += hintTransform.rect.size.x / 2f + TutorialInfoHintArrowOffset; break;
			case TutorialHintInfoArrow.Right: arrowOffset.x -= hintTransform.rect.size.x / 2f + TutorialInfoHintArrowOffset; break;
		}
		hintTransform.anchoredPosition += ( offset + arrowOffset );
		if( delay == 0f ) {
			infoHint.IsOn = true;
		}
		else {
			MonoBehaviourUtil.DoAfterDelay( infoHint, delay, () => {
				infoHint.IsOn = true;
			} );
		}
		return infoHint;
	}

	/// <summary>
	/// Tracked variant: the hint stays until HideTutorialHintInfo or HideAllTutorialHintInfos
	/// removes it, and the returned group lets a step toggle it directly.
	/// </summary>
	private LerpToggleCanvasGroup ShowTutorialHintInfo( string text, Vector2 offset, TutorialHintInfoArrow arrowDir, bool greyed = false, float delay = 0f ) {
		LerpToggleCanvasGroup infoHint = createTutorialHintInfo( text, offset, arrowDir, greyed, delay );
		TutorialInfoHints.Add( infoHint );
		return infoHint;
	}

	/// <summary>
	/// Untracked variant that fades out and destroys itself delay + hideDelay seconds after the
	/// call; HideAllTutorialHintInfos and EndCurrentTutorial do not touch it.
	/// </summary>
	private void ShowTutorialHintInfoAutoHide( string text, Vector2 offset, TutorialHintInfoArrow arrowDir, float hideDelay, bool greyed = false, float delay = 0f ) {
		LerpToggleCanvasGroup infoHint = createTutorialHintInfo( text, offset, arrowDir, greyed, delay );
		MonoBehaviourUtil.DoAfterDelay( infoHint, ( delay + hideDelay ), () => {
			infoHint.SetIsOnWithComplete( false, ( s, a ) => MonoBehaviourUtil.SafeDestroyGameObject( ref infoHint ) );
		} );
	}

	/// <summary>
	/// Removes the hint from tracking first. If it is on, it fades out and is destroyed when the
	/// fade completes; otherwise it is destroyed at once, as for a hint still waiting out its show
	/// delay.
	/// </summary>
	private void HideTutorialHintInfo( LerpToggleCanvasGroup infoHint ) {
		TutorialInfoHints.Remove( infoHint );
		if( infoHint.IsOn ) {
			infoHint.SetIsOnWithComplete( false, ( s, a ) => MonoBehaviourUtil.SafeDestroyGameObject( ref infoHint ) );
		} else {
			MonoBehaviourUtil.SafeDestroyGameObject( ref infoHint );
		}
	}

	private void HideAllTutorialHintInfos() {
		// Iterates over a copy because HideTutorialHintInfo removes each hint from
		// TutorialInfoHints.
		foreach( LerpToggleCanvasGroup infoHint in new List<LerpToggleCanvasGroup>( TutorialInfoHints ) ) {
			HideTutorialHintInfo( infoHint );
		}
	}

	/// <summary>
	/// Converts a world position to screen space through the camera of the canvas above this
	/// controller, then to TutorialArea's local space, and adds offset in those local units.
	/// createTutorialHintInfo adds the result to the hint's anchored position.
	/// </summary>
	private Vector2 getTutorialHintOffset( Transform transform, Vector2 offset ) {
		Camera cam = null;
		Canvas parent = GetComponentInParent<Canvas>();
		if( XDebug.Verify( parent != null ) ) {
			cam = parent.worldCamera;
		}
		Vector2 screenPos = cam.WorldToScreenPoint( transform.position );
		Vector2 localPos;
		RectTransformUtility.ScreenPointToLocalPointInRectangle( TutorialArea, screenPos, cam, out localPos );
		return localPos + offset;
	}

	/// <summary>
	/// Hint point for the end-turn button, shifted by a fixed offset; every end-turn hint in the
	/// steps uses it.
	/// </summary>
	private Vector2 getTutorialHintOffset_EndTurnButton() {
		return getTutorialHintOffset( TutorialPlayer.endTurnButton.transform, new Vector2( -20, 30 ) );
	}

	/// <summary>
	/// Keeps the hint's on-screen position but sets its depth to the target's distance from the
	/// camera plus zoffset. A small negative zoffset places it just in front of the target, as for
	/// hints on a zoomed card.
	/// </summary>
	private void fixupTutorialHintOffsetZ( LerpToggleCanvasGroup hint, Transform transform, float zoffset ) {
		Camera cam = null;
		Canvas parent = GetComponentInParent<Canvas>();
		if( XDebug.Verify( parent != null ) ) {
			cam = parent.worldCamera;
		}
		if( XDebug.Verify( cam != null ) ) {
			float worldZ = ( cam.WorldToViewportPoint( transform.position ).z + zoffset );
			Vector3 hintpos = cam.WorldToViewportPoint( hint.transform.position );
			hint.transform.position = cam.ViewportToWorldPoint( new Vector3( hintpos.x, hintpos.y, worldZ ) );
		}
	}

	/// <summary>
	/// Places a hint on a lane, flipping the arrow and the horizontal offset when the lane is near
	/// the edge the box would extend toward. Example: with lane indexes 0 to 6, a Left arrow on
	/// lane 5 (greater than 6 − 2) becomes a Right arrow with offset.x negated. A Right arrow on
	/// lane 1 (less than 0 + 2) becomes Left.
	/// </summary>
	private LerpToggleCanvasGroup ShowTutorialHintInfo_TargetLane( string text, Lane lane, Vector2 offset, TutorialHintInfoArrow arrowDir, bool muted = false ) {
		int leftLaneIndex, rightLaneIndex;
		lane.Player.GetLaneIndexes( out leftLaneIndex, out rightLaneIndex );
		if( arrowDir == TutorialHintInfoArrow.Left ) {
			if( lane.Index > ( rightLaneIndex - 2 ) ) {
				offset.x *= -1;
				arrowDir = TutorialHintInfoArrow.Right;
			}
		} 
		else if( arrowDir == TutorialHintInfoArrow.Right ) {
			if( lane.Index < ( leftLaneIndex + 2 ) ) {
				offset.x *= -1;
				arrowDir = TutorialHintInfoArrow.Left;
			}
		}
		return ShowTutorialHintInfo( text, getTutorialHintOffset( lane.transform, offset ), arrowDir, muted );
	}

	/// <summary>
	/// Prepares the controller for a live match. It disables itself if the game is not valid and
	/// live or any required prefab or anchor is null. Otherwise it builds the lockouts and the
	/// dialog, and fills Tutorials for the current story mission or puzzle. Story missions with no
	/// entries keep the controller active for contextual hints.
	/// </summary>
	public void Init() {
		bool valid = GameController.IsGameValid && SceneSingleton<GameController>.Instance.IsLive;
		valid &= XDebug.Verify( CharacterDialogPrefab != null );
		valid &= XDebug.Verify( TutorialInfoHintMutedPrefab != null );
		valid &= XDebug.Verify( TutorialInfoHintPrefab != null );
		valid &= XDebug.Verify( TutorialPopupPrefab != null );
		valid &= XDebug.Verify( AttackHelperPrefab != null );
		valid &= XDebug.Verify( AttackArrowsHelperPrefab != null );
		valid &= XDebug.Verify( BurnHelperPrefab != null );
		valid &= XDebug.Verify( CastHelperPrefab != null );
		valid &= XDebug.Verify( TopDialog != null );
		valid &= XDebug.Verify( CenterDialog != null );
		valid &= XDebug.Verify( BottomDialog != null );
		if( valid == false ) {
			gameObject.SetActive( false );
			return;
		}

		// The lockouts are bound to the front player as it is now, so their refresh acts on that
		// player's hand and creatures.
		Lockouts = new LockoutHelper( TutorialPlayer );
		
		CurrentDialog = Instantiate( CharacterDialogPrefab, TopDialog );
		if( XDebug.Verify( CurrentDialog != null ) ) {
			CurrentDialog.gameObject.SetActive( false );

			// Each mission's entries test whose turn it is and the TurnCount. Entries using ==
			// wait for that exact turn, while those using >= start on the first qualifying turn.
			// Steps that must repeat re-add their entry at end of turn.
			if( SceneSingleton<GameController>.Instance.MatchType == MatchType.Story ) {
				if( SceneSingleton<GameController>.Instance.SGame.GameSetup.MissionGuid == MissionDatabase.Story001Guid ) {
					Tutorials.Add( new TutorialInfo() { startAction = TutorialStep_TurnOne_A, canStartAction = () => { return TutorialPlayer.IsCurrentTurn && TurnCount == 1; } } );
					Tutorials.Add( new TutorialInfo() { startAction = TutorialStep_TurnTwo_A, canStartAction = () => { return TutorialPlayer.IsCurrentTurn && TurnCount == 2; } } );
					Tutorials.Add( new TutorialInfo() { startAction = TutorialStep_TurnThree_A, canStartAction = () => { return TutorialPlayer.IsCurrentTurn && TurnCount == 3; } } );
				} else if( SceneSingleton<GameController>.Instance.SGame.GameSetup.MissionGuid == MissionDatabase.Story002Guid ) {
					Tutorials.Add( new TutorialInfo() { startAction = TutorialGameTwo_TurnOne_A, canStartAction = () => { return TutorialPlayer.IsCurrentTurn && TurnCount == 1; } } );
					Tutorials.Add( new TutorialInfo() { startAction = TutorialGameTwo_OpponentTurnTwo_A, canStartAction = () => { return OpponentPlayer.IsCurrentTurn && TurnCount == 2; } } );
					Tutorials.Add( new TutorialInfo() { startAction = TutorialGameTwo_TurnTwo_A, canStartAction = () => { return TutorialPlayer.IsCurrentTurn && TurnCount == 2; } } );
					Tutorials.Add( new TutorialInfo() { startAction = TutorialGameTwo_OpponentTurnThree_A, canStartAction = () => { return OpponentPlayer.IsCurrentTurn && TurnCount == 3; } } );
					Tutorials.Add( new TutorialInfo() { startAction = TutorialGameTwo_TurnThree_A, canStartAction = () => { return TutorialPlayer.IsCurrentTurn && TurnCount == 3; } } );
					Tutorials.Add( new TutorialInfo() { startAction = TutorialGameTwo_TurnFourOrGreater_A, canStartAction = () => { return TutorialPlayer.IsCurrentTurn && TurnCount >= 4; } } );
				} else if( SceneSingleton<GameController>.Instance.SGame.GameSetup.MissionGuid == MissionDatabase.Story003Guid ) {
					Tutorials.Add( new TutorialInfo() { startAction = TutorialGameThree_TurnOne_A, canStartAction = () => { return TutorialPlayer.IsCurrentTurn && TurnCount == 1; } } );
					Tutorials.Add( new TutorialInfo() { startAction = TutorialGameThree_TurnThree_A, canStartAction = () => { return TutorialPlayer.IsCurrentTurn && TurnCount == 3; } } );
					Tutorials.Add( new TutorialInfo() { startAction = TutorialGameThree_TurnFour_A, canStartAction = () => { return TutorialPlayer.IsCurrentTurn && TurnCount == 4; } } );
				} else if( SceneSingleton<GameController>.Instance.SGame.GameSetup.MissionGuid == MissionDatabase.Story004Guid ) {
					Tutorials.Add( new TutorialInfo() { startAction = TutorialGameFour_TurnOne_A, canStartAction = () => { return TutorialPlayer.IsCurrentTurn && TurnCount == 1; } } );
				} else if( SceneSingleton<GameController>.Instance.SGame.GameSetup.MissionGuid == MissionDatabase.Story005Guid ) {
					Tutorials.Add( new TutorialInfo() { startAction = TutorialGameFive_TurnThree_A, canStartAction = () => { return TutorialPlayer.IsCurrentTurn && TurnCount == 3; } } );
				} else if( SceneSingleton<GameController>.Instance.SGame.GameSetup.MissionGuid == MissionDatabase.Story007Guid ) {
					Tutorials.Add( new TutorialInfo() { startAction = TutorialGameSeven_TurnOne_A, canStartAction = () => { return TutorialPlayer.IsCurrentTurn && TurnCount == 1; } } );
					Tutorials.Add( new TutorialInfo() { startAction = TutorialGameSeven_TurnTwoOrGreater_A, canStartAction = () => { return TutorialPlayer.IsCurrentTurn && TurnCount >= 2; } } );
				} else if( SceneSingleton<GameController>.Instance.SGame.GameSetup.MissionGuid == MissionDatabase.Story008Guid ) {
					Tutorials.Add( new TutorialInfo() { startAction = TutorialGameEight_TurnOne_A, canStartAction = () => { return TutorialPlayer.IsCurrentTurn && TurnCount == 1; } } );
				} else if( SceneSingleton<GameController>.Instance.SGame.GameSetup.MissionGuid == MissionDatabase.Story010Guid ) {
					Tutorials.Add( new TutorialInfo() { startAction = TutorialGameTen_TurnOne_A, canStartAction = () => { return TutorialPlayer.IsCurrentTurn && TurnCount == 1; } } );
				}
			}
			else if( SceneSingleton<GameController>.Instance.MatchType == MatchType.Puzzle && SceneSingleton<GameController>.Instance.SGame != null && SceneSingleton<GameController>.Instance.SGame.GameSetup != null && SceneSingleton<GameController>.Instance.SGame.GameSetup.MissionGuid != GUID.Invalid ) {
				// Puzzles get one entry. It fires on the tutorial player's turn when the raw game
				// turn equals the client controller's PuzzleStartTurn, and it only shows the
				// puzzle guide dialog.
				Tutorials.Add( new TutorialInfo() { startAction = PuzzleStartAction, canStartAction = () => { return TutorialPlayer.IsCurrentTurn && SceneSingleton<GameController>.Instance.SGame.Turn == GlobalSingleton<ClientController>.Instance.PuzzleStartTurn; } } );
			}
		}
		else {
			gameObject.SetActive( false );
		}
	}

	/// <summary>
	/// Ends any running tutorial and deactivates the controller, after which IsActive is false and
	/// no lockout or hint query applies.
	/// </summary>
	private void Stop() {
		EndCurrentTutorial();
		gameObject.SetActive( false );
	}

	private static bool IsGameStarted {
		get { return SceneSingleton<GameController>.Instance.IsGameStarted; }
	}

	/// <summary>
	/// True only once the game has started and the current turn has begun; Update uses it to hold a
	/// ready tutorial as pending.
	/// </summary>
	private static bool HasTurnBegun {
		get { return IsGameStarted && SceneSingleton<GameController>.Instance.HasTurnBegun; }
	}

	/// <summary>
	/// Set when a tutorial's start condition passed before the turn began. AllowLockouts honours
	/// it, so the lock-all applied in Update blocks the player until the tutorial starts.
	/// </summary>
	private bool pendingTutorial = false;

	/// <summary>
	/// Polls for the next tutorial while none is running, stopping at the first entry whose
	/// condition holds. Before the turn begins that entry is held as pending, and while any modal
	/// state is active it waits. Otherwise it is removed from the list, marquee messages are
	/// cancelled, end turn is locked and its start action runs. Later entries are not checked this
	/// frame.
	/// </summary>
	private void Update() {
		if( !isTutorialActive && IsGameStarted ) {
			foreach( TutorialInfo tutorial in Tutorials ) {
				if( tutorial.canStartAction.Invoke() ) {
					// The turn has not begun, so all actions stay locked until a later frame
					// starts the tutorial.
					if( !HasTurnBegun ) {
						pendingTutorial = true;
						Lockouts.LockAllGameActions();
						break;
					}
					else if( ModalStates.IsInstantiated && ModalStates.Instance.IsActive() ) {
						break;
					}
					else {
						// The pending lock-all is undone before the start action, so each tutorial
						// begins unlocked apart from the end-turn lock added below.
						pendingTutorial = false;
						Lockouts.UnlockAllGameActions();
						currentTutorial = tutorial;
						// The removal inside the foreach is followed by break, so enumeration
						// never continues over the changed list.
						Tutorials.Remove( tutorial );
						SceneSingleton<GameController>.Instance.marquee.CancelAll();
						Lockouts.LockEndTurn();
						currentTutorial.startAction();
						break;
					}
				}
			}
		}
	}

	/// <summary>
	/// Turn number from each player's side, counting from 1. Example: with two players, game turns
	/// 0 and 1 give 1, turns 2 and 3 give 2, and turn 5 gives 3.
	/// </summary>
	private static int TurnCount {
		get { return SceneSingleton<GameController>.Instance.SGame.Turn / SceneSingleton<GameController>.Instance.SGame.players.Count + 1; }
	}

	/// <summary>
	/// The front player is the tutorial player and the back player the opponent throughout.
	/// </summary>
	private static Player TutorialPlayer {
		get { return SceneSingleton<GameController>.Instance.FrontPlayer; }
	}

	private static Player OpponentPlayer {
		get { return SceneSingleton<GameController>.Instance.BackPlayer; }
	}

	/// <summary>
	/// Game-state side of the tutorial player, read where lane enchantments must be found.
	/// </summary>
	private static SPlayer TutorialSPlayer {
		get { return SceneSingleton<GameController>.Instance.SGame.GetPlayer( TutorialPlayer.Index ); }
	}

	/// <summary>
	/// Game moments a step can wait for; each static On* hook raises one of these.
	/// </summary>
	private enum TutorialEvent {
		BurnBegin,
		BurnEnd,
		SummonBegin,
		SummonEnd,
		Attack,
		CastSpell,
		Move,
		Ability,
		Zoom,
		Unzoom,
		EndTurn,
	}

	/// <summary>
	/// Which fields are filled depends on the event. Burn sets player and card; summon end sets
	/// player and creature; attack, move and ability set the creature. Cast sets player, card and
	/// targets, zoom and unzoom set the card, and summon begin and end turn set nothing.
	/// </summary>
	private struct TutorialEventParams {
		public Player player;
		public Card card;
		public Creature creature;
		public IEnumerable<ISEntity> targets;
	}

	/// <summary>
	/// Holds at most one waiting handler per event.
	/// </summary>
	private Dictionary<TutorialEvent, System.Action<TutorialEventParams>> EventActions = new Dictionary<TutorialEvent, System.Action<TutorialEventParams>>();

	/// <summary>
	/// One-shot dispatch: the handler is removed before it runs, so it may register a new handler
	/// for the same event. Events nobody waits for are dropped.
	/// </summary>
	private void TriggerTutorialEvent( TutorialEvent tutorialEvent, TutorialEventParams tutorialEventParams ) {
		System.Action<TutorialEventParams> eventAction;
		if( EventActions.TryGetValue( tutorialEvent, out eventAction ) ) {
			EventActions.Remove( tutorialEvent );
			eventAction( tutorialEventParams );
		}
	}

	/// <summary>
	/// Dictionary.Add throws if the event already has a handler, so a step may only register an
	/// event whose previous handler has fired or been cleared by EndCurrentTutorial.
	/// </summary>
	private void setTutorialEventAction( TutorialEvent tutorialEvent, System.Action<TutorialEventParams> action ) {
		EventActions.Add( tutorialEvent, action );
	}

	// these are to be called from places in the game engine where the action can be interrupted by the tutorial
	public static void OnBurnBegin( Player player, Card card ) {
		// The static hooks do nothing unless a controller exists and is active and enabled, so
		// game code can call them in any match.
		if( IsInstantiated && Instance.isActiveAndEnabled ) {
			Instance.TriggerTutorialEvent( TutorialEvent.BurnBegin, new TutorialEventParams() { player = player, card = card } );
		}
	}

	public static void OnBurnEnd( Player player, Card card ) {
		if( IsInstantiated && Instance.isActiveAndEnabled ) {
			Instance.TriggerTutorialEvent( TutorialEvent.BurnEnd, new TutorialEventParams() { player = player, card = card } );
		}
	}

	public static void OnSummonBegin() {
		if( IsInstantiated && Instance.isActiveAndEnabled ) {
			Instance.TriggerTutorialEvent( TutorialEvent.SummonBegin, new TutorialEventParams() );
		}
	}

	public static void OnSummonEnd( Player player, Creature creature ) {
		if( IsInstantiated && Instance.isActiveAndEnabled ) {
			Instance.TriggerTutorialEvent( TutorialEvent.SummonEnd, new TutorialEventParams() { player = player, creature = creature } );
		}
	}

	/// <summary>
	/// Both attack overloads raise the same event carrying only the attacking creature; the
	/// defender is not passed on.
	/// </summary>
	public static void OnAttack( Creature attacker, Creature defender ) {
		if( IsInstantiated && Instance.isActiveAndEnabled ) {
			Instance.TriggerTutorialEvent( TutorialEvent.Attack, new TutorialEventParams() { creature = attacker } );
		}
	}

	public static void OnAttack( Creature attacker, Player defender ) {
		if( IsInstantiated && Instance.isActiveAndEnabled ) {
			Instance.TriggerTutorialEvent( TutorialEvent.Attack, new TutorialEventParams() { creature = attacker } );
		}
	}

	/// <summary>
	/// Cast events carry the cast card, which the third mission's enchantment step checks against
	/// the expected card.
	/// </summary>
	public static void OnCastSpell( Player player, Card spellCard, IEnumerable<ISEntity> targets ) {
		if( IsInstantiated && Instance.isActiveAndEnabled ) {
			var tutorialEventParams = new TutorialEventParams() { player = player, card = spellCard, targets = targets };
			Instance.TriggerTutorialEvent( TutorialEvent.CastSpell, tutorialEventParams );
		}
	}

	public static void OnMove( Creature creature ) {
		if( IsInstantiated && Instance.isActiveAndEnabled ) {
			Instance.TriggerTutorialEvent( TutorialEvent.Move, new TutorialEventParams() { creature = creature } );
		}
	}

	public static void OnAbility( Creature creature ) {
		if( IsInstantiated && Instance.isActiveAndEnabled ) {
			Instance.TriggerTutorialEvent( TutorialEvent.Ability, new TutorialEventParams() { creature = creature } );
		}
	}

	public static void OnZoom( Card card ) {
		if( IsInstantiated && Instance.isActiveAndEnabled ) {
			Instance.TriggerTutorialEvent( TutorialEvent.Zoom, new TutorialEventParams() { card = card } );
		}
	}

	public static void OnUnzoom( Card card ) {
		if( IsInstantiated && Instance.isActiveAndEnabled ) {
			Instance.TriggerTutorialEvent( TutorialEvent.Unzoom, new TutorialEventParams() { card = card } );
		}
	}

	public static void OnEndTurn() {
		if( IsInstantiated && Instance.isActiveAndEnabled ) {
			// The end-turn reminder is dropped before the event fires, so a reminder never carries
			// over past the turn it was set for.
			Instance.EndTurnReminderAction = null;
			Instance.TriggerTutorialEvent( TutorialEvent.EndTurn, new TutorialEventParams() );
		}
	}

	public static void OnEndGame() {
		// Stop also deactivates the controller, so no further tutorial or hint can start in this
		// scene.
		if( IsInstantiated && Instance.isActiveAndEnabled ) {
			// end tutorial -- it's either complete or abandoned
			Instance.Stop();
		}
	}

	//====================================================================================================

	private Card findCanBeCastCard( CardType cardType, GUID cardGuid ) {
		// Finds a castable card of the given type in the tutorial player's hand. An exact guid
		// match wins; otherwise the castable card with the highest CastingCostClear is chosen,
		// keeping the first on ties. Example: castable creatures costing 1, 3 and 3 give the first
		// 3-cost one. Returns null if none can be cast.
		if( cardGuid != GUID.Invalid ) {
			foreach( Card card in TutorialPlayer.Hand.Cards ) {
				if( card.CardType == cardType && card.CardGuid == cardGuid && card.CanBeCast() ) {
					return card;
				}
			}
		}

		Card result = null;
		foreach( Card card in TutorialPlayer.Hand.Cards ) {
			if( card.CardType == cardType && card.CanBeCast() ) {
				if( result == null || result.CastingCostClear < card.CastingCostClear ) {
					result = card;
				}
			}
		}
		return result;
	}

	/// <summary>
	/// Returns the first opposing creature with the given guid, or simply the first opposing
	/// creature when cardGuid is GUID.Invalid; null if none matches.
	/// </summary>
	private Creature findTargetCreature( GUID cardGuid ) {
		foreach( Creature creature in SceneSingleton<GameController>.Instance.GetOppositePlayer( TutorialPlayer.Index ).Creatures ) {
			if( cardGuid == GUID.Invalid || creature.CardGuid == cardGuid ) {
				return creature;
			}
		}
		return null;
	}

	/// <summary>
	/// First tutorial-player creature able to attack right now, or null.
	/// </summary>
	private Creature findAttackCreature() {
		foreach( Creature creature in TutorialPlayer.Creatures ) {
			if( creature.CanAttack ) {
				return creature;
			}
		}
		return null;
	}

	/// <summary>
	/// Like findCanBeCastCard but ignores type and castability: an exact guid match first,
	/// otherwise the most expensive card in hand. It returns null only when the hand is empty.
	/// </summary>
	private Card findForcedBurnCard( GUID cardGuid ) {
		if( cardGuid != GUID.Invalid ) {
			foreach( Card card in TutorialPlayer.Hand.Cards ) {
				if( card.CardGuid == cardGuid ) {
					return card;
				}
			}
		}

		Card result = null;
		foreach( Card card in TutorialPlayer.Hand.Cards ) {
			if( result == null || result.CastingCostClear < card.CastingCostClear ) {
				result = card;
			}
		}
		return result;
	}

	/// <summary>
	/// Picks the tutorial player's empty lane closest to the midpoint of the lane index range,
	/// keeping the earlier lane on ties. Example: lane indexes 0 to 6 give a midpoint of 3; with
	/// lanes 1, 2 and 5 empty, lane 2 (distance 1) wins. Returns null when every lane is occupied.
	/// </summary>
	private Lane findUnoccupiedLane( Player player ) {
		int leftLaneIndex, rightLaneIndex;
		TutorialPlayer.GetLaneIndexes( out leftLaneIndex, out rightLaneIndex );
		float x = ( rightLaneIndex - leftLaneIndex ) / 2f;

		float currentDist = 0;
		Lane result = null;
		foreach( Lane lane in TutorialPlayer.Lanes ) {
			float lCurrentDist = Mathf.Abs( lane.Index - x );
			if( lane.CreatureInLane == null ) {
				if( result == null || lCurrentDist < currentDist ) {
					result = lane;
					currentDist = lCurrentDist;
				}
			}
		}
		return result;
	}

	/// <summary>
	/// Ends a tutorial completely: stops voice, timed advance, click states, the helper animation
	/// cycle and event handlers, and removes hints, popup and helpers. Locks and currentTutorial
	/// are released at once, or after the dialog finishes hiding if it was shown. So Update cannot
	/// start the next tutorial while the old dialog is still closing.
	/// </summary>
	private void EndCurrentTutorial() {
		stopVoiceSequence();
		if( CurrentDialog.Shown ) {
			CurrentDialog.Hide( false, () => {
				Lockouts.UnlockAllGameActions();
				Lockouts.UnlockEndTurn();
				currentTutorial = null;
				pendingTutorial = false;
			} );
		}
		else {
			Lockouts.UnlockAllGameActions();
			Lockouts.UnlockEndTurn();
			currentTutorial = null;
			pendingTutorial = false;
		}
		MonoBehaviourUtil.SafeStopCoroutine( this, ref autoAdvanceTextCoroutine );
		SetDialogClickAction( null );
		SetFullscreenClickToAdvance( null );
		// All handlers are cleared, so no event wait registered by the ended tutorial survives
		// into the next one.
		EventActions.Clear();
		stopHelperAnimationCycle();
		HideAllTutorialHintInfos();
		HideTutorialPopup();
		MonoBehaviourUtil.SafeDestroyGameObject( ref BurnHelper );
		MonoBehaviourUtil.SafeDestroyGameObject( ref AttackHelper );
		MonoBehaviourUtil.SafeDestroyGameObject( ref AttackArrowsHelper );
		MonoBehaviourUtil.SafeDestroyGameObject( ref CastHelper );
	}

	/// <summary>
	/// Hides a helper without destroying it; EndCurrentTutorial or the next Show call of that kind
	/// destroys it.
	/// </summary>
	private void HideHelper( TutorialHelperBase helper ) {
		if( helper != null ) {
			helper.HideTutorial = true;
		}
	}

	private void HideAllHelpers() {
		HideHelper( BurnHelper );
		HideHelper( AttackHelper );
		HideHelper( AttackArrowsHelper );
		HideHelper( CastHelper );
	}

	/// <summary>
	/// At most one helper of each kind exists; each Show method destroys the old one before
	/// creating a new one under TutorialBurnTarget.
	/// </summary>
	private TutorialHelperBurn BurnHelper;
	private TutorialHelperAttack AttackHelper;
	private TutorialHelperAttackArrows AttackArrowsHelper;
	private TutorialHelperCastCard CastHelper;

	/// <summary>
	/// The burn, attack and cast helpers also start the shared animation cycle, which replaces any
	/// cycle already running for another helper.
	/// </summary>
	private void ShowBurnHelper( CardData cardData ) {
		MonoBehaviourUtil.SafeDestroyGameObject( ref BurnHelper );
		BurnHelper = Instantiate( BurnHelperPrefab, TutorialBurnTarget );
		if( XDebug.Verify( BurnHelper != null ) ) {
			BurnHelper.Init( TutorialPlayer, cardData );
			startHelperAnimationCycle( BurnHelper, HelperAnimationInitialDelay, HelperAnimationCycleDelay );
		}
	}

	private void ShowAttackHelper( Creature creature, int targetLaneIndex ) {
		MonoBehaviourUtil.SafeDestroyGameObject( ref AttackHelper );
		AttackHelper = Instantiate( AttackHelperPrefab, TutorialBurnTarget );
		if( XDebug.Verify( AttackHelper != null ) ) {
			AttackHelper.Init( TutorialPlayer, creature, targetLaneIndex );
			startHelperAnimationCycle( AttackHelper, HelperAnimationInitialDelay, HelperAnimationCycleDelay );
		}
	}

	/// <summary>
	/// Shows attack arrows from a creature to the opposing lanes beside targetLaneIndex and to that
	/// lane itself, skipping any out of range. Example: with opposing lanes 0 to 6 and target 0,
	/// arrows go to lanes 1 and 0.
	/// </summary>
	private void ShowTridentAttackArrowsHelper( Creature creature, int targetLaneIndex ) {
		Player opponentPlayer = SceneSingleton<GameController>.Instance.GetOppositePlayer( creature.PlayerIdx );
		int leftLaneIndex, rightLaneIndex;
		opponentPlayer.GetLaneIndexes( out leftLaneIndex, out rightLaneIndex );

		List<Lane> lanes = new List<Lane>();
		if( targetLaneIndex > leftLaneIndex ) {
			lanes.Add( opponentPlayer.GetLaneByIndex( targetLaneIndex - 1 ) );
		}
		if( targetLaneIndex < rightLaneIndex ) {
			lanes.Add( opponentPlayer.GetLaneByIndex( targetLaneIndex + 1 ) );
		}
		if( targetLaneIndex >= leftLaneIndex && targetLaneIndex <= rightLaneIndex ) {
			lanes.Add( opponentPlayer.GetLaneByIndex( targetLaneIndex ) );
		}

		ShowAttackArrowsHelper( creature, lanes.Select( lane => new TutorialHelperAttackArrows.TargetDesc( lane ) ).ToArray() );
	}

	/// <summary>
	/// Single-arrow form. For an index outside the opponent's lanes it shows nothing and leaves any
	/// existing arrow helper in place.
	/// </summary>
	private void ShowAttackArrowsHelper( Creature creature, int targetLaneIndex ) {
		Player opponentPlayer = SceneSingleton<GameController>.Instance.GetOppositePlayer( creature.PlayerIdx );
		int leftLaneIndex, rightLaneIndex;
		opponentPlayer.GetLaneIndexes( out leftLaneIndex, out rightLaneIndex );

		if( targetLaneIndex >= leftLaneIndex && targetLaneIndex <= rightLaneIndex ) {
			ShowAttackArrowsHelper( creature, new TutorialHelperAttackArrows.TargetDesc( opponentPlayer.GetLaneByIndex( targetLaneIndex ) ) );
		}
	}

	/// <summary>
	/// The arrow helper gets no animation cycle; it is shown once with the given targets.
	/// </summary>
	private void ShowAttackArrowsHelper( Creature creature, params TutorialHelperAttackArrows.TargetDesc[] arrows ) {
		MonoBehaviourUtil.SafeDestroyGameObject( ref AttackArrowsHelper );
		AttackArrowsHelper = Instantiate( AttackArrowsHelperPrefab, TutorialBurnTarget );
		if( XDebug.Verify( AttackArrowsHelper != null ) ) {
			AttackArrowsHelper.Init( TutorialPlayer, creature, arrows );
		}
	}

	/// <summary>
	/// The cast helper points at targetLane but does not restrict where the card may be cast; only
	/// ForceCast's arguments restrict that.
	/// </summary>
	private void ShowCastHelper( CardData cardData, Lane targetLane ) {
		MonoBehaviourUtil.SafeDestroyGameObject( ref CastHelper );
		CastHelper = Instantiate( CastHelperPrefab, TutorialBurnTarget );
		if( XDebug.Verify( CastHelper != null ) ) {
			CastHelper.Init( TutorialPlayer, cardData, targetLane );
			startHelperAnimationCycle( CastHelper, HelperAnimationInitialDelay, HelperAnimationCycleDelay );
		}
	}

	/// <summary>
	/// Queried by the end-turn code. It is true only when the tutorial player is on turn, the
	/// controller is active, and EndTurnReminderAction, set by the second mission's player turns
	/// and cleared in OnEndTurn, returns true. That reminder returns true after starting a reminder
	/// dialog.
	/// </summary>
	public static bool ShowEndTurnReminder() {
		return SceneSingleton<TutorialController>.IsInstantiated && TutorialPlayer.IsCurrentTurn && SceneSingleton<TutorialController>.Instance.gameObject.activeInHierarchy && SceneSingleton<TutorialController>.Instance.EndTurnReminderAction != null && SceneSingleton<TutorialController>.Instance.EndTurnReminderAction();
	}

	//====================================================================================================

	public void SetDialogClickAction( System.Action clickAction, float delay = DefaultClickActionDelay ) {
		// Makes the dialog clickable through the Tutorial modal state. With a delay, clicks are
		// swallowed and the advance indicator hidden until the timer fires; then the indicator
		// appears and a click runs clickAction. Example: with the default 2 s, clicking within two
		// seconds of new text does nothing. A null action clears the state and hides the
		// indicator.
		MonoBehaviourUtil.SafeStopCoroutine( this, ref delayedDialogClickAction );
		if( clickAction != null ) {
			if( !ModalStates.Instance.IsActive( ModalState.Tutorial ) ) {
				ModalStates.Instance.Set( ModalState.Tutorial );
			}
			if( delay > 0 ) {
				CurrentDialog.HideAdvanceIndicator();
				ModalStates.Instance.SetClickAction( ModalState.Tutorial, () => {
					// block click input with no action
					return true;
				} );
				delayedDialogClickAction = MonoBehaviourUtil.DoAfterDelay( this, delay, () => {
					CurrentDialog.ShowAdvanceIndicator( false );
					ModalStates.Instance.SetClickAction( ModalState.Tutorial, () => {
						clickAction();
						return true;
					} );
				} );
			}
			else {
				CurrentDialog.ShowAdvanceIndicator( false );
				ModalStates.Instance.SetClickAction( ModalState.Tutorial, () => {
					clickAction();
					return true;
				} );
			}
		}
		else {
			// Clearing here also removes any fullscreen click state from
			// SetFullscreenClickToAdvance, since both use ModalState.Tutorial.
			ModalStates.Instance.Clear( ModalState.Tutorial );
			CurrentDialog.HideAdvanceIndicator();
		}
	}

	/// <summary>
	/// Timer that swaps the click-swallowing handler for the real one. It is stopped at the start
	/// of each call, so an older action never replaces a newer one.
	/// </summary>
	private Coroutine delayedDialogClickAction;

	//====================================================================================================

	System.Func<bool> EndTurnReminderAction;

	private Coroutine HelperAnimationCycler;

	/// <summary>
	/// Plays the helper's animation after initialDelay, then every cycleDelay seconds. Example:
	/// with the defaults 1.5 and 5 it plays at 1.5 s, 6.5 s, 11.5 s and so on until stopped. A
	/// cycleDelay of 0 plays it once.
	/// </summary>
	private void startHelperAnimationCycle( TutorialHelper helper, float initialDelay, float cycleDelay = 0 ) {
		MonoBehaviourUtil.SafeStopCoroutine( this, ref HelperAnimationCycler );
		if( XDebug.Verify( helper != null ) ) {
			helper.ResetAnimationTrigger();
			HelperAnimationCycler = MonoBehaviourUtil.DoAfterDelay( this, initialDelay, () => {
				helper.TriggerAnimation();
				if( cycleDelay > 0 ) {
					resetHelperAnimationCycle( helper, cycleDelay );
				}
			} );
		}
	}

	/// <summary>
	/// Re-arms itself after every play, reusing the single HelperAnimationCycler field so
	/// stopHelperAnimationCycle ends the chain.
	/// </summary>
	private void resetHelperAnimationCycle( TutorialHelper helper, float cycleDelay ) {
		MonoBehaviourUtil.SafeStopCoroutine( this, ref HelperAnimationCycler );
		if( XDebug.Verify( helper != null ) ) {
			HelperAnimationCycler = MonoBehaviourUtil.DoAfterDelay( this, cycleDelay, () => {
				helper.TriggerAnimation();
				resetHelperAnimationCycle( helper, cycleDelay );
			} );
		}
	}

	private void stopHelperAnimationCycle() {
		MonoBehaviourUtil.SafeStopCoroutine( this, ref HelperAnimationCycler );
	}

	/// <summary>
	/// Moves the dialog to newParent with the given portrait, then runs onComplete. If either
	/// differs and the dialog is showing, the voice stops and the change waits for the hide to
	/// finish. If nothing differs, onComplete runs immediately, so callers must allow for either
	/// timing.
	/// </summary>
	private void changeDialogParent( Texture2D portrait, Transform newParent, System.Action onComplete ) {
		if( CurrentDialog.transform.parent != newParent || CurrentDialog.portrait != portrait ) {
			if( CurrentDialog.Shown ) {
				stopVoiceSequence();
				CurrentDialog.Hide( false, () => {
					CurrentDialog.SetPortrait( portrait, new Rect( Vector2.zero, Vector2.one ) );
					CurrentDialog.transform.SetParent( newParent, false );
					if( onComplete != null ) {
						onComplete();
					}
				} );
			}
			else {
				CurrentDialog.SetPortrait( portrait, new Rect( Vector2.zero, Vector2.one ) );
				CurrentDialog.transform.SetParent( newParent, false );
				if( onComplete != null ) {
					onComplete();
				}
			}
		} 
		else if( onComplete != null ) {
			onComplete();
		}
	}
	//====================================================================================================

	private void TutorialStep_TurnOne_A() {
		// First mission, turn one: everything stays locked behind an intro popup, and its button
		// starts the burn lesson with the dialog at the top.
		Lockouts.LockAllGameActions();
		ShowTutorialPopup( GetTutorialLoc( "Story001_Intro" ), () => {
			HideTutorialPopup();
			changeDialogParent( PercyPortrait, TopDialog, TutorialStep_TurnOne_Burn_A );
		} );
	}

	private void TutorialStep_TurnOne_Burn_A() {
		// Unlocking first means the check below runs with no tutorial lockout in force; the lock
		// is restored only on the path that shows a dialog.
		Lockouts.UnlockAllGameActions();
		if( TutorialPlayer.CanBurn ) {
			Lockouts.LockAllGameActions();
			Card burnCard = findForcedBurnCard( GUID.Invalid );
			if( XDebug.Verify( burnCard != null ) ) {
				string burnCardName = Localization.Get( burnCard.Name );
				ShowCharacterDialog( "BurnCard_Intro", new string[] { burnCardName }, true, false, () => {
					TutorialStep_TurnOne_Burn_B( burnCard );
				} );
			}
			else {
				EndCurrentTutorial();
			}
		}
		else {
			TutorialStep_TurnOne_Summon_A();
		}
	}

	/// <summary>
	/// Arms the wrong-action messages and shows the burn hint after 2 s. Burning is limited to this
	/// card, the burn helper starts, and handlers wait for the burn to begin and end.
	/// </summary>
	private void TutorialStep_TurnOne_Burn_B( Card burnCard ) {
		string burnCardName = Localization.Get( burnCard.Name );
		SetAttemptFailTextKey( "BurnCard_AttemptFail", new string[] { burnCardName } );
		ShowTutorialHintInfo( String.Format( GetTutorialLoc( "Hint_BurnCard" ), burnCardName ), getTutorialHintOffset( TutorialArea.transform, new Vector2( -400, -80 ) ), TutorialHintInfoArrow.None, false, 2f );
		Lockouts.ForceBurn( burnCard.CardGuid );
		ShowBurnHelper( burnCard.CardData );
		setTutorialEventAction( TutorialEvent.BurnBegin, TutorialStep_TurnOne_OnBurn );
		setTutorialEventAction( TutorialEvent.BurnEnd, TutorialStep_TurnOne_OnBurnEnd );
	}

	/// <summary>
	/// When the burn starts, the helper and wrong-action messages go away and two mana hints
	/// appear; they stay until the summon step hides all hints.
	/// </summary>
	private void TutorialStep_TurnOne_OnBurn( TutorialEventParams tutorialEventParams ) {
		HideHelper( BurnHelper );
		ClearAttemptFailTextKey();
		HideAllTutorialHintInfos();
		ShowTutorialHintInfo( GetTutorialLoc( "Hint_ManaCount" ), getTutorialHintOffset( TutorialPlayer.ManaBar.ManaBubble.transform, new Vector2( 0f, 20f ) ), TutorialHintInfoArrow.Down );
		ShowTutorialHintInfo( GetTutorialLoc( "Hint_ManaGems" ), getTutorialHintOffset( TutorialPlayer.ManaBar.transform, new Vector2( -180f, 0f ) ), TutorialHintInfoArrow.Left );
	}
	/// <summary>
	/// This dialog waits for a click to finish before the summon step begins.
	/// </summary>
	private void TutorialStep_TurnOne_OnBurnEnd( TutorialEventParams tutorialEventParams ) {
		ShowCharacterDialog( "BurnCard_CardBurned", null, true, true, () => {
			TutorialStep_TurnOne_Summon_A();
		} );
	}

	private void TutorialStep_TurnOne_Summon_A() {
		Lockouts.LockAllGameActions();
		changeDialogParent( PercyPortrait, TopDialog, TutorialStep_TurnOne_Summon_Ab );
	}

	/// <summary>
	/// Picks the most expensive castable creature. With none, the turn's tutorial ends without the
	/// summon and end-turn steps.
	/// </summary>
	private void TutorialStep_TurnOne_Summon_Ab() {
		HideAllTutorialHintInfos();
		Lockouts.UnlockAllGameActions();
		Card creatureCard = findCanBeCastCard( CardType.Creature, GUID.Invalid );
		if( creatureCard != null ) {
			Lockouts.LockAllGameActions();
			string creatureName = Localization.Get( creatureCard.Name );
			ShowCharacterDialog( "Summon_Intro", new string[] { creatureName }, true, false, () => {
				TutorialStep_TurnOne_Summon_B( creatureCard );
			} );
		} 
		else {
			// failsafe escape hatch
			TutorialStep_TurnOne_End();
		}
	}

	/// <summary>
	/// The creature may be cast into any lane; lane 4 is only where the lane hint and the cast
	/// helper point.
	/// </summary>
	private void TutorialStep_TurnOne_Summon_B( Card creatureCard ) {
		Lockouts.ForceCast( creatureCard.CardGuid, IID.Invalid, BitSet64.All );
		ShowTutorialHintInfo( GetTutorialLoc( "Hint_Lanes" ), getTutorialHintOffset( TutorialPlayer.GetLaneByIndex( 4 ).transform, new Vector2( 0f, -40f ) ), TutorialHintInfoArrow.Up );
		if( XDebug.Verify( creatureCard != null && creatureCard.CanBeCast() ) ) {
			string creatureName = Localization.Get( creatureCard.Name );
			SetAttemptFailTextKey( "Summon_SummonAttemptFail", new string[] { creatureName } );
			setTutorialEventAction( TutorialEvent.SummonBegin, ( TutorialEventParams args ) =>
			{
				TutorialStep_TurnOne_OnSummonBegin();
			} );
			setTutorialEventAction( TutorialEvent.SummonEnd, ( TutorialEventParams args ) =>
			{
				TutorialStep_TurnOne_OnSummonEnd( args.creature );
			} );
			ShowCastHelper( creatureCard.CardData, TutorialPlayer.Team.GetLaneByIndex( 4 ) );
		} 
		else {
			EndCurrentTutorial();
		}
	}

	/// <summary>
	/// Everything stays locked from here to the end of the turn; PressEnd releases only the
	/// end-turn button.
	/// </summary>
	private void TutorialStep_TurnOne_OnSummonBegin() {
		HideAllTutorialHintInfos();
		Lockouts.LockAllGameActions();
		HideHelper( CastHelper );
		ClearAttemptFailTextKey();
	}

	/// <summary>
	/// creature.lane is the Lane object; creature.Lane, used elsewhere, is its index.
	/// </summary>
	private void TutorialStep_TurnOne_OnSummonEnd( Creature creature ) {
		HideAllTutorialHintInfos();
		ShowTutorialHintInfo_TargetLane( GetTutorialLoc( "Hint_CreatureSummoningSickness" ), creature.lane, new Vector2( -40f, 0f ), TutorialHintInfoArrow.Right );
		ShowCharacterDialog( "Summon_Outro", null, true, false, () => {
			TutorialStep_TurnOne_PressEnd();
		} );
	}
	
	/// <summary>
	/// Only end turn is released, and the end-turn event then ends the tutorial.
	/// </summary>
	private void TutorialStep_TurnOne_PressEnd() {
		HideAllTutorialHintInfos();
		ShowTutorialHintInfo( GetTutorialLoc( "Hint_EndTurn" ), getTutorialHintOffset_EndTurnButton(), TutorialHintInfoArrow.Right, false, 2f );
		Lockouts.UnlockEndTurn();
		setTutorialEventAction( TutorialEvent.EndTurn, ( TutorialEventParams args ) =>
		{
			TutorialStep_TurnOne_End();
		} );
	}

	private void TutorialStep_TurnOne_End() {
		EndCurrentTutorial();
	}


	private void TutorialStep_TurnTwo_A() {
		Lockouts.LockAllGameActions();
		changeDialogParent( PercyPortrait, TopDialog, TutorialStep_TurnTwo_Ab );
	}

	/// <summary>
	/// With a burn available, a mana refresh hint and a click-through intro come first; otherwise
	/// it goes straight to the burn step, which checks again.
	/// </summary>
	private void TutorialStep_TurnTwo_Ab() {
		Lockouts.UnlockAllGameActions();
		// canBurn
		if( TutorialPlayer.CanBurn ) {
			Lockouts.LockAllGameActions();
			ShowTutorialHintInfo( GetTutorialLoc( "Hint_ManaRefresh" ), getTutorialHintOffset( TutorialPlayer.ManaBar.transform, new Vector2( -180, 0 ) ), TutorialHintInfoArrow.Left );
			ShowCharacterDialog( "TurnTwo_Intro", null, true, true, () => {
				TutorialStep_TurnTwo_Burn_A();
			} );
		} 
		else {
			TutorialStep_TurnTwo_Burn_A();
		}
	}

	private void TutorialStep_TurnTwo_Burn_A() {
		Lockouts.LockAllGameActions();
		HideAllTutorialHintInfos();
		changeDialogParent( PercyPortrait, TopDialog, TutorialStep_TurnTwo_Burn_Ab );
	}

	/// <summary>
	/// The forced burn card is the named creature if it is in hand, otherwise the most expensive
	/// card in hand.
	/// </summary>
	private void TutorialStep_TurnTwo_Burn_Ab() {
		Lockouts.UnlockAllGameActions();
		if( TutorialPlayer.CanBurn ) {
			Lockouts.LockAllGameActions();
			Card burnCard = findForcedBurnCard( ForlornSpiritCardGuid );
			string burnCardName = Localization.Get( burnCard.Name );
			ShowCharacterDialog( "BurnCard2_Intro", new string[] { burnCardName }, true, false, () => {
				TutorialStep_TurnTwo_Burn_B( burnCard );
			} );
		} 
		else {
			TutorialStep_TurnTwo_Summon_A();
		}
	}

	/// <summary>
	/// Checks again after locking, since the card may have left hand while the dialog played; a
	/// failed check ends the tutorial.
	/// </summary>
	private void TutorialStep_TurnTwo_Burn_B( Card burnCard ) {
		Lockouts.ForceBurn( burnCard.CardGuid );
		if( TutorialPlayer.CanBurn && XDebug.Verify( burnCard.IsInHand ) ) {
			string burnCardName = Localization.Get( burnCard.Name );
			SetAttemptFailTextKey( "BurnCard2_AttemptFail", new string[] { burnCardName } );
			ShowTutorialHintInfo( String.Format( GetTutorialLoc( "Hint_BurnCard" ), burnCardName ), getTutorialHintOffset( TutorialArea.transform, new Vector2( -400, -80 ) ), TutorialHintInfoArrow.None, false, 0f );
			ShowBurnHelper( burnCard.CardData );
			setTutorialEventAction( TutorialEvent.BurnBegin, TutorialStep_TurnTwo_Burn_OnBurn );
			setTutorialEventAction( TutorialEvent.BurnEnd, TutorialStep_TurnTwo_Burn_OnBurnEnd );
		}
		else {
			EndCurrentTutorial();
		}
	}

	private void TutorialStep_TurnTwo_Burn_OnBurn( TutorialEventParams tutorialEventParams ) {
		HideHelper( BurnHelper );
		ClearAttemptFailTextKey();
		HideAllTutorialHintInfos();
	}
	private void TutorialStep_TurnTwo_Burn_OnBurnEnd( TutorialEventParams tutorialEventParams ) {
		TutorialStep_TurnTwo_Summon_A();
	}

	private void TutorialStep_TurnTwo_Summon_A() {
		Lockouts.LockAllGameActions();
		changeDialogParent( PercyPortrait, TopDialog, TutorialStep_TurnTwo_Summon_Ab );
	}

	/// <summary>
	/// Needs both a castable creature and an empty lane; without them the summon lesson is skipped
	/// and the attack lesson follows.
	/// </summary>
	private void TutorialStep_TurnTwo_Summon_Ab() {
		Lockouts.UnlockAllGameActions();
		Card creatureCard = findCanBeCastCard( CardType.Creature, GUID.Invalid );
		Lane selectedLane = findUnoccupiedLane( TutorialPlayer );
		if( creatureCard != null && selectedLane != null ) {
			Lockouts.LockAllGameActions();
			string creatureName = Localization.Get( creatureCard.Name );
			ShowCharacterDialog( "Summon2_Intro", new string[] { creatureName }, true, false, () => {
				TutorialStep_TurnTwo_Summon_B( creatureCard, selectedLane );
			} );
		} 
		else {
			TutorialStep_TurnTwo_Attack_A();
		}
	}

	/// <summary>
	/// Hints and handlers are armed only if the card is still castable and the chosen lane still
	/// empty.
	/// </summary>
	private void TutorialStep_TurnTwo_Summon_B( Card creatureCard, Lane selectedLane ) {
		Lockouts.ForceCast( creatureCard.CardGuid, IID.Invalid, BitSet64.All );
		ShowTutorialHintInfo( GetTutorialLoc( "Hint_PlayableCardsInHand" ), getTutorialHintOffset( TutorialArea.transform, new Vector2( -400, -80 ) ), TutorialHintInfoArrow.None, false, 0f );
		if( XDebug.Verify( creatureCard.CanBeCast() && selectedLane.CreatureInLane == null ) ) {
			string creatureName = Localization.Get( creatureCard.Name );
			SetAttemptFailTextKey( "Summon2_SummonAttemptFail", new string[] { creatureName } );
			setTutorialEventAction( TutorialEvent.SummonBegin, ( TutorialEventParams args ) =>
			{
				TutorialStep_TurnTwo_Summon_OnSummonBegin();
			} );
			setTutorialEventAction( TutorialEvent.SummonEnd, ( TutorialEventParams args ) =>
			{
				TutorialStep_TurnTwo_Summon_OnSummonEnd( args.creature );
			} );
			ShowCastHelper( creatureCard.CardData, selectedLane );
		} 
		else {
			EndCurrentTutorial();
		}
	}

	private void TutorialStep_TurnTwo_Summon_OnSummonBegin() {
		HideAllTutorialHintInfos();
		Lockouts.LockAllGameActions();
		HideHelper( CastHelper );
		ClearAttemptFailTextKey();
	}

	/// <summary>
	/// After the summon, the new creature is zoomed with an ability hint and the dialog is hidden.
	/// A click anywhere, accepted after 2 s, then moves on to the attack lesson.
	/// </summary>
	private void TutorialStep_TurnTwo_Summon_OnSummonEnd( Creature creature ) {
		Lockouts.LockAllGameActions();
		HideAllTutorialHintInfos();
		ShowTutorialHintInfo( GetTutorialLoc( "Hint_AwakenAbility" ), new Vector2( -280, -120 ), TutorialHintInfoArrow.Right );
		if( SelectionController.FrontPlayer != null && SelectionController.FrontPlayer.CanBeUnzoomed() ) {
			SelectionController.FrontPlayer.Unzoom();
		}
		creature.Zoom( true );
		HideCharacterDialog();
		// This depends on the Tutorial modal state being clear, which it is because
		// Summon2_Intro's completion removed the dialog click action; otherwise
		// SetFullscreenClickToAdvance would end the tutorial.
		SetFullscreenClickToAdvance( TutorialStep_TurnTwo_Attack_A, DefaultClickActionDelay, true );
	}

	private void TutorialStep_TurnTwo_Attack_A() {
		if( SelectionController.FrontPlayer != null && SelectionController.FrontPlayer.CanBeUnzoomed() ) {
			SelectionController.FrontPlayer.Unzoom();
		}
		Lockouts.LockAllGameActions();
		changeDialogParent( PercyPortrait, BottomDialog, TutorialStep_TurnTwo_Attack_B );
	}

	/// <summary>
	/// Only a creature able to attack now is taught; without one, the turn's tutorial ends.
	/// </summary>
	private void TutorialStep_TurnTwo_Attack_B() {
		HideAllTutorialHintInfos();
		Lockouts.UnlockAllGameActions();
		Creature creature = findAttackCreature();
		if( creature != null ) {
			Lockouts.LockAllGameActions();
			ShowTutorialHintInfo_TargetLane( GetTutorialLoc( "Hint_CreatureAttackReady" ), creature.lane, new Vector2( 40f, 0f ), TutorialHintInfoArrow.Left );
			string creatureName = Localization.Get( creature.Name );
			ShowCharacterDialog( "Attack_Intro", new string[] { creatureName }, true, true, () => {
				TutorialStep_TurnTwo_Attack_C( creature );
			} );
		} 
		else {
			// failsafe escape hatch
			TutorialStep_TurnTwo_End();
		}
	}

	/// <summary>
	/// Arrows go from the creature to its own opposing lane and the two beside it while the
	/// threaten text plays.
	/// </summary>
	private void TutorialStep_TurnTwo_Attack_C( Creature creature ) {
		HideAllTutorialHintInfos();
		string creatureName = Localization.Get( creature.Name );
		ShowCharacterDialog( "Attack_Threaten", new string[] { creatureName }, true, true, () => {
			TutorialStep_TurnTwo_Attack_D( creature );
		} );
		ShowTridentAttackArrowsHelper( creature, creature.Lane );
	}

	/// <summary>
	/// Attacks are opened to every creature, but the hint, helper and wrong-action messages point
	/// at this one.
	/// </summary>
	private void TutorialStep_TurnTwo_Attack_D( Creature creature ) {
		HideAllTutorialHintInfos();
		HideHelper( AttackArrowsHelper );
		Lockouts.ForceAttack();
		if( XDebug.Verify( creature != null && creature.CanAttack ) ) {
			ShowTutorialHintInfo_TargetLane( GetTutorialLoc( "Hint_CreatureAttackPlayer" ), creature.lane, new Vector2( -40f, 40f ), TutorialHintInfoArrow.Right );
			string creatureName = Localization.Get( creature.Name );
			// No onComplete: the dialog stays on its last text until the attack event arrives.
			ShowCharacterDialog( "Attack_Attack", new string[] { creatureName }, true, false, null );
			string failTextCreatureName = Localization.Get( creature.Name );
			SetAttemptFailTextKey( "Attack_AttemptFail", new string[] { failTextCreatureName } );
			setTutorialEventAction( TutorialEvent.Attack, ( TutorialEventParams args ) =>
			{
				TutorialStep_TurnTwo_Attack_OnAttack();
			} );
			ShowAttackHelper( creature, creature.Lane );
		} 
		else {
			EndCurrentTutorial();
		}
	}

	/// <summary>
	/// After the attack everything except end turn is locked again; the health and end-turn hints
	/// appear after 2 s and 4 s.
	/// </summary>
	private void TutorialStep_TurnTwo_Attack_OnAttack() {
		Lockouts.LockAllGameActions();
		HideHelper( AttackHelper );
		ClearAttemptFailTextKey();
		HideAllTutorialHintInfos();
		ShowTutorialHintInfo( GetTutorialLoc( "Hint_EnemyPlayerHealth" ), getTutorialHintOffset( TutorialPlayer.Opposite.Portrait.Health.transform, new Vector2( 110f, -20f ) ), TutorialHintInfoArrow.Right, false, 2f );
		ShowCharacterDialog( "TurnTwo_Outro", null, true, false, null );
		ShowTutorialHintInfo( GetTutorialLoc( "Hint_EndTurn" ), getTutorialHintOffset_EndTurnButton(), TutorialHintInfoArrow.Right, false, 4f );
		Lockouts.UnlockEndTurn();
		setTutorialEventAction( TutorialEvent.EndTurn, ( TutorialEventParams args ) =>
		{
			TutorialStep_TurnTwo_End();
		} );
	}

	private void TutorialStep_TurnTwo_End() {
		EndCurrentTutorial();
	}

	private void TutorialStep_TurnThree_A() {
		Lockouts.LockAllGameActions();
		changeDialogParent( PercyPortrait, BottomDialog, TutorialStep_TurnThree_Ab );
	}
	/// <summary>
	/// Marks the first opposing creature as a blocker and the player's creature at the same lane
	/// index as the creature facing it, with arrows from the player's creature. If no opposing
	/// creature exists, it goes straight to the spell lesson.
	/// </summary>
	private void TutorialStep_TurnThree_Ab() {
		Lockouts.LockAllGameActions();
		Creature creature = findTargetCreature( GUID.Invalid );
		if( creature != null ) {
			// The player's creature at the same lane index as the opposing one. This step ends the
			// tutorial if there is none.
			Creature heroCreature = TutorialPlayer.Team.Lanes.GetCreature( creature.lane.Index );
			if( XDebug.Verify( heroCreature != null ) ) {
				ShowTutorialHintInfo_TargetLane( GetTutorialLoc( "Hint_Attacker" ), heroCreature.lane, new Vector2( -20f, 40f ), TutorialHintInfoArrow.Right );
				ShowTutorialHintInfo_TargetLane( GetTutorialLoc( "Hint_Blocker" ), creature.lane, new Vector2( 0f, 40f ), TutorialHintInfoArrow.Down );
				ShowTridentAttackArrowsHelper( heroCreature, heroCreature.Lane );
				ShowCharacterDialog( "TurnThree_Intro", new string[] { Localization.Get( creature.Name ) }, true, true, () => {
					TutorialStep_TurnThree_IntroEnd();
				} );
			} 
			else {
				EndCurrentTutorial();
			}
		} 
		else {
			// failsafe escape hatch
			TutorialStep_TurnThree_Cast_A();
		}
	}

	private void TutorialStep_TurnThree_IntroEnd() {
		HideAllTutorialHintInfos();
		HideHelper( AttackArrowsHelper );
		TutorialStep_TurnThree_Cast_A();
	}

	/// <summary>
	/// No lock here: earlier steps left everything locked, and Cast_Ab unlocks before its checks.
	/// </summary>
	private void TutorialStep_TurnThree_Cast_A() {
		changeDialogParent( PercyPortrait, CenterDialog, TutorialStep_TurnThree_Cast_Ab );
	}

	/// <summary>
	/// Needs a castable spell and an opposing creature; without both it moves on to the attack
	/// lesson.
	/// </summary>
	private void TutorialStep_TurnThree_Cast_Ab() {
		Lockouts.UnlockAllGameActions();
		Card spellCard = findCanBeCastCard( CardType.Spell, GUID.Invalid );
		Creature targetCreature = findTargetCreature( GUID.Invalid );
		if( spellCard != null && targetCreature != null ) {
			Lockouts.LockAllGameActions();
			ShowCharacterDialog( "Cast_Intro", new string[] { Localization.Get( spellCard.Name ), Localization.Get( targetCreature.Name ) }, true, false, () => {
				TutorialStep_TurnThree_Cast_B( spellCard, targetCreature );
			} );
		} 
		else {
			// failsafe escape hatch
			TutorialStep_TurnThree_Attack_A();
		}
	}

	/// <summary>
	/// Forces casting this spell, and only onto this creature, by restricting the target to its id.
	/// </summary>
	private void TutorialStep_TurnThree_Cast_B( Card spellCard, Creature targetCreature ) {
		Lockouts.UnlockAllGameActions();
		if( XDebug.Verify( spellCard.CanBeCast() && targetCreature != null ) ) {
			Lockouts.ForceCast( spellCard.CardGuid, targetCreature.Iid, BitSet64.All );
			string spellName = Localization.Get( spellCard.Name );
			string creatureName = Localization.Get( targetCreature.Name );
			string hintString = String.Format( GetTutorialLoc( "Hint_IgnitionCreatureHealth" ), spellName, creatureName );
			ShowTutorialHintInfo( hintString, getTutorialHintOffset( targetCreature.transform, new Vector2( 20f, 20f ) ), TutorialHintInfoArrow.Left );
			string[] textArgs = new string[] { Localization.Get( spellCard.Name ), Localization.Get( targetCreature.Name ) };
			SetAttemptFailTextKey( "Cast_AttemptFail", textArgs );
			setTutorialEventAction( TutorialEvent.CastSpell, ( TutorialEventParams args ) =>
			{
				TutorialStep_TurnThree_Cast_OnCast( textArgs );
			} );
			ShowCastHelper( spellCard.CardData, targetCreature.lane );
		} 
		else {
			// failsafe escape hatch
			TutorialStep_TurnThree_Attack_A();
		}
	}

	/// <summary>
	/// Moves straight to the attack lesson; the outcome of the cast is not checked.
	/// </summary>
	private void TutorialStep_TurnThree_Cast_OnCast( string[] textArgs ) {
		Lockouts.LockAllGameActions();
		HideHelper( CastHelper );
		ClearAttemptFailTextKey();
		HideAllTutorialHintInfos();
		TutorialStep_TurnThree_Attack_A();
	}

	private void TutorialStep_TurnThree_Attack_A() {
		changeDialogParent( PercyPortrait, BottomDialog, TutorialStep_TurnThree_Attack_Ab );
	}

	/// <summary>
	/// Two chained attack prompts. Each re-checks that some creature can still attack, and if none
	/// can, moves on to the final burn.
	/// </summary>
	private void TutorialStep_TurnThree_Attack_Ab() {
		Lockouts.UnlockAllGameActions();
		if( findAttackCreature() != null ) {
			Lockouts.ForceAttack();
			ShowCharacterDialog( "Attack2_Intro", null, true, false, null );
			setTutorialEventAction( TutorialEvent.Attack, ( TutorialEventParams args ) =>
			{
				TutorialStep_TurnThree_Attack_B();
			} );
		}
		else {
			TutorialStep_TurnThree_Burn_A();
		}
	}

	private void TutorialStep_TurnThree_Attack_B() {
		Lockouts.UnlockAllGameActions();
		if( findAttackCreature() != null ) {
			Lockouts.ForceAttack();
			ShowCharacterDialog( "Attack2_Next", null, true, false, null );
			setTutorialEventAction( TutorialEvent.Attack, ( TutorialEventParams args ) =>
			{
				TutorialStep_TurnThree_Burn_A();
			} );
		}
		else {
			TutorialStep_TurnThree_Burn_A();
		}
	}

	private void TutorialStep_TurnThree_Burn_A() {
		Lockouts.LockAllGameActions();
		changeDialogParent( PercyPortrait, TopDialog, TutorialStep_TurnThree_Burn_Ab );
	}

	/// <summary>
	/// ForceBurn with GUID.Invalid allows burning any card; the ember hint appears after
	/// HelperAnimationInitialDelay seconds.
	/// </summary>
	private void TutorialStep_TurnThree_Burn_Ab() {
		Lockouts.UnlockAllGameActions();
		if( TutorialPlayer.CanBurn ) {
			Lockouts.ForceBurn( GUID.Invalid );
			ShowCharacterDialog( "Burn3_Intro", null, true, false, null );
			SetAttemptFailTextKey( "Burn3_AttemptFail", null );
			ShowTutorialHintInfo( GetTutorialLoc( "Hint_Burn_Embers" ), getTutorialHintOffset( TutorialPlayer.ManaBar.ManaBubble.transform, new Vector2( 20f, 20f ) ), TutorialHintInfoArrow.Left, false, HelperAnimationInitialDelay );
			setTutorialEventAction( TutorialEvent.BurnBegin, ( TutorialEventParams args ) =>
			{
				TutorialStep_TurnThree_Burn_OnBurn();
			} );
			setTutorialEventAction( TutorialEvent.BurnEnd, ( TutorialEventParams args ) =>
			{
				TutorialStep_TurnThree_Burn_OnBurnEnd();
			} );
		}
		else {
			TutorialStep_TurnThree_End();
		}
	}

	private void TutorialStep_TurnThree_Burn_OnBurn() {
		HideAllTutorialHintInfos();
		ClearAttemptFailTextKey();
	}
	/// <summary>
	/// After the click-through outro, turn three's tutorial ends, the last scheduled entry for this
	/// mission.
	/// </summary>
	private void TutorialStep_TurnThree_Burn_OnBurnEnd() {
		ShowCharacterDialog( "Burn3_Outro", null, true, true, () => {
			TutorialStep_TurnThree_End();
		} );
	}

	private void TutorialStep_TurnThree_End() {
		EndCurrentTutorial();
	}

	/// <summary>
	/// Second mission, turn one: a popup, then a burn lesson, then a summon lesson aimed at an
	/// opposing creature.
	/// </summary>
	private void TutorialGameTwo_TurnOne_A() {
		Lockouts.LockAllGameActions();
		ShowTutorialPopup( GetTutorialLoc( "Story002_Intro" ), () => {
			HideTutorialPopup();
			TutorialGameTwo_TurnOne_Burn_A();
		} );
	}

	private void TutorialGameTwo_TurnOne_Burn_A() {
		Lockouts.LockAllGameActions();
		HideAllTutorialHintInfos();
		changeDialogParent( PercyPortrait, CenterDialog, TutorialGameTwo_TurnOne_Burn_Ab );
	}

	/// <summary>
	/// Without a burn available it goes straight to the summon lesson.
	/// </summary>
	private void TutorialGameTwo_TurnOne_Burn_Ab() {
		Lockouts.UnlockAllGameActions();
		if( TutorialPlayer.CanBurn ) {
			Lockouts.LockAllGameActions();
			ShowCharacterDialog( "Game2_BurnA", null, true, false, TutorialGameTwo_TurnOne_Burn_Ac );
		}
		else {
			TutorialGameTwo_TurnOne_Summon_A();
		}
	}

	/// <summary>
	/// Any card may be burned. These are armed once the dialog completes; the dialog stays visible
	/// afterwards, which lets HandleCardDropError show the wrong-action texts in it.
	/// </summary>
	private void TutorialGameTwo_TurnOne_Burn_Ac() {
		ShowTutorialHintInfo( String.Format( GetTutorialLoc( "Hint_Game2_BurnA" ) ), getTutorialHintOffset( TutorialArea.transform, new Vector2( -400, -120 ) ), TutorialHintInfoArrow.None );
		Lockouts.ForceBurn( GUID.Invalid );
		setTutorialEventAction( TutorialEvent.BurnBegin, ( TutorialEventParams args ) =>
		{
			TutorialGameTwo_TurnOne_Burn_OnBurn();
		} );
		setTutorialEventAction( TutorialEvent.BurnEnd, ( TutorialEventParams args ) =>
		{
			TutorialGameTwo_TurnOne_Burn_OnBurnEnd();
		} );
		SetAttemptFailTextKey( "Game2_Burn_AttemptFail", null );
	}

	private void TutorialGameTwo_TurnOne_Burn_OnBurn() {
		ClearAttemptFailTextKey();
		HideAllTutorialHintInfos();
	}
	private void TutorialGameTwo_TurnOne_Burn_OnBurnEnd() {
		TutorialGameTwo_TurnOne_Summon_A();
	}

	private void TutorialGameTwo_TurnOne_Summon_A() {
		Lockouts.LockAllGameActions();
		changeDialogParent( PercyPortrait, CenterDialog, TutorialGameTwo_TurnOne_Summon_Ab );
	}

	/// <summary>
	/// Prefers the named creature card but takes any castable creature. The suggested lane is the
	/// player's lane at the first opposing creature's lane index.
	/// </summary>
	private void TutorialGameTwo_TurnOne_Summon_Ab() {
		Lockouts.UnlockAllGameActions();
		Card creatureCard = findCanBeCastCard( CardType.Creature, MinitaurCardGuid );
		Creature targetCreature = findTargetCreature( GUID.Invalid );
		if( creatureCard != null && targetCreature != null ) {
			Lockouts.LockAllGameActions();
			string creatureName = Localization.Get( creatureCard.Name );
			string targetCreatureName = Localization.Get( targetCreature.Name );
			// targetCreature.Lane is an index, so this picks the tutorial player's lane with the
			// same index as the opposing creature.
			Lane forcedLane = TutorialPlayer.Team.GetLaneByIndex( targetCreature.Lane );
			ShowCharacterDialog( "Game2_SummonA", new string[] { creatureName, targetCreatureName }, true, true, () => {
				changeDialogParent( PercyPortrait, TopDialog, () => {
					TutorialGameTwo_TurnOne_Summon_B( creatureCard, targetCreature, forcedLane );
				} );
			} );
		} 
		else {
			// failsafe escape hatch
			TutorialGameTwo_TurnOne_End();
		}
	}

	/// <summary>
	/// Wrong-action messages receive both names, so their texts can use placeholders 0 and 1.
	/// </summary>
	private void TutorialGameTwo_TurnOne_Summon_B( Card creatureCard, Creature targetCreature, Lane forcedLane ) {
		string creatureName = Localization.Get( creatureCard.Name );
		string targetCreatureName = Localization.Get( targetCreature.Name );
		ShowCharacterDialog( "Game2_SummonB", new string[] { creatureName, targetCreatureName }, true, false, () => {
			TutorialGameTwo_TurnOne_Summon_C( creatureCard, targetCreature, forcedLane );
		} );
		SetAttemptFailTextKey( "Game2_Summon_AttemptFail", new string[] { creatureName, targetCreatureName } );
	}

	/// <summary>
	/// The cast is not limited to forcedLane; the helper only suggests it, and the summon-end step
	/// checks where the creature actually went.
	/// </summary>
	private void TutorialGameTwo_TurnOne_Summon_C( Card creatureCard, Creature targetCreature, Lane forcedLane ) {
		Lockouts.ForceCast( creatureCard.CardGuid, IID.Invalid, BitSet64.All );
		if( XDebug.Verify( creatureCard.CanBeCast() && forcedLane.CreatureInLane == null ) ) {
			setTutorialEventAction( TutorialEvent.SummonBegin, ( TutorialEventParams args ) =>
			{
				TutorialGameTwo_TurnOne_Summon_OnSummonBegin();
			} );
			setTutorialEventAction( TutorialEvent.SummonEnd, ( TutorialEventParams args ) =>
			{
				TutorialGameTwo_TurnOne_Summon_OnSummonEnd( args.creature );
			} );
			ShowTridentAttackArrowsHelper( targetCreature, targetCreature.Lane );
			ShowCastHelper( creatureCard.CardData, forcedLane );
		} 
		else {
			EndCurrentTutorial();
		}
	}

	private void TutorialGameTwo_TurnOne_Summon_OnSummonBegin() {
		Lockouts.LockAllGameActions();
		HideAllTutorialHintInfos();
		HideHelper( CastHelper );
		HideHelper( AttackArrowsHelper );
		ClearAttemptFailTextKey();
	}

	/// <summary>
	/// Checks whether the new creature can attack the first opposing creature's lane; if not, a
	/// wrong-lane dialog plays before the wrap-up. ThreatenResult values are compared by enum
	/// order, so anything ranked at or above CanAttack counts.
	/// </summary>
	private void TutorialGameTwo_TurnOne_Summon_OnSummonEnd( Creature creature ) {
		SGame sgt = SceneSingleton<GameController>.Instance.SGame;
		SCreature scre = sgt.GetEntity<SCreature>( creature.Iid );
		//PREVENT creature show from being null here in the event the player KILLS the opponent creature
		Creature targetCreature = OpponentPlayer.Creatures.FirstOrDefault();
		if( targetCreature != null ) {
			if( scre.ThreatensLane( sgt, targetCreature.TeamIndex, targetCreature.Lane ) >= ThreatenResult.CanAttack ) {
				TutorialGameTwo_TurnOne_PreEnd( creature );
			}
			else {
				string creatureName = Localization.Get( creature.Name );
				string targetCreatureName = Localization.Get( targetCreature.Name );
				ShowCharacterDialog( "Game2_Summon_WrongLane", new string[] { creatureName, targetCreatureName }, true, true, () => {
					TutorialGameTwo_TurnOne_PreEnd( creature );
				} );
			}
		}
		else {
			TutorialGameTwo_TurnOne_PreEnd( creature );
		}
	}

	/// <summary>
	/// Chooses which creature the strength and health hints point at: the new creature, unless it
	/// sits within one lane of either edge. In that case the first opposing creature is used, if
	/// there is one. Example: with lanes 0 to 6, a creature in lane 1 or 5 passes the hints to the
	/// opposing creature.
	/// </summary>
	private void TutorialGameTwo_TurnOne_PreEnd( Creature creature ) {
		HideCharacterDialog();
		Creature showCreature = creature; // show hints for creature stats
		// target opposing creatures underneath our own creatures for emphasis
		int leftLaneIndex, rightLaneIndex;
		TutorialPlayer.GetLaneIndexes( out leftLaneIndex, out rightLaneIndex );
		if( showCreature.Lane <= leftLaneIndex + 1 || showCreature.Lane >= rightLaneIndex - 1 ) {
			if( OpponentPlayer.Creatures.Count() > 0 ) {
				showCreature = OpponentPlayer.Creatures.FirstOrDefault();
			}
		}
		ShowTutorialHintInfo( GetTutorialLoc( "Hint_CreatureStrength" ), getTutorialHintOffset( showCreature.PowerTextAnchor.transform, new Vector2( 0, -20 ) ), TutorialHintInfoArrow.Right );
		ShowTutorialHintInfo( GetTutorialLoc( "Hint_CreatureHealth" ), getTutorialHintOffset( showCreature.HealthTextAnchor.transform, new Vector2( 0, -20 ) ), TutorialHintInfoArrow.Left );
		ShowTutorialHintInfo( GetTutorialLoc( "Hint_EndTurn" ), getTutorialHintOffset_EndTurnButton(), TutorialHintInfoArrow.Right, false, 4f );
		setTutorialEventAction( TutorialEvent.EndTurn, ( TutorialEventParams args ) =>
		{
			TutorialGameTwo_TurnOne_End();
		} );
		Lockouts.UnlockEndTurn();
	}

	private void TutorialGameTwo_TurnOne_End() {
		EndCurrentTutorial();
	}

	/// <summary>
	/// Opponent's turn two: finds the first opposing creature able to attack, pauses the AI, and
	/// explains whether that attack is blocked. The AI resumes after 6 s and the hint goes after 10
	/// s. The tutorial ends at end of turn, or at once if no creature can attack.
	/// </summary>
	private void TutorialGameTwo_OpponentTurnTwo_A() {
		// The end-turn handler is registered before the search, so EndCurrentTutorial on the
		// no-attack path also clears it.
		setTutorialEventAction( TutorialEvent.EndTurn, ( TutorialEventParams args ) =>
		{
			TutorialGameTwo_OpponentTurnTwo_OnEndTurn();
		} );

		Creature creature = null;
		foreach( Creature tmpCreature in OpponentPlayer.Creatures ) {
			if( tmpCreature.CanAttack ) {
				creature = tmpCreature;
				break;
			}
		}
		if( creature != null ) {
			Lockouts.LockAI();
			string creatureName = Localization.Get( creature.Name );
			if( creature.CanAttackPlayerThroughLane( TutorialPlayer.Index, creature.Lane ) ) {
				ShowTutorialHintInfo_TargetLane( String.Format( GetTutorialLoc( "Hint_Game2_AttackNotBlocked" ), creatureName ), creature.lane, Vector2.zero, TutorialHintInfoArrow.Right );
			}
			else {
				ShowTutorialHintInfo_TargetLane( String.Format( GetTutorialLoc( "Hint_Game2_AttackBlocked" ), creatureName ), creature.lane, Vector2.zero, TutorialHintInfoArrow.Right );
			}
			// These timers are not tracked by EndCurrentTutorial, so they fire even if the
			// tutorial has ended before them.
			MonoBehaviourUtil.DoAfterDelay( this, 6f, TutorialGameTwo_OpponentTurnTwo_Resume );
			MonoBehaviourUtil.DoAfterDelay( this, 10.0f, TutorialGameTwo_OpponentTurnTwo_HideHints );
		} 
		else {
			EndCurrentTutorial();
		}
	}

	private void TutorialGameTwo_OpponentTurnTwo_Resume() {
		Lockouts.UnlockAI();
	}

	private void TutorialGameTwo_OpponentTurnTwo_HideHints() {
		HideAllTutorialHintInfos();
	}

	private void TutorialGameTwo_OpponentTurnTwo_OnEndTurn() {
		EndCurrentTutorial();
	}

	/// <summary>
	/// Shows the multi-blocker lesson once per match. The first tutorial creature that can attack
	/// two or more opposing creatures' lanes gets the dialog, and true is returned. The flag is set
	/// at once, before the dialog appears, so a second call does nothing.
	/// </summary>
	private bool TutorialGameTwo_TryMultiblocker() {
		if( GameTwoMultiblockerShown == false ) {
			foreach( Creature creature in TutorialPlayer.Creatures ) {
				List<Lane> blockers = new List<Lane>();
				foreach( Creature ocr in OpponentPlayer.Creatures ) {
					if( creature.CanAttackLane( ocr.lane ) ) {
						blockers.Add( ocr.lane );
					}
				}
				if( blockers.Count >= 2 ) {
					changeDialogParent( PercyPortrait, BottomDialog, () => {
						TutorialGameTwo_DoMultiblocker( creature, blockers );
					} );
					GameTwoMultiblockerShown = true;
					return true;
				}
			}
		}
		return false;
	}
	/// <summary>
	/// This flag and GameTwoLurkerShown are set when their lesson starts; together they decide
	/// whether the turn-four entry re-adds itself.
	/// </summary>
	bool GameTwoMultiblockerShown = false;

	private void TutorialGameTwo_DoMultiblocker( Creature creature, List<Lane> blockers ) {
		string creatureName = Localization.Get( creature.Name );
		ShowTutorialHintInfo_TargetLane( String.Format( GetTutorialLoc( "Hint_Game2_MultiBlocker" ), creatureName ), creature.lane, Vector2.zero, TutorialHintInfoArrow.Right );
		ShowAttackArrowsHelper( creature, blockers.Select( blocker => new TutorialHelperAttackArrows.TargetDesc( blocker ) ).ToArray() );
		ShowCharacterDialog( "Game2_MultiBlocker", new string[] { creatureName }, true, true, TutorialGameTwo_MultiblockerEnd );
	}

	/// <summary>
	/// The lurker lesson may follow at once; the dialog is hidden only if it does not start.
	/// </summary>
	private void TutorialGameTwo_MultiblockerEnd() {
		HideHelper( AttackArrowsHelper );
		HideAllTutorialHintInfos();
		if( !TutorialGameTwo_TryLurker() ) {
			HideCharacterDialog();
		}
	}

	/// <summary>
	/// Lurker lesson, once per match. Each opposing creature is classified against the first
	/// tutorial creature: lurking ones get red arrows, and the first of them becomes the subject.
	/// Those it can attack get standard arrows. Without a lurker nothing is shown and false is
	/// returned.
	/// </summary>
	private bool TutorialGameTwo_TryLurker() {
		if( GameTwoLurkerShown == false ) {
			Creature creature = TutorialPlayer.Creatures.FirstOrDefault();
			if( creature != null ) {
				SGame sgt = SceneSingleton<GameController>.Instance.SGame;
				SCreature scre = sgt.GetEntity<SCreature>( creature.Iid );
				Creature lurker = null;
				List<TutorialHelperAttackArrows.TargetDesc> arrows = new List<TutorialHelperAttackArrows.TargetDesc>();
				foreach( Creature ocr in OpponentPlayer.Creatures ) {
					ThreatenResult threatens = scre.ThreatensLane( sgt, ocr.lane.TeamIndex, ocr.Lane );
					if( threatens == ThreatenResult.Lurking ) {
						if( lurker == null ) {
							lurker = ocr;
						}
						arrows.Add( new TutorialHelperAttackArrows.TargetDesc( ocr.lane, Color.red ) );
					}
					else if( threatens >= ThreatenResult.CanAttack ) {
						arrows.Add( new TutorialHelperAttackArrows.TargetDesc( ocr.lane, GlobalSingleton<GameDatabase>.Instance.uiData.StandardActionTargetingArrowColor ) );
					}
				}
				if( lurker != null ) {
					changeDialogParent( PercyPortrait, BottomDialog, () => {
						TutorialGameTwo_DoLurker( creature, lurker, arrows );
					} );
					GameTwoLurkerShown = true;
					return true;
				}
			}
		}
		return false;
	}
	bool GameTwoLurkerShown = false;

	private void TutorialGameTwo_DoLurker( Creature creature, Creature lurker, List<TutorialHelperAttackArrows.TargetDesc> arrows ) {
		string creatureName = Localization.Get( creature.Name );
		string lurkerName = Localization.Get( lurker.Name );
		ShowCharacterDialog( "Game2_Lurker", new string[] { creatureName, lurkerName }, true, true, TutorialGameTwo_LurkerEnd );
		ShowTutorialHintInfo_TargetLane( String.Format( GetTutorialLoc( "Hint_Game2_Lurker" ), creatureName, lurkerName ), lurker.lane, Vector2.zero, TutorialHintInfoArrow.Right );
		ShowAttackArrowsHelper( creature, arrows.ToArray() );
	}

	private void TutorialGameTwo_LurkerEnd() {
		HideCharacterDialog();
		HideHelper( AttackArrowsHelper );
		HideAllTutorialHintInfos();
	}

	/// <summary>
	/// End-turn reminder, checked in this order: an unused burn; then no creature summoned this
	/// turn while one is castable; then a creature able to attack that faces two or more attackable
	/// lanes. The first that applies starts its dialog and returns true; otherwise it returns
	/// false.
	/// </summary>
	private bool TutorialGameTwo_EndTurnReminder() {
		SPlayer splayer = SceneSingleton<GameController>.Instance.SGame.GetPlayer( TutorialPlayer.Index );
		if( splayer.IsBurnActionAvailable ) {
			changeDialogParent( PercyPortrait, TopDialog, TutorialGameTwo_EndTurnReminder_Burn );
			return true;
		} else if( splayer.CreaturesCreatedThisTurnCount == 0 && findCanBeCastCard( CardType.Creature, GUID.Invalid ) != null ) {
			changeDialogParent( PercyPortrait, TopDialog, TutorialGameTwo_EndTurnReminder_Summon );
			return true;
		} else {
			Creature creature = findAttackCreature();
			if( creature != null ) {
				List<Lane> blockers = new List<Lane>();
				foreach( Creature ocr in OpponentPlayer.Creatures ) {
					if( creature.CanAttackLane( ocr.lane ) ) {
						blockers.Add( ocr.lane );
					}
				}
				if( blockers.Count >= 2 ) {
					changeDialogParent( PercyPortrait, BottomDialog, () => {
						TutorialGameTwo_EndTurnReminder_Attack( creature );
					} );
					return true;
				}
			}
		}
		return false;
	}

	/// <summary>
	/// Each reminder hides its dialog when clicked through, leaving the turn's tutorial running.
	/// </summary>
	private void TutorialGameTwo_EndTurnReminder_Burn() {
		ShowCharacterDialog( "Game2_EndTurnBeforeBurn", null, true, true, () => {
			HideCharacterDialog();
		} );
	}

	/// <summary>
	/// Uses the blocker wording when the first opposing creature could hit the player through its
	/// lane, otherwise the general summon wording.
	/// </summary>
	private void TutorialGameTwo_EndTurnReminder_Summon() {
		Creature ocr = OpponentPlayer.Creatures.FirstOrDefault();
		if( ocr != null && ocr.CanAttackPlayerThroughLane( TutorialPlayer.Index, ocr.Lane ) ) {
			string ocrName = Localization.Get( ocr.Name );
			ShowCharacterDialog( "Game2_EndTurnBeforePlayBlockerMinion", new string[] { ocrName }, true, true, () => {
				HideCharacterDialog();
			} );
		} else {
			ShowCharacterDialog( "Game2_EndTurnBeforePlayMinion", null, true, true, () => {
				HideCharacterDialog();
			} );
		}
	}

	private void TutorialGameTwo_EndTurnReminder_Attack( Creature creature ) {
		string creatureName = Localization.Get( creature.Name );
		ShowCharacterDialog( "Game2_EndTurnBeforeAttackMultiBlockers", new string[] { creatureName }, true, true, () => {
			HideCharacterDialog();
		} );
	}

	/// <summary>
	/// Player turn two: nothing is locked, end turn is open, the reminder is armed and the
	/// multi-blocker lesson is tried. The turn's tutorial ends at end of turn.
	/// </summary>
	private void TutorialGameTwo_TurnTwo_A() {
		EndTurnReminderAction = TutorialGameTwo_EndTurnReminder;
		setTutorialEventAction( TutorialEvent.EndTurn, ( TutorialEventParams args ) =>
		{
			EndCurrentTutorial();
		} );
		Lockouts.UnlockEndTurn();
		TutorialGameTwo_TryMultiblocker();
	}

	/// <summary>
	/// Opponent's turn three waits for a move. The first move pauses the AI for 6 s and shows a
	/// hint for 10 s. The tutorial ends at end of turn whether or not a move happened.
	/// </summary>
	private void TutorialGameTwo_OpponentTurnThree_A() {
		setTutorialEventAction( TutorialEvent.Move, ( TutorialEventParams args ) =>
		{
			TutorialGameTwo_OpponentTurnThree_OnMove( args.creature );
		} );
		setTutorialEventAction( TutorialEvent.EndTurn, ( TutorialEventParams args ) =>
		{
			TutorialGameTwo_OpponentTurnThree_OnEndTurn();
		} );
	}

	/// <summary>
	/// As on turn two, these timers run on regardless of EndCurrentTutorial.
	/// </summary>
	private void TutorialGameTwo_OpponentTurnThree_OnMove( Creature creature ) {
		Lockouts.LockAI();
		ShowTutorialHintInfo_TargetLane( GetTutorialLoc( "Hint_Game2_Move" ), creature.lane, Vector2.zero, TutorialHintInfoArrow.Right );
		MonoBehaviourUtil.DoAfterDelay( this, 6f, TutorialGameTwo_OpponentTurnThree_Resume );
		MonoBehaviourUtil.DoAfterDelay( this, 10.0f, TutorialGameTwo_OpponentTurnThree_HideHints );
	}

	private void TutorialGameTwo_OpponentTurnThree_Resume() {
		Lockouts.UnlockAI();
	}

	private void TutorialGameTwo_OpponentTurnThree_HideHints() {
		HideAllTutorialHintInfos();
	}

	private void TutorialGameTwo_OpponentTurnThree_OnEndTurn() {
		EndCurrentTutorial();
	}

	/// <summary>
	/// Player turn three: like turn two, but the lurker lesson is tried when the multi-blocker
	/// lesson does not start.
	/// </summary>
	private void TutorialGameTwo_TurnThree_A() {
		EndTurnReminderAction = TutorialGameTwo_EndTurnReminder;
		setTutorialEventAction( TutorialEvent.EndTurn, ( TutorialEventParams args ) =>
		{
			EndCurrentTutorial();
		} );
		Lockouts.UnlockEndTurn();
		if( !TutorialGameTwo_TryMultiblocker() ) {
			TutorialGameTwo_TryLurker();
		}
	}

	/// <summary>
	/// Turn four onward also retries the lessons after a summon; handlers are one-shot, so only the
	/// first summon of the turn triggers it.
	/// </summary>
	private void TutorialGameTwo_TurnFourOrGreater_A() {
		setTutorialEventAction( TutorialEvent.SummonEnd, ( TutorialEventParams args ) =>
		{
			if( !TutorialGameTwo_TryMultiblocker() ) {
				TutorialGameTwo_TryLurker();
			}
		} );
		setTutorialEventAction( TutorialEvent.EndTurn, ( TutorialEventParams args ) =>
		{
			EndCurrentTutorial();
			// we continue hint popups after Turn 4 until both are shown
			// since some decks don't have minions that threaten well, and some don't have any cards that lurk for minions
			if( !GameTwoMultiblockerShown || !GameTwoLurkerShown ) {
				// The re-added entry starts again on the player's next turn, so the lessons keep
				// being tried until both have started.
				Tutorials.Add( new TutorialInfo() { startAction = TutorialGameTwo_TurnFourOrGreater_A, canStartAction = () => { return TutorialPlayer.IsCurrentTurn && TurnCount >= 4; } } );
			}
		} );
		Lockouts.UnlockEndTurn();
		if( !TutorialGameTwo_TryMultiblocker() ) {
			TutorialGameTwo_TryLurker();
		}
	}

	/// <summary>
	/// Third mission, turn one: waits for the player to zoom a card and ends when any card is
	/// zoomed. Without the named card in hand it ends at once.
	/// </summary>
	private void TutorialGameThree_TurnOne_A() {
		Lockouts.LockAllGameActions();
		changeDialogParent( PercyPortrait, TopDialog, TutorialGameThree_TurnOne_Ab );
	}

	private void TutorialGameThree_TurnOne_Ab() {
		Lockouts.LockAllGameActions();
		setTutorialEventAction( TutorialEvent.Zoom, ( TutorialEventParams args ) =>
		{
			TutorialGameThree_TurnOne_OnZoom( args.card );
		} );
		Card card = TutorialPlayer.Hand.FirstOrDefault( ( c ) => { return c.CardGuid == MelpomeneMuseCardGuid; } );
		if( card != null ) {
			string cardName = Localization.Get( card.Name );
			ShowCharacterDialog( "Game3_Zoom", new string[] { cardName }, true, false, null );
			// The hint wording depends on whether a mouse is present, per Input.mousePresent.
			string zoomHintKey = Input.mousePresent ? "Hint_Zoom" : "Hint_ZoomTouch";
			ShowTutorialHintInfo( String.Format( GetTutorialLoc( zoomHintKey ), cardName ), getTutorialHintOffset( TutorialArea.transform, new Vector2( -460, -80 ) ), TutorialHintInfoArrow.None );
		}
		else {
			TutorialGameThree_TurnOne_End();
		}
	}

	private void TutorialGameThree_TurnOne_OnZoom( Card card ) {
		HideAllTutorialHintInfos();
		TutorialGameThree_TurnOne_End();
	}

	private void TutorialGameThree_TurnOne_End() {
		EndCurrentTutorial();
	}

	private void TutorialGameThree_TurnThree_A() {
		Lockouts.LockAllGameActions();
		changeDialogParent( PercyPortrait, BottomDialog, TutorialGameThree_TurnThree_Ab );
	}

	/// <summary>
	/// Plays the defender lesson only if the named creature is on the opponent's board; it ends
	/// with the click-through.
	/// </summary>
	private void TutorialGameThree_TurnThree_Ab() {
		Creature creature = OpponentPlayer.Creatures.FirstOrDefault( ( c ) => { return c.CardGuid == StoneMotherCardGuid; } );
		if( creature != null ) {
			string creatureName = Localization.Get( creature.Name );
			ShowTutorialHintInfo_TargetLane( String.Format( GetTutorialLoc( "Hint_Game3_Defender" ), creatureName ), creature.lane, Vector2.zero, TutorialHintInfoArrow.Right );
			ShowCharacterDialog( "Game3_Defender", new string[] { creatureName }, true, true, TutorialGameThree_TurnThree_End );
		} 
		else {
			TutorialGameThree_TurnThree_End();
		}
	}

	private void TutorialGameThree_TurnThree_End() {
		EndCurrentTutorial();
	}

	private void TutorialGameThree_TurnFour_A() {
		Lockouts.LockAllGameActions();
		changeDialogParent( PercyPortrait, TopDialog, TutorialGameThree_TurnFour_Ab );
	}

	/// <summary>
	/// Lane enchantment lesson: needs a castable lane enchantment, preferring the named one, and
	/// arms wrong-action messages with its name.
	/// </summary>
	private void TutorialGameThree_TurnFour_Ab() {
		Lockouts.UnlockAllGameActions();
		Card castCard = findCanBeCastCard( CardType.LaneEnchantment, ShadowTrapezeCardGuid );
		if( castCard != null ) {
			Lockouts.LockAllGameActions();
			string castCardName = Localization.Get( castCard.Name );
			ShowTutorialHintInfo( String.Format( GetTutorialLoc( "Hint_Game3_LaneEnchantment" ) ), getTutorialHintOffset( TutorialArea.transform, new Vector2( -400, -80 ) ), TutorialHintInfoArrow.None, false, 0f );
			ShowCharacterDialog( "Game3_LaneEnchantment", new string[] { castCardName }, true, false, () => {
				TutorialGameThree_TurnFour_B( castCard );
			} );
			SetAttemptFailTextKey( "Game3_LaneEnchantment_AttemptFail", new string[] { castCardName } );
		} 
		else {
			TutorialGameThree_TurnFour_End();
		}
	}

	private void TutorialGameThree_TurnFour_B( Card castCard ) {
		Creature targetCreature = findTargetCreature( StoneMotherCardGuid );
		// The helper points at the player's lane facing the named opposing creature, or at lane 4
		// without it. Casting is forced to the card but not to a lane.
		int targetLane = ( targetCreature != null ) ? ( targetCreature.Lane ) : ( 4 );
		ShowCastHelper( castCard.CardData, TutorialPlayer.Team.GetLaneByIndex( targetLane ) );
		Lockouts.ForceCast( castCard.CardGuid, IID.Invalid, BitSet64.All );
		setTutorialEventAction( TutorialEvent.CastSpell, ( TutorialEventParams args ) =>
		{
			TutorialGameThree_TurnFour_OnCast( args.card );
		} );
	}

	/// <summary>
	/// Continues only if the cast card is the named enchantment, since findCanBeCastCard may have
	/// offered another; any other card ends the tutorial.
	/// </summary>
	private void TutorialGameThree_TurnFour_OnCast( Card castCard ) {
		ClearAttemptFailTextKey();
		if( XDebug.Verify( castCard.CardGuid == ShadowTrapezeCardGuid ) ) {
			HideHelper( CastHelper );
			HideAllTutorialHintInfos();
			Lane laneEnchanted = null;
			// Scans the game-state lanes in index order and points the hint at the first one
			// holding an enchantment.
			for( int i = 0; i < TutorialSPlayer.Lanes.Count; ++i ) {
				if( TutorialSPlayer.Lanes.GetEnchantment( i ) != null ) {
					laneEnchanted = TutorialPlayer.GetLaneByIndex( i );
					break;
				}
			}
			if( XDebug.Verify( laneEnchanted != null ) ) {
				string castCardName = Localization.Get( castCard.Name );
				ShowTutorialHintInfo_TargetLane( String.Format( GetTutorialLoc( "Hint_Game3_LaneEnchantmentCast" ), castCardName ), laneEnchanted, Vector2.zero, TutorialHintInfoArrow.Up );
			}
			if( findTargetCreature( StoneMotherCardGuid ) != null ) {
				ShowCharacterDialog( "Game3_LaneEnchantmentCastStoneMother", null, true, true, () => {
					TutorialGameThree_TurnFour_End();
				} );
			}
			else {
				ShowCharacterDialog( "Game3_LaneEnchantmentCast", null, true, true, () => {
					TutorialGameThree_TurnFour_End();
				} );
			}
		} 
		else {
			EndCurrentTutorial();
		}
	}

	private void TutorialGameThree_TurnFour_End() {
		EndCurrentTutorial();
	}

	private void TutorialGameFour_TurnOne_A() {
		Lockouts.LockAllGameActions();
		changeDialogParent( IngridPortrait, TopDialog, TutorialGameFour_TurnOne_Ab );
	}

	/// <summary>
	/// Fourth mission: needs the two named creatures, an opposing creature at the wounded one's
	/// lane index, and an ability the ability creature can use now. Otherwise it ends.
	/// </summary>
	private void TutorialGameFour_TurnOne_Ab() {
		Lockouts.UnlockAllGameActions();
		Creature abilityCreature = TutorialPlayer.Creatures.FirstOrDefault( ( c ) => { return c.CardGuid == GreaseMonkeyCardGuid; } );
		Creature woundedCreature = TutorialPlayer.Creatures.FirstOrDefault( ( c ) => { return c.CardGuid == ValkyrieToughCardGuid; } );
		Creature enemyCreature = ( woundedCreature != null ) ? ( OpponentPlayer.Creatures.FirstOrDefault( ( c ) => { return c.Lane == woundedCreature.Lane; } ) ) : null;
		if( abilityCreature != null && woundedCreature != null && enemyCreature != null && abilityCreature.CanActivateAnyAbilities( false, false ) ) {
			Lockouts.LockAllGameActions();
			string abilityCreatureName = Localization.Get( abilityCreature.Name );
			string woundedCreatureName = Localization.Get( woundedCreature.Name );
			string enemyCreatureName = Localization.Get( enemyCreature.Name );
			ShowCharacterDialog( "Game4_WoundedMinion", new string[] { abilityCreatureName, woundedCreatureName, enemyCreatureName }, true, true, () => {
				TutorialGameFour_TurnOne_B( abilityCreature, woundedCreature, enemyCreature );
			} );
		} 
		else {
			TutorialGameFour_TurnOne_End();
		}
	}
	/// <summary>
	/// Every 0.2 s while the front player is on turn: the wounded-minion hint shows while the
	/// ability creature is targeting and not being dragged. The two ability hints show while it is
	/// neither targeting nor dragged, and all three hide while it is dragged. When the turn passes,
	/// all three hide.
	/// </summary>
	private static IEnumerator updateWoundedTooltipHelper( LerpToggleCanvasGroup woundedTooltip, Creature abilityCreature, LerpToggleCanvasGroup abilityTooltip, LerpToggleCanvasGroup abilityCostTooltip ) {
		WaitForSeconds delayYield = new WaitForSeconds( 0.2f );
		while( GameController.IsGameValid && SceneSingleton<GameController>.Instance.FrontPlayer != null && SceneSingleton<GameController>.Instance.FrontPlayer.IsCurrentTurn ) {
			woundedTooltip.IsOn = !abilityCreature.Dragging && abilityCreature.Targeting;
			abilityTooltip.IsOn = !abilityCreature.Dragging && !abilityCreature.Targeting;
			abilityCostTooltip.IsOn = !abilityCreature.Dragging && !abilityCreature.Targeting;
			yield return delayYield;
		}
		woundedTooltip.IsOn = false;
		abilityTooltip.IsOn = false;
		abilityCostTooltip.IsOn = false;
	}

	/// <summary>
	/// Hides the dialog and leaves the three hints and the ability lock in place; the ability event
	/// closes the lesson.
	/// </summary>
	private void TutorialGameFour_TurnOne_B( Creature abilityCreature, Creature woundedCreature, Creature enemyCreature ) {
		HideCharacterDialog();
		LerpToggleCanvasGroup abilityTooltip = ShowTutorialHintInfo_TargetLane( GetTutorialLoc( "Hint_Game4_AbilityMinion" ), abilityCreature.lane, Vector2.zero, TutorialHintInfoArrow.Left );
		LerpToggleCanvasGroup abilityCostTooltip = ShowTutorialHintInfo_TargetLane( GetTutorialLoc( "Hint_Game4_AbilityCost" ), abilityCreature.lane, new Vector2( 0, 50 ), TutorialHintInfoArrow.Down );
		LerpToggleCanvasGroup woundedTooltip = ShowTutorialHintInfo_TargetLane( GetTutorialLoc( "Hint_Game4_WoundedMinion" ), woundedCreature.lane, Vector2.zero, TutorialHintInfoArrow.Left );
		// The coroutine handle is captured by the handler below, so the tooltip loop stops when an
		// ability is used.
		Coroutine tooltipCoroutine = StartCoroutine( updateWoundedTooltipHelper( woundedTooltip, abilityCreature, abilityTooltip, abilityCostTooltip ) );
		Lockouts.ForceAbility();
		setTutorialEventAction( TutorialEvent.Ability, ( TutorialEventParams args ) =>
		{
			TutorialGameFour_TurnOne_OnAbility( args.creature, abilityCreature, woundedCreature, enemyCreature, tooltipCoroutine );
		} );
	}

	/// <summary>
	/// An ability from a different creature ends the tutorial without the closing dialog.
	/// </summary>
	private void TutorialGameFour_TurnOne_OnAbility( Creature argCreature, Creature abilityCreature, Creature woundedCreature, Creature enemyCreature, Coroutine tooltipCoroutine ) {
		MonoBehaviourUtil.SafeStopCoroutine( this, ref tooltipCoroutine );
		HideAllTutorialHintInfos();
		if( XDebug.Verify( argCreature.Iid == abilityCreature.Iid ) ) {
			string abilityCreatureName = Localization.Get( abilityCreature.Name );
			string woundedCreatureName = Localization.Get( woundedCreature.Name );
			string enemyCreatureName = Localization.Get( enemyCreature.Name );
			ShowCharacterDialog( "Game4_HealedMinion", new string[] { abilityCreatureName, woundedCreatureName, enemyCreatureName }, true, true, () => {
				TutorialGameFour_TurnOne_End();
			} );
		} 
		else {
			EndCurrentTutorial();
		}
	}

	private void TutorialGameFour_TurnOne_End() {
		EndCurrentTutorial();
	}

	/// <summary>
	/// Fifth mission, turn three: if the last card in hand has no burn gem, a hint goes on its burn
	/// control and is reparented to draw above the card. The tutorial ends immediately, and the
	/// hint removes itself through its own coroutine.
	/// </summary>
	private void TutorialGameFive_TurnThree_A() {
		Card hintCard = TutorialPlayer.Hand.LastOrDefault();
		if( hintCard != null && !hintCard.HasBurnGem ) {
			Transform xForm = hintCard.burnButton != null ? hintCard.burnButton.transform : ( ( hintCard.burnRing != null ) ? ( hintCard.burnRing.transform ) : ( hintCard.transform ) );
			LerpToggleCanvasGroup infoHint = createTutorialHintInfo( GetTutorialLoc( "Hint_BurntCardDrawn" ), getTutorialHintOffset( xForm, new Vector2( 00, 0 ) ), TutorialHintInfoArrow.Down, false, 0 );
			infoHint.gameObject.transform.SetParent( SceneSingleton<GameController>.Instance.LoadInPanelParent ); // set parent to draw above the card
			infoHint.StartCoroutine( ShowBurntCardDrawnHintHelper( infoHint, hintCard ) );
		}
		EndCurrentTutorial();
	}

	/// <summary>
	/// Keeps the hint while the front player is on turn and the card is still in hand, not being
	/// dragged, and last in hand; polled every 0.1 s, after which the hint is destroyed.
	/// </summary>
	private static IEnumerator ShowBurntCardDrawnHintHelper( LerpToggleCanvasGroup infoHint, Card card ) {
		WaitForSeconds delayYield = new WaitForSeconds( 0.1f );
		while( GameController.IsGameValid && SceneSingleton<GameController>.Instance.FrontPlayer != null && SceneSingleton<GameController>.Instance.FrontPlayer.IsCurrentTurn && card.IsInHand && !card.Dragging && SceneSingleton<GameController>.Instance.FrontPlayer.Hand.LastOrDefault() == card ) {
			yield return delayYield;
		}
		MonoBehaviourUtil.SafeDestroyGameObject( ref infoHint );
	}

	/// <summary>
	/// Seventh mission: a click-through intro, shown only when a burn is available.
	/// </summary>
	private void TutorialGameSeven_TurnOne_A() {
		if( TutorialPlayer.CanBurn ) {
			Lockouts.LockAllGameActions();
			ShowCharacterDialog( "Game7_Intro", null, true, true, EndCurrentTutorial );
		}
		else {
			EndCurrentTutorial();
		}
	}

	/// <summary>
	/// Counts gem slots 0 to 5 that hold at least one gem and reports true for two or more.
	/// Example: gems in slots 1 and 3 give true; gems only in slot 2, or only in slot 6, give
	/// false.
	/// </summary>
	private bool getPlayerHasMultiColorGems( Player player ) {
		int gemCount = 0;
		for( int i = 0; i < 7; ++i ) {
			if( i != 6 && player.ManaGems[i] > 0 ) {
				gemCount += 1;
			}
		}
		return gemCount > 1;
	}

	/// <summary>
	/// Until the player holds gems in two slots, this watches the first burn of the turn and
	/// re-adds the entry at each end of turn. Once they do, the tutorial ends and is not re-added.
	/// </summary>
	private void TutorialGameSeven_TurnTwoOrGreater_A() {
		if( getPlayerHasMultiColorGems( TutorialPlayer ) == false ) {
			if( TutorialPlayer.CanBurn ) {
				setTutorialEventAction( TutorialEvent.BurnEnd, ( TutorialEventParams args ) => {
					TutorialGameSeven_CheckBurnColor();
				} );
			}
			setTutorialEventAction( TutorialEvent.EndTurn, ( TutorialEventParams args ) =>
			{
				EndCurrentTutorial();
				// Continue tutorial for Turn 2 and above if we haven't detected any multi color gems yet
				if( !getPlayerHasMultiColorGems( TutorialPlayer ) ) {
					Tutorials.Add( new TutorialInfo() { startAction = TutorialGameSeven_TurnTwoOrGreater_A, canStartAction = () => { return TutorialPlayer.IsCurrentTurn && TurnCount >= 2; } } );
				}
			} );
			Lockouts.UnlockEndTurn();
		}
		else {
			EndCurrentTutorial();
		}
	}

	/// <summary>
	/// The hint shows for 6 s after the burn that produced a second gem slot.
	/// </summary>
	private void TutorialGameSeven_CheckBurnColor() {
		if( getPlayerHasMultiColorGems( TutorialPlayer ) ) {
			ShowTutorialHintInfoAutoHide( GetTutorialLoc( "Hint_MultiColorGems" ), getTutorialHintOffset( TutorialPlayer.ManaBar.transform, new Vector2( 0f, 40f ) ), TutorialHintInfoArrow.Down, 6f );
		}
	}

	/// <summary>
	/// Eighth mission: one popup when a burn is available; its button ends the tutorial, which also
	/// hides the popup.
	/// </summary>
	private void TutorialGameEight_TurnOne_A() {
		if( TutorialPlayer.CanBurn ) {
			Lockouts.LockAllGameActions();
			ShowTutorialPopup( GetTutorialLoc( "Story008_Intro" ), () => {
				EndCurrentTutorial();
			} );
		}
		else {
			EndCurrentTutorial();
		}
	}

	/// <summary>
	/// Tenth mission: a popup, then a bottom dialog with the other portrait, then two hint pages
	/// advanced by dialog clicks.
	/// </summary>
	private void TutorialGameTen_TurnOne_A() {
		if( TutorialPlayer.CanBurn ) {
			Lockouts.LockAllGameActions();
			ShowTutorialPopup( GetTutorialLoc( "Story010_Intro" ), () => {
				HideTutorialPopup();
				TutorialGameTen_TurnOne_B();
			} );
		}
		else {
			EndCurrentTutorial();
		}
	}

	private void TutorialGameTen_TurnOne_B() {
		changeDialogParent( IngridPortrait, BottomDialog, () => {
			ShowCharacterDialog( "Path", null, true, true, TutorialGameTen_TurnOne_C );
		} );
	}

	/// <summary>
	/// Runs after the dialog has completed and removed its click action, so setting a new one here
	/// keeps the dialog clickable for the hint pages. Both pages use the default 2 s click delay.
	/// </summary>
	private void TutorialGameTen_TurnOne_C() {
		ShowTutorialHintInfo( GetTutorialLoc( "Hint_Path" ), getTutorialHintOffset( TutorialPlayer.Path.transform, new Vector2( 120, 60 ) ), TutorialHintInfoArrow.Left );
		SetDialogClickAction( TutorialGameTen_TurnOne_D );
	}

	private void TutorialGameTen_TurnOne_D() {
		HideAllTutorialHintInfos();
		ShowTutorialHintInfo( GetTutorialLoc( "Hint_PathZoom" ), getTutorialHintOffset( TutorialPlayer.Path.transform, new Vector2( 120, 60 ) ), TutorialHintInfoArrow.Left );
		SetDialogClickAction( EndCurrentTutorial );
	}

	/// <summary>
	/// Puzzle opening: the dialog moves to the top, then the puzzle's guide text plays.
	/// </summary>
	private void PuzzleStartAction() {
		Lockouts.LockAllGameActions();
		changeDialogParent( PercyPortrait, TopDialog, puzzleDialog );
	}

	/// <summary>
	/// Needs a game setup with a mission, puzzle data whose guide key exists in localization, and
	/// two named players; each check returns early if its data is absent.
	/// </summary>
	private void puzzleDialog() {
		if( !XDebug.Verify( SceneSingleton<GameController>.IsInstantiated && SceneSingleton<GameController>.Instance.SGame != null ) ) {
			return;
		}
		var gameSetup = SceneSingleton<GameController>.Instance.SGame.GameSetup;
		if( !XDebug.Verify( gameSetup != null && gameSetup.MissionGuid != GUID.Invalid ) ) {
			return;
		}
		var puzzleData = WorldDatabase.GetPuzzleData( gameSetup.MissionGuid );
		if( !XDebug.Verify( puzzleData != null && !string.IsNullOrEmpty( puzzleData.guide ) && Localization.HasKey( puzzleData.guide ) ) ) {
			return;
		}
		if( !XDebug.Verify( gameSetup.players != null && gameSetup.players.Count >= 2 && gameSetup.players[0] != null && gameSetup.players[1] != null ) ) {
			return;
		}

		string frontPlayerName = gameSetup.players[0].name;
		string topPlayerName = gameSetup.players[1].name;
		if( !XDebug.Verify( !string.IsNullOrEmpty( frontPlayerName ) && !string.IsNullOrEmpty( topPlayerName ) ) ) {
			return;
		}

		// The guide key is used as a stem, so it gets the survey and Tutorial_ prefixes like any
		// step. Clicks never advance between its texts, which move on by timer, but a click
		// completes it after the last one.
		ShowCharacterDialog( puzzleData.guide, new string[] { frontPlayerName, topPlayerName }, false, true, () => {
			EndCurrentTutorial();
		} );
	}

	/// <summary>
	/// Contextual power hint for story matches. A placeholder TutorialInfo makes IsTutorialActive
	/// true so Update starts nothing else, then the hint shows. Returns true only when it started.
	/// </summary>
	public static bool ShowTutorialPowerReady() {
		if( IsActive() && !IsTutorialActive() && TutorialPlayer.IsCurrentTurn && GameController.IsGameValid && SceneSingleton<GameController>.Instance.MatchType == MatchType.Story ) {
			// Update never runs an entry assigned this way, so the null startAction is never
			// called.
			SceneSingleton<TutorialController>.Instance.currentTutorial = new TutorialInfo() { startAction = null, canStartAction = () => { return true; } };
			SceneSingleton<TutorialController>.Instance.Tutorial_Contextual_PowerReady();
			return true;
		}
		return false;
	}

	/// <summary>
	/// Unlike scheduled tutorials, no end-turn lock or lock-all is applied; clicking through the
	/// dialog ends it.
	/// </summary>
	private void Tutorial_Contextual_PowerReady() {
		if( XDebug.Verify( TutorialPlayer.Power != null && TutorialPlayer.Power.CanActivate ) ) {
			ShowTutorialHintInfo( GetTutorialLoc( "Hint_Power" ), getTutorialHintOffset( TutorialPlayer.Power.transform, new Vector2( 0, 0 ) ), TutorialHintInfoArrow.Down );
			changeDialogParent( PercyPortrait, TopDialog, () => {
				ShowCharacterDialog( "Power", null, true, true, EndCurrentTutorial );
			} );
		}
		else {
			EndCurrentTutorial();
		}
	}

	/// <summary>
	/// Casting cost hint for a zoomable card on the player's turn; unlike the other contextual
	/// hints it does not check AllowHints.
	/// </summary>
	public static bool ShowTutorialCastingCost( Card card ) {
		if( IsActive() && !IsTutorialActive() && TutorialPlayer.IsCurrentTurn && card.CanBeZoomed() ) {
			SceneSingleton<TutorialController>.Instance.currentTutorial = new TutorialInfo() { startAction = null, canStartAction = () => { return true; } };
			SceneSingleton<TutorialController>.Instance.Tutorial_Contextual_CastingCost( card );
			return true;
		}
		return false;
	}

	/// <summary>
	/// Handlers are registered before the card is zoomed, so they are in place for its zoom.
	/// Unzooming, or a fullscreen click after 2 s, ends the hint.
	/// </summary>
	private void Tutorial_Contextual_CastingCost( Card card ) {
		setTutorialEventAction( TutorialEvent.Zoom, ( TutorialEventParams args ) =>
		{
			Tutorial_Contextual_CastingCost_B( args.card );
		} );
		setTutorialEventAction( TutorialEvent.Unzoom, ( TutorialEventParams args ) =>
		{
			EndCurrentTutorial();
		} );
		card.Zoom( true );
		SetFullscreenClickToAdvance( EndCurrentTutorial );
	}

	/// <summary>
	/// Points hints at the card's burn control (button, ring or the card itself) and at its mana
	/// cost sprite. Both are then pulled just in front of those in depth so they draw over the
	/// zoomed card.
	/// </summary>
	private void Tutorial_Contextual_CastingCost_B( Card card ) {
		Transform burnHint = card.burnButton ? card.burnButton.transform : ( card.burnRing ) ? ( card.burnRing.transform ) : ( card.transform );
		Transform gemHint = card.manaCostSprite ? card.manaCostSprite.transform : ( card.transform );
		LerpToggleCanvasGroup hint1 = ShowTutorialHintInfo( GetTutorialLoc( "Hint_CardBurnGem" ), getTutorialHintOffset( burnHint, new Vector2( 20f, 0f ) ), TutorialHintInfoArrow.Left );
		LerpToggleCanvasGroup hint2 = ShowTutorialHintInfo( GetTutorialLoc( "Hint_CardCost" ), getTutorialHintOffset( gemHint, new Vector2( 40f, 0f ) ), TutorialHintInfoArrow.Left );
		fixupTutorialHintOffsetZ( hint1, burnHint, -0.01f );
		fixupTutorialHintOffsetZ( hint2, gemHint, -0.01f );
	}

	/// <summary>
	/// Demise hint for a zoomable creature: the same claim-and-zoom pattern as the casting cost
	/// hint, but gated by AllowHints.
	/// </summary>
	public static bool ShowTutorialDemise( Creature creature ) {
		if( IsActive() && !IsTutorialActive() && AllowHints && TutorialPlayer.IsCurrentTurn && creature.CanBeZoomed() ) {
			SceneSingleton<TutorialController>.Instance.currentTutorial = new TutorialInfo() { startAction = null, canStartAction = () => { return true; } };
			SceneSingleton<TutorialController>.Instance.Tutorial_Contextual_Demise( creature );
			return true;
		}
		return false;
	}

	private void Tutorial_Contextual_Demise( Creature creature ) {
		setTutorialEventAction( TutorialEvent.Zoom, ( TutorialEventParams args ) =>
		{
			Tutorial_Contextual_Demise_B( args.card );
		} );
		setTutorialEventAction( TutorialEvent.Unzoom, ( TutorialEventParams args ) =>
		{
			EndCurrentTutorial();
		} );
		creature.Zoom( true );
		SetFullscreenClickToAdvance( EndCurrentTutorial );
	}

	/// <summary>
	/// The hint text comes straight from localization without tutorial prefixes, and the zoomed
	/// card is not used.
	/// </summary>
	private void Tutorial_Contextual_Demise_B( Card card ) {
		ShowTutorialHintInfo( TutorialController.ConvertToRichText( Localization.TryGet( "DemiseExplain" ) ), new Vector2( -260, -120 ), TutorialHintInfoArrow.Right );
	}

	/// <summary>
	/// Deck-out warning: a hint on the library and a voiced dialog; clicking through ends it.
	/// </summary>
	public static bool ShowTutorialDeckout() {
		if( IsActive() && !IsTutorialActive() && AllowHints && TutorialPlayer.IsCurrentTurn ) {
			SceneSingleton<TutorialController>.Instance.currentTutorial = new TutorialInfo() { startAction = null, canStartAction = () => { return true; } };
			SceneSingleton<TutorialController>.Instance.Tutorial_Contextual_Deckout();
			return true;
		}
		return false;
	}

	private void Tutorial_Contextual_Deckout() {
		ShowTutorialHintInfo( TutorialController.ConvertToRichText( Localization.TryGet( "Deck" ) ), getTutorialHintOffset( TutorialPlayer.Library.transform, Vector2.zero ), TutorialHintInfoArrow.Left );
		changeDialogParent( PercyPortrait, TopDialog, () => {
			ShowCharacterDialog( "Hint_Deckout", null, true, true, EndCurrentTutorial );
		} );
	}

	/// <summary>
	/// Deck tracker hint, shown only when a tracker exists.
	/// </summary>
	public static bool ShowTutorialDeckTracker() {
		if( IsActive() && !IsTutorialActive() && AllowHints && TutorialPlayer.IsCurrentTurn && SceneSingleton<GameController>.Instance.CardTracker != null ) {
			SceneSingleton<TutorialController>.Instance.currentTutorial = new TutorialInfo() { startAction = null, canStartAction = () => { return true; } };
			SceneSingleton<TutorialController>.Instance.Tutorial_Contextual_DeckTracker();
			return true;
		}
		return false;
	}

	/// <summary>
	/// The hint auto-hides after 6 s and the tutorial ends after 7 s, one second after the hint
	/// starts fading.
	/// </summary>
	private void Tutorial_Contextual_DeckTracker() {
		if( XDebug.Verify( SceneSingleton<GameController>.Instance.CardTracker.SideButton != null ) ) {
			ShowTutorialHintInfoAutoHide( TutorialController.ConvertToRichText( GetTutorialLoc( "Hint_DeckTracker" ) ), getTutorialHintOffset( SceneSingleton<GameController>.Instance.CardTracker.SideButton.transform, new Vector2( -20, -40 ) ), TutorialHintInfoArrow.Right, 6f );
			MonoBehaviourUtil.DoAfterDelay( this, 7f, EndCurrentTutorial );
		}
	}
	#endregion
}
}
