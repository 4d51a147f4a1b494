/*
 * Builds the on-screen side of one card-game player. Init picks the 1v1 or 2v2 variant of each
 * scene zone, hides the other variant, and wires up the portrait, hand, mana bar, library,
 * graveyard, path, power, end-turn button and the named anchors that card animations fly to. The
 * game state itself lives in SGame and SPlayer, reached through the GameController singleton. This
 * component mirrors the health and mana pushed into it, forwards questions such as casting cost,
 * burning and lane ranges to SPlayer, and Validate compares the two sides field by field. It also
 * keeps a stack of player modifiers per slot, places creatures and enchantments in lanes, runs end
 * of turn with an optional discard card wheel, and shows combat previews and emotes. Init must run
 * before most members are read, because it fills the fields they use.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BrisaTec;
using BrisaTec.Ccg;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Registered as a begin and end play phase handler, so OnBeginPlayPhase and OnEndPlayPhase
    /// below are called from outside at phase changes. Links, required by ILinkedChildren, lists
    /// the game objects Init activates and takes over.
    /// </summary>
    public class Player : Entity, IBeginPlayPhaseHandler, IEndPlayPhaseHandler, IEntity, ILinkedChildren
    {
        /// <summary>
        /// Each zone exists in a 1v1 and a 2v2 variant. Init activates the variant for the game
        /// mode and deactivates the other, unless the other is null or is the very same object.
        /// </summary>
        public GameObject portraitZone;
        public GameObject portraitZone2v2;
        public GameObject battlematZone;
        public GameObject battlematZone2v2;
        public GameObject handZone;
        public GameObject handZone2v2;
        public GameObject manaBarZone;
        public GameObject manaBarZone2v2;
        public GameObject pathZone;
        public GameObject pathZone2v2;
        public GameObject powerZone;
        public GameObject powerZone2v2;
        public GameObject cameraTargetZone1v1;
        public GameObject cameraTargetZone2v2;
        public GameObject worldTargetZone1v1;
        public GameObject worldTargetZone2v2;
        public GameObject sharedHealthIndicatorZone;
        public GameObject endTurnButtonZone1v1;
        public GameObject endTurnButtonZone2v2;

        /// <summary>
        /// Optional: Init calls handLabel.Init only when a label is assigned.
        /// </summary>
        public PartnerHandLabel handLabel;
        public NetCursor NetCursor = null;

        /// <summary>
        /// Expected to be set in the scene. Init verifies and initializes it, and the creature-drag
        /// and shield-highlight methods call it directly.
        /// </summary>
        public PlayerShieldTarget PlayerShieldTarget = null;

        public Transform PathCardTooltipTarget;
        public Transform PathCardTooltipTarget2v2;
        public Transform PowerCardTooltipTarget;
        public Transform PowerCardTooltipTarget2v2;

        /// <summary>
        /// Taken from under the end-turn button during Init. It stays null when no end-turn button
        /// zone or button exists, and then SetDecisionTimer and CancelDecisionTimer only fail their
        /// verification.
        /// </summary>
        GameTimer decisionTimer = null;
        
        ///////////////////////////// properties ////////////////////////////////
        #region properties

        public EndTurnButton endTurnButton { get; private set; }

        /// <summary>
        /// Bit flags, so CanPayCastingCostSpecific can report several shortages in one value.
        /// CanCast is zero, meaning no bit is set. Example: short on Clear and on one other type
        /// gives NotEnoughMana | NotEnoughGems, which is 3.
        /// </summary>
        [Flags]
        public enum ECanPayCastingCost
        {
            /// <summary>
            /// Zero, so testing this value with a bitwise AND is never true; compare the result to
            /// CanCast with equality instead.
            /// </summary>
            CanCast = 0,
            NotEnoughMana = 1 << 0,
            NotEnoughGems = 1 << 1,
            UnknownError  = 1 << 2,
        }

        /// <summary>
        /// Init appends the game object of each component it activates, in discovery order. Nothing
        /// in this class removes entries.
        /// </summary>
        List<GameObject> links = new List<GameObject>();
        public List<GameObject> Links { get { return links; } }

        // Game Controller wrappers:
        public static Player Current
        {
            get
            {
                // Looks up the player at the current-turn index stored in SGame, so SGame must
                // exist when this is read.
                return GameController.GetPlayer(SceneSingleton<GameController>.Instance.SGame.curPlayerIdx);
            }
        }

        /// <summary>
        /// A player is its own IEntity; no separate object stands behind it.
        /// </summary>
        public override IEntity IEntity { get { return this; } }

        // Unique object ID
        private IID iid;
        public IID Iid { get { return iid; } }

        // Account ID
        public DBID AccountId { get { return setupData.id; } }

        /// <summary>
        /// Builds the text used in log messages: the name, the Index and the Iid inside a "Player
        /// [...]" wrapper.
        /// </summary>
        public string Desc { get { return string.Format("Player [{0} (Index:{1} IID:{2})]", Name, Index, Iid); } }
        
        public int PlayerIdx { get { return index; } }

        /// <summary>
        /// A player has no card of its own, so the card-related IEntity members return empty
        /// values. CardData falls back to the shared player card data from the database.
        /// </summary>
        public bool HasCard { get { return false; } }
        public BaseCard Card { get { return null; } }
        public GUID CardGuid { get { return GUID.Invalid; } }
        public CardData CardData
        {
            get
            {
                return MTSingleton<CardDatabase>.Instance.PlayerCardData;
            }
        }

        public int Lane
        {
            // Players occupy no lane; -1 marks that for code that reads Lane from any IEntity.
            get { return -1; }
        }
        
        /// <summary>
        /// index and setupData are assigned once in Init and never reassigned by this class.
        /// </summary>
        private  int index;
        private  PlayerSetup setupData;
        /// <summary>
        /// Only the primary player's copy of this field is authoritative. CurHealth redirects both
        /// reads and writes to that player.
        /// </summary>
        private  int curHealth;
        /// <summary>
        /// Per-mana-type arrays indexed by ManaType cast to int; Init makes mana and manaGems
        /// length 7. UpdateMana and PayManaCost replace the references with the caller's arrays
        /// rather than copying values into them.
        /// </summary>
        private  int[] mana;
        /// <summary>
        /// Stays null until UpdateMana or PayManaCost supplies an array, and either of them may
        /// store null.
        /// </summary>
        private  int[] manaTemporary;
        private  int[] manaGems;
        
        private  SAbilities abilities;
                
        public  SAbilities Abilities { get { return abilities; } }
        
        public ActionTarget.Type ActionTargetType
        {
            get { return ActionTarget.Type.Player; }
        }

        public ActionTarget BuildActionTarget()
        {
            return ActionTarget.BuildPlayer(this);
        }

        public MonoBehaviour ToMonoBehaviour()
        {
            return this;
        }

        public Transform Transform { get { return transform; } }

        public int[] Mana { get { return mana; } }

        public int[] ManaGems { get { return manaGems; } }
        public AI AI { get; private set; }
        public int Index { get { return index; } }
        /// <summary>
        /// Asks SGame each time it is read, so a change in SGame's team mapping shows up here at
        /// once.
        /// </summary>
        public int TeamIndex { get { return SceneSingleton<GameController>.Instance.SGame.GetTeamIndex(index); } }
        public Team Team { get { return SceneSingleton<GameController>.Instance.Teams[TeamIndex]; } }
        public Team EnemyTeam
        {
            // Assumes two teams: team 0 faces team 1, and any other index maps to team 0.
            get { return SceneSingleton<GameController>.Instance.Teams[(TeamIndex == 0) ? 1 : 0]; }
        }

        public PlayerSetup SetupData { get { return setupData; } }
        public string Name { get { return SetupData.name; } }
        public bool IsOnFrontTeam
        {
            get { return Team.Lanes.Front; }
        }
        /// <summary>
        /// Compares against the controller's front player index. IsBackPlayer instead reads the
        /// hand's back flag, so the two are not complements by construction.
        /// </summary>
        public bool IsFrontPlayer { get { return SceneSingleton<GameController>.Instance.FrontPlayerIdx == Index; } }

        public bool IsBackPlayer
        {
            get { return Hand != null && Hand.back; }
        }

        public Player Opposite
        {
            get { return GameController.GetPlayer(SceneSingleton<GameController>.Instance.GetOppositePlayerIndex(Index)); }
        }

        /// <summary>
        /// Init sets IsAi only for local players (isAi &amp;&amp; isLocal). EnableAiOnLocalPlayer
        /// can toggle it later.
        /// </summary>
        public bool IsAi { get; private set; }
        public bool IsLocal { get; private set; }

        public bool IsMob
        {
            // True when the account ID says so, or when the setup names a mob GUID other than
            // GUID.Invalid.
            get { return AccountId.IsMob || (SetupData != null && SetupData.mobGuid != GUID.Invalid); }
        }

        public bool IsCurrentTurn
        {
            get { return SceneSingleton<GameController>.Instance.IsPlayersTurn(Index); }
        }
        public EndTurnStage EndTurnStage { get; set; }
        /// <summary>
        /// Relies on the order of the EndTurnStage values: Ready and every later stage count as
        /// ready.
        /// </summary>
        public bool EndTurnReady { get { return EndTurnStage >= EndTurnStage.Ready; } }
        /// <summary>
        /// Reads through CurHealth, so players that share health live and die together.
        /// </summary>
        public bool IsAlive { get { return CurHealth > 0; } }
        public bool IsConnected { get; private set; }
        /// <summary>
        /// Set in UTC only when the player goes from connected to disconnected. A later reconnect
        /// leaves it unchanged.
        /// </summary>
        public DateTime DisconnectTimestamp { get; private set; }
        public float EndTurnBonusTime { get; set; }
        public float DisconnectedGracePeriodRemaining { get; set; }
        private Portrait portrait;
        public Portrait Portrait { get { return portrait; } }
        /// <summary>
        /// Safe to read before Init, when setupData is still null.
        /// </summary>
        public GUID PortraitGuid { get { return setupData == null ? GUID.Invalid : setupData.portrait; } }
        private Hand hand;
        public BaseHand Hand { get { return hand; } }
        private ManaBarBase manaBar;
        public ManaBarBase ManaBar { get { return manaBar; } }
        private ManaBubble manaBubble;
        public ManaBubble ManaBubble {get { return manaBubble; }}
        private Library library;
        public Library Library { get { return library; } }
        private Graveyard graveyard;
        public Graveyard Graveyard { get { return graveyard; } }
        
        private PlayerModifierSlot[] playerModifierSlots;
        public PlayerModifierSlot[] PlayerModifierSlots { get { return playerModifierSlots; } }

        private PlayerModifier[] playerModifiers;
        
        private PathObject path;
        public PathObject Path { get { return path; } }
        private PowerObject power;
        public PowerObject Power { get { return power; } }
        private Emote emoteControl;
        public Emote EmoteControl { get { return emoteControl; } }        
        private HandButton handButton;
        public HandButton HandButton { get { return handButton; } }
        public PartnerHandLabel PartnerHandLabel { get { return handLabel; } }
        /// <summary>
        /// Returns null instead of throwing when Init found no Emote component.
        /// </summary>
        public TypogenicText EmoteText
        {
            get { return (emoteControl == null) ? null : emoteControl.EmoteText; }
        }

        public BrisaTec.Util.XPanel AltEmotePanel
        {
            get { return emoteControl == null ? null : emoteControl.AltPanel; }
        }

        public FxRoot TurnIndicatorFx
        {
            get { return portrait == null ? null : portrait.TurnIndicatorFx; }
        }

        /// <summary>
        /// Anchors that card animations move toward. Init finds them by child name under the camera
        /// target zone and, for any still missing, under the world target zone.
        /// </summary>
        Transform drawTarget;
        public Transform DrawTarget { get { return drawTarget; } }
        /// <summary>
        /// InitialDrawTarget and castTarget are the two anchors that Init's final checks leave out,
        /// so they may stay null without any report.
        /// </summary>
        public Transform InitialDrawTarget { get; private set; }
        Transform drawRevealTarget;
        public Transform DrawRevealTarget { get { return drawRevealTarget; } }
        CardTarget burnTarget;
        public CardTarget BurnTarget { get { return burnTarget; } }
        CardTarget castTarget;
        public CardTarget CastTarget { get { return castTarget; } }
        Transform sideTarget;
        public Transform SideTarget { get { return sideTarget; } }
        Transform sideCenterTarget;
        public Transform SideCenterTarget { get { return sideCenterTarget; } }
        Transform banishTarget;
        public Transform BanishTarget { get { return banishTarget; } }
        Transform depletionTarget;
        public Transform DepletionTarget { get { return depletionTarget; } }
        
        Transform banishLibraryCardTarget;
        public Transform BanishLibraryCardTarget { get { return banishLibraryCardTarget; } }
        Transform combatPreviewTarget;
        public Transform CombatPreviewTarget { get { return combatPreviewTarget; } }
        Transform addToHandTarget;
        public Transform AddToHandTarget { get { return addToHandTarget; } }
        BurnHealthIndicator burnHealthIndicator;
        public BurnHealthIndicator BurnHealthIndicator { get { return burnHealthIndicator; } }
        
        /// <summary>
        /// Preview objects are created on first use under CombatPreviewTarget and reused after
        /// that. combatPreviewDisableFrame holds the Time.frameCount of the last HideCombatPreview
        /// call.
        /// </summary>
        [NonSerialized] MeshRenderer combatPreviewSymbol;
        [NonSerialized] TypogenicText combatPreviewText;
        [NonSerialized] int combatPreviewDisableFrame;

        public SelectionController SelectionController { get; private set; }

        /// <summary>
        /// Computed from the abilities against the player card data each time it is read; nothing
        /// is cached.
        /// </summary>
        public SCardAbility.Flags AbilityFlags
        {
            get { return Abilities.GetAbilityFlags(MTSingleton<CardDatabase>.Instance.PlayerCardData); }
        }

        public CardEffectFlagSet EffectFlags
        {
            get { return Abilities.GetEffectFlags(MTSingleton<CardDatabase>.Instance.PlayerCardData); }
        }

        public bool IsHandRevealed
        {
            // OnAddOrRemoveAbilities compares this against the value before a change to decide
            // whether hand cards move.
            get { return EffectFlags.HasFlags(CardEffectFlag.HandRevealed); }
        }


        /// <summary>
        /// Maps cards to their action targets. TryCleanupLibraryCardTargets sends each keyed card
        /// back to its owner's library and then drops the dictionary.
        /// </summary>
        public Dictionary<Card, ActionTarget> LibraryCardTargets { get; set; }

        public PlayerModifier[] PlayerModifiers
        {
            get { return playerModifiers; }
        }
        
        #endregion // properties


        /////////////////////////// instance ///////////////////////////////
        #region instance        

        public void Init(GameSetup gameSetup, IID iid, int index, PlayerSetup setupData, bool isAi, bool isLocal, 
            IID playerModifierSlotStartIid,
            IID libraryIid, 
            IID graveyardIid, 
            int curHealth, 
            int cardsInLibrary)
        {
            // First call on a Player. It sets identity, registers with GameController, sets
            // health, then searches the chosen zones for components, activating and initializing
            // what it finds. The CurHealth setter reads SGame, so the game state must exist before
            // this call.
            this.iid = iid;
            this.index = index;
            this.setupData = setupData;
            // A remote player is never flagged as AI here, even when isAi is true.
            IsAi = isAi && isLocal;
            IsLocal = isLocal;

            // Created before registration and component setup, so it exists for anything those
            // steps trigger.
            SelectionController = new SelectionController(this);
            // Registers this object under its Iid; OnDestroy removes it again.
            GameController.AddEntity(this);

            // Uses the CurHealth setter, so for a non-primary player the value goes into the
            // primary player's field. It is set before the burn health indicator below, which is
            // seeded from CurHealth.
            CurHealth = curHealth;
            // Length 7 matches the loop bound in CanPayCastingCostSpecific. Validate checks these
            // lengths against SPlayer.
            mana = new int[7];
            manaGems = new int[7];

            // After the mode branch below, each local holds the zone chosen for this game's player
            // count.
            GameObject zone;
            GameObject endTurnButtonZone;
            GameObject battlematZoneOther;
            GameObject handZoneOther;
            GameObject manaBarZoneOther;
            GameObject pathZoneOther;
            GameObject powerZoneOther;
            GameObject cameraTargetZone;
            GameObject worldTargetZone;
            

            // Each role is handled the same way: take the 2v2 field, then deactivate the 1v1 field
            // unless it is null or the same object. A scene may give one object to both fields,
            // and deactivating it would hide the zone just chosen.
            if (gameSetup.IsFourPlayer)
            {
                zone = portraitZone2v2;
                if (portraitZone != null && portraitZone != zone)
                    portraitZone.gameObject.SetActive(false);

                battlematZoneOther = battlematZone2v2;
                if (battlematZone != null && battlematZone != battlematZoneOther)
                    battlematZone.SetActive(false);

                handZoneOther = handZone2v2;
                if (handZone != null && handZone != handZoneOther)
                    handZone.SetActive(false);

                manaBarZoneOther = manaBarZone2v2;
                if (manaBarZone != null && manaBarZone != manaBarZoneOther)
                    manaBarZone.SetActive(false);

                pathZoneOther = pathZone2v2;
                if (pathZone != null && pathZone != pathZoneOther)
                    pathZone.SetActive(false);

                powerZoneOther = powerZone2v2;
                if (powerZone != null && powerZone != powerZoneOther)
                    powerZone.gameObject.SetActive(false);

                cameraTargetZone = cameraTargetZone2v2;
                if (cameraTargetZone1v1 != null && cameraTargetZone1v1 != cameraTargetZone)
                    cameraTargetZone1v1.SetActive(false);

                worldTargetZone = worldTargetZone2v2;
                if (worldTargetZone1v1 != null && worldTargetZone1v1 != worldTargetZone)
                    worldTargetZone1v1.SetActive(false);

                endTurnButtonZone = endTurnButtonZone2v2;
                if (endTurnButtonZone1v1 != null && endTurnButtonZone1v1 != endTurnButtonZone)
                    endTurnButtonZone1v1.SetActive(false);
            }
            else
            {
                // Mirrors the four-player branch with the roles swapped: the 1v1 field is used and
                // the 2v2 field is hidden.
                zone = portraitZone;
                if (portraitZone2v2 != null && portraitZone2v2 != zone)
                    portraitZone2v2.SetActive(false);

                battlematZoneOther = battlematZone;
                if (battlematZone2v2 != null && battlematZone2v2 != battlematZoneOther)
                    battlematZone2v2.SetActive(false);

                handZoneOther = handZone;
                if (handZone2v2 != null && handZone2v2 != handZoneOther)
                    handZone2v2.SetActive(false);

                manaBarZoneOther = manaBarZone;
                if (manaBarZone2v2 != null && manaBarZone2v2 != manaBarZoneOther)
                    manaBarZone2v2.SetActive(false);

                pathZoneOther = pathZone;
                if (pathZone2v2 != null && pathZone2v2 != pathZoneOther)
                    pathZone2v2.SetActive(false);

                powerZoneOther = powerZone;
                if (powerZone2v2 != null && powerZone2v2 != powerZoneOther)
                    powerZone2v2.SetActive(false);

                cameraTargetZone = cameraTargetZone1v1;
                if (cameraTargetZone2v2 != null && cameraTargetZone2v2 != cameraTargetZone)
                    cameraTargetZone2v2.SetActive(false);

                worldTargetZone = worldTargetZone1v1;
                if (worldTargetZone2v2 != null && worldTargetZone2v2 != worldTargetZone)
                    worldTargetZone2v2.SetActive(false);

                endTurnButtonZone = endTurnButtonZone1v1;
                if (endTurnButtonZone2v2 != null && endTurnButtonZone2v2 != endTurnButtonZone)
                    endTurnButtonZone2v2.SetActive(false);
            }

            // A failed check here skips portrait, modifier-slot, emote and hand-button setup; Init
            // still goes on with the other zones.
            if (XDebug.Verify(zone != null))
            {
                // The portrait zone is activated only after a Portrait is found in it. The
                // battlemat, path and power zones are activated before their search.
                if (XDebug.Verify((portrait = zone.GetComponentInChildrenCreateProxies<Portrait>()) != null))
                {
                    zone.gameObject.SetActive(true);
                    links.Add(portrait.gameObject);
                    portrait.Init(this);

                    // The combat preview objects are created under this child of the portrait zone
                    // the first time they are shown.
                    XDebug.Verify((combatPreviewTarget = zone.transform.Find("CombatPreviewTarget")) != null);
                }
                // The slot count must equal PlayerModifiersMax from the setup data. Otherwise the
                // slots stay unsorted and uninitialized, but playerModifiers is still allocated
                // below.
                if (XDebug.Verify((playerModifierSlots = zone.GetComponentsInChildrenCreateProxies<PlayerModifierSlot>()) != null && playerModifierSlots.Length == PlayerModifiersMax))
                {
                    // Sorting by SlotIndex makes array position equal slot index, which the loop
                    // then checks. For example, slots found in order 0, 2, 1 end up as 0, 1, 2.
                    Array.Sort(playerModifierSlots, (a, b) => a.SlotIndex.CompareTo(b.SlotIndex));
                
                    // Slot i receives IID start + i, so slot IIDs form one consecutive block. With
                    // a start of 100 and three slots they are 100, 101 and 102, and the caller
                    // must keep that range free.
                    for (int i = 0; i < playerModifierSlots.Length; ++i)
                    {
                        // validate
                        XDebug.Verify(playerModifierSlots[i].SlotIndex == i);

                        // initialize
                        PlayerModifierSlots[i].Initialize(new IID((uint)(playerModifierSlotStartIid.value + i)), index);
                    }
                }
                
                emoteControl = zone.GetComponentInChildrenCreateProxies<Emote>();               
                handButton = zone.GetComponentInChildrenCreateProxies<HandButton>();
                // The local player's hand button starts inactive. Remote players' buttons keep the
                // state the scene gave them.
                if (handButton != null && IsLocal)                
                    handButton.gameObject.SetActive(false);  // defer this to later

                // Allocated to the setup maximum even when slot verification failed, so
                // PlayerModifiers is non-null whenever a portrait zone exists.
                playerModifiers = new PlayerModifier[PlayerModifiersMax];
            }

            if (XDebug.Verify(handZoneOther != null))
            {   
                if (XDebug.Verify((hand = handZoneOther.GetComponentInChildrenCreateProxies<Hand>()) != null))
                {
                    bool handOnTop = false;
                    // In 2v2, players whose index/2 equals the front player's index/2 are
                    // teammates; the teammate who is not the front player gets the hand on top.
                    // Example: with front player 2, player 3 qualifies (3/2 == 2/2 == 1), while
                    // players 0, 1 and 2 do not.
                    if (gameSetup.IsFourPlayer && SceneSingleton<GameController>.Instance.FrontPlayerIdx/2 == index/2 && index != SceneSingleton<GameController>.Instance.FrontPlayerIdx)
                        handOnTop = true;
                    ((MonoBehaviour)hand).gameObject.SetActive(true);
                    links.Add(hand.gameObject);
                    hand.Init(this, handOnTop);
                }
            }
             
            // Optional zone. The indicator is shown only in four-player games and is seeded with
            // the health set above.
            if (sharedHealthIndicatorZone != null)
            {
                burnHealthIndicator = sharedHealthIndicatorZone.GetComponentInChildrenCreateProxies<BurnHealthIndicator>();
                if (burnHealthIndicator != null)
                {
                    burnHealthIndicator.gameObject.SetActive(gameSetup.IsFourPlayer);
                    burnHealthIndicator.Init(CurHealth);
                }
                else
                {
                    burnHealthIndicator = null;
                }
            }

            // The bubble and the bar are looked up separately in the same zone; a missing bubble
            // does not stop the bar from being set up.
            if (XDebug.Verify(manaBarZoneOther != null))
            {
                if (XDebug.Verify((manaBubble = manaBarZoneOther.GetComponentInChildrenCreateProxies<ManaBubble>()) != null))
                {
                    manaBubble.gameObject.SetActive(true);
                    links.Add(manaBubble.gameObject);
                }

                if (XDebug.Verify((manaBar = manaBarZoneOther.GetComponentInChildrenCreateProxies<ManaBarBase>()) != null))
                {
                    ((MonoBehaviour)manaBar).gameObject.SetActive(true);
                    links.Add(manaBar.gameObject);
                    manaBar.Init(this);
                }
            }

            if (XDebug.Verify(battlematZoneOther != null))
            {
                // Library and graveyard get the IIDs handed to Init; the library also gets its
                // starting card count.
                battlematZoneOther.SetActive(true);
                if (XDebug.Verify((library = battlematZoneOther.GetComponentInChildrenCreateProxies<Library>()) != null))
                {
                    ((MonoBehaviour)library).gameObject.SetActive(true);
                    links.Add(library.gameObject);
                    library.Init(this, libraryIid, cardsInLibrary);
                }

                if (XDebug.Verify((graveyard = battlematZoneOther.GetComponentInChildrenCreateProxies<Graveyard>()) != null))
                {
                    ((MonoBehaviour)graveyard).gameObject.SetActive(true);
                    links.Add(graveyard.gameObject);
                    graveyard.Init(this, graveyardIid);
                }
            }

            // Path and power objects are found, activated and linked here but not initialized.
            if (XDebug.Verify(pathZoneOther != null))
            {
                pathZoneOther.SetActive(true);
                if (XDebug.Verify((path = pathZoneOther.GetComponentInChildrenCreateProxies<PathObject>()) != null))
                {
                    ((MonoBehaviour)path).gameObject.SetActive(true);
                    links.Add(path.gameObject);
                }
            }

            if (XDebug.Verify(powerZoneOther != null))
            {                
                powerZoneOther.SetActive(true);
                if (XDebug.Verify((power = powerZoneOther.GetComponentInChildrenCreateProxies<PowerObject>()) != null))
                {
                    ((MonoBehaviour)power).gameObject.SetActive(true);
                    links.Add(power.gameObject);
                }
            }
            // Camera-target anchors are looked up first, so they take priority over same-named
            // children of the world target zone.
            if (cameraTargetZone != null)
            {
                cameraTargetZone.SetActive(true);
                drawTarget = cameraTargetZone.transform.Find("DrawTarget");
                InitialDrawTarget = cameraTargetZone.transform.Find("InitialDrawTarget");
                drawRevealTarget = cameraTargetZone.transform.Find("DrawRevealTarget");
                burnTarget = findChild<CardTarget>(cameraTargetZone, "BurnTarget");
                castTarget = findChild<CardTarget>(cameraTargetZone, "CastTarget");
                sideTarget = cameraTargetZone.transform.Find("SideTarget");
                sideCenterTarget = cameraTargetZone.transform.Find("SideCenterTarget");
                banishTarget = cameraTargetZone.transform.Find("BanishTarget");
                banishLibraryCardTarget = cameraTargetZone.transform.Find("BanishLibraryCardTarget");
                addToHandTarget = cameraTargetZone.transform.Find("AddToHandTarget");
                depletionTarget = cameraTargetZone.transform.Find("DepletionTarget");
            }

            // Fills only the anchors still null after the camera zone. The world zone is activated
            // whenever it is assigned, even when it supplies nothing.
            if (worldTargetZone != null)
            {
                worldTargetZone.SetActive(true);
                drawTarget = drawTarget != null ? drawTarget : worldTargetZone.transform.Find("DrawTarget");
                InitialDrawTarget = InitialDrawTarget != null ? InitialDrawTarget : worldTargetZone.transform.Find("InitialDrawTarget");
                drawRevealTarget = drawRevealTarget != null ? drawRevealTarget : worldTargetZone.transform.Find("DrawRevealTarget");
                burnTarget = burnTarget != null ? burnTarget : findChild<CardTarget>(worldTargetZone, "BurnTarget");
                castTarget = castTarget != null ? castTarget : findChild<CardTarget>(worldTargetZone, "CastTarget");
                sideTarget = sideTarget != null ? sideTarget : worldTargetZone.transform.Find("SideTarget");
                sideCenterTarget = sideCenterTarget != null ? sideCenterTarget : worldTargetZone.transform.Find("SideCenterTarget");
                banishTarget = banishTarget != null ? banishTarget : worldTargetZone.transform.Find("BanishTarget");
                banishLibraryCardTarget = banishLibraryCardTarget != null ? banishLibraryCardTarget : worldTargetZone.transform.Find("BanishLibraryCardTarget");
                addToHandTarget = addToHandTarget != null ? addToHandTarget : worldTargetZone.transform.Find("AddToHandTarget");
                depletionTarget = depletionTarget != null ? depletionTarget : worldTargetZone.transform.Find("DepletionTarget");
            }

            // The end-turn zone is optional. When present, the decision timer is found under the
            // button itself.
            if (endTurnButtonZone != null)
            {
                if (XDebug.Verify((endTurnButton = endTurnButtonZone.GetComponentInChildrenCreateProxies<EndTurnButton>()) != null))
                {
                    endTurnButtonZone.SetActive(true);
                    endTurnButton.gameObject.SetActive(true);
                    endTurnButton.Init(this);
                    decisionTimer = endTurnButton.gameObject.GetComponentInChildrenCreateProxies<GameTimer>();
                }
            }

            // These results are not acted on: Init continues whatever they return, so a missing
            // anchor surfaces later when it is used.
            XDebug.Verify(drawTarget != null);
            XDebug.Verify(drawRevealTarget != null);
            XDebug.Verify(burnTarget != null);
            XDebug.Verify(sideTarget != null);
            XDebug.Verify(sideCenterTarget != null);
            XDebug.Verify(banishTarget != null);
            XDebug.Verify(banishLibraryCardTarget != null);
            XDebug.Verify(addToHandTarget != null);
            XDebug.Verify(depletionTarget != null);

            // Init is called only when the shield target is assigned; the drag methods below do
            // not check it again.
            if (XDebug.Verify(PlayerShieldTarget != null))
            {
                PlayerShieldTarget.Init();
            }

            // Blocking is looked up only in a valid, live game with the social manager already
            // created, keyed by the setup's account ID. Otherwise the emote control starts
            // unblocked.
            if (XDebug.Verify(EmoteControl != null))
            {
                bool blocked = false;
                if (GameController.IsGameValid && SceneSingleton<GameController>.Instance.IsLive && GlobalSingleton<ClientSocialManager>.IsInstantiated)
                    blocked = GlobalSingleton<ClientSocialManager>.Instance.IsBlocking(setupData.id);
                EmoteControl.Init(this, blocked);
            }

            if(handLabel != null)
            {
                handLabel.Init(this);
            }

            // Optional AI component on the same object. It is initialized last, after every zone
            // is set up.
            AI = this.GetComponent<AI>();
            if (AI != null)
                AI.Init();
        }

        /// <summary>
        /// Resolves name as a path under parent through Transform.Find, then returns the first T on
        /// that child or its descendants. Returns null when the parent or the named child is
        /// missing.
        /// </summary>
        T findChild<T>(GameObject parent, string name) where T : class
        {
            if (parent == null)
            {
                return null;
            }

            Transform childTransform = parent.transform.Find(name);
            if (childTransform == null)
            {
                return null;
            }

            return childTransform.GetComponentInChildren<T>();
        }

        /// <summary>
        /// Unity calls this when the component or its object is disabled. It turns off both
        /// variants of every zone, plus the shared health zone, no matter which variant Init chose.
        /// </summary>
        public void OnDisable()
        {
            // disable zones so the player stops showing up in places
            if (portraitZone != null)
                portraitZone.SetActive(false);
            if (portraitZone2v2 != null)
                portraitZone2v2.SetActive(false);
            if (battlematZone != null)
                battlematZone.SetActive(false);
            if (battlematZone2v2 != null)
                battlematZone2v2.SetActive(false);
            if (handZone != null)
                handZone.SetActive(false);
            if (handZone2v2 != null)
                handZone2v2.SetActive(false);
            if (manaBarZone != null)
                manaBarZone.SetActive(false);
            if (manaBarZone2v2 != null)
                manaBarZone2v2.SetActive(false);
            if (pathZone != null)
                pathZone.SetActive(false);
            if (pathZone2v2 != null)
                pathZone2v2.SetActive(false);
            if (powerZone != null)
                powerZone.SetActive(false);
            if (powerZone2v2 != null)
                powerZone2v2.SetActive(false);
            if (cameraTargetZone1v1 != null)
                cameraTargetZone1v1.SetActive(false);
            if (cameraTargetZone2v2 != null)
                cameraTargetZone2v2.SetActive(false);
            if (worldTargetZone1v1 != null)
                worldTargetZone1v1.SetActive(false);
            if (worldTargetZone2v2 != null)
                worldTargetZone2v2.SetActive(false);
            if (endTurnButtonZone1v1 != null)
                endTurnButtonZone1v1.SetActive(false);
            if (endTurnButtonZone2v2 != null)
                endTurnButtonZone2v2.SetActive(false);
            if (sharedHealthIndicatorZone != null)
                sharedHealthIndicatorZone.SetActive(false);
        }

        
        /// <summary>
        /// Checks in order: game state exists, game has started, recorder is live, and the player
        /// is local and not AI. Unlike IsUiVisible it returns false during replays.
        /// </summary>
        public bool IsUiEnabled
        {
            get
            {
                if (SceneSingleton<GameController>.Instance.SGame == null)
                {
                    return false;
                }

                // UI is not used if game is not started
                if (!SceneSingleton<GameController>.Instance.IsGameStarted)
                {
                    return false;
                }

                // UI is not used if the game is not live
                if (!GameRecorder.IsLive)
                {
                    return false;
                }

                // UI is not used if the player is not local or is an Ai
                if (IsLocal == false || IsAi == true)
                {
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Same checks as IsUiEnabled, except that once the game has started a replay returns true
        /// before the live and local checks run.
        /// </summary>
        public bool IsUiVisible
        {
            get
            {
                if (SceneSingleton<GameController>.Instance.SGame == null)
                {
                    return false;
                }

                // UI is not used if game is not started
                if (!SceneSingleton<GameController>.Instance.IsGameStarted)
                {
                    return false;
                }

                if (GameRecorder.IsReplay)
                {
                    return true;
                }

                // UI is not used if the game is not live
                if (!GameRecorder.IsLive)
                {
                    return false;
                }

                // UI is not used if the player is not local or is an Ai
                if (IsLocal == false || IsAi == true)
                {
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// SGame maps each player index to a primary index for shared health. Reads and writes go
        /// to that player's private field. Example: if GetPrimaryPlayerIndex(3) returns 1, setting
        /// player 3's health to 20 writes player 1's field, and both then read 20.
        /// </summary>
        public int CurHealth
        {
            get
            {
                var sgame = SceneSingleton<GameController>.Instance.SGame;
                var master = sgame.GetPrimaryPlayerIndex(Index);
                if (master == Index)
                {
                    return curHealth;
                }
                else
                {
                    // The primary player's object must already exist, because its private field is
                    // reached directly.
                    return GameController.GetPlayer(master).curHealth;
                }
            }
            set
            {
                var sgame = SceneSingleton<GameController>.Instance.SGame;
                var master = sgame.GetPrimaryPlayerIndex(Index);
                if (master == Index)
                {
                    curHealth = value;
                }
                else
                {
                    GameController.GetPlayer(master).curHealth = value;
                }
            }
        }

        /// <summary>
        /// Returns null for any index IsValidIdx rejects instead of throwing.
        /// </summary>
        public PlayerModifier GetPlayerModifier(int index)
        {
            return PlayerModifiers.IsValidIdx(index) ? PlayerModifiers[index] : null;
        }

        public PlayerModifierSlot GetPlayerModifierSlot(int index)
        {
            return PlayerModifierSlots.IsValidIdx(index) ? PlayerModifierSlots[index] : null;
        }
        
        /// <summary>
        /// With both IIDs valid, it instantiates a new PlayerModifier on top of the slot's stack.
        /// The previous top becomes the new one's SubEntity and is hidden beneath it, and the
        /// parent card is tracked as in play. With either IID invalid it clears the slot, which it
        /// expects to be empty already. Returns the new modifier, or null when none was made.
        /// </summary>
        public PlayerModifier SetPlayerModifier(IID iid, IID scardIid, int index, bool isPresenting = false)
        {
            PlayerModifier playerModifier = null;
            if (XDebug.Verify(PlayerModifiers != null &&
                              PlayerModifierSlots != null &&
                              PlayerModifiers.IsValidIdx(index) &&
                              PlayerModifierSlots.IsValidIdx(index)))
            {
                var slot = PlayerModifierSlots[index];
                var oldPlayerModifier = PlayerModifiers[index];

                if (scardIid.IsValid && iid.IsValid)
                {
                    // The parent card must already be registered under scardIid; if not, nothing
                    // is created and null is returned.
                    var playerModifierParentCard = SceneSingleton<GameController>.Instance.GetObject<BaseCard>(scardIid);

                    if (XDebug.Verify(playerModifierParentCard != null))
                    {
                        // attach a PlayerModifier to the slot
                        playerModifier = Instantiate(GlobalSingleton<GameDatabase>.Instance.prefabs.PlayerModifier,
                            slot.transform, false);
                        playerModifier.Init(this, iid, playerModifierParentCard, PlayerModifierSlots[index], index, isPresenting);
                        // Clearing the entry first lets the overload below pass its rule that a
                        // modifier only goes into an empty entry. The old top stays reachable
                        // through SubEntity.
                        PlayerModifiers[index] = null; // so that it isn't added to the wrong slot
                        playerModifier.SubEntity = oldPlayerModifier;
                        // The overload reparents the new modifier as first sibling, sets its
                        // Player and Index, shows the slot and updates its stack count.
                        SetPlayerModifier(playerModifier, index);

                        // The old top stays under the same slot, reset to local origin and unit
                        // scale, moved to last sibling and deactivated, so only the new top is
                        // visible.
                        if (oldPlayerModifier != null && oldPlayerModifier.ExistsInScene())
                        {
                            oldPlayerModifier.Index = slot.SlotIndex;
                            oldPlayerModifier.transform.SetParent(slot.transform, false);
                            oldPlayerModifier.transform.localPosition = Vector3.zero;
                            oldPlayerModifier.transform.localScale = Vector3.one;
                            oldPlayerModifier.transform.SetAsLastSibling();
                            oldPlayerModifier.SetActive(false);
                        }

                        // track the card
                        var card = playerModifierParentCard as Card;
                        // Parents that are not a Card are tracked as Unburnable.
                        BurnState burnState = BurnState.Unburnable;
                        if (card != null)
                        {
                            burnState = card.BurnState;
                        }

                        // The card's owner and this player, who holds the slot, are passed
                        // separately. The reveal mask is the all-players one, and the zone is
                        // InPlay.
                        GameController.TrackCard(playerModifierParentCard.OwnerIndex,
                            Index,
                            scardIid,
                            playerModifierParentCard.CardGuid,
                            burnState,
                            playerModifierParentCard.CardFlags,
                            SceneSingleton<GameController>.Instance.SGame.AllPlayersRevealedFlags,
                            CardTracker.TrackedZone.InPlay);
                    }
                }
                else
                {
                    // remove PlayerModifier card
                    XDebug.Verify(oldPlayerModifier == null);
                    SetPlayerModifier(null, index);
                }            
            }

            return playerModifier;
        }

        /// <summary>
        /// Low-level write of one stack top: stores the modifier, or null, in the array and the
        /// slot, then shows and reparents it or hides the slot. Putting a non-null modifier over a
        /// non-null entry fails verification, so stacking goes through the IID overload.
        /// </summary>
        public void SetPlayerModifier(PlayerModifier playerModifier, int index)
        {
            if (XDebug.Verify(PlayerModifierSlots.IsValidIdx(index)) &&
                XDebug.Verify(PlayerModifiers.IsValidIdx(index)))
            {
                if(XDebug.Verify(PlayerModifiers[index] == null || playerModifier == null))
                {
                    var slot = PlayerModifierSlots[index];
                    PlayerModifiers[index] = playerModifier;
                    slot.SetPlayerModifier(playerModifier);

                    if (playerModifier != null)
                    {
                        playerModifier.transform.SetParent(slot.transform, false);
                        // First sibling keeps the top ahead of the hidden older entries, which the
                        // IID overload moves to last sibling.
                        playerModifier.transform.SetAsFirstSibling();
                        playerModifier.Player = this;
                        // Index is set to the array position so the modifier knows its slot
                        // position after being placed.
                        playerModifier.Index = index;
                        slot.Show();
                        playerModifier.UpdateStackCount();
                    }
                    else
                    {
                        slot.Hide();
                    }
                }
            }
        }

        /// <summary>
        /// Walks the stack from the slot's top through SubEntity links. On success parent is the
        /// entry just above the target, or null when the target is the top. Example: for stack
        /// A→B→C, searching for C returns true with parent B.
        /// </summary>
        bool findPlayerModifier(PlayerModifier playerModifier, int slotIndex, out PlayerModifier parent)
        {
            parent = null;
            PlayerModifier queryPlayerModifier = PlayerModifiers[slotIndex];
            while (queryPlayerModifier != null)
            {
                if (queryPlayerModifier == playerModifier)
                {
                    return true;
                }
                else
                {
                    parent = queryPlayerModifier;
                    // The as cast ends the walk when a SubEntity is not a PlayerModifier.
                    queryPlayerModifier = queryPlayerModifier.SubEntity as PlayerModifier;
                }
            }

            return false;
        }

        /// <summary>
        /// When we remove a PlayerModifier, we need to walk the list to find it and re-link
        /// the remaining entries of the slot
        /// </summary>
        public bool RemovePlayerModifier(PlayerModifier playerModifier)
        {
            if (playerModifier == null)
            {
                return false;
            }

            // The stack to search comes from the modifier's Slot, not its Index field.
            int i = playerModifier.Slot.SlotIndex;
            if (!XDebug.Verify(PlayerModifiers.IsValidIdx(i)))
            {
                return false;
            }

            // Selection and tooltip are cleared before the entry is unlinked, so neither is left
            // pointing at it.
            SelectionController.AllPlayersUnselect(playerModifier);
            playerModifier.ShowCardTooltip(false, false);
            PlayerModifier parent = null;

            // walk the list
            if (!XDebug.Verify(findPlayerModifier(playerModifier, i, out parent)))
            {
                return false;
            }
                    
            // The top does not change, so only its stack count needs refreshing. The removed entry
            // keeps its own SubEntity link.
            if (parent != null)
            {
                parent.SubEntity = playerModifier.SubEntity; // pop it from the list
                
                PlayerModifiers[i].UpdateStackCount();
            }
            else
            {
                // Update the top
                var queryPlayerModifier = playerModifier.SubEntity as PlayerModifier;
                // The next entry becomes the top and is reactivated, since entries below the top
                // were deactivated when covered. An emptied slot is hidden. This path does not
                // reparent or reorder siblings.
                PlayerModifiers[i] = queryPlayerModifier;
                PlayerModifierSlots[i].SetPlayerModifier(queryPlayerModifier);
                if (queryPlayerModifier != null)
                {
                    queryPlayerModifier.SetActive(true);
                    queryPlayerModifier.UpdateStackCount();
                }
                else
                {
                    PlayerModifierSlots[i].Hide();
                }
            }

            return true;
        }

        /// <summary>
        /// Unlinks first and stops if that fails. The card's IID and object are queued for
        /// destruction when destroyCard is set, then the modifier's own.
        /// </summary>
        public bool DestroyPlayerModifier(PlayerModifier playerModifier, bool destroyCard = false)
        {
            if (playerModifier == null)
            {
                return false;
            }

            if (!RemovePlayerModifier(playerModifier))
            {
                return false;
            }
            
            if (destroyCard && playerModifier.Card != null)
            {
                SceneSingleton<GameController>.Instance.PendingDestruction.Add(playerModifier.Card.Iid);
                SceneSingleton<GameController>.Instance.ScheduleForDestruction(playerModifier.Card.gameObject);
            }

            SceneSingleton<GameController>.Instance.PendingDestruction.Add(playerModifier.Iid);
            SceneSingleton<GameController>.Instance.ScheduleForDestruction(playerModifier.gameObject);

            return true;
        }

        /// <summary>
        /// Compacts the stack tops toward index 0 and keeps their order: each empty entry g takes
        /// the next filled entry h. Example: [A, null, null, B, C] becomes [A, B, C, null, null],
        /// with g=1 taking B from 3 and g=2 taking C from 4.
        /// </summary>
        public void ShiftPlayerModifiers()
        {
            // the first open slot is a good place to insert a card
            HashSet<int> hideSlots = new HashSet<int>();
            for (int g = 0; g < PlayerModifiers.Length; ++g)
            {
                if(PlayerModifiers[g] != null)
                {
                    continue;
                }
                
                // find the first full slot
                int h = g + 1;
                for (; h < PlayerModifiers.Length; h++)
                {
                    if (PlayerModifiers[h] != null)
                    {
                        break;
                    }
                }
                if (h >= PlayerModifiers.Length)
                {
                    // no more cards
                    break;
                }

                // move the card
                var playerModifier = PlayerModifiers[h];
                if(!XDebug.Verify(playerModifier != null))
                {
                    break;
                }
                
                SelectionController.AllPlayersUnselect(playerModifier);
                playerModifier.ShowCardTooltip(false, false);
                // Only the top entry moves, carrying its SubEntity chain with it. This method does
                // not reparent the moved object or update its Index field.
                PlayerModifiers[h] = null;
                PlayerModifierSlots[h].SetPlayerModifier(null);
                // Emptied slots are collected and hidden after the loop, because a slot emptied in
                // one step can be refilled in a later one; Remove(g) handles that case.
                hideSlots.Add(h);
                PlayerModifiers[g] = playerModifier;
                PlayerModifierSlots[g].SetPlayerModifier(playerModifier);
                PlayerModifierSlots[g].Show();
                hideSlots.Remove(g);
            }
            foreach(var h in hideSlots)
            {
                PlayerModifierSlots[h].Hide();
            }
        }

        /// <summary>
        /// Overwrites the abilities from source, then passes the value read just before the
        /// overwrite to OnAddOrRemoveAbilities for comparison.
        /// </summary>
        public void OverwriteAbilities(SAbilities source)
        {
            var oldAbilities = abilities;
            abilities.Overwrite(source);
            OnAddOrRemoveAbilities(oldAbilities);
        }
        
        /// <summary>
        /// Only the hand-revealed effect is compared. When it flips, hand cards are repositioned,
        /// so Hand must be set here.
        /// </summary>
        void OnAddOrRemoveAbilities(SAbilities oldAbilities)
        {
            var effectFlags = oldAbilities.GetEffectFlags(MTSingleton<CardDatabase>.Instance.PlayerCardData);

            // if there's a change in revealed hand status, re-adjust cards
            if (effectFlags.HasFlags(CardEffectFlag.HandRevealed) != IsHandRevealed)
                Hand.AdjustCardPositions(false);
        }

        /// <summary>
        /// revealed is a per-player bitmask. Spectators see an item only when every player's bit is
        /// set, replays see everything, and a normal client asks SPlayer about the local player's
        /// bit. Without SGame, the all-players mask comes from the setup's player count, or is all
        /// bits when the setup is missing.
        /// </summary>
        public static bool IsRevealedToLocalPlayer(uint revealed)
        {
            // Tutorial hinting can cause the GameController to not be instantiated. In this case,
            // we will return true in all cases.
            if (!GameController.IsInstantiated ||
                GameController.Instance.Players.Count == 0)
            {
                return true;
            }

            if (GameController.Instance.IsSpectator)
            {
                uint allRevealedMask;
                var sgame = GameController.Instance.SGame;
                if (sgame != null)
                {
                    allRevealedMask = sgame.AllPlayersRevealedFlags;
                }
                else
                {
                    var gameSetup = GameController.Instance.GameSetup;
                    if (XDebug.Verify(gameSetup != null) && XDebug.Verify(gameSetup.players != null))
                        allRevealedMask = SGame.CalculateAllPlayersRevealedFlags(gameSetup.players.Count);
                    else
                        allRevealedMask = ~0U;
                }
                // Example: if the all-players mask were 0b1111, a revealed value of 0b1011 stays
                // hidden from a spectator, while 0b1111 is shown.
                return (revealed & allRevealedMask) == allRevealedMask;
            }

            if (GameController.Instance.IsReplay)
            {
                return true;
            }

            var player = GameController.Instance.LocalPlayer;
            if (player == null)
            {
                // No local player means nothing is revealed through this path, the opposite of the
                // tutorial case above.
                return false;
            }

            return SPlayer.IsRevealed(revealed, player.Index);
        }

        /// <summary>
        /// True when the stealth reveal mask passes for the local player, or when the ability's
        /// data carries the Stealth effect flag.
        /// </summary>
        public static bool IsAbilityRevealedToLocalPlayer(SCardAbility ability)
        {
            return IsRevealedToLocalPlayer(ability.revealedStealth)
                   || ability.Data.effectFlags.HasFlags(CardEffectFlag.Stealth);
        }


        /// <summary>
        /// health is the new absolute value; healthDelta only drives the effects. The old value is
        /// read through CurHealth, so shared health compares correctly. Slow motion starts only
        /// when damage takes the player from alive to at most zero while SGame already reports game
        /// over.
        /// </summary>
        public void ModifyHealth(int health, int healthDelta)
        {
            int oldHealth = CurHealth;

            CurHealth = health;
            if (XDebug.Verify(Portrait != null))
            {
                Portrait.ShowDamageEffect(health, healthDelta);

                if (healthDelta < 0)
                {
                    Portrait.ShowHitFx();
                }

                if (health <= 0 && healthDelta < 0 && oldHealth > 0 && SceneSingleton<GameController>.Instance.SGame.IsGameOver)
                {
                    SceneSingleton<GameController>.Instance.BeginSloMo();
                }
            }
        }

        /// <summary>
        /// Gathers abilities whose tags contain the CantTakePlayerDamageBelowOne tag name. Returns
        /// null rather than an empty list when none match, which
        /// PresentSavedByCantTakeDamageBelowOne accepts.
        /// </summary>
        public static List<SCardAbility> CaptureSavedByCantTakeDamageBelowOne(SPlayer splayer)
        {
            var tagName = EnumUtil.GetName(CardEffect.InternalTags.CantTakePlayerDamageBelowOne);
            var abilities = new List<SCardAbility>();
            foreach (var ability in splayer.Abilities.GetAbilities(splayer.CardData))
            {
                if (ability.Data.abilityTags != null)
                {
                    if (ability.Data.abilityTags.Contains(tagName))
                    {
                        abilities.Add(ability);
                    }
                }
            }

            return abilities.Count > 0 ? abilities : null;
        }

        /// <summary>
        /// Plays each effect's VFX for every saving ability, from the ability's source entity to
        /// this player. It falls back to this player as the source when the source entity is not
        /// found.
        /// </summary>
        public void PresentSavedByCantTakeDamageBelowOne(List<SCardAbility> savingAbilities)
        {
            if (savingAbilities != null)
            {
                // Trigger canned vfx at the player
                foreach(var savingAbility in savingAbilities)
                {
                    var source = SceneSingleton<GameController>.Instance.TryGetObject<Entity>(savingAbility.Source) ?? this;
                    foreach (var effect in savingAbility.Data.effects)
                    {
                        if (!string.IsNullOrEmpty(effect.effectVfx))
                        {
                            FxRoot.PlayFromResource(effect.effectVfx, new FxParams(source, this));
                        }
                    }
                }
            }
        }
        
        public void PresentDefyDeath()
        {
        }

        /// <summary>
        /// Runs in this order: burn buttons update, the card is prepared and leaves the hand, the
        /// mana bar reacts, a hand selection delay starts, the card burns, and action indicators
        /// refresh last.
        /// </summary>
        public void Burn(Card card, bool isCardEphemeral)
        {
            // Remove the burned card from hand.
            if (XDebug.Verify(Hand != null))
            {
                Hand.UpdateBurnButtons();
                card.PrepareToCastOrBurn();
                Hand.Remove(card);
            }

            // update ManaBar
            ManaBar.OnBurned(card);

            // start timer
            Hand.SetSelectionDelay(GameDatabase.UiData.HandSelectionDelayAfterAction);

            card.Burn(isCardEphemeral);

            SceneSingleton<GameController>.Instance.UpdateActionIndicators();
        }

        /// <summary>
        /// Updates only the mana bar display and leaves the stored arrays alone, unlike UpdateMana.
        /// ManaBar.UpdateMana takes gems first, then mana, then temporary mana.
        /// </summary>
        public void ShowPredictiveManaUpdate(ManaBarBase.RefreshCause refreshCause, int[] mana, int[] manaTemporary, int[] manaGems)
        {
            if (ManaBar != null)
                ManaBar.UpdateMana(refreshCause, manaGems, mana, manaTemporary);
        }
        
        /// <summary>
        /// Lengths must match the arrays Init created. The caller's arrays are then stored by
        /// reference; manaTemporary is stored even if null. UpdateOnManaChanged refreshes
        /// everything that depends on mana.
        /// </summary>
        public void UpdateMana(ManaBarBase.RefreshCause refreshCause, int[] mana, int[] manaTemporary, int[] manaGems)
        {
            if (!XDebug.Verify(mana.Length == this.mana.Length))
            {
                return;
            }

            if (!XDebug.Verify(manaGems.Length == this.manaGems.Length))
            {
                return;
            }

            if (mana != null)
                this.mana = mana;
            this.manaTemporary = manaTemporary;
            if (manaGems != null)
                this.manaGems = manaGems;
            UpdateOnManaChanged(refreshCause);
        }

        /// <summary>
        /// Like UpdateMana, but the gems are left unchanged and the refresh cause is PayCost.
        /// </summary>
        public void PayManaCost(int[] mana, int[] manaTemporary)
        {
            if (!XDebug.Verify(mana.Length == this.mana.Length))
            {
                return;
            }

            this.mana = mana;
            this.manaTemporary = manaTemporary;
            UpdateOnManaChanged(ManaBarBase.RefreshCause.PayCost);
        }

        /// <summary>
        /// Mana affects which actions are affordable. Creature, modifier and power indicators
        /// update first, then RefreshDisplay redoes hand highlights and card text.
        /// </summary>
        void UpdateOnManaChanged(ManaBarBase.RefreshCause refreshCause)
        {
            if (ManaBar != null)
            {
                ManaBar.UpdateMana(refreshCause, manaGems, mana, manaTemporary);
            }
            
            UpdateCreatureActionIndicators();
            UpdatePlayerModifierActionIndicators();
            UpdatePowerActionIndicators();
            RefreshDisplay();
        }

        /// <summary>
        /// Each part is skipped when Init did not find it, so this is harmless to call before every
        /// zone exists.
        /// </summary>
        public void RefreshDisplay()
        {
            if (Hand != null)
            {
                Hand.UpdateCastableHighlights();
                Hand.RefreshCardText();
            }

            if (Library != null)
            {
                Library.RefreshCardText();
            }

            if (Graveyard != null)
            {
                Graveyard.RefreshCardText();
            }

            if (Power != null)
            {
                Power.UpdateActionIndicators();
            }

            UpdatePlayerModifierActionIndicators();
        }

        public bool CanAddManaGem
        {
            // Asks SPlayer directly; nothing is cached on this component.
            get { return SceneSingleton<GameController>.Instance.SGame.GetPlayer(Index).CanAddManaGem; }
        }

        /// <summary>
        /// False whenever the burn action is unavailable. Otherwise true when a mana gem can be
        /// added, or when the hand holds a burnable card whose burn type is Clear.
        /// </summary>
        public bool CanBurn
        {
            get
            {
                var player = SceneSingleton<GameController>.Instance.SGame.GetPlayer(Index);
                if (!player.IsBurnActionAvailable)
                    return false;

                // If the player has a revealed mana gem.
                if (player.CanAddManaGem)
                    return true;

                // If the player has at least one basic/converted card.
                foreach (var card in player.hand)
                {
                    if (card.IsBurnable && card.CardData.burn == ManaType.Clear)
                        return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Spectators never pass this check; otherwise a player may see hidden info only from its
        /// own index.
        /// </summary>
        public bool CanSeeHiddenInfoFrom(int index)
        {
            if (GameController.IsInstantiated && GameController.Instance.IsSpectator)
            {
                return false;
            }
            
            return Index == index;
        }

        /// <summary>
        /// Acts only on a local player and only when the value changes. It updates the local flag
        /// and the SPlayer flag together, then sends a settings notification.
        /// </summary>
        public void EnableAiOnLocalPlayer(bool enable)
        {
            if (IsAi != enable && IsLocal)
            {
                IsAi = enable;
                SceneSingleton<GameController>.Instance.SGame.GetPlayer(Index).IsAi = enable;
                SceneSingleton<GameController>.Instance.NotifySettingsChange();
            }
        }

        #region Destroy

        /// <summary>
        /// Undoes the AddEntity call from Init so the controller no longer finds this player by
        /// Iid.
        /// </summary>
        void OnDestroy()
        {
            GameController.RemoveEntity(Iid);
        }

        #endregion
        
        #region MonoBehavior Messages

        public int StartingHandSize { get { return setupData.handsize; } }
        /// <summary>
        /// Counts the visual hand. EndTurnAll uses SGame's hand count instead.
        /// </summary>
        public int HandCount { get { return Hand.Count; } }
        public int HandCountMax { get { return setupData.HandCountMax; } }
        public int PlayerModifiersMax { get { return setupData.PlayerModifiersMax; } }


        /// <summary>
        /// Players start connected, so the first OnConnectionStateChange(false) counts as a real
        /// transition.
        /// </summary>
        void Awake()
        {
            IsConnected = true;
        }

        void Start() { }

        /// <summary>
        /// Repeated states are ignored. The portrait gets the current
        /// DisconnectedGracePeriodRemaining, which is set from outside this class.
        /// </summary>
        public void OnConnectionStateChange(bool isConnected)
        {
            if (IsConnected != isConnected)
            {
                IsConnected = isConnected;
                if (!IsConnected)
                {
                    DisconnectTimestamp = DateTime.UtcNow;
                }

                XDebug.Log("Player: {0} has been {1}.", Name, IsConnected ? "connected" : "disconnected");

                if (Portrait != null)
                    Portrait.ShowDisconnectedEffect(isConnected, DisconnectedGracePeriodRemaining);
            }
        }

        public bool IsInHand(Card card)
        {
            // A negative logical index means the card is not in the hand.
            return Hand.LogicalIndex(card) >= 0;
        }

        public int GetVisualIndexInHand(Card card)
        {
            return Hand.GetVisualIndexInHand(card);
        }

        /// <summary>
        /// Returns the inclusive range of team lane indexes that belong to this player, as SPlayer
        /// defines it.
        /// </summary>
        public void GetLaneIndexes(out int minLane, out int maxLane)
        {
            SceneSingleton<GameController>.Instance.SGame.GetPlayer(Index).GetLaneIndexes(out minLane, out maxLane);
        }

        /// <summary>
        /// index is a team-level lane index. The range check only reports a problem, and the lookup
        /// still runs when index is outside the range.
        /// </summary>
        public Lane GetLaneByIndex(int index)
        {
            if (!XDebug.Verify(Team != null))
            {
                return null;
            }

            int minLane, maxLane;
            GetLaneIndexes(out minLane, out maxLane);
            XDebug.Verify(index >= minLane && index <= maxLane);
            return Team.GetLaneByIndex(index);
        }

        /// <summary>
        /// Lazy: the range and team are read when enumeration starts, not when the property is
        /// read. Example: min 0 and max 2 yield lanes 0, 1 and 2.
        /// </summary>
        public IEnumerable<Lane> Lanes
        {
            get
            {
                int minLane, maxLane;
                GetLaneIndexes(out minLane, out maxLane);
                var team = Team;
                for (var ii = minLane; ii <= maxLane; ++ii)
                {
                    yield return team.GetLaneByIndex(ii);
                }
            }
        }

        /// <summary>
        /// Empty lanes are skipped, so the count can be lower than the number of lanes.
        /// </summary>
        public IEnumerable<Creature> Creatures
        {
            get
            {
                int minLane, maxLane;
                GetLaneIndexes(out minLane, out maxLane);
                for (var ii = minLane; ii <= maxLane; ++ii)
                {
                    var creature = Team.GetCreatureInLaneByIndex(ii);
                    if (creature != null)
                    {
                        yield return creature;
                    }
                }
            }
        }

        public void UpdateCreatureActionIndicators()
        {
            foreach (var creature in Creatures)
                creature.UpdateActionIndicators();
        }

        public void UpdatePlayerModifierActionIndicators()
        {
            foreach (var playerModifier in PlayerModifiers)
            {
                if (playerModifier != null)
                    playerModifier.UpdateActionIndicators();
            }
        }

        public void UpdatePowerActionIndicators()
        {
            if (Power != null)
                Power.UpdateActionIndicators();
        }

        /// <summary>
        /// previousLane keeps the lane before the move. With move false the creature is only
        /// reparented; Unity's SetParent keeps its world position. Unlike the other lane methods,
        /// this one ends with a full controller RefreshDisplay.
        /// </summary>
        public void AddCreatureToLane(Creature creature, Lane lane, int laneLine, bool move = true)
        {
            creature.transform.SetParent(lane.transform);
            creature.previousLane = creature.lane;
            creature.lane = lane;
            creature.UpdatePersistentFx();
            creature.UpdateLaneLine();
            if (move)
            {
                Vector3 position, localScale;
                Quaternion rotation;
                lane.GetCreaturePosition(out position, out rotation, out localScale, laneLine);
                creature.transform.position = position;
                creature.transform.rotation = rotation;
                creature.transform.localScale = localScale;
                // keep these rightside-up
                creature.HealthText.transform.localRotation = Quaternion.identity;
                creature.PowerText.transform.localRotation = Quaternion.identity;
            }
            UpdateCreatureActionIndicators();
            UpdatePlayerModifierActionIndicators();
            SceneSingleton<GameController>.Instance.RefreshDisplay();
        }

        /// <summary>
        /// previousLane changes only when the creature was in a lane. The creature is always
        /// detached from its parent.
        /// </summary>
        public void RemoveCreatureFromLane(Creature creature)
        {
            if (creature.lane != null)
            {
                creature.previousLane = creature.lane;
                creature.lane = null;
                creature.UpdatePersistentFx();
            }
            creature.transform.SetParent(null);
            UpdateCreatureActionIndicators();
            UpdatePlayerModifierActionIndicators();
        }

        /// <summary>
        /// Enchantments always snap to the lane's enchantment position; there is no option to keep
        /// the current one.
        /// </summary>
        public void AddEnchantmentToLane(LaneEnchantment enchantment, Lane lane)
        {
            enchantment.transform.SetParent(lane.transform);
            enchantment.previousLane = enchantment.lane;
            enchantment.lane = lane;
            Vector3 position, localScale;
            Quaternion rotation;
            lane.GetEnchantmentPosition(out position, out rotation, out localScale);
            enchantment.transform.position = position;
            enchantment.transform.rotation = rotation;
            enchantment.transform.localScale = localScale;
            UpdateCreatureActionIndicators();
            UpdatePlayerModifierActionIndicators();
        }

        /// <summary>
        /// previousLane is overwritten even when the enchantment had no lane.
        /// </summary>
        public void RemoveEnchantmentFromLane(LaneEnchantment enchantment)
        {
            enchantment.previousLane = enchantment.lane;
            enchantment.lane = null;
            enchantment.transform.SetParent(null);
            UpdateCreatureActionIndicators();
            UpdatePlayerModifierActionIndicators();
        }

        /// <summary>
        /// Lanes and the shield target are told about the drag before the shield tries to find a
        /// lane through which to attack.
        /// </summary>
        public void OnBeginDragCreature(Creature creature)
        {
            Team.Lanes.OnBeginDragCreature(creature);
            PlayerShieldTarget.OnBeginDragCreature(creature);
            TryEnableAttackPlayerShieldHighlights(creature);
        }

        public void OnDragCreature(Creature creature)
        {
            PlayerShieldTarget.OnDragCreature(creature);
        }

        /// <summary>
        /// Tries the creature's own lane, then the one below it (index - 1), then the one above.
        /// The first through which the creature can attack the player with this Index is stored on
        /// the shield target. Example: in lane 2, reachable only through 3, lanes 2 and 1 fail and
        /// 3 is stored. If none fits, the stored value is left as it was.
        /// </summary>
        public void TryEnableAttackPlayerShieldHighlights(Creature creature)
        {
            if (!TryEnableAttackPlayerShieldHighlights(creature, creature.Lane))
            {
                if (!TryEnableAttackPlayerShieldHighlights(creature, creature.Lane - 1))
                    TryEnableAttackPlayerShieldHighlights(creature, creature.Lane + 1);
            }
        }

        bool TryEnableAttackPlayerShieldHighlights(Creature creature, int lane)
        {
            if (creature.CanAttackPlayerThroughLane(Index, lane))
            {
                PlayerShieldTarget.AttackViaLaneIndex = lane;
                return true;
            }
            return false;
        }

        public void DisableAttackPlayerShieldHighlights()
        {
            // -1 means no lane is stored; highlights are turned off as well.
            PlayerShieldTarget.AttackViaLaneIndex = -1;
            PlayerShieldTarget.ShowTargetingHighlight(false);
            PlayerShieldTarget.ShowTargetedHighlight(false);
        }

        public void OnEndDragCreature(Creature creature)
        {
            Team.Lanes.OnEndDragCreature(creature);
            PlayerShieldTarget.OnEndDragCreature(creature);
            DisableAttackPlayerShieldHighlights();
        }

        public bool TryCreatureActionTargeting(Creature creature)
        {
            // Shield highlights are tried only when the team's lanes accept the targeting.
            if (Team.Lanes.TryCreatureActionTargeting(creature))
            {
                TryEnableAttackPlayerShieldHighlights(creature);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Each keyed card is animated back to the top of its owner's library. The dictionary is
        /// set to null afterward whether or not it existed.
        /// </summary>
        public void TryCleanupLibraryCardTargets()
        {
            if (LibraryCardTargets != null)
            {
                foreach (var card in LibraryCardTargets.Keys)
                {
                    card.Owner.Library.AnimateAddCardTop(card, GameDatabase.UiData.UnzoomTime, true, false);
                }
            }
            LibraryCardTargets = null;
        }

        public void EndCreatureActionTargeting(Creature creature)
        {
            Team.Lanes.EndCreatureActionTargeting(creature);
        }

        public int OnSelectCreature(Creature creature)
        {
            return Team.Lanes.OnSelectCreature(creature);
        }

        public void OnUnselectCreature(Creature creature)
        {
            Team.Lanes.OnUnselectCreature(creature);
        }
        
        /// <summary>
        /// Creates the creature, initializes it for this player's team, places it in the lane and
        /// notifies hints. The new creature is returned to the caller.
        /// </summary>
        public Creature Summon(IID creatureIid, Card card, Lane lane, int laneLine,
            ushort standardActions, ushort moveActions, SCreature.CreatureFlags flags, Creature.PresentationFlag presentationFlags, int attack, int curHealth, int maxHealth)
        {
            XDebug.Log("{0} summon {1}, new iid {2}", 
                this, card.ToString(), creatureIid);

            var creature = Creature.Instantiate();
            if (XDebug.Verify(creature != null && Team != null))
            {
                creature.Init(creatureIid, card, Team.TeamIndex, 
                    standardActions, moveActions, 
                    flags, presentationFlags, attack, curHealth, maxHealth);
                AddCreatureToLane(creature, lane, laneLine);

                // can be summoned into an enchanted lane
                creature.UpdateTargetableIfTargeting();

                GameController.Instance.Hints.OnSummon(this, creature);
            }

            return creature;
        }

        /// <summary>
        /// Instantiates the enchantment prefab, initializes it for this player and lane, starts its
        /// fade-in and notifies hints.
        /// </summary>
        public LaneEnchantment Enchant(IID enchantmentIid, Card card, Lane lane)
        {
            XDebug.Log("{0} enchant lane {1} with {2}, new iid {3}", 
                this, lane.Index, card.ToString(), enchantmentIid);

            LaneEnchantment enchantment = UnityEngine.Object.Instantiate(GlobalSingleton<GameDatabase>.Instance.prefabs.laneEnchantment).GetComponent<LaneEnchantment>();
            enchantment.Init(enchantmentIid, card, this, lane);
            enchantment.StartFadeAnimation(true);

            GameController.Instance.Hints.OnEnchant(this, enchantment);

            return enchantment;
        }

        /// <summary>
        /// Looks up the card's SCard by IID. A card the game state does not know cannot be paid
        /// for.
        /// </summary>
        public bool CanPayCastingCost(Card card)
        {
            SGame sgame = SceneSingleton<GameController>.Instance.SGame;
            SPlayer splayer = sgame.GetPlayer(Index);
            SCard scard = sgame.GetEntity<SCard>(card.Iid);
            if (scard == null)
            {
                return false;
            }
            return splayer.CanPayCastingCost(scard);
        }

        /// <summary>
        /// Steps through mana types from ManaType.Blue while the integer value is below 7,
        /// comparing the card's cost with current plus temporary mana. A Clear shortfall sets
        /// NotEnoughMana, any other NotEnoughGems. Example: a cost of 3 Clear with 2 Clear and no
        /// temporary sets NotEnoughMana.
        /// </summary>
        public ECanPayCastingCost CanPayCastingCostSpecific(Card card)
        {
            SGame sgame = SceneSingleton<GameController>.Instance.SGame;
            SPlayer splayer = sgame.GetPlayer(Index);
            SCard scard = sgame.GetEntity<SCard>(card.Iid);
            if (scard == null)
            {
                return ECanPayCastingCost.UnknownError;
            }
            ECanPayCastingCost result = ECanPayCastingCost.CanCast;
            for (var mana = ManaType.Blue; (int)mana < 7; ++mana)
            {
                int castingCost = scard.GetCastingCost(mana);
                int manaCost = splayer.mana[(int)mana];
                if (splayer.ManaTemporary != null)
                    manaCost += splayer.ManaTemporary[(int)mana];

                if (castingCost > manaCost)
                {
                    result |= (mana == ManaType.Clear) ? ECanPayCastingCost.NotEnoughMana : ECanPayCastingCost.NotEnoughGems;
                }
            }

            return result;
        }
        
        #endregion
        
        #region Combat Preview
        
        /// <summary>
        /// Stealth takes priority and shows the unknown marker. A surviving player shows the signed
        /// change, so 20 to 17 shows -3 and 17 to 20 shows +3, and nothing when unchanged. A dead
        /// result shows the death symbol.
        /// </summary>
        public void ShowCombatPreview(SPlayer before, SPlayer after, bool stealthCreatureExists)
        {
            if (stealthCreatureExists) {
                ShowCombatPreviewText(Localization.Get("CombatPreviewUnknown"));
            } else if (after.IsAlive) {
                var healthDiff = after.CurHealth - before.CurHealth;
                if (healthDiff != 0) {
                    ShowCombatPreviewText((healthDiff > 0) ? "+" + healthDiff : healthDiff.ToString());
                }
            } else {
                ShowCombatPreviewSymbol(GameDatabase.UiData.Death);
            }
        }

        void ShowCombatPreviewSymbol(Material material)
        {
            // Read before anything else. If HideCombatPreview ran earlier in this frame, TryEnable
            // below gets false as its last argument.
            var combatPreviewDisableFrameCached = combatPreviewDisableFrame == Time.frameCount;
            if (combatPreviewSymbol == null)
            {
                combatPreviewSymbol = Instantiate(
                    GlobalSingleton<GameDatabase>.Instance.prefabs.CombatPreviewSymbol, CombatPreviewTarget, false);
            }

            // Follows the portrait: AboveOverlay layer and sorting layer while the portrait is
            // above the overlay, otherwise Default and ScreenCanvas.
            var portraitAboveOverlay = Portrait != null && Portrait.IsAboveOverlay;
            combatPreviewSymbol.gameObject.layer = portraitAboveOverlay ? Layers.AboveOverlay : Layers.Default;
            combatPreviewSymbol.sortingLayerName = portraitAboveOverlay ? "AboveOverlay" : "ScreenCanvas";
            combatPreviewSymbol.material = material;

            LerpToggle.TryEnable(combatPreviewSymbol.GetComponent<LerpToggleMesh>(), true, !combatPreviewDisableFrameCached);
            combatPreviewSymbol.gameObject.SetActive(true);
        }

        void ShowCombatPreviewText(string text)
        {
            var combatPreviewDisableFrameCached = combatPreviewDisableFrame == Time.frameCount;
            if (combatPreviewText == null)
            {
                combatPreviewText = Instantiate(
                        GlobalSingleton<GameDatabase>.Instance.prefabs.CombatPreviewText, CombatPreviewTarget, false);
            }

            combatPreviewText.Text = text;

            // The text is raised by half its computed height, keeping its x and z.
            float height, width;
            combatPreviewText.ComputeTypogenicTextSize(out height, out width);
            combatPreviewText.transform.localPosition = new Vector3(combatPreviewText.transform.localPosition.x,
                    height / 2f, combatPreviewText.transform.localPosition.z);

            var portraitAboveOverlay = Portrait != null && Portrait.IsAboveOverlay;
            combatPreviewText.gameObject.layer = portraitAboveOverlay ? Layers.AboveOverlay : Layers.Default;
            combatPreviewText.gameObject.GetComponent<MeshRenderer>().sortingLayerName = portraitAboveOverlay ? "AboveOverlay" : "ScreenCanvas";
            combatPreviewText.gameObject.SetActive(true);

            LerpToggle.TryEnable(combatPreviewText.GetComponent<LerpToggleTypogenic>(), true, !combatPreviewDisableFrameCached);
        }

        public void HideCombatPreview()
        {
            // Either preview may not exist yet, hence the null-tolerant calls.
            combatPreviewText.SetActiveIfNotNull(false);
            combatPreviewSymbol.SetActiveIfNotNull(false);
            // When the user release the mouse before the delayed combat preview, we disable any
            // subsequent combat preview from happening during the current frame
            combatPreviewDisableFrame = Time.frameCount;
        }
        #endregion

        /// <summary>
        /// Only works for the local player on their turn, and only if no end-turn stage is set yet.
        /// When the turn timer has no more than MinimumDiscardTime left, any stage below Hard
        /// becomes Hard.
        /// </summary>
        public void EndTurn(EndTurnStage stage = EndTurnStage.Ready)
        {
            // Callers may only ask for Ready or a later stage; None is rejected.
            if (!XDebug.Verify(stage >= EndTurnStage.Ready))
            {
                return;
            }

            // Acts only for a local player, in a valid game, on its own turn, and only while no
            // end-turn stage has been set.
            if (!IsLocal
                || !GameController.IsGameValid
                || !SceneSingleton<GameController>.Instance.SGame.IsPlayersTurn(Index)
                || EndTurnStage != EndTurnStage.None)
            {
                return;
            }

            // Example: if MinimumDiscardTime were 5 and 4 seconds remained, a Ready request would
            // become Hard.
            if (stage < EndTurnStage.Hard
                && !(SceneSingleton<GameController>.Instance.GetTurnTimeRemaining() > GameDatabase.UiData.MinimumDiscardTime))
            {
                stage = EndTurnStage.Hard;
            }

            performEndTurn(stage);
        }

        /// <summary>
        /// Counts how many cards exceed the hand limit using SGame's hand count. With no excess, or
        /// too little time left, the turn ends at Hard at once; a human player with excess gets the
        /// discard wheel. Example: 9 cards with a maximum of 7 open a wheel asking for exactly 2.
        /// </summary>
        public void EndTurnAll()
        {
            if (!GameRecorder.IsLive
                || !IsLocal
                || !GameController.IsGameValid
                || !SceneSingleton<GameController>.Instance.SGame.IsPlayersTurn(Index))
            {
                return;
            }

            int discardCount = SceneSingleton<GameController>.Instance.SGame.GetPlayer(Index).HandCount - HandCountMax;
            bool hasTime = SceneSingleton<GameController>.Instance.GetTurnTimeRemaining() > GameDatabase.UiData.MinimumDiscardTime;
            if (discardCount <= 0 || !hasTime)
            {
                performEndTurn(EndTurnStage.Hard);
            }
            else if (!IsAi)
            {
                beginDiscardCardWheel(discardCount);
            }
        }

        /// <summary>
        /// Sets up the wheel to need exactly discardCount selections, since the validator's minimum
        /// and maximum are both discardCount. Custom0 is the confirm button. The front player
        /// controls it while the hand allows interaction, otherwise this player.
        /// </summary>
        void beginDiscardCardWheel(int discardCount)
        {
            // opens the card wheel to select the cards to discard
            var cardWheel = SceneSingleton<GameController>.Instance.CardWheel;

            // An open wheel is not replaced; this turn's discard is simply not started.
            if (!XDebug.Verify(cardWheel != null) || !cardWheel.Inactive)
            {
                XDebug.Log("Abort discard: card wheel is active");
                return;
            }

            cardWheel.Cancel();  // close card wheel if open from previous turn.
            cardWheel.ClearValues();
            cardWheel.ControllingPlayer = Hand.IsInteractionAllowed ? SceneSingleton<GameController>.Instance.FrontPlayer : this;
            cardWheel.ControlFlags = CardWheelControlFlags.Custom0;

            // In four-player games overlay clicks do not close the wheel. Elsewhere an explicit
            // Cancel control is added.
            if (SceneSingleton<GameController>.Instance.IsFourPlayer)
                cardWheel.OverlayClickCancels = false;
            else
                cardWheel.ControlFlags |= CardWheelControlFlags.Cancel;

            // Validator
            var validator = new SelectionCountValidator(cardWheel, discardCount, discardCount);

            // One card uses single targeting with fixed texts. More cards use toggle targeting
            // with a live count on the button.
            if (discardCount == 1)
            {
                cardWheel.TargetingMode = TargetingMode.Single;
                cardWheel.TitleTextLocalized = Localization.Get("MaxHandSizeDiscardCard");
                cardWheel.Custom0Button.Text = Localization.Get("Discard");
            }
            else
            {
                cardWheel.TitleTextLocalized = string.Format(Localization.Get("MaxHandSizeDiscardCards"), discardCount);

                // Button text updater
                EventHandler<CardWheelSelectionChangedArgs> discardButtonUpdater =
                    (System.Object sender, CardWheelSelectionChangedArgs args) =>
                    {
                        cardWheel.Custom0Button.Text = string.Format(Localization.Get("DiscardN"), cardWheel.InternalSelectedCardCount);
                    };

                // Simple quantity constraint multi-target
                cardWheel.TargetingMode = TargetingMode.Toggle;
                cardWheel.TargetsMax = discardCount;
                // Called once directly so the button shows the starting count, then attached to
                // SelectionChanged and removed again when the wheel closes.
                discardButtonUpdater(null, null);
                cardWheel.SelectionChanged += discardButtonUpdater;
                // Returns a localized refusal once the validator is full, and null to allow a
                // card.
                cardWheel.CanTarget = (Card card) =>
                {
                    if (!validator.CanAdd)
                    {
                        return Localization.Get("MaxCardsSelected");
                    }

                    return null;
                };

                cardWheel.OnClose += (System.Object sender, CardWheel.SelectionEventArgs args) =>
                {
                    cardWheel.SelectionChanged -= discardButtonUpdater;
                };
            }

            // The confirm button's validity follows the validator, and the wheel is told whenever
            // that changes.
            cardWheel.IsCustom0Valid = () => { return validator.IsValid; };
            validator.IsValidChanged += (System.Object sender, System.EventArgs args) => { cardWheel.OnCustom0ValidatorChanged(); };

            // onEndDiscardCardWheel will handle the user's decision.
            cardWheel.OnClose += onEndDiscardCardWheel;
            // Added after onEndDiscardCardWheel, so the validator is disposed after the decision
            // is handled.
            cardWheel.OnClose += (System.Object sender, CardWheel.SelectionEventArgs args) =>
            {
                validator.Dispose();
            };

            // The hand is passed as both arguments of Show.
            cardWheel.Show(CardWheelType.EndOfTurnDiscard, Hand, Hand);
        }

        /// <summary>
        /// Only an explicit Cancel while time remains reverts Ready and returns the cards. Any
        /// other close discards whatever is selected and ends the turn at Hard, including overlay
        /// clicks or a cancel after time runs out.
        /// </summary>
        void onEndDiscardCardWheel(object cardWheelUntyped, CardWheel.SelectionEventArgs args)
        {
            var cardWheel = cardWheelUntyped as CardWheel;
            if (!XDebug.Verify(cardWheel != null))
            {
                return;
            }

            if ((args.SelectionControlFlags & CardWheelControlFlags.Cancel) != 0 && SceneSingleton<GameController>.Instance.GetTurnTimeRemaining() > GameDatabase.UiData.MinimumDiscardTime)
            {
                // Specifically the cancel operation (i.e. overlay clicks can also leave the card wheel).
                // Canceling is only allowed before the end of turn discard timer is up.
                // Alternatively we can wait until the timer expires or Custom0/EndTurn is pressed.
                CancelEndTurnReady();
                cardWheel.RemoveAll(CardState.IdleInHand, true);
            }
            else
            {
                // The selection is read before the wheel is cleared below.
                var discardActionTargets = cardWheel.SelectedCards.Cast<IEntity>().ToActionTargetArray();
                var discardAction = GameAction.BuildDiscard(this, discardActionTargets);

                // Remove cards from the card wheel, then discard the selected cards.
                cardWheel.RemoveAll(CardState.IdleInHand, false);
                GamePerformer.Instance.Perform(this, discardAction, isLocalAction: true, isLocalUIAction: true);
                performEndTurn(EndTurnStage.Hard);
            }
        }

        /// <summary>
        /// Only raises the stage: a request at or below the current stage is dropped. So Ready
        /// after Hard does nothing, while Hard after Ready is sent. The local stage is set before
        /// the action is performed.
        /// </summary>
        void performEndTurn(EndTurnStage stage)
        {
            if (!XDebug.Verify(stage >= EndTurnStage.Ready))
            {
                return;
            }

            if (EndTurnStage >= stage)
            {
                return;
            }
            EndTurnStage = stage;

            GamePerformer.Instance.Perform(this, GameAction.BuildEndTurn(this, stage), isLocalAction: true, isLocalUIAction: true);
        }

        /// <summary>
        /// When resuming, the stage comes back from SGame so a turn already ended stays ended. The
        /// turn indicator runs only on the current turn and is not auto-destroyed, so
        /// OnEndPlayPhase can stop it.
        /// </summary>
        public void OnBeginPlayPhase(bool resume)
        {
            // clear flag so the setup-to-main transition doesn't perform endTurn
            EndTurnStage = resume ? SceneSingleton<GameController>.Instance.SGame.GetPlayer(Index).EndTurnStage : EndTurnStage.None;

            if ((TurnIndicatorFx != null) && IsCurrentTurn)
            {
                var param = new FxParams(this);
                param.AutoDestroyOnEnd = false;
                TurnIndicatorFx.StartFx(param);
            }

            UpdatePlayerModifierActionIndicators();
        }

        /// <summary>
        /// Returns the animation time from Graveyard.Add, or 0 without a graveyard. time is passed
        /// through unchanged.
        /// </summary>
        public float AddCardToGraveyard(Card card, bool refreshText = true, float time = -1f)
        {
            if (!XDebug.Verify(Graveyard != null))
            {
                return 0f;
            }

            var animTime = Graveyard.Add(card, time);

            if (refreshText)
                SceneSingleton<GameController>.Instance.RefreshDisplay();

            return animTime;
        }

        /// <summary>
        /// A card being dragged has its drag cancelled first. It is then either banished or
        /// returned to the graveyard after its castable highlight updates.
        /// </summary>
        public void Discard(Card card, bool banish)
        {
            if (!XDebug.Verify(card != null))
            {
                return;
            }

            // Cancel dragging of the card if we are dragging it (opponent or timeout drags)
            if (card.Dragging)
            {
                Hand.CancelDragCard();
            }

            if (banish)
            {
                card.BanishFromGame();
            }
            else
            {
                card.UpdateCastableHighlight();
                AddCardToGraveyard(card);
            }
        }

        /// <summary>
        /// Stops the turn indicator started in OnBeginPlayPhase and refreshes the modifier
        /// indicators for the new phase.
        /// </summary>
        public void OnEndPlayPhase()
        {
            // clear flag so the next play phase starts at 'none'
            EndTurnStage = EndTurnStage.None;

            if (TurnIndicatorFx != null)
            {
                TurnIndicatorFx.StopFx(false);
            }

            UpdatePlayerModifierActionIndicators();
        }

        /// <summary>
        /// When the timer fires it calls onDecisionTimer.
        /// </summary>
        public void SetDecisionTimer(float timerValue)
        {
            if (XDebug.Verify(decisionTimer != null))
            {
                decisionTimer.SetTimer(timerValue, onDecisionTimer);
            }
        }

        /// <summary>
        /// Does nothing unless the game is valid, on and live. For a remote player the callback
        /// does nothing; only the local player sends ForceDecision.
        /// </summary>
        void onDecisionTimer()
        {
            // local players must send the timeout action; their timers are fired locally
            if (!GameController.IsGameValid || !SceneSingleton<GameController>.Instance.SGame.IsGameOn || !GameRecorder.IsLive)
            {
                return;
            }          

            if (IsLocal)
            {
                var sgame = SceneSingleton<GameController>.Instance.SGame;
                var splayer = sgame.GetPlayer(Index);
                GamePerformer.Instance.Perform(this, GameAction.BuildForceDecision(splayer), isLocalAction: true);
            }
        }

        public void CancelDecisionTimer()
        {
            if (XDebug.Verify(decisionTimer != null))
            {
                decisionTimer.CancelTimer();
            }
        }

        #region Emote

        /// <summary>
        /// Uses the computed display time and font size, the configured fade, and white, which the
        /// full overload treats as the default colour.
        /// </summary>
        public void Emote(string emote, Action callback = null)
        {
            var displayTimeSec = CalculateEmoteDisplaySec(emote);
            var fontSize = CalculateEmoteFontSize(emote);
            Emote(emote, displayTimeSec, GameDatabase.UiData.EmoteDisplayFadeSec, fontSize, Color.white, null, callback);
        }

	    /// <summary>
	    /// Display time is at least displayInc per character. For a 20-character emote with
	    /// displayInc 0.1 and displayTime 1, it shows for 2 seconds. Colour comes before font here,
	    /// unlike the full overload.
	    /// </summary>
	    public void Emote(string emote, float displayTime, float displayInc, Color32 color, string font, float fontSize, Action callback = null)
	    {
	    	if (XDebug.Verify(!string.IsNullOrEmpty(emote)))
		    {
			    float finalDisplayTime = Mathf.Max(displayTime, emote.Length*displayInc);
			    Emote(emote, finalDisplayTime, GameDatabase.UiData.EmoteDisplayFadeSec, fontSize, color, font, callback);
		    }
	    }

        /// <summary>
        /// Computes the display time from the text length but takes the font size as given.
        /// </summary>
        public void EmoteSpecificSize(string emote, float fontSize, Action callback = null)
        {
            var displayTimeSec = CalculateEmoteDisplaySec(emote);
            Emote(emote, displayTimeSec, GameDatabase.UiData.EmoteDisplayFadeSec, fontSize, Color.white, null, callback);
        }

        /// <summary>
        /// Takes the display and fade times as given but computes the font size to fit the
        /// viewport.
        /// </summary>
        public void EmoteSpecificTime(string emote, float displaySec, float fadeSec, Action callback = null)
        {
            var fontSize = CalculateEmoteFontSize(emote);
            Emote(emote, displaySec, fadeSec, fontSize, Color.white, null, callback);
        }

	    /// <summary>
	    /// Cancels any running emote animation on both text objects, so a new emote replaces the
	    /// old one. With a font name and an alt panel, the font loads from Fonts/&lt;name&gt; and
	    /// the alt panel's Text is sized to fit. Otherwise the default typogenic text is used.
	    /// </summary>
	    public void Emote(string emote, float displaySec, float fadeSec, float fontSize, Color32 color, string emoteFont = null, Action callback = null ) 
	    {
            AnimPath.Cancel(EmoteText.gameObject, true);
            if (AltEmotePanel != null)
            {
                AnimPath.Cancel(AltEmotePanel.gameObject, true);
            }

            GameObject gameObject     = EmoteText.gameObject;
	        GameObject gObjectToAnimate = gameObject;    

            var normalTypeface = true;

            if (!string.IsNullOrEmpty(emoteFont) && AltEmotePanel != null)
            {
                var fontPath = @"Fonts/" + emoteFont;
                var newFont = GlobalSingleton<AssetBundleLoader>.Instance.Load<Font>(fontPath);
                if (XDebug.Verify(newFont != null, "Unable to load font {0}", emoteFont))
                {
	                var panel    = AltEmotePanel.RectTransform;
	                var newPanel = AltEmotePanel.gameObject.GetComponentInChildren<Text>();                    
                    if (XDebug.Verify(panel != null && newPanel != null))
	                {
		                gameObject      = AltEmotePanel.gameObject;
		                gObjectToAnimate  = newPanel.gameObject;

		                newPanel.font     = newFont;
		                newPanel.fontSize = (int) fontSize;

		                newPanel.text               = emote;
		                // The measured extents are widened by 10 units for the text, and the panel
		                // adds AltEmotePadding on top.
		                Vector2 shiftedTextExtents  = newPanel.GetTextExtents(emote, EmoteControl.AltEmoteExtents) + new Vector3(10, 0);
		                newPanel.rectTransform.sizeDelta = shiftedTextExtents;
		                panel.sizeDelta      = shiftedTextExtents + EmoteControl.AltEmotePadding;

                        normalTypeface = false;
                        AltEmotePanel.Show(false);
                    }
	            }
            }

            gameObject.SetActive(true);

            if (normalTypeface)
            {
                EmoteText.Text = emote;
                EmoteText.Size = fontSize;
            }

            // White stands for the default colour: any other colour passed in overrides the
            // configured emote colour, so plain white cannot be asked for.
            var baseColor = (Color32)GameDatabase.UiData.EmoteTextColor;
            if (color != Color.white)
                baseColor = color;
            var transparentColor = baseColor;
            transparentColor.a = 0;

            var path = new List<AnimPath.Node>();

            // if fade time is shorter than display time, start fading in the color first
            if (fadeSec < displaySec)
                path.Add(new AnimPath.Node(baseColor, gObjectToAnimate.transform.localScale, fadeSec));

            // Example: displaySec 3 and fadeSec 0.5 give nodes with times 0.5, 3.5 and 4.0, the
            // last one fully transparent.
            path.Add(new AnimPath.Node(baseColor, gObjectToAnimate.transform.localScale, displaySec + fadeSec));
            path.Add(new AnimPath.Node(transparentColor, gObjectToAnimate.transform.localScale, displaySec + fadeSec * 2));

            // The finish callback hides the object activated earlier, which is the alt panel when
            // a custom font was used.
            AnimPath.Animate(gObjectToAnimate, path, () =>
            {
                gameObject.SetActive(false);
                if (callback != null)
                    callback();
            });

            gameObject.SetActive(true);
	    }

	    /// <summary>
	    /// Example: with a minimum of 2 and 0.1 seconds per character, 10 characters show for 2
	    /// seconds and 40 for 4.
	    /// </summary>
	    public static float CalculateEmoteDisplaySec(string emote)
	    {
		    // Mathf.Max keeps the display time at least EmoteDisplaySecMinimum, so short emotes show
		    // for that value and long ones show for length times the per-character rate.
		    return Mathf.Max(GameDatabase.UiData.EmoteDisplaySecMinimum, emote.Length * GameDatabase.UiData.EmoteDisplaySecPerCharacter);
	    }

	    /// <summary>
	    /// Measures the emote at the initial font size by writing it into the shared text component
	    /// and then restoring the text and size. It shrinks the size when the text would run past a
	    /// viewport edge for its alignment. Returns 1 when the emote control or text is missing.
	    /// </summary>
	    float CalculateEmoteFontSize(string emote)
	    {
		    if(!XDebug.Verify(EmoteControl != null && EmoteText != null))
		    {
			    return 1;
		    }

		    // Set the emote text and calculate its width
		    var fontSizeCached = EmoteText.Size;
		    var textCached     = EmoteText.Text;

		    EmoteText.Text = emote;
		    EmoteText.Size = EmoteControl.IntialFontSize;
		    EmoteText.ComputeTypogenicTextSize(out _, out var width);

		    // Restore the old emote text
		    EmoteText.Size = fontSizeCached;
		    EmoteText.Text = textCached;

		    // Precalculate out of screen px multiplier
		    var scale  = EmoteControl.IntialFontSize;
		    var camera = Camera.main;
		    var emoteTextViewportPoint     = camera.WorldToViewportPoint(EmoteText.transform.position);

            // Center splits the width evenly between both sides; Left text extends only to the
            // right, Right text only to the left. Example: a multiplier of 0.8 turns an initial
            // size of 10 into 8, while 1 or more leaves it unchanged.
            switch (EmoteText.Alignment)
		    {
				case TTextAlignment.Center:
					var extent = width / 2f;
					var emoteCenterMultiplier = GetEmoteTextSizeMultiplierInViewport(camera, emoteTextViewportPoint.x, extent, extent);
					if (emoteCenterMultiplier < 1f)
					{
						scale *= emoteCenterMultiplier;
					}
					break;
				case TTextAlignment.Left:
					var emoteLeftPixelMultiplier = GetEmoteTextSizeMultiplierInViewport(camera, emoteTextViewportPoint.x, 0f, width);
					if (emoteLeftPixelMultiplier < 1f)
					{
						scale *= emoteLeftPixelMultiplier;
					}
					break;
				case TTextAlignment.Right:
					var emoteRightPixelMultiplier = GetEmoteTextSizeMultiplierInViewport(camera, emoteTextViewportPoint.x, width, 0f);
					if (emoteRightPixelMultiplier < 1f)
					{
						scale *= emoteRightPixelMultiplier;
					}
					break;
				default:
					// do not resize for anything else
					break;
		    }

		    return scale;
	    }

	    /// <summary>
	    /// Projects points leftWidth to the left and rightWidth to the right of the text, scaled by
	    /// lossyScale, into viewport x. For each side, the room left to the edge is divided by that
	    /// side's extent, and the smaller result is returned. Example: text at 0.8 with 0.25 to the
	    /// right gives (1 - 0.8) / 0.25 = 0.8.
	    /// </summary>
	    float GetEmoteTextSizeMultiplierInViewport(Camera camera, float emoteTextViewportPosition, float leftWidth, float rightWidth)
	    {
		    var rightPoint     = Vector3.right * rightWidth;
		    rightPoint.Scale(EmoteText.transform.lossyScale);
		    var rightPointInScreenSpace = camera.WorldToViewportPoint(EmoteText.transform.position + rightPoint);
		    float fullRightScaleMultiplier;
		    var rightStatic = rightPointInScreenSpace.x - emoteTextViewportPosition;
		    if (Mathf.Approximately(rightStatic, 0f))
		    {
			    // A zero extent on a side gives 100, so that side effectively never limits the
			    // size.
			    fullRightScaleMultiplier = 100f;
		    }
		    else
		    {
			    fullRightScaleMultiplier = (1 - emoteTextViewportPosition) / rightStatic;
		    }

		    var leftPoint      = Vector3.left * leftWidth;
		    leftPoint.Scale(EmoteText.transform.lossyScale);
		    var leftStatic     = emoteTextViewportPosition - camera.WorldToViewportPoint(EmoteText.transform.position + leftPoint).x;
		    float fullLeftScaleMultiplier;
            if (Mathf.Approximately(leftStatic, 0f))
		    {
			    fullLeftScaleMultiplier = 100f;
		    }
            else
		    {
			    fullLeftScaleMultiplier = emoteTextViewportPosition / leftStatic;
		    }

		    return Mathf.Min(fullRightScaleMultiplier, fullLeftScaleMultiplier);
	    }
	    #endregion

        /// <summary>
        /// Places the new card at the add-to-hand anchor; only the position and rotation are taken
        /// from it.
        /// </summary>
        public Card InstantiateCardInAir(CardData carddata)
        {
            var card = BrisaTec.Ccg.Card.Instantiate(carddata);
            if (!XDebug.Verify(card != null))
            {
                return null;
            }

            // for LibraryCardTarget only position and rotation are used
            card.transform.position = AddToHandTarget.position;
            card.transform.rotation = AddToHandTarget.rotation;

            return card;
        }

        /// <summary>
        /// Compares with SPlayer in this order: IID, index, setup data reference, health, gem array
        /// lengths, each gem count, the mana sequence, then library, hand and graveyard. Returns
        /// false at the first mismatch.
        /// </summary>
        public bool Validate(SPlayer splayer)
        {
            if (!XDebug.Verify(
                Iid == splayer.Iid,
                $"Game {splayer.SGame.GameSetup.id} Player {splayer.Desc} IID mismatch " +
                $"(Presentation:{Iid}  SGame:{splayer.Iid})"
            ))
            {
                return false;
            }

            if (!XDebug.Verify(
                Index == splayer.Index,
                $"Game {splayer.SGame.GameSetup.id} Player {splayer.Desc} Index mismatch " +
                $"(Presentation:{Index}  SGame:{splayer.Index})"
            ))
            {
                return false;
            }

            if (!XDebug.Verify(
                setupData == splayer.SetupData,
                $"Game {splayer.SGame.GameSetup.id} Player {splayer.Desc} SetupData mismatch"
            ))
            {
                return false;
            }

            if (!XDebug.Verify(
                CurHealth == splayer.CurHealth,
                $"Game {splayer.SGame.GameSetup.id} Player {splayer.Desc} Health mismatch " +
                $"(Presentation:{CurHealth}  SGame:{splayer.CurHealth})"
            ))
            {
                return false;
            }

            if (!XDebug.Verify(
                manaGems.Length == splayer.manaGems.Length,
                $"Game {splayer.SGame.GameSetup.id} Player {splayer.Desc} ManaGems mismatch " +
                $"(presentation: {manaGems.ToDelimitedString()}: SGame: {splayer.manaGems.ToDelimitedString()})"
            ))
            {
                return false;
            }

            for (var i = 0; i < manaGems.Length; ++i)
            {
                // Each gem count here is compared with SPlayer's max mana for that type, not with
                // SPlayer's gem array.
                var maxMana = splayer.GetMaxMana((ManaType) i);

                if (!XDebug.Verify(
                    manaGems[i] == maxMana,
                    $"Game {splayer.SGame.GameSetup.id} Player {splayer.Desc} Color: {(ManaType) i} ManaGems mismatch " +
                    $"(presentation: {manaGems[i]}: SGame: {maxMana})"
                ))
                {
                    return false;
                }
            }
            
            if (!XDebug.Verify(
                mana.SequenceEqual(splayer.mana),
                $"Game {splayer.SGame.GameSetup.id} Player {splayer.Desc} Mana mismatch " +
                $"(presentation: {mana.ToDelimitedString()}, SGame: {splayer.mana.ToDelimitedString()})"
            ))
            {
                return false;
            }
            
            if (!Library.Validate(splayer.SGame, splayer.library))
            {
                return false;
            }

            if (!Hand.Validate(splayer))
            {
                return false;
            }

            if (!Graveyard.Validate(splayer.Graveyard))
            {
                return false;
            }

            return true;
        }
        #endregion
        
        #region Object Overrides
        
        public override string ToString()
        {
            // Falls back to a placeholder name when there is none, for example before Init.
            var name = "UnknownPlayer";
            if (Name != null)
            {
                name = Name;
            }

            return "Player(" + name + ")";
        }
        #endregion

        /// <summary>
        /// True while either the emote list or the portrait's context menu is active; each part is
        /// skipped when missing.
        /// </summary>
        public bool HasActiveContextMenu
        {
            get
            {
                if (EmoteControl != null)
                {
                    if (EmoteControl.EmoteList != null)
                    {
                        if (EmoteControl.EmoteList.gameObject.activeSelf)
                        {
                            return true;
                        }
                    }
                }
                if (Portrait != null)
                {
                    if (Portrait.ContextMenu != null)
                    {
                        if (Portrait.ContextMenu.gameObject.activeSelf)
                        {
                            return true;
                        }
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Works only during this player's turn and only from None or Ready; Hard is kept. Returns
        /// whether the stage was reset.
        /// </summary>
        public bool CancelEndTurnReady()
        {
            if(IsCurrentTurn && EndTurnStage <= EndTurnStage.Ready)
            {
                EndTurnStage = EndTurnStage.None;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Changes only IsLocal. IsAi keeps the value Init derived from the earlier local flag.
        /// </summary>
        public void SetLocal(bool value)
        {
            IsLocal = value;
        }
    }
}
