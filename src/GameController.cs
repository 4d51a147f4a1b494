  /*
   * Runs one combat scene from setup to exit. Start picks one of three paths from
   * CombatSceneParameters: a new game, a replay or spectate session, or a reload of a saved state.
   * Each path maps the setup's seats onto the scene's Player and Team components and builds the
   * game states. The accepted state lives in synchedSgame, and the SGame property hands the UI a
   * preview clone of it, while previousSgame keeps the state it replaced. Every frame, Update
   * checks for a resolution change, eases slow motion, expires the turn timer and reads keyboard
   * and mouse input. The timer subtracts pause spans from the time since the turn began;
   * disconnect, reconnect and off-turn decision events add to those spans, and the end-of-game
   * code tracks play-again votes and daily mission progress as bitmasks and dictionaries.
   */
  using System;
  using System.Collections;
  using System.Collections.Generic;
  using System.Linq;
  using BrisaTec;
  using BrisaTec.Util;
  using BrisaTec.Ccg;
  using Moona;
  using TMPro;
  using UnityEngine;
  using UnityEngine.EventSystems;
  using UnityEngine.UI;

namespace BrisaTec.Ccg {
  /// <summary>
  /// Scene singleton. Most static helpers below check IsInstantiated first and return null, -1 or
  /// false without an instance; ZoomTarget does not check.
  /// </summary>
  public class GameController : SceneSingleton<GameController>, ILinkedChildren {

    #region Inspector Variables

    public GameObject battleMat;
    public Marquee marquee;
    public Marquee ErrorMessage;
    public Transform screenCanvas;

    public Transform MidBoardTarget;
    public ZoomTarget zoomTarget1v1;
    public ZoomTarget zoomTarget2v2;
    public CardTarget summonTarget;
    public CardWheel CardWheel;
    public EscapeMenu EscapeMenu;
    public Canvas FrontPortraitCanvas;
    public Canvas BackPortraitCanvas;
    public float SummonLocalDz;

    public Transform BattleMat;
    public Transform CreatureSpringAnchorParent;
    public Transform CreaturePersistentFxParent;

    public Intro IntroController;
    public StorySequencePlayer StoryController;
    public WinLoseController WinLoseController;
    public Hints Hints;
    public VisualHistory VisualHistory;
    public CardTracker CardTracker;
    public RectTransform LoadInPanelParent;
    public CastingChoicePanel CastingChoicePanel;
    public XPanel MatchIdPanel;
    public Text MatchIdText;
    public ReplayUi ReplayUi;

    public GameObject SocialNotification1v1;
    public GameObject SocialNotification2v2;

    public TextMeshProUGUI YourTurnChangeText;
    public TextMeshProUGUI OpponentsTurnChangeText;
    public Animator TurnChangeAnimator;

    public RectTransform TopBarPanel;
    public GameObject Clock;
    public GameObject BatteryIndicator;
    public RectTransform DeclineActionPanelTarget1v1;
    public RectTransform DeclineActionPanelTarget2v2;

    #endregion

    #region State

    /// <summary>
    /// Both lists are indexed by setup (canonical) seat or team index. connectPlayerAndTeamObjects
    /// fills them and picks the scene component for each entry so that the front player lands on
    /// component 0.
    /// </summary>
    private List<Team> teams = new List<Team>( );
    private List<Player> players = new List<Player>( );

    private bool isActive;
    /// <summary>
    /// Reads false when no instance exists, and the setter does nothing then. ExitGame and the
    /// reconnect-failure exit clear it, and from then on ScheduleForDestruction ignores requests.
    /// </summary>
    public static bool IsActive {
      get { return IsInstantiated && Instance.isActive; }
      set { if( IsInstantiated ) Instance.isActive = value; }
    }

    //indicates whether the game controller has received the game results back from the server
    private bool receivedGameResults;

    /// <summary>
    /// The WinLoseController is notified only on a transition to true and only when it is assigned.
    /// Setting false just records the value.
    /// </summary>
    public bool ReceivedGameResults {
      get { return this.receivedGameResults; }
      set {
        this.receivedGameResults = value;

        if ( this.receivedGameResults && this.WinLoseController != null ) {
          this.WinLoseController.OnGameResultsReceived( );
        }
      }
    }

    /// <summary>
    /// synchedSgame is the accepted state. previewSgame is a clone flagged IsPreview and
    /// IsNonOmniscient, and the SGame property exposes it to the UI. previousSgame is the state
    /// replaced by the last SetNextGameState, and it is null right after initGameState.
    /// </summary>
    [NonSerialized]
    public SGame previousSgame;
    [NonSerialized]
    public SGame synchedSgame;
    [NonSerialized]
    public SGame previewSgame;

    public PlayerSetup FrontPlayerSetup { get { var player = this.FrontPlayer; return player != null ? player.SetupData : null; } }
    
    [NonSerialized]
    public GameHistory History;
    
    [NonSerialized]
    public GameMetrics Metrics;

    //Map guid to preChecksum/postChecksum/intensity, tracked in order to complete daily missions.
    //Only missions whose initial state is incomplete are tracked here.
    private Dictionary<GUID, DailyMissionProgress> DailyMissionsProgress = null;

    public GamePerformer gamePerformer;
    public Rng RandomNumberGenerator;

    /// <summary>
    /// RemoveEntity drops the IID from this set as well as from the lookup.
    /// </summary>
    public HashSet<IID> PendingDestruction = new HashSet<IID>( );
    /// <summary>
    /// Holds at most one persistent fx per key. AddKeyedPersistentFx ignores a key that is already
    /// present until one of the RemoveKeyedPersistentFx overloads stops it.
    /// </summary>
    private Dictionary<string, FxRoot> FxLookup = new Dictionary<string, FxRoot>( );

    /// <summary>
    /// Actions that arrive before startGame are held here. startGame performs them and then sets
    /// the list to null, so any later AddBeforeGameAction fails its Verify and is dropped.
    /// </summary>
    private List<BufferedAction> BeforeGameStartActions = new List<BufferedAction>( );

    /// <summary>
    /// Last seen screen size and camera aspect, seeded in Start. detectResolutionChange compares
    /// against them every frame.
    /// </summary>
    private int resolutionWidth = 0, resolutionHeight = 0;
    private float aspect = 0;

    private Camera mainCamera;
    /// <summary>
    /// Camera.main is cached lazily. Unity's overloaded == also reports a destroyed camera as null,
    /// so a replaced main camera is fetched again.
    /// </summary>
    public Camera MainCamera {
      get {
        if ( this.mainCamera == null ) this.mainCamera = Camera.main;
        return this.mainCamera;
      }
    }

    /// <summary>
    /// disconnectDialog is the id returned by GameDialog.Show, or 0 when no dialog is up. The
    /// coroutine delays the dialog by reconnectDialogDelay seconds.
    /// </summary>
    private int disconnectDialog;
    private Coroutine disconnectDialogCoroutine;
    private const float reconnectDialogDelay = 3.0f;

    #region IEntity Lookup

    /// <summary>
    /// Maps each registered entity's IID to its scene object. AddEntity fills it, RemoveEntity
    /// empties it, and the GetObject, GetEntity and TryGet methods read it.
    /// </summary>
    private Dictionary<IID, IEntity> objectsByIID = new Dictionary<IID, IEntity>( );

    #endregion

    #region Time Scale

    private float timeScale = 1.0f;
    /// <summary>
    /// Each assignment calls ClientController.UpdateTimeScale, so the new value takes effect right
    /// away. updateSloMo drives it.
    /// </summary>
    public float TimeScale {
      get { return this.timeScale; }
      set {
        this.timeScale = value;
        ClientController.UpdateTimeScale( );
      }
    }

    /// <summary>
    /// Objects queued by ScheduleForDestruction wait here until ProcessDestroyQueue destroys them
    /// all.
    /// </summary>
    private Queue<GameObject> destroyQueue = new Queue<GameObject>( );

    #endregion
    /// <summary>
    /// Copied from CombatSceneParameters in Start, before hideReplayUi reads IsReplay.
    /// </summary>
    private ReplayType replayType;

    public bool IsLive { get { return this.replayType == ReplayType.Live; } }
    public bool IsReplay { get { return this.replayType == ReplayType.Replay; } }
    public bool IsSpectator { get { return this.replayType == ReplayType.Spectate; } }
    public bool ShowCastingArrows { get { return true; } }

    #region SlowMo

    private bool beginSloMo;
    private float beginSloMoTime;

    #endregion

    #region Misc

    private HashSet<IID> destroyedEntities = new HashSet<IID>( );

    #endregion

    #region Game Ending

    /// <summary>
    /// Bit ii of playAgain means seat ii wants a rematch. present is set to a mask of every seat at
    /// the end of Start, and EveryonePresent compares against that mask.
    /// </summary>
    private uint playAgain;
    private uint present;

    #endregion

    // For 4 player matches, show/hide the battery indicator
    private bool showBatteryIndicator = false;

    /// <summary>
    /// Backing list for ILinkedChildren.Links.
    /// </summary>
    private readonly List<GameObject> links = new List<GameObject>( );
    public List<GameObject> Links { get { return this.links; } }

    /// <summary>
    /// DateTime.MinValue means no pause span is open. Any other value is the UTC moment the current
    /// disconnect pause or off-turn decision pause began.
    /// </summary>
    private DateTime disconnectedTurnTimerTimestamp = DateTime.MinValue;
    private DateTime turnTimerPausedTimestamp = DateTime.MinValue;

    /// <summary>
    /// Pause time already closed during this turn. setupLocalPlayer seeds these from resume
    /// parameters, updateGameAuxInfo overwrites them from the server, checkTurnTimerPaused adds
    /// closed spans, and OnEndTurn zeroes them.
    /// </summary>
    private TimeSpan disconnectedEndTurnPauseTime;
    private TimeSpan endTurnPauseTime;

    private const string dragGuideLayerName = "DragGuides";
    /// <summary>
    /// -1 is a sentinel until the first drag resolves the mask from the layer name.
    /// </summary>
    private int dragGuideLayerMask = -1;

    /// <summary>
    /// One list of deferred actions per seat. AddPendingInputAction builds the lists lazily, and
    /// EndTurn flushes a seat's list through TriggerAllPendingInputActions.
    /// </summary>
    private List<List<Action>> playerPendingInputActions;
    #endregion

    #region Accessors

    public event EventHandler OnBeginTurnEvent;
    public event EventHandler<BurnEventArgs> OnBurnedEvent;

    public List<Team> Teams { get { return this.teams; } }
    /// <summary>
    /// Resolved through the preview game, so it needs IsGameValid.
    /// </summary>
    public int FrontTeamIdx { get { return this.SGame.GetTeamIndex( FrontPlayerIdx ); } }
    public List<Player> Players { get { return this.players; } }
    public int PlayerCount { get { return this.players.Count; } }

    /// <summary>
    /// Set from CombatSceneParameters.PlayerIndex in connectPlayerAndTeamObjects. BackPlayerIdx is
    /// that seat's opposite according to SGame.GetOppositePlayerIndex.
    /// </summary>
    public int FrontPlayerIdx { get; private set; }
    public Player FrontPlayer { get { return this.players[ FrontPlayerIdx ]; } }
    public int BackPlayerIdx { get; private set; }
    public Player BackPlayer { get { return this.players[ BackPlayerIdx ]; } }

    public uint AllPlayersRevealedFlags { get { return this.SGame.AllPlayersRevealedFlags; } }
    public bool HasTurnBegun { get; private set; }
    public ModalState ModalInputState { get { return ModalStates.Instance.Mode; } }

    /// <summary>
    /// Picks the 2v2 target in four-player games and the 1v1 target otherwise.
    /// </summary>
    public static ZoomTarget ZoomTarget {
      get { return Instance.IsFourPlayer ? Instance.zoomTarget2v2 : Instance.zoomTarget1v1; }
    }

    public SGame PreviousSGame { get { return this.previousSgame; } }
    public SGame SynchedSGame { get { return this.synchedSgame; } }
    /// <summary>
    /// Becomes true once initGameState has created the preview state.
    /// </summary>
    public static bool IsGameValid { get { return IsInstantiated && Instance.previewSgame != null; } }
    public SGame SGame { get { return this.previewSgame; } }
    public GameSetup GameSetup { get; private set; }
    /// <summary>
    /// Reads the synched state, not the preview, so it reflects only accepted game progress.
    /// </summary>
    public bool IsGameStarted { get { return this.synchedSgame != null && this.synchedSgame.IsGameStarted; } }
    public MatchType MatchType { get { return this.previewSgame.GameSetup.MatchType; } }

    public Player CurrentInViewPlayer { get; set; }
    private Rewards Rewards { get; set; }
    public bool IsDecisionPending { get { return this.SGame.IsDecisionPending; } }
    public bool DontExpectResults { get; set; }

    /// <summary>
    /// Both flags come from the seat count implied by MatchType: one seat or fewer is
    /// single-player. IsVsHuman below reads a separate IsMultiplayer flag on the synched setup
    /// instead.
    /// </summary>
    public bool IsSinglePlayer { get { return GameSetup.GetPlayerCountFromMatchType( this.MatchType ) <= 1; } }
    public bool IsMultiPlayer { get { return GameSetup.GetPlayerCountFromMatchType( this.MatchType ) > 1; } }
    public bool IsVsHuman { get { return this.synchedSgame != null && this.synchedSgame.GameSetup != null && this.synchedSgame.GameSetup.IsMultiplayer; } }
    public bool IsFourPlayer { get { return IsGameValid && this.SGame.GameSetup.IsFourPlayer; } }
    public bool UseTrueClientServer { get { return IsGameValid && this.SGame.GameSetup.UseTrueClientServer; } }

    /// <summary>
    /// Counts votes. For example, playAgain = 0b0101 gives 2.
    /// </summary>
    public int PlayAgainCount { get { return BitMath.CountSetBits( this.playAgain ); } }
    /// <summary>
    /// For 4 players the mask is (1&lt;&lt;4)-1 = 15, so every seat's bit must be set.
    /// </summary>
    public bool EveryonePresent { get { return this.present == ( 1u << PlayerCount ) - 1u; } }

    public SocialNotification SocialNotification {
      get {
        GameObject panel = this.IsFourPlayer ? this.SocialNotification2v2 : this.SocialNotification1v1;
        // A plain reference comparison that skips Unity's destroyed-object check. It returns null
        // only when the field was never assigned.
        if ( ( object )panel == null ) return null;
        return panel.GetComponentInChildrenCreateProxies<SocialNotification>( );
      }
    }

    /// <summary>
    /// Indexes by setup seat. An out-of-range index throws from the List indexer rather than
    /// returning null.
    /// </summary>
    public static Player GetPlayer( int index ) {
      if ( !IsInstantiated || Instance.players == null ) return null;
      return Instance.players[ index ];
    }

    public static Team GetTeam( int teamIndex ) {
      if ( !IsInstantiated || Instance.teams == null ) return null;
      return Instance.teams[ teamIndex ];
    }

    public bool IsPlayersTurn( int playerIndex ) {
      return this.SGame.IsPlayersTurn( playerIndex );
    }

    public Relation GetRelation( int player1, int player2 ) {
      return this.SGame.GetRelation( player1, player2 );
    }

    public Relation GetRelation( ISEntity player1, ISEntity player2 ) {
      return this.SGame.GetRelation( player1, player2 );
    }

    public int GetPlayerIndex( DBID accountId ) {
      return this.SGame.GetPlayer( accountId );
    }

    public int GetOppositePlayerIndex( int player ) {
      return this.SGame.GetOppositePlayerIndex( player );
    }

    public Player GetOppositePlayer( int player ) {
      return GetPlayer( GetOppositePlayerIndex( player ) );
    }

    /// <summary>
    /// Without a game state, the seat counts as its own ally.
    /// </summary>
    public int GetAlliedPlayerIndex( int player ) {
      if ( this.SGame == null ) return player;
      return this.SGame.GetAlliedPlayerIndex( player );
    }

    public Player GetAlliedPlayer( int player ) {
      return GetPlayer( GetAlliedPlayerIndex( player ) );
    }

    /// <summary>
    /// The ally of the opposite seat, which in a two-team game is the other member of the enemy
    /// team.
    /// </summary>
    public int GetOppositeAllyPlayerIndex( int player ) {
      return this.SGame.GetAlliedPlayerIndex( GetOppositePlayerIndex( player ) );
    }

    public Player GetOppositeAllyPlayer( int player ) {
      return GetPlayer( GetOppositeAllyPlayerIndex( player ) );
    }

    #endregion

    #region Start/Destroy Handlers

    /// <summary>
    /// The replay and reload paths only verify that a setup exists, because the stored setup and
    /// seed must stay unchanged. A new game also loads its scenario and draws a seed.
    /// </summary>
    private GameSetup getGameSetup( bool replay, bool reload ) {
      var setup = CombatSceneParameters.Instance.GameSetup;

      if ( replay || reload ) {
        // Necessary for checksum recalculation.
        if ( !XDebug.Verify( setup != null, new ParamGuard( ) ) ) return null;
      }
      else {
        if ( !XDebug.Verify( setup != null, new ParamGuard( ) ) ) return null;
        // Loads the scenario from its JSON resource only when a script name is given and no
        // scenario object is attached yet.
        if ( setup.Scenario == null && !String.IsNullOrEmpty( setup.ScenarioScript ) ) {
          setup.Scenario = Json.FromJsonResouceFile<ScenarioScript>( setup.ScenarioScript, true, Json.OptionFlags.PerformVersioning );
        }

        // Generate seed if necessary.
        if ( setup.rngSeed == 0 ) {
          // A seed of 0 counts as unset. The new seed is written back into the setup, so the value
          // used here is stored with the game.
          setup.rngSeed = ClientController.Instance.Rng.GenerateUint( 1000000u );
        }
      }

      // Every path builds the generator from the setup's stored seed, so the same setup gives the
      // same starting generator.
      this.RandomNumberGenerator = new Rng( ( uint )setup.rngSeed );
      return setup;
    }

    // This could use a better name. (Converts canonical index to component index.)
    private int getComponentIndexFromPlayerSetupIndex( GameSetup gameSetup, int ii ) {
      // Maps a setup seat to the scene component index. In free-for-all, the list rotates so the
      // front seat lands on component 0. For example, with 2 seats and FrontPlayerIdx 1, seat 1
      // maps to (1+1)%2 = 0 and seat 0 maps to 1.
      switch ( gameSetup.gameMode ) {
        case GameMode.FreeForAll:
          return ( FrontPlayerIdx + ii ) % gameSetup.players.Count;
        case GameMode.TwoHeadedGiant:
          switch ( ii ) {
            // In Two-Headed Giant, FrontPlayerIdx/2 picks the front team. With front 2 (team 1),
            // seats 0, 1, 2 and 3 map to components 1, 3, 0 and 2, so the front team takes
            // components 0 and 2 and the other team takes 1 and 3.
            default: return ( FrontPlayerIdx / 2 == 0 ) ? 0 : 1;
            case 1: return ( FrontPlayerIdx / 2 == 0 ) ? 2 : 3;
            case 2: return ( FrontPlayerIdx / 2 == 0 ) ? 1 : 0;
            case 3: return ( FrontPlayerIdx / 2 == 0 ) ? 3 : 2;
          }
      }

      // Any other mode uses the same rotation as free-for-all.
      return ( FrontPlayerIdx + ii ) % gameSetup.players.Count;
    }

    // This could also use a better name. (Converts component index to canonical index.)
    private int getPlayerSetupIndexFromComponentIndex( GameSetup gameSetup, int ii ) {
      // Maps a component index back to a setup seat. For Two-Headed Giant this inverts the mapping
      // above: with front 2, components 0, 1, 2 and 3 give seats 2, 0, 3 and 1.
      switch ( gameSetup.gameMode ) {
        case GameMode.FreeForAll:
          return ( FrontPlayerIdx + ii ) % gameSetup.players.Count;
        case GameMode.TwoHeadedGiant:
          switch ( ii ) {
            default: return ( FrontPlayerIdx / 2 == 0 ) ? 0 : 2;
            case 1: return ( FrontPlayerIdx / 2 == 0 ) ? 2 : 0;
            case 2: return ( FrontPlayerIdx / 2 == 0 ) ? 1 : 3;
            case 3: return ( FrontPlayerIdx / 2 == 0 ) ? 3 : 1;
          }
      }

      return ( FrontPlayerIdx + ii ) % gameSetup.players.Count;
    }

    // Given a gamesetup and a player index in the UI associating player index, find the correct component.
    public static Player GetPlayerByVisualIndex( GameSetup gameSetup, int visualIndex ) {
      // Returns null when the visual index is beyond the player count. Otherwise it converts the
      // visual index to a setup seat and indexes players.
      if( !IsInstantiated || Instance.players == null || Instance.players.Count <= visualIndex ) return null;
      return Instance.players[ Instance.getPlayerSetupIndexFromComponentIndex( gameSetup, visualIndex ) ];
    }

    /// <summary>
    /// Find player components and store references to them locally. Player with index 0 should always be associated with the primary camera's rig
    /// </summary>
    private void connectPlayerAndTeamObjects( GameSetup gameSetup ) {
      // FrontPlayerIdx must be set before the mapping helpers run, because both of them read it.
      FrontPlayerIdx = CombatSceneParameters.Instance.PlayerIndex;
      BackPlayerIdx = SGame.GetOppositePlayerIndex( gameSetup, FrontPlayerIdx );

      // Components are returned in hierarchy order, and that order gives the component indices the
      // mapping helpers produce.
      var components = transform.GetComponentsInChildren<Player>( );

      players.Clear( );
      XDebug.Verify( gameSetup.players.Count <= components.Length, new ParamGuard( ) );
      // Each setup seat activates its mapped component and adds it to players, so players[ii]
      // always belongs to setup seat ii.
      for ( int ii = 0; ii < gameSetup.players.Count; ++ii ) {
        int mappedIi = getComponentIndexFromPlayerSetupIndex( gameSetup, ii );
        components[ mappedIi ].gameObject.SetActive( true );
        XDebug.Log( "Mapping player {0} to component {1}", ii, components[ mappedIi ].gameObject.name );
        players.Add( components[ mappedIi ] );
      }
      // Components at raw index seatCount and above are switched off. For example, with 2 seats
      // and 4 components, components 2 and 3 go inactive.
      for ( int ii = gameSetup.players.Count; ii < components.Length; ++ii ) {
        components[ ii ].gameObject.SetActive( false );
      }

      // Exactly two Team components are expected. The front player's team always gets
      // tcomponents[0].
      Team[] tcomponents = transform.GetComponentsInChildren<Team>( );
      XDebug.Verify( tcomponents.Length == 2, new ParamGuard( ) );

      teams.Clear( );
      bool twoPlayerTeams = gameSetup.IsFourPlayer;
      // A seat is on team 0 when its index is below 2 in four-player games, or below 1 otherwise.
      // For example, in 1v1 with front seat 1, teams becomes [tcomponents[1], tcomponents[0]].
      teams.Add( tcomponents[ FrontPlayerIdx < ( twoPlayerTeams ? 2 : 1 ) ? 0 : 1 ] );
      teams.Add( tcomponents[ FrontPlayerIdx < ( twoPlayerTeams ? 2 : 1 ) ? 1 : 0 ] );
    }

    private void setupLocalPlayer( ) {
      // Restores the local player's disconnect grace period and bonus time, and this turn's pause
      // totals, from the resume values in CombatSceneParameters. It uses GetPlayer, so it must run
      // after the players list is built.
      var player = GetPlayer( CombatSceneParameters.Instance.PlayerIndex );
      player.DisconnectedGracePeriodRemaining = CombatSceneParameters.Instance.PlayerDisconnectedGracePeriodRemaining;
      player.EndTurnBonusTime = CombatSceneParameters.Instance.PlayerEndTurnBonusTime;

      disconnectedEndTurnPauseTime = CombatSceneParameters.Instance.ResumeDisconnectedEndTurnPauseTime;
      endTurnPauseTime = CombatSceneParameters.Instance.ResumeEndTurnPauseTime;
    }

    private void setupGameModeDependentUI( GameSetup gameSetup ) {
      // Adjusts the UI only for four-player games. The front portraits are re-fitted to the
      // camera, and the back portraits' safe-area top margin gets a fixed extra amount.
      bool is4Player = gameSetup.players.Count == 4;

      // Set up front player's portraits
      if ( XDebug.Verify( this.FrontPortraitCanvas != null ) && is4Player ) {
        var camDisSc = this.FrontPortraitCanvas.GetComponentInChildren<CameraDistanceScalar>( );
        if ( XDebug.Verify( camDisSc != null ) ) {
          camDisSc.UpdateCameraPosition( );
        }
      }

      // Set up back player's portraits (inside socialnotification)
      if ( XDebug.Verify( this.BackPortraitCanvas != null ) && is4Player ) {
        var safeAreaFitter = this.BackPortraitCanvas.GetComponentInChildren<SafeAreaFitter>( );
        if ( XDebug.Verify( safeAreaFitter != null ) ) {
          // This is a hack to move back player's portraits down
          safeAreaFitter.SetMargin( new Margin( safeAreaFitter.Margin.Left, safeAreaFitter.Margin.Right, safeAreaFitter.Margin.Top + 80, safeAreaFitter.Margin.Bottom ) );
        }
      }
    }

    private void showIntro( SGame sgame ) {
      // Mission games that are not a retry play the story intro first. The story's completion then
      // runs the regular intro, which hands off to startGame.
      if ( !CombatSceneParameters.Instance.IsStoryModeMissionRetry && sgame.GameSetup.MissionGuid != GUID.Invalid ) {
        showStory( sgame.GameSetup.MissionGuid, StoryTriggerEvent.Intro, ( ) => showIntro( startGame ) );
      }
      else {
        showIntro( startGame );
      }
    }

    #region IFriendlyPlayerIndexProvider Load Helpers

    public Player LocalPlayer { get { return this.IsSpectator ? null : this.FrontPlayer; } }

    /// <summary>
    /// Returns DBID.Invalid for replays and spectating, and when the front seat is out of range.
    /// Otherwise it returns the front seat's account id.
    /// </summary>
    public DBID GetLocalController( GameSetup gameSetup ) {
      if ( !this.IsLive || !XDebug.Verify( gameSetup != null && this.FrontPlayerIdx < gameSetup.players.Count ) )
        return DBID.Invalid;
      else
        return gameSetup.players[ this.FrontPlayerIdx ].id;
    }

    #endregion

    /// <summary>
    /// Shared setup runs first. Then one of three paths builds the setup, maps seats to components,
    /// creates the board and state, and sets History. Shared UI initialization runs last.
    /// </summary>
    public void Start( ) {
      ClientController.ApplicationInitialize( );
      // Removing the handler before adding it keeps a single subscription if Start runs again on
      // the same ClientController. Removing a handler that was never added does nothing.
      ClientController.Instance.BeforeSceneLoad -= onBeforeSceneLoad;
      ClientController.Instance.BeforeSceneLoad += onBeforeSceneLoad;

      //force the modal state to have no sticky states
      ModalStates.Instance.HardReset( );
      //keep the screen awake during combat
      Screen.sleepTimeout = SleepTimeout.NeverSleep;

	  FullScreenOverlay.Instance.FadeInScene( );

      this.isActive = true;

      // A new GamePerformer is created per scene. Update drives it every frame.
      this.gamePerformer = new GamePerformer( );

      // The baseline is captured here so detectResolutionChange reacts only to real changes after
      // Start. positionTargets then lays out the zoom targets for the current screen.
      this.resolutionWidth = Screen.width;
      this.resolutionHeight = Screen.height;
      this.aspect = Camera.main.aspect;
      this.positionTargets( );

      this.Rewards = null;
      this.DontExpectResults = false;

      this.beginSloMo = false;
      this.beginSloMoTime = 0.0f;

      this.destroyedEntities.Clear( );

      ClientController.UpdateTimeScale( );

      this.Metrics = new GameMetrics( );

      // Missions are recorded before the message handlers are registered.
      // onDailyMissionProgressUpdate ignores GUIDs missing from the dictionary, so this order lets
      // early updates find their entries.
      recordDailyMissionsInProgressAtStart( );

      registerMessageHandlers( );

      this.receivedGameResults = false;

      // Set before hideReplayUi, which reads IsReplay.
      this.replayType = CombatSceneParameters.Instance.ReplayType;
      hideReplayUi( );

      // New game
      if ( CombatSceneParameters.Instance.SGame == null ) {
        // New game path. The setup is read and seeded, seats are mapped, a fresh SGame is set up,
        // and the history starts at offset 0. startGame then runs from the intro chain.
        GameSetup = getGameSetup( false, false );
        connectPlayerAndTeamObjects( GameSetup );
        setupLocalPlayer( );
        setupGameModeDependentUI( GameSetup );

        var gstate = new SGame( GameSetup, false );

        GameSimulator.SetupGame( gstate, GetLocalController( gstate.GameSetup ), false );

        initGameBoard( GameSetup );
        initGameState( gstate );

        //null other recorders
        GameRecorder.Instance.Reset( );

        // A new history is initialized at offset 0, and startGame later records into it through
        // SetNextGameState.
        this.History = new GameHistory( );
        this.History.Init( 0 );

        this.Metrics.BeginGame( gstate );

        ClientController.Instance.EnterGame( GameSetup );

        showIntro( gstate );
      }
      // Replay or spectate
      else if ( CombatSceneParameters.Instance.ReplayType != ReplayType.Live ) {
        // Replay-specific
        GameSetup = getGameSetup( true, false );
        // Replay or spectate path. The local player's timer values are not restored here, because
        // GetLocalController returns Invalid when the game is not live.
        connectPlayerAndTeamObjects( GameSetup );
        setupGameModeDependentUI( GameSetup );

        // The stored state and history are consumed and cleared. The next Start therefore takes
        // the new-game path unless something sets them again.
        var replayed = CombatSceneParameters.Instance.SGame;
        CombatSceneParameters.Instance.SGame = null;

        initGameBoard( GameSetup );

        var history = CombatSceneParameters.Instance.History;
        CombatSceneParameters.Instance.History = null;

        var type = CombatSceneParameters.Instance.ReplayType;
        var speed = CombatSceneParameters.Instance.ReplaySpeed;
        var gameActionIndex = CombatSceneParameters.Instance.TargetGameActionIndex;
        var turn = CombatSceneParameters.Instance.ReplayToTurn;
        var ignoreChecksums = CombatSceneParameters.Instance.IgnoreChecksums;

        var controller = GetLocalController( GameSetup );

        // BeginReplay returns the state to drive the session. A null result shows the replay error
        // dialog, whose button exits the game.
        replayed = GameRecorder.Instance.BeginReplay(
          replayed,
          history,
          type,
          speed,
          gameActionIndex,
          turn,
          controller,
          ignoreChecksums );

        if ( XDebug.Verify( replayed != null ) ) {
          if ( type == ReplayType.Replay ) {
            // Without a target action index or a recorded history, the replay restarts from the
            // setup alone and plays the intro like a new game.
            if ( gameActionIndex < 0 || history == null ) {
              replayed = new SGame( replayed.GameSetup, false );
              GameSimulator.SetupGame( replayed, controller, false );
              initGameState( replayed );

              this.History = new GameHistory( );
              this.History.Init( 0 );

              showIntro( replayed );
            }
            else {
              initGameBoard( GameSetup );

              replayed.IsSimulation = false; // Make sure cards are shown.
              GameSimulator.SetupGame( replayed, controller, true );

              initGameState( replayed );

              // Keeps only the history up to the target action index, then rebuilds the visual
              // history tiles from it before resuming.
              this.History = history.Clone( 0, gameActionIndex );
              this.History.Init( 0 );

              if ( XDebug.Verify( this.VisualHistory != null ) ) {
                this.VisualHistory.Populate( this.GameSetup, this.History );
              }

              // Replay
              GameSimulator.ResumeGame( replayed );
              showReplayUi( );
            }
          }
          else if ( XDebug.Verify( type == ReplayType.Spectate ) ) {
            initGameBoard( GameSetup );

            replayed.IsSimulation = false; // Make sure cards are shown.
            GameSimulator.SetupGame( replayed, controller, true );
            initGameState( replayed );

            // Spectators may have no history yet. In that case an empty history is used and the
            // game resumes from the given state.
            this.History = ( history == null ) ? new GameHistory( ) : history.Clone( 0, gameActionIndex );
            this.History.Init( 0 );

            if ( XDebug.Verify( this.VisualHistory != null ) ) {
              this.VisualHistory.Populate( this.GameSetup, this.History );
            }

            GameSimulator.ResumeGame( replayed );
          }
        }
        else {
          GameDialog.Show( Localization.Get( "ReplayError" ), Localization.Get( "OK" ), tok => ExitGame( ) );
        }
      }
      else {
        // Reload
        GameSetup = getGameSetup( false, true );
        // Reload path for a live game. The saved state and history are restored, the turn clock is
        // offset by ResumeTurnTimeOffset, and the game resumes without an intro.
        connectPlayerAndTeamObjects( GameSetup );
        setupLocalPlayer( );
        setupGameModeDependentUI( GameSetup );

        var gstate = CombatSceneParameters.Instance.SGame;
        gstate.IsSimulation = false; // Make sure cards are shown.
        CombatSceneParameters.Instance.SGame = null;

        initGameBoard( GameSetup );
        GameSimulator.SetupGame( gstate, GetLocalController( gstate.GameSetup ), true );

        // Falls back to an empty history when none was stored. The stored reference is cleared
        // after it is taken.
        this.History = ( CombatSceneParameters.Instance.History == null ) ? new GameHistory( ) : CombatSceneParameters.Instance.History;
        this.History.Init( CombatSceneParameters.Instance.ResumeTurnTimeOffset );
        CombatSceneParameters.Instance.History = null;

        GameRecorder.Instance.Reset( );

        this.Metrics.BeginGame( gstate );
        initGameState( gstate );

        // Reload
        if ( XDebug.Verify( this.VisualHistory != null ) ) {
          this.VisualHistory.Populate( gstate.GameSetup, this.History );
        }

        GameSimulator.ResumeGame( gstate );

        ClientController.Instance.EnterGame( GameSetup );

        // Runs any client actions queued before the scene was ready, now that the resumed state is
        // in place.
        ClientController.Instance.FlushPregameActionQueue( );
      }

      if ( !ClientController.Instance.IsMob ) {
        if ( XDebug.Verify( this.Hints != null ) ) {
          if ( ClientController.Instance.SHints != null ) {
            this.Hints.Init( this.marquee );
          }
        }
      }

      TutorialController.Instance.Init( );
      initSocialNotification( );
      initBatteryIndicator( );
      initSpecialEvents( );

      // Every seat starts marked present, so EveryonePresent is true until something clears a bit.
      present = ( ( 1u << PlayerCount ) - 1u );
    }

    /// <summary>
    /// Restores the normal sleep timeout and removes the handlers that Start registered.
    /// </summary>
    public override void OnDestroy( ) {
      Screen.sleepTimeout = SleepTimeout.SystemSetting;

      if ( ClientController.IsInstantiated ) {
        ClientController.Instance.BeforeSceneLoad -= onBeforeSceneLoad;
      }

      unregisterMessageHandlers( );

      base.OnDestroy( );
    }

    private void initBatteryIndicator( ) {

      if ( XDebug.Verify( this.BatteryIndicator != null && this.Clock != null ) ) {
        // The battery indicator's visibility follows showBatteryIndicator. It is set only when
        // both the indicator and the clock are assigned.
        this.BatteryIndicator.SetActive( this.showBatteryIndicator );
      }
    }

    private void initSocialNotification( ) {
      // The panel for the other layout is destroyed. After this the SocialNotification property
      // finds only the kept panel.
      GameObject newPanel = ( this.IsFourPlayer ) ? this.SocialNotification2v2 : this.SocialNotification1v1;
      GameObject oldPanel = ( this.IsFourPlayer ) ? this.SocialNotification1v1 : this.SocialNotification2v2;

      if ( XDebug.Verify( oldPanel != null ) ) {
        Destroy( oldPanel );
      }

      if ( XDebug.Verify( newPanel != null ) ) {
        SocialNotification component = newPanel.GetComponentInChildrenCreateProxies<SocialNotification>( );
        if ( XDebug.Verify( component != null ) ) {
          component.Initialize( );
        }
      }
    }

    /// <summary>
    /// Resolution tracking runs even without a game. Slow motion, the timer, music warnings, input
    /// and the performer run only once a preview state exists.
    /// </summary>
    private void Update( ) {
      this.detectResolutionChange( );

      if ( this.SGame == null )
        return;
      
      this.updateSloMo( );
      this.checkTurnTimer( );

      AudioData.Instance.MusicController.UpdateTimerWarning( GetTurnTimeRemaining( ), IsTurnTimerPaused( ) );

      this.handleInput( );
      gamePerformer.Update( );
    }

  /// <summary>
  /// Ends the turn of each local player who still can act and whose timer has run out, unless that
  /// player already ended by timer.
  /// </summary>
  private void checkTurnTimer( ) {
      if ( GameRecorder.IsLive && IsGameValid && SGame.IsGameOn && HasTurnBegun ) {
        var turn = SGame.Turn;
        foreach ( Player player in Players ) {
          // Stops as soon as SGame.Turn differs from the value captured on entry, so later players
          // in the list are not ended on a turn that has already advanced.
          if ( SGame.Turn != turn ) {
            break;
          }
          if ( player.IsLocal && player.IsCurrentTurn && SGame.CanPerformAnyAction( player.Index ) && player.EndTurnStage != EndTurnStage.Timer && GetTurnTimeRemaining( ) <= 0 ) {
            if ( player.IsUiEnabled ) {
              // UI modal state is cleared first, but only for players whose UI is enabled.
              SoftReset( SoftResetStyle.EndTurn );
            }
            player.EndTurn( EndTurnStage.Timer );
          }
        }
      }
    }

    #endregion

    #region Message Handling

    /// <summary>
    /// Subscribes to connection events and to three message types. unregisterMessageHandlers undoes
    /// exactly this set, and both skip the work when no ClientController exists.
    /// </summary>
    private void registerMessageHandlers( ) {
      if ( ClientController.IsInstantiated ) {
        ClientController.Instance.OnDisconnect += onDisconnect;
        ClientController.Instance.OnReconnectFailed += onReconnectFailed;
        ClientController.Instance.OnReconnectSuccess += onReconnectSuccess;
        ClientController.Instance.MessageHandler.Register( EMessage.Disconnect, onDisconnectOther );
        ClientController.Instance.MessageHandler.Register( EMessage.ReconnectOther, onReconnectOther );
        ClientController.Instance.MessageHandler.Register( EMessage.DailyMissionProgressUpdate, onDailyMissionProgressUpdate );
      }
    }

    private void unregisterMessageHandlers( ) {
      if ( ClientController.IsInstantiated ) {
        ClientController.Instance.OnDisconnect -= onDisconnect;
        ClientController.Instance.OnReconnectFailed -= onReconnectFailed;
        ClientController.Instance.OnReconnectSuccess -= onReconnectSuccess;
        ClientController.Instance.MessageHandler.Unregister( EMessage.Disconnect, onDisconnectOther );
        ClientController.Instance.MessageHandler.Unregister( EMessage.ReconnectOther, onReconnectOther );
        ClientController.Instance.MessageHandler.Unregister( EMessage.DailyMissionProgressUpdate, onDailyMissionProgressUpdate );
      }
    }

    #endregion

    #region Display

    /// <summary>
    /// Without a StoryController the continuation runs immediately, so the intro chain still
    /// proceeds.
    /// </summary>
    private void showStory( GUID missionGuid, StoryTriggerEvent storyTriggerEvent, Action action ) {
      if ( XDebug.Verify( this.StoryController != null ) ) {
        StoryController.Show( missionGuid, storyTriggerEvent, action, true );
      }
      else {
        if ( action != null ) action.Invoke( );
      }
    }

    /// <summary>
    /// The continuation (startGame in Start's paths) is handed to IntroController. The menu music
    /// stops, and battle music starts in the active or passive mode for the current turn.
    /// </summary>
    private void showIntro( Action action ) {
      if ( XDebug.Verify( this.IntroController != null ) ) {
        this.IntroController.Show( action );
      }

      //stop the menu music
      AudioData.Instance.MusicController.Stop( );
      updateMusicMode( false );
    }

    /// <summary>
    /// Hide the UI for replay
    /// </summary>
    private void hideReplayUi( ) {
      // Hides the replay UI only outside replays. showReplayUi below shows it only during replays.
      if ( IsReplay == false ) {
        if ( XDebug.Verify( this.ReplayUi != null ) ) {
          this.ReplayUi.Hide( true );
        }
      }
    }

    /// <summary>
    /// Show the UI for replay
    /// </summary>
    private void showReplayUi( ) {
      if ( IsReplay ) {
        if ( XDebug.Verify( this.ReplayUi != null ) ) {
          this.ReplayUi.Show( false );
        }
      }
    }

    #endregion

    #region Game State

    /// <summary>
    /// Starts play from the synched state. Two clones run BeginGame: one flagged IsValidateAction,
    /// and one that becomes the next accepted state.
    /// </summary>
    private void startGame( ) {
      var gameState = synchedSgame.Clone( false, false, -1, false );
      var simState = synchedSgame.Clone( true, false, -1, false );
      simState.IsValidateAction = true;

      GameSimulator.BeginGame( simState );
      GameSimulator.BeginGame( gameState );

      SetNextGameState( gameState );

      showReplayUi( );
      XDebug.Log( "Starting game {0}", gameState.GameId );

      // Buffered actions are performed in arrival order with their original checksums. The list is
      // then nulled to close buffering.
      foreach( var bufferedAction in this.BeforeGameStartActions ) {
        GamePerformer.Instance.Perform( bufferedAction.Player, bufferedAction.GameAction, false, false, bufferedAction.PreChecksum, bufferedAction.PostChecksum );
      }
      this.BeforeGameStartActions = null;

      ClientController.Instance.FlushPregameActionQueue( );

      // Sound cues are optional; each one plays only when its asset is assigned.
      if ( AudioData.Instance.GameplayMatchstartDecksDown != null )
        AudioData.Instance.GameplayMatchstartDecksDown.Play( FrontPlayer.Library.transform.position );
      if ( AudioData.Instance.GameplayCombatSceneAmbient != null )
        AudioData.Instance.GameplayCombatSceneAmbient.Play2D( );
      
      GamePerformer.Instance.ResetIdleEmoteTimer( );
    }

    /// <summary>
    /// At game end the mode is victory if the front seat is alive and defeat if not. During play it
    /// is active on the front seat's turn and passive otherwise.
    /// </summary>
    private void updateMusicMode( bool endGamePresentation ) {
      MusicController.BattleModeT mode;
      if ( endGamePresentation ) {
        mode = this.SGame.IsPlayerAlive( FrontPlayerIdx ) ? MusicController.BattleModeT.BattleVictory : MusicController.BattleModeT.BattleDefeat;
      }
      else {
        mode = IsPlayersTurn( FrontPlayerIdx ) ? MusicController.BattleModeT.BattleActive : MusicController.BattleModeT.BattlePassive;
      }
      
      AudioData.Instance.MusicController.PlayBattle( mode );
    }
    
    /// <summary>
    /// An action received before startGame, kept with the pre- and post-checksums it arrived with
    /// so it can be performed later unchanged.
    /// </summary>
    public class BufferedAction {
      public readonly Player Player;
      public readonly GameAction GameAction;
      public readonly uint PreChecksum;
      public readonly uint PostChecksum;

      public BufferedAction( Player player, GameAction gameAction, uint preChecksum, uint postChecksum ) {
        this.Player = player;
        this.GameAction = gameAction;
        this.PreChecksum = preChecksum;
        this.PostChecksum = postChecksum;
      }
    }
    
    /// <summary>
    /// Valid only until startGame runs. After that the list is null and the action is dropped by
    /// the Verify.
    /// </summary>
    public void AddBeforeGameAction( Player player, GameAction action, uint preChecksum, uint postChecksum ) {
      if ( XDebug.Verify( this.BeforeGameStartActions != null ) ) {
        this.BeforeGameStartActions.Add( new BufferedAction( player, action, preChecksum, postChecksum ) );
      }
    }

    /// <summary>
    /// Set up game board
    /// </summary>
    /// <param name="setup"></param>
    private void initGameBoard( GameSetup setup ) {
      // The board texture comes from the asset bundle. Four-player setups append a 2v2 suffix to
      // the texture path.
      if ( XDebug.Verify( this.battleMat != null ) ) {
        var meshRenderer = this.battleMat.GetComponent<MeshRenderer>( );
        if ( XDebug.Verify( meshRenderer != null ) ) {
          string battleMat = @"Board/background_warmBronze";
          if ( setup.IsFourPlayer ) {
            battleMat += "2v2";
          }
          meshRenderer.material.mainTexture = AssetBundleLoader.Instance.Load< Texture2D >( battleMat );
          meshRenderer.enabled = true;
        }
      }
    }

    /// <summary>
    /// Set the main game state
    /// </summary>
    /// <param name="gameState">The game state</param>
    private void initGameState( SGame gameState ) {
      // Clears previousSgame and makes the given state both the accepted state and the source of a
      // new preview clone. Nothing is recorded to History here.
      this.previousSgame = null;
      this.synchedSgame = gameState;
      this.previewSgame = this.synchedSgame.Clone( true, false, -1, false );
      this.previewSgame.IsPreview = true;
      this.previewSgame.IsNonOmniscient = true;
    }

    /// <summary>
    /// Apply the next game state as the real game state.
    /// </summary>
    /// <param name="nextGameState"></param>
    public void SetNextGameState( SGame nextGameState ) {
      // The outgoing accepted state becomes previousSgame. AddVisualHistory reads it as the state
      // before the latest action.
      this.previousSgame = this.synchedSgame;
      this.synchedSgame = nextGameState;
      
      // The new state is saved into History before the preview is rebuilt, so the preview always
      // mirrors a state that has been recorded.
      this.synchedSgame.SaveState( this.History );

      this.previewSgame = this.synchedSgame.Clone( true, false, -1, false );
      this.previewSgame.IsPreview = true;
      this.previewSgame.IsNonOmniscient = true;
    }

    /// <summary>
    /// The turn's start time is the time of the last game action before the newest EndTurn node.
    /// For example, with [A(5), B(9), EndTurn, C(12)], it is BeginTime+9. With no action before
    /// that EndTurn, it is the earliest action after it. With no EndTurn at all, it is BeginTime.
    /// </summary>
    private DateTime GetBeginTurnTime( ) {
      GameHistory.GameActionNode lastNode = null;

      for ( int ii = this.History.Count - 1; ii >= 0; --ii ) {
        if ( this.History[ ii ].NodeType == GameHistory.NodeType.EndTurn ) {
          for ( int jj = ii - 1; jj >= 0; --jj ) {
            var gaNode = this.History[ jj ] as GameHistory.GameActionNode;
            if ( gaNode != null ) {
              return XTime.TimestampMillisecondsToDateTime( this.History.BeginTime + gaNode.Time );
            }
          }
          if ( lastNode != null ) {
            return XTime.TimestampMillisecondsToDateTime( this.History.BeginTime + lastNode.Time );
          }
        }
        else {
          var gaNode = this.History[ ii ] as GameHistory.GameActionNode;
          if ( gaNode != null ) {
            lastNode = gaNode;
          }
        }
      }

      return XTime.TimestampMillisecondsToDateTime( this.History.BeginTime );
    }

    /// <summary>
    /// Closes any disconnect pause left over from the previous turn, then re-evaluates whether the
    /// new turn's timer should start out paused.
    /// </summary>
    public void OnBeginTurn( ) {
      this.disconnectedTurnTimerTimestamp = DateTime.MinValue;

      checkTurnTimerPaused( );
    }

    /// <summary>
    /// Marks the turn as begun, which checkTurnTimer and CanPerformNormalTurnActions require. It
    /// then notifies child handlers, refreshes the players, raises OnBeginTurnEvent and starts
    /// metrics and the performance watch.
    /// </summary>
    public void OnBeginTurnPresentation( bool resumeGame ) {
      HasTurnBegun = true;
      this.gameObject.ExecuteInChildren<IBeginPlayPhaseHandler>( null, ( x, y ) => x.OnBeginPlayPhase( resumeGame ) );

      RefreshDisplay( );

      if ( OnBeginTurnEvent != null ) {
        OnBeginTurnEvent( this, EventArgs.Empty );
      }

      this.Metrics.BeginTurn( this.SGame, true );

      PerformanceTracker.Instance.BeginWatch( );

      updateMusicMode( false );
    }

    /// <summary>
    /// Each applied action can open or close a decision pause, so the pause state is checked again.
    /// </summary>
    public void OnApplyAction( ) {
      this.checkTurnTimerPaused( );
    }

    /// <summary>
    /// Clears HasTurnBegun and resets all pause bookkeeping, so the next turn's timer starts from
    /// zero pause.
    /// </summary>
    public void OnEndTurn( ) {
      HasTurnBegun = false;

      this.disconnectedEndTurnPauseTime = TimeSpan.Zero;
      this.endTurnPauseTime = TimeSpan.Zero;

      this.turnTimerPausedTimestamp = DateTime.MinValue;
    }

    /// <summary>
    /// Cancels hints, marquees and turn-scoped modal state, then closes the turn's metrics and
    /// performance watch, labelled with the turn number.
    /// </summary>
    public void OnTurnEndedPresentation( ) {
      updateMusicMode( false );

      this.Hints.OnTurnEnded( );
      TutorialController.OnEndTurn( );

      this.marquee.CancelAll( );

      this.gameObject.ExecuteInChildren<IEndPlayPhaseHandler>( null, ( x, y ) => x.OnEndPlayPhase( ) );

      SoftReset( SoftResetStyle.EndTurn );
      this.Metrics.EndTurn( this.SGame, false );

      var title = string.Format( "Turn: {0}", this.SGame.Turn );
      PerformanceTracker.Instance.EndWatch( title );
    }

    #endregion

    #region Soft Reset

    /// <summary>
    /// The three styles clear progressively more state: EndTurn clears the cast, targeting,
    /// creature and gallery states; CardWheel also clears card dragging; EndGame also clears card
    /// zoom.
    /// </summary>
    public enum SoftResetStyle { EndTurn, EndGame, CardWheel }

    /// <summary>
    /// Resets the player modal state
    /// </summary>
    public void SoftReset( SoftResetStyle style ) {
      // All three styles also close the card wheel when it asks to be closed on a soft reset.
      if ( style == SoftResetStyle.EndTurn || style == SoftResetStyle.EndGame || style == SoftResetStyle.CardWheel ) {
        if ( this.CardWheel != null && this.CardWheel.CloseOnSoftReset( ) ) {
          this.CardWheel.HardClose( );
        }
        ModalStates.Instance.Clear( ModalState.OneStageCast );
        ModalStates.Instance.Clear( ModalState.TwoStageCast );
        ModalStates.Instance.Clear( ModalState.Targeting );
        ModalStates.Instance.Clear( ModalState.TargetingDarken );
        ModalStates.Instance.Clear( ModalState.CreatureActionMenu );
        ModalStates.Instance.Clear( ModalState.CreatureDragging );
        ModalStates.Instance.Clear( ModalState.Gallery );
      }
      if ( style == SoftResetStyle.EndGame || style == SoftResetStyle.CardWheel ) {
        ModalStates.Instance.Clear( ModalState.CardDragging );
      }
      if ( style == SoftResetStyle.EndGame ) {
        ModalStates.Instance.Clear( ModalState.CardZoom );
      }
    }
    #endregion

    #region Refresh Display

    public void RefreshDisplay( ) {
      foreach ( Player player in players ) {
        player.RefreshDisplay( );
      }
    }

    public void UpdateActionIndicators( ) {
      foreach ( var player in players ) {
        player.UpdatePlayerModifierActionIndicators( );
      }
      foreach ( var team in teams ) {
        team.UpdateCreatureActionIndicators( );
      }
    }
    #endregion

    #region Marquees

    public Marquee Marquee { get { return this.marquee; } }

    public RectTransform DeclineActionPanelTarget { get { return this.IsFourPlayer ? this.DeclineActionPanelTarget2v2 : this.DeclineActionPanelTarget1v1; } }

    /// <summary>
    /// Sets the BetweenTurns modal state, then writes the same text into both turn labels and fires
    /// the animator trigger for whoever acts first.
    /// </summary>
    public void DisplayStartGameMarquee( float displayTime ) {
      bool isYourTurn = IsPlayersTurn( FrontPlayerIdx );

      ModalStates.Instance.Set( ModalState.BetweenTurns, null );
      string text;
      // A live game names sides from the front player's view. A replay instead shows player names,
      // paired with the ally in four-player games.
      if ( GameRecorder.IsLive ) {
        text = isYourTurn ? Localization.Get( "YouGoFirst" )
                          : Localization.Get( "OpponentGoesFirst" );
      }
      else if ( this.IsFourPlayer ) {
        var frontPlayer = isYourTurn ? this.FrontPlayer : this.BackPlayer;
        var backPlayer = frontPlayer != null ? GetAlliedPlayer( frontPlayer.Index ) : null;
        text = ( frontPlayer != null && backPlayer != null ) ? Localization.GetFormatted( "2PlayersGoFirst", frontPlayer.Name, backPlayer.Name ) : "";
      }
      else {
        string playerName = isYourTurn ? this.FrontPlayer.Name : this.BackPlayer.Name;
        text = Localization.GetFormatted( "PlayerGoesFirst", playerName );
      }
      YourTurnChangeText.text = text;
      OpponentsTurnChangeText.text = text;
      var triggerName = ( FrontPlayer.IsCurrentTurn ) ? "YourTurn" : "OpponentTurn";
      TurnChangeAnimator.SetTrigger( triggerName );
    }

    /// <summary>
    /// Same text choice as the start-game marquee but with turn-begin wording, and without setting
    /// a modal state.
    /// </summary>
    public void DisplayBeginTurnMarquee( float displayTime ) {
      bool isYourTurn = IsPlayersTurn( FrontPlayerIdx );

      string text;
      if ( GameRecorder.IsLive ) {
        text = isYourTurn ? Localization.Get( "YourTurn" )
                          : Localization.Get( "OpponentsTurn" );
      }
      else if ( this.IsFourPlayer ) {
        var frontPlayer = isYourTurn ? this.FrontPlayer : this.BackPlayer;
        var backPlayer = frontPlayer != null ? GetAlliedPlayer( frontPlayer.Index ) : null;
        text = ( frontPlayer != null && backPlayer != null ) ? Localization.GetFormatted( "2PlayersTurn", frontPlayer.Name, backPlayer.Name ) : "";
      }
      else {
        string playerName = isYourTurn ? this.FrontPlayer.Name : this.BackPlayer.Name;
        text = Localization.GetFormatted( "PlayersTurn", playerName );
      }

      YourTurnChangeText.text = text;
      OpponentsTurnChangeText.text = text;
      var triggerName = ( FrontPlayer.IsCurrentTurn ) ? "YourTurn" : "OpponentTurn";
      TurnChangeAnimator.SetTrigger( triggerName );
    }

    /// <summary>
    /// The error sound plays even for empty text. Non-empty text replaces any error already shown.
    /// </summary>
    public void DisplayError( string text ) {
      if ( AudioData.Instance.GameplayError != null )
        AudioData.Instance.GameplayError.Play2D( );

      if ( !string.IsNullOrEmpty( text ) ) {
        this.ErrorMessage.CancelAll( );
        this.ErrorMessage.Display( text,
                                    TextAnchor.MiddleCenter,
                                    GameDatabase.Instance.uiData.MarqueeErrorColor,
                                    GameDatabase.Instance.uiData.ErrorMessageTime,
                                    false,
                                    -1,
                                    Marquee.EntryBehavior.FadeIn,
                                    Marquee.ExitBehavior.FadeOut
                                  );
      }
    }

    /// <summary>
    /// Returns the marquee entry id for HideInstruction. The default duration of float.MaxValue
    /// keeps the instruction up until it is cancelled.
    /// </summary>
    public int DisplayInstruction( string text, float duration = float.MaxValue ) {
      return this.marquee.Display( text,
                                    TextAnchor.MiddleCenter,
                                    GameDatabase.Instance.uiData.MarqueeHintColor,
                                    duration,
                                    false,
                                    -1,
                                    Marquee.EntryBehavior.FadeIn,
                                    Marquee.ExitBehavior.FadeOut
                                  );
    }

    public void HideInstruction( int id ) {
      // id is a copy, so any change Cancel makes through ref does not reach the caller's variable.
      this.marquee.Cancel( ref id );
    }

    #endregion

    #region Misc
    /// <summary>
    /// Move the zoom target so that the vertical middle of the card preview lines up with the
    /// middle of the player's visible left area.
    /// Ideally, won't have to call this if we switch to fractional layout positioning.
    /// </summary>
    private void positionTargets( ) {
      // Places both zoom targets at x = 0.4*width/height - 1. For 1920x1080 that is 0.4*1.778 - 1
      // ≈ -0.29; y and z keep their values.
      if ( XDebug.Verify( this.zoomTarget1v1 != null ) ) {
        this.zoomTarget1v1.transform.position = new Vector3(
          .4f * Screen.width / Screen.height - 1,
          this.zoomTarget1v1.transform.position.y,
          this.zoomTarget1v1.transform.position.z
        );
      }

      if ( XDebug.Verify( this.zoomTarget2v2 != null ) ) {
        this.zoomTarget2v2.transform.position = new Vector3(
          .4f * Screen.width / Screen.height - 1,
          this.zoomTarget2v2.transform.position.y,
          this.zoomTarget2v2.transform.position.z
        );
      }
    }
    #endregion

    #region IEntity Look Ups

    /// <summary>
    /// Entities with an invalid IID are not registered. Dictionary.Add throws if the IID is already
    /// registered.
    /// </summary>
    public static void AddEntity( IEntity obj ) {
      if ( IsInstantiated && obj.Iid != IID.Invalid ) {
        Instance.objectsByIID.Add( obj.Iid, obj );
      }
    }

    /// <summary>
    /// Cancels the entity's casting arrows and removes it from both the pending-destruction set and
    /// the lookup.
    /// </summary>
    public static void RemoveEntity( IID iid ) {
      if ( IsInstantiated ) {
        TargetingController.Instance.CancelCastingArrows( iid );
        Instance.PendingDestruction.Remove( iid );
        Instance.objectsByIID.Remove( iid );
      }
    }

    /// <summary>
    /// Returns null both when the IID is unknown and when the entity is not of type T.
    /// </summary>
    public T GetObject<T>( IID iid ) where T : MonoBehaviour {
      IEntity result = null;

      this.objectsByIID.TryGetValue( iid, out result );
      return result as T;
    }

    /// <summary>
    /// Like GetObject, but can return null in a safe way
    /// </summary>
    public T TryGetObject<T>( IID iid ) where T : MonoBehaviour {
      // An invalid IID returns null before the lookup is touched.
      if ( iid == IID.Invalid ) return null;

      IEntity result = null;

      this.objectsByIID.TryGetValue( iid, out result );
      if ( result == null ) return null;
      return result as T;
    }

    public IEntity GetEntity( ISEntity sentity ) {
      IEntity result = null;

      // Unlike TryGetEntity, a null entity or an invalid IID here fails a Verify before null is
      // returned.
      if ( XDebug.Verify( sentity != null && sentity.Iid != IID.Invalid ) ) {
        this.objectsByIID.TryGetValue( sentity.Iid, out result );
      }

      return result;
    }

    public IEntity TryGetEntity( ISEntity sentity ) {
      IEntity result = null;

      if ( sentity != null && sentity.Iid != IID.Invalid ) {
        this.objectsByIID.TryGetValue( sentity.Iid, out result );
      }

      return result;
    }

    public TEntity TryGetEntity<TEntity>( ISEntity sentity ) where TEntity : class, IEntity {
      return this.TryGetEntity( sentity ) as TEntity;
    }

    /// <summary>
    /// A live view of the lookup, so it changes as entities are added or removed.
    /// </summary>
    public IEnumerable<IEntity> Entities { get { return this.objectsByIID.Values; } }

    #endregion

    #region Input, Raycast and utility routines

    /// <summary>
    /// Fires when the width, height or camera aspect differs from the stored baseline. It
    /// repositions the targets, notifies child handlers and stores the new baseline. It does
    /// nothing while there is no main camera.
    /// </summary>
    private void detectResolutionChange( ) {
      if ( Camera.main == null ) return;

      if ( Screen.width != this.resolutionWidth || Screen.height != this.resolutionHeight || Camera.main.aspect != this.aspect ) {
        OnResolutionChange( );
        this.gameObject.ExecuteInChildren<IResolutionChangeHandler>( null, ( x, y ) => x.OnResolutionChange( ) );
        this.resolutionWidth = Screen.width;
        this.resolutionHeight = Screen.height;
        this.aspect = Camera.main.aspect;
      }
    }

    public void OnResolutionChange( ) {
      this.positionTargets( );
    }

    public void NotifySettingsChange( ) {
      this.gameObject.ExecuteInChildren<ISettingsChangeHandler>( null, ( x, y ) => x.OnSettingsChange( ) );
    }

    /// <summary>
    /// The ally of whichever player is currently in view, or null when no player is in view.
    /// </summary>
    public Player SecondaryPlayer {
      get {
        var primaryPlayer = this.CurrentInViewPlayer;
        if ( primaryPlayer == null ) {
          return null;
        }
        return GetAlliedPlayer( primaryPlayer.Index );
      }
    }

    /// <summary>
    /// Replays only. It rebuilds the state at the last locally played action from the recorder's
    /// history, then reloads the scene from the chosen seat's point of view. Indices outside the
    /// seat range are ignored.
    /// </summary>
    public static void SwitchViewpoint( int playerIndex ) {
      if( !IsInstantiated ) return;
      if( !XDebug.Verify( Instance.SGame != null && GameRecorder.IsInstantiated && !GameRecorder.IsLive ) ) return;
      var setup = Instance.SGame.GameSetup;
      if( !XDebug.Verify( setup != null ) ) return;
      if( playerIndex < 0 || playerIndex >= setup.players.Count ) return;
      var playerAccountId = setup.players[ playerIndex ].id;
      if( !XDebug.Verify( playerAccountId != DBID.Invalid ) ) return;
      var history = GameRecorder.Instance.History;
      if( !XDebug.Verify( history != null && history.Count >= 0 ) ) return;
      // The current local action count minus one, clamped at 0. For example, 5 recorded actions
      // give target index 4.
      var targetGameActionIndex = Math.Max( 0, Instance.History.GameActionCount - 1 );
      var newState = GameRecord.Validate(
        setup,
        history,
        DBID.Invalid,
        targetGameActionIndex,
        false
      );
      // When validation fails, the effect invocation base is reset on the current state and the
      // scene is not reloaded.
      if( !XDebug.Verify( newState != null ) ) {
        GamePerformer.ResetEffectInvocationBase( Instance.SGame );
        return;
      }
      ClientController.Instance.ReloadCombatScene(
        ClientController.Instance.ReplayType,
        newState,
        history,
        playerAccountId,
        targetGameActionIndex
      );
    }

    /// <summary>
    /// True during a replay whenever the local history has at least one node.
    /// </summary>
    public bool CanJumpBack {
      get {
        if( !XDebug.Verify( Instance.SGame != null ) ) return false;
        if( !GameRecorder.IsInstantiated || !GameRecorder.IsReplay ) return false;
        if( !XDebug.Verify( Instance.SGame.GameSetup != null ) ) return false;
        if( !XDebug.Verify( GameRecorder.Instance.History != null && Instance.History.Count >= 0 ) ) return false;
        return Math.Max( 0, Instance.History.Count ) > 0;
      }
    }

    public bool CanJumpForward {
      get {
        if ( !XDebug.Verify( Instance.SGame != null ) ) return false;
        if ( !GameRecorder.IsInstantiated || !GameRecorder.IsReplay ) return false;
        if ( !XDebug.Verify( Instance.SGame.GameSetup != null ) ) return false;
        var history = GameRecorder.Instance.History;
        if ( !XDebug.Verify( history != null && Instance.History.Count >= 0 ) ) return false;
        // True while the local history has fewer nodes than the recorder's history minus one.
        return Math.Max( 0, Instance.History.Count ) < history.Count - 1;
      }
    }

    /// <summary>
    /// Moves the replay by about three actions per unit of delta, then reloads the scene at the new
    /// action index as a Replay from the front player's point of view.
    /// </summary>
    public void JumpTimeline( float delta ) {
      if( !IsInstantiated ) return;
      if( !XDebug.Verify( Instance.SGame != null ) ) return;
      if( !GameRecorder.IsInstantiated || !GameRecorder.IsReplay ) return;
      var setup = Instance.SGame.GameSetup;
      if( !XDebug.Verify( setup != null ) ) return;
      var playerAccountId = Instance.FrontPlayer.AccountId;
      var history = GameRecorder.Instance.History;
      if( !XDebug.Verify( history != null && history.GameActionCount >= 0 ) ) return;
      var targetGameActionIndex = Math.Max( 0, Instance.History.GameActionCount );
      // The action offset is delta/0.333 truncated toward zero. For example, delta 1.0 gives +3
      // and delta -0.5 gives -1. The result is clamped to 0..recorded action count.
      targetGameActionIndex = Mathf.Clamp( targetGameActionIndex + ( int )( delta / 0.333f ), 0, history.GameActionCount );
      var newState = GameRecord.Validate(
        setup,
        history,
        DBID.Invalid,
        targetGameActionIndex,
        false
      );
      if( !XDebug.Verify( newState != null ) ) {
        GamePerformer.ResetEffectInvocationBase( Instance.SGame );
        return;
      }
      ClientController.Instance.ReloadCombatScene(
        ReplayType.Replay,
        newState,
        history,
        playerAccountId,
        targetGameActionIndex
      );
    }

    /// <summary>
    /// Check for hot keys
    /// </summary>
    private void checkCheatAndDebugKeys( ) {
    }

    private Card RaycastCard( ) {
      RaycastHit hit;
      if ( Physics.Raycast( Camera.main.ScreenPointToRay( Input.mousePosition ), out hit, 1000f ) ) {
        Card card = hit.transform.GetComponentInParent<Card>( );
        if ( card != null ) {
          return card;
        }
      }
      return null;
    }

    public bool IsCreatureDragging( ) {
      // True only when the CreatureDragging modal state's actor is a Creature.
      return ModalStates.Instance.GetActorForState( ModalState.CreatureDragging ) is Creature;
    }

    public Creature GetDraggingCreature( ) {
      if ( !IsCreatureDragging( ) ) {
        return null;
      }
      return ModalStates.Instance.GetActorForState<Creature>( ModalState.CreatureDragging );
    }

    /// <summary>
    /// The delay uses WaitForSeconds, so it counts scaled game time.
    /// </summary>
    public void EnqueueCombatFx( float delay, FxRoot fx, FxParams fxParams ) {
      StartCoroutine( CombatFxDelayed( delay, fx, fxParams ) );
    }

    private IEnumerator CombatFxDelayed( float delay, FxRoot fx, FxParams fxParams ) {
      yield return new WaitForSeconds( delay );
      fx.StartFx( fxParams );
    }

    private Action<float> onScrollWheel;

    /// <summary>
    /// When a handler is set, it replaces the default zoom handling for scroll input.
    /// </summary>
    public Action<float> OnScrollWheel { get { return this.onScrollWheel; } set { this.onScrollWheel = value; } }

    /// <summary>
    /// Scrolling down unzooms the front selection and scrolling up zooms it, each only when
    /// allowed.
    /// </summary>
    private void defaultScrollWheelHandler(float value) {
      var player = SelectionController.FrontPlayer;
      if (player == null) {
        return;
      }
      if (value < 0) {
        if (player.CanBeUnzoomed()) {
          player.Unzoom();
        }
      }
      else if (value > 0) {
        if (player.CanBeZoomed()) {
          player.Zoom();
        }
      }
    }

    private void CheckScrollWheelZoom( ) {
      if ( !this.IsGameStarted ) return;

      // Only a non-zero axis value is dispatched, and only after the game has started.
      float delta = Input.GetAxis( "Mouse ScrollWheel" );
      if ( delta != 0 ) {
        if ( this.onScrollWheel != null ) {
          this.onScrollWheel( delta
           );
        } else {
          this.defaultScrollWheelHandler( delta );
        }
      }
    }

    /// <summary>
    /// A selected creature steps within its lane, and a selected card steps within its visual
    /// container. Other selections are ignored.
    /// </summary>
    private void SelectNext( int dir ) {
      ISelectableObject selected = SelectionController.FrontPlayer.SelectedObject;
      Creature creature;
      if ( ( creature = selected as Creature ) != null ) {
        if ( creature.lane != null ) {
          creature.lane.SelectNext( dir );
        }
      }
      else {
        Card card = selected as Card, cardOriginal = card;
        if ( card != null && cardOriginal.VisualContainer != null ) {
          cardOriginal.VisualContainer.SelectNext( dir );
        }
      }
    }

    private void checkControllerInput( ) {
      if ( !this.IsGameStarted )
        return;

    }

    private void checkKeyboardAndMouseInput( ) {
      // Escape first lets the modal states consume it. The escape menu toggles only when none
      // does.
      if ( Input.GetKeyUp( KeyCode.Escape ) && !ModalStates.TryEscape( ) ) {
        this.EscapeMenu.ToggleEscapeMenu( );
      }

      SelectionController selectionController = SelectionController.FrontPlayer;
      // Z tries zooming first, then a pending overlay click, then unzooming.
      if ( Input.GetKeyDown( KeyCode.Z ) ) {
        if ( selectionController.CanBeZoomed( ) ) {
          selectionController.Zoom( );
        }
        else if ( FullScreenOverlay.Instance.IsClickEnabled ) {
          FullScreenOverlay.Instance.Click( );
        }
        else if ( selectionController.CanBeUnzoomed( ) ) {
          selectionController.Unzoom( );
        }
      }

      if ( Input.GetKeyDown( KeyCode.LeftArrow ) ) {
        this.SelectNext( -1 );
      }

      if ( Input.GetKeyDown( KeyCode.RightArrow ) ) {
        this.SelectNext( 1 );
      }
      // Space closes an open card zoom. Otherwise, with hand interaction allowed and no two-stage
      // cast active, it casts the selected card when no modifier is held, or burns it with Shift.
      if ( Input.GetKeyDown( KeyCode.Space ) ) {
        if ( ModalStates.Instance.IsActive( ModalState.CardZoom ) ) {
          ModalStates.Instance.Clear( ModalState.CardZoom );
        }
        else if ( this.CurrentInViewPlayer != null && this.CurrentInViewPlayer.Hand != null && this.CurrentInViewPlayer.Hand.IsInteractionAllowed && !ModalStates.Instance.IsActive( ModalState.TwoStageCast ) ) {
          Card card = this.CurrentInViewPlayer.Hand.SelectedCard;
          if ( card != null ) {
            if ( InputController.IsAnyModifier == false && card.CanBeCast( ) ) {
              card.CastFromUi( );
            }
            else if ( InputController.IsShiftModifier && card.CanBeBurned( ) ) {
              card.BurnFromUi( );
            }
          }
        }
      }

      // Shift+Return presses the end-turn button of the player in view, but only when CanEndTurn
      // allows it.
      if ( Input.GetKeyDown( KeyCode.Return ) && InputController.IsShiftModifier && CanEndTurn( ) ) {
        Player player = GetPlayer( this.CurrentInViewPlayer.Index );
        if ( XDebug.Verify( player != null && player.endTurnButton != null ) ) {
          player.endTurnButton.OnButtonClick( );
        }
      }

      // Outside live games, Ctrl+Shift+1 through 4 switch the viewpoint to seats 0 through 3.
      if ( GameRecorder.IsInstantiated && !GameRecorder.IsLive ) {
        var shift = InputController.IsShiftModifier;
        var ctrl = InputController.IsControlModifier;
        if( Input.GetKeyDown( KeyCode.Alpha1 ) && ctrl && shift ) {
          SwitchViewpoint( 0 );
        }
        if( Input.GetKeyDown( KeyCode.Alpha2 ) && ctrl && shift ) {
          SwitchViewpoint( 1 );
        }
        if( Input.GetKeyDown( KeyCode.Alpha3 ) && ctrl && shift ) {
          SwitchViewpoint( 2 );
        }
        if( Input.GetKeyDown( KeyCode.Alpha4 ) && ctrl && shift ) {
          SwitchViewpoint( 3 );
        }
      }

    }

    private void handleInput( ) {
      // All input checks are skipped while the application window is unfocused.
      if ( Application.isFocused ) {
        this.checkCheatAndDebugKeys( );
        this.checkKeyboardAndMouseInput( );
        this.checkControllerInput( );
        this.CheckScrollWheelZoom( );
      }
    }

    #endregion

    #region Destruction and Dragging

    /// <summary>
    /// Requests are dropped once the controller is inactive. Queued objects are destroyed only when
    /// ProcessDestroyQueue runs.
    /// </summary>
    public void ScheduleForDestruction( GameObject obj ) {
      if ( !IsActive ) return;

      this.destroyQueue.Enqueue( obj );
    }

    /// <summary>
    /// Drains the whole queue in one call, including anything enqueued while it runs.
    /// </summary>
    public void ProcessDestroyQueue( ) {
      while ( this.destroyQueue.Count > 0 ) {
        Destroy( this.destroyQueue.Dequeue( ) );
      }
    }

    /// <summary>
    /// Project a screen position onto the drag guide under it (or the battle mat), easing the height above that surface.
    /// </summary>
    public void DragScreenPosToWorldPos( Vector3 screenPos, Vector3 previousPosition, out Vector3 worldPos, out Vector3 worldNormal ) {
      worldPos = Vector3.zero;
      worldNormal = Vector3.up;

      // The ray keeps its screen direction but starts at the camera's position.
      var ray = Camera.main.ScreenPointToRay( screenPos );
      ray.origin = Camera.main.transform.position;

      // The layer mask is resolved from the layer name on first use and then cached.
      if ( this.dragGuideLayerMask == -1 ) {
        this.dragGuideLayerMask = 1 << LayerMask.NameToLayer( dragGuideLayerName );
      }

      RaycastHit hit;
      bool hitDragGuide = Physics.Raycast( ray, out hit, Mathf.Infinity, this.dragGuideLayerMask, QueryTriggerInteraction.Collide );
      // The drag surface is the drag guide under the pointer if one is hit, and otherwise the
      // battle mat. Each surface has its own target height.
      Transform surface = hitDragGuide ? hit.transform : this.BattleMat.transform;
      var plane = new Plane( surface.up, surface.position );

      float targetHeight = hitDragGuide ? GameDatabase.UiData.CardDragHeightAboveDragGuide : GameDatabase.UiData.CardDragHeightAboveBattleMat;
      float currentHeight = plane.GetDistanceToPoint( previousPosition );
      // The height moves toward its target at no more than CardDragHeightChangeSpeed. For example,
      // current 0, target 2, deltaTime 0.02 and max speed 10 give a raw speed of 100, clamped to
      // 10, so the height becomes 0.2.
      float heightSpeed = ( targetHeight - currentHeight ) / Time.deltaTime;
      heightSpeed = Mathf.Clamp( Mathf.Abs( heightSpeed ), 0f, GameDatabase.UiData.CardDragHeightChangeSpeed ) * Mathf.Sign( heightSpeed );
      float height = currentHeight + heightSpeed * Time.deltaTime;

      float enter = 0f;
      // If the ray misses the plane, the outputs stay at the origin with an up normal.
      if ( !plane.Raycast( ray, out enter ) ) return;

      // The point is pulled back along the ray so that it sits at the given height above the
      // plane. For example, a ray at 120° to the normal gives an angle of 30°, and sin 0.5 makes
      // the offset twice the height.
      float angle = ( Vector3.Angle( ray.direction, plane.normal ) - 90f ) * Mathf.Deg2Rad;
      float offset = height / Mathf.Sin( angle );
      worldPos = ray.GetPoint( enter - offset );
      worldNormal = plane.normal;
    }

    #endregion

    #region Message Handlers

    /// <summary>
    /// hide and destroy the current dialog
    /// </summary>
    private void hideDisconnectDialog( ) {
      // Hides the current dialog and stops a pending delayed show, so a dialog scheduled by
      // onDisconnect never appears.
      GameDialog.Hide( this.disconnectDialog );
      this.disconnectDialog = 0;

      MonoBehaviourUtil.SafeStopCoroutine( this, ref this.disconnectDialogCoroutine );
    }

    /// <summary>
    /// Handles the disconnect event by showing a disconnect actionpanel and non closable dashboard panel
    /// </summary>
    private void onDisconnect( ) {
      this.hideDisconnectDialog( );
      // The disconnect dialog is shown only after reconnectDialogDelay seconds, so a reconnect
      // within that time hides nothing visible.
      this.disconnectDialogCoroutine = this.DoAfterDelay( GameController.reconnectDialogDelay, ( ) => {
        this.disconnectDialog = GameDialog.Show( Localization.Get( "Disconnected" ) );
      } );

      // Marks every seat owned by this client's account as disconnected, then re-evaluates the
      // timer pause.
      foreach ( Player player in this.Players ) {
        if ( player.AccountId == ClientController.Instance.AccountId ) {
          player.OnConnectionStateChange( false );
        }
      }

      checkTurnTimerPaused( );
    }

    /// <summary>
    /// Replaces any dialog with a failure dialog whose button resets the recorder, deactivates the
    /// controller and returns to the main menu.
    /// </summary>
    private void onReconnectFailed( string error ) {
      this.hideDisconnectDialog( );

      this.disconnectDialog = GameDialog.Show( Localization.Get( "ReconnectFailed" ), Localization.Get( "ReconnectExit" ),
        ii => {
          GameRecorder.Instance.Reset( );
          IsActive = false;

          ClientController.Instance.LoadMainMenu( );
        }
      );
    }

    /// <summary>
    /// Applies the server's pause totals for the current turn, then restores the local seats' grace
    /// period and bonus time from the response before marking them connected.
    /// </summary>
    private void onReconnectSuccess( ReconnectResponseMessage message ) {
      this.hideDisconnectDialog( );

      updateGameAuxInfo( message.GameAuxInfo );

      foreach ( Player player in this.Players ) {
        if ( player.AccountId == ClientController.Instance.AccountId ) {
          player.DisconnectedGracePeriodRemaining = (float)message.PlayerGameAuxInfo.DisconnectedGracePeriodRemaining.TotalSeconds;
          player.EndTurnBonusTime = (float)message.PlayerGameAuxInfo.EndTurnBonusTime.TotalSeconds;
          player.OnConnectionStateChange( true );
        }
      }

      checkTurnTimerPaused( );
    }

    /// <summary>
    /// If the server reports more actions than the local history holds, the missing remote actions
    /// are performed in order. Each one must have the index equal to the current history length. If
    /// the server is behind, local actions from its count onward are sent again.
    /// </summary>
    private void resyncGame( ReconnectResponseMessage message ) {
      if ( message.Turn > this.History.Count ) {
        var gameRecord = message.GameRecord;
        if ( XDebug.Verify( gameRecord != null && gameRecord.History != null && gameRecord.History.GameActionCount > 0 ) ) {
          for ( int jj = 0; jj < gameRecord.History.GameActionCount; ++jj ) {
            var node = gameRecord.History.GameAction( jj );
            if ( XDebug.Verify( node.Index == this.History.Count ) ) { // should never fail
              var action = node.Action;
              var player = GetPlayer( action.actor.PlayerIdx );
              if ( XDebug.Verify( player != null && !player.IsLocal ) ) {
                GamePerformer.Instance.Perform( player, action, false, false, node.PreChecksum, node.PostChecksum );
              }
            }
          }
        }
      }
      else if ( message.Turn < this.History.Count ) {
        for ( int ii = message.Turn; ii < this.History.GameActionCount; ++ii ) {
          var node = this.History.GameAction( ii );
          var action = node.Action;
          int playerIndex = this.GetPlayerIndex( node.AccountId );
          Player player = GetPlayer( playerIndex );
          if ( XDebug.Verify( player != null && player.IsLocal ) ) {
            ClientController.Instance.SendGameAction( ii, playerIndex, action, node.PreChecksum, node.PostChecksum, node.MovesConsidered );
          }
        }
      }
    }

    /// <summary>
    /// The server's pause totals are applied only when they describe the turn currently in play.
    /// Values for any other turn are ignored.
    /// </summary>
    private void updateGameAuxInfo( GameAuxInfo gameAuxInfo ) {
      if ( XDebug.Verify( this.SGame != null ) && this.SGame.turn == gameAuxInfo.Turn ) {
        this.disconnectedEndTurnPauseTime = gameAuxInfo.DisconnectedEndTurnPauseTime;
        this.endTurnPauseTime = gameAuxInfo.EndTurnPauseTime;
      }
    }

    /// <summary>
    /// Ignored when the controller is not active in the scene. The disconnected player is matched
    /// by name, gets the server's remaining grace period and is marked disconnected.
    /// </summary>
    private void onDisconnectOther( NetMessage untypedMessage ) {
      if ( this.ExistsInScene( ) && this.isActiveAndEnabled ) {
        var message = untypedMessage as DisconnectMessage_FeCl;
        if ( XDebug.Verify( message != null ) ) {
          if ( IsGameValid ) {
            updateGameAuxInfo( message.GameAuxInfo );
          }
          var otherPlayerInfo = this.Players.First( p => p.Name == message.Player.Name );
          if ( otherPlayerInfo != null ) {
            otherPlayerInfo.DisconnectedGracePeriodRemaining = (float)message.DisconnectedGracePeriodRemaining.TotalSeconds;
            otherPlayerInfo.OnConnectionStateChange( false );

            checkTurnTimerPaused( );
          }
        }
      }
    }

    /// <summary>
    /// Matches the reconnected player by name, marks them connected and re-evaluates the timer
    /// pause.
    /// </summary>
    private void onReconnectOther( NetMessage untypedMessage ) {
      if ( this.ExistsInScene( ) && this.isActiveAndEnabled ) {
        var message = untypedMessage as ReconnectOtherMessage_FeCl;
        if ( XDebug.Verify( message != null ) ) {
          if ( IsGameValid ) {
            updateGameAuxInfo( message.GameAuxInfo );
          }
          var otherPlayerInfo = this.Players.First( p => p.Name == message.Player.Name );
          if ( otherPlayerInfo != null ) {
            otherPlayerInfo.OnConnectionStateChange( true );

            checkTurnTimerPaused( );
          }
        }
      }
    }
    
    /// <summary>
    /// Tracks only incomplete missions with a valid GUID, starting each one with start and end both
    /// at its current value. The dictionary stays null when there are none.
    /// </summary>
    private void recordDailyMissionsInProgressAtStart(  ) {
      var collection = ClientController.Instance.DailyMissionCollection;
      if( collection != null ) {
        foreach( var mission in collection.DailyAndBreadcrumbMissions ) {
          if( mission.Guid != GUID.Invalid && !mission.IsComplete ) {
            if( DailyMissionsProgress == null ) {
              DailyMissionsProgress = new Dictionary<GUID, DailyMissionProgress>( );
            }
            DailyMissionsProgress.Add(
              mission.Guid,
              new DailyMissionProgress( ) {
                ProgressStart = mission.CurrentValue,
                ProgressEnd = mission.CurrentValue
              }
            );
          }
        }
      }
    }

    /// <summary>
    /// Updates only missions tracked at start. Messages for other GUIDs are ignored.
    /// </summary>
    private void onDailyMissionProgressUpdate( NetMessage untypedMessage ) {
      var message = untypedMessage as DailyMissionProgressUpdate_FeCl;
      if ( XDebug.Verify( message != null ) && DailyMissionsProgress != null && DailyMissionsProgress.ContainsKey( message.DailyMissionGuid ) ) {
        var dailyMissionProgress = DailyMissionsProgress[ message.DailyMissionGuid ];
        dailyMissionProgress.ProgressEnd = message.Progress;
        dailyMissionProgress.IsComplete = message.IsComplete;
      }
    }

    #endregion

    /// <summary>
    /// Turns hints off and clears any marquee message currently shown.
    /// </summary>
    public void DisableHints( ) {
      if ( XDebug.Verify( this.Hints != null ) ) {
        this.Hints.Enabled = false;
      }
      marquee.CancelAll( );
    }

    /// <summary>
    /// Remaining time is base plus bonus minus elapsed, floored at 0. For example, base 90, bonus
    /// 20 and 45 s elapsed leave 65. Without turn-time info it returns 1000, so timeouts never
    /// trigger.
    /// </summary>
    public float GetTurnTimeRemaining( ) {
      float turnTimeBase, turnTimeBonus, turnTimeBonusMax;
      if ( GetTurnTimeInfo( SGame.CurrentPlayerIdx, out turnTimeBase, out turnTimeBonus, out turnTimeBonusMax ) ) {
        float turnTimeAvailable = turnTimeBase + turnTimeBonus;
        return Mathf.Max( 0f, turnTimeAvailable - GetTurnTimeElapsed( ) );
      }
      else {
        return 1000f;
      }
    }

    /// <summary>
    /// Elapsed time is the time since the turn began minus every pause. For example, a turn that
    /// began 60 s ago with 5 s of disconnect pause and 10 s of decision pause has 45 s elapsed.
    /// </summary>
    public float GetTurnTimeElapsed( ) {
      var turnBeginTime = GetBeginTurnTime( );

      float pauseTime = 0;
      if ( this.disconnectedTurnTimerTimestamp != DateTime.MinValue ) {
        // An open disconnect span counts together with the closed disconnect total, and the sum is
        // capped at DisconnectedEndTurnPauseTimeMax.
        var disconnectedBaseTime = DateTime.UtcNow - this.disconnectedTurnTimerTimestamp + this.disconnectedEndTurnPauseTime;
        pauseTime += ( float )( XMath.Min( disconnectedBaseTime, ClientController.Instance.GameSettings.DisconnectedEndTurnPauseTimeMax ).TotalSeconds );
      } else {
        pauseTime += ( float )this.disconnectedEndTurnPauseTime.TotalSeconds;
      }

      pauseTime += ( float )this.endTurnPauseTime.TotalSeconds;

      // An open decision pause counts up to now.
      if ( this.turnTimerPausedTimestamp != DateTime.MinValue ) {
        pauseTime += ( float )( DateTime.UtcNow - this.turnTimerPausedTimestamp ).TotalSeconds;
      }

      return Mathf.Max( 0f, ( float )( DateTime.UtcNow - turnBeginTime ).TotalSeconds - pauseTime );
    }

    public bool IsTurnTimerActive( ) {
      var playerIndex = SGame.CurrentPlayerIdx;
      return HasTurnTimer( playerIndex );
    }

    /// <summary>
    /// True while either a disconnect span or a decision pause span is open.
    /// </summary>
    public bool IsTurnTimerPaused( ) {
      return disconnectedTurnTimerTimestamp != DateTime.MinValue || turnTimerPausedTimestamp != DateTime.MinValue;
    }

    /// <summary>
    /// Only live, valid, running games with a positive TurnTime in the seat's setup have a timer.
    /// Seat data comes from the SGame here, but from the Player component in GetTurnTimeInfo.
    /// </summary>
    public bool HasTurnTimer( int playerIndex ) {
      if ( !IsGameValid || !IsLive || !SGame.IsGameOn )
        return false;

      var player = SGame.GetPlayer( playerIndex );
      if ( XDebug.Verify( player != null ) && player.SetupData != null &&
        player.SetupData.TurnTime > 0 ) {
        return true;
      }
      return false;
    }

    /// <summary>
    /// All outputs are 0 and the result is false when there is no timer. Otherwise the bonus cap is
    /// EndTurnTimeBankMultiplier times TurnTime; for example, a multiplier of 2 and TurnTime 60
    /// give 120.
    /// </summary>
    public bool GetTurnTimeInfo( int playerIndex, out float turnTimeBase, out float turnTimeBonus, out float turnTimeBonusMax ) {
      var player = GetPlayer( playerIndex );
      if ( !IsGameValid || !IsLive || !SGame.IsGameOn ||
           ( !XDebug.Verify( player != null ) || player.SetupData == null ) ) {
        turnTimeBase = 0f;
        turnTimeBonus = 0f;
        turnTimeBonusMax = 0f;
        return false;
      }

      var turnTime = player.SetupData.TurnTime;
      if ( turnTime == 0 ) {
        turnTimeBase = 0f;
        turnTimeBonus = 0f;
        turnTimeBonusMax = 0f;
        return false;
      }

      turnTimeBase = turnTime;
      turnTimeBonus = player.EndTurnBonusTime;
      turnTimeBonusMax = ClientController.Instance.GameSettings.EndTurnTimeBankMultiplier * turnTime;
      return true;
    }

    /// <summary>
    /// True in a live game's play phase when some seat has the current turn, has not started ending
    /// it and has its UI enabled.
    /// </summary>
    public bool CanEndTurn( ) {
      if ( !GameRecorder.IsLive || !IsGameValid || !SGame.IsGameOn || SGame.GamePhase != GamePhaseT.Play )
        return false;

      Predicate<Player> predicate = p => p.IsCurrentTurn && p.EndTurnStage == EndTurnStage.None && p.IsUiEnabled;

      return Algorithm.Count( Players, predicate ) > 0;
    }

    /// <summary>
    /// Live games only, and only for local seats. Deferred input actions run before the soft reset
    /// and the Ready end-turn request.
    /// </summary>
    public void EndTurn( int playerIndex ) {
      if ( !GameRecorder.IsLive || !SGame.IsGameOn ) return;

      Player player = GetPlayer( playerIndex );
      if ( !XDebug.Verify( player != null ) || !player.IsLocal ) return;

      TriggerAllPendingInputActions( playerIndex );

      if ( player.IsLocal && player.IsUiEnabled ) {
        SoftReset( SoftResetStyle.EndTurn );
      }

      player.EndTurn( EndTurnStage.Ready );
    }

    /// <summary>
    /// Asks each local seat whose turn it is to end, and stops once SGame.Turn moves past the given
    /// turn.
    /// </summary>
    public void EndTurnAll( int turn ) {
      foreach ( Player player in this.Players ) {
        if ( this.SGame.Turn != turn ) { //used to break once the SGame has moved to a new turn
          break;
        }

        if ( player.IsLocal && player.IsCurrentTurn ) {
          player.EndTurnAll( );
        }
      }
    }



    /// <summary>
    /// Opens or closes the two pause spans for the current seat's timer. Nothing happens when that
    /// seat has no timer.
    /// </summary>
    private void checkTurnTimerPaused( ) {
      if ( HasTurnTimer( SGame.CurrentPlayerIdx ) ) {
        // check culprits
        bool sentinelHasFlag = false;

        bool playerHasFlag = false;
        // Outside normal play, the timer pauses while any seat that does not have the turn can
        // still act, for example while it answers a decision.
        if ( this.SGame.IsGameOn && !this.SGame.IsNormalPlayGamePhase ) {
          foreach ( SPlayer sPlayer in this.SGame.players ) {
            if ( !sPlayer.IsCurrentTurn && this.SGame.CanPerformAnyAction( sPlayer.Index ) ) {
              playerHasFlag = true;
              break;
            }
          }
        }
        sentinelHasFlag |= playerHasFlag;

        // respond
        var endTurnFlag = turnTimerPausedTimestamp != DateTime.MinValue;
        // A closing decision span adds its length to endTurnPauseTime. An opening span records the
        // current time. If the state has not changed, nothing is touched.
        if ( endTurnFlag && !sentinelHasFlag ) {
          this.endTurnPauseTime += ( DateTime.UtcNow - turnTimerPausedTimestamp );
          turnTimerPausedTimestamp = DateTime.MinValue;
        }
        else if ( !endTurnFlag & sentinelHasFlag ) {
          this.turnTimerPausedTimestamp = DateTime.UtcNow;
        }

        // check connectivity
        bool haveDisconnected = false;
        // The disconnect span is open while any seat with the current turn is disconnected.
        foreach ( Player player in this.players ) {
          if ( player.IsCurrentTurn && !player.IsConnected ) {
            haveDisconnected = true;
            break;
          }
        }
        var playerDisconnectedFlag = this.disconnectedTurnTimerTimestamp != DateTime.MinValue;
        if ( playerDisconnectedFlag && !haveDisconnected ) {
          // A closing disconnect span is added to the total, which is then capped at
          // DisconnectedEndTurnPauseTimeMax.
          this.disconnectedEndTurnPauseTime += (DateTime.UtcNow - this.disconnectedTurnTimerTimestamp);
          this.disconnectedEndTurnPauseTime = XMath.Min( this.disconnectedEndTurnPauseTime,
            ClientController.Instance.GameSettings.DisconnectedEndTurnPauseTimeMax );
          this.disconnectedTurnTimerTimestamp = DateTime.MinValue;
        }
        else if (!playerDisconnectedFlag & haveDisconnected) {
          this.disconnectedTurnTimerTimestamp = DateTime.UtcNow;
        }
      }
    }

    /// <summary>
    /// Someone was burned. Perform notifications and cleanup.
    /// </summary>
    /// <param name="player"></param>
    /// <param name="card"></param>
    public void RaiseOnBurned( Player player, Card card ) {
      // Raises OnBurnedEvent with the card's burn data, then notifies the tutorial and the hints.
      if ( this.OnBurnedEvent != null ) {
        this.OnBurnedEvent( this, new BurnEventArgs( player, card.CardData.burn ) );
      }

      TutorialController.OnBurnEnd( player, card );

      this.Hints.OnBurned( );
    }

    #region SLoMo
    public void BeginSloMo( ) {
      this.beginSloMo = true;
      this.beginSloMoTime = Time.time;
    }

    /// <summary>
    /// Time scale eases from 1 to 0.5 over 0.1 s and then holds at 0.5. For example, 0.05 s after
    /// BeginSloMo it is 0.75.
    /// </summary>
    private void updateSloMo( ) {
      if ( this.beginSloMo ) {
        const float slomoTime = 0.1f;
        float realTimeDelta = Mathf.Clamp( ( Time.time - this.beginSloMoTime ) / slomoTime, 0.0f, 1.0f );
        this.TimeScale = Mathf.Lerp( 1.0f, 0.5f, realTimeDelta );

        if ( realTimeDelta >= 1.0f ) {
          this.beginSloMo = false;
          this.beginSloMoTime = 0;
          this.TimeScale = 0.50f;
        }
      }
    }
    #endregion

    #region Game Ending
    /// <summary>
    /// Sets the victory or defeat music, clears modal state and the timer pause bookkeeping,
    /// notifies child handlers, the client and the tutorial, then shows the win/lose screen and
    /// closes metrics.
    /// </summary>
    public void OnEndGame( int winnerIndex ) {
      updateMusicMode( true );

      this.SoftReset( SoftResetStyle.EndGame );
      this.OnEndTurn( );

      this.gameObject.ExecuteInChildren<IEndGameHandler>( null, ( x, y ) => x.OnEndGame( winnerIndex ) );

      ClientController.Instance.OnGameEnd( );

      TutorialController.OnEndGame( );

      if ( XDebug.Verify( this.WinLoseController != null ) ) {
        this.WinLoseController.WinLose( winnerIndex );
      }

      this.Metrics.EndGame( this.SGame, winnerIndex );
    }

    /// <summary>
    /// Sets or clears the vote bit of every seat sharing the given seat's controller. For example,
    /// one account controlling seats 0 and 1 votes for both. The new count is then passed to the
    /// win/lose screen.
    /// </summary>
    public void PlayAgain( int playerIndex, bool value ) {
      if ( !XDebug.Verify( IsGameValid ) ) return;
      var setup = GameSetup;
      if ( !XDebug.Verify( setup != null && setup.players != null && playerIndex < setup.players.Count ) ) return;

      DBID controller = setup.players[playerIndex].controller;

      for ( int ii = 0; ii < setup.players.Count; ++ii ) {
        if ( setup.players[ii].controller == controller )
        {
          if ( value ) {
              playAgain |= ( 1u << ii );
          }
          else {
              playAgain &= ~( 1u << ii );
          }
        }
      }

      if ( XDebug.Verify( this.WinLoseController != null ) ) {
        this.WinLoseController.HandlePlayAgain( BitMath.CountSetBits( playAgain ), PlayerCount, EveryonePresent );
      }
    }

    /// <summary>
    /// Clears the vote of every seat controlled by the leaving account and updates the win/lose
    /// screen. The present mask is left unchanged.
    /// </summary>
    public void HandleExitGame( DBID accountId ) {
      if ( !IsGameValid ) return;
      var setup = GameSetup;
      if ( !XDebug.Verify( setup != null && setup.players != null ) ) return;

      for ( int ii = 0; ii < setup.players.Count; ++ii ) {
        if ( setup.players[ii].controller == accountId )
        {
          playAgain &= ~( 1u << ii );
        }
      }

      if ( XDebug.Verify( this.WinLoseController != null ) ) {
        this.WinLoseController.HandlePlayAgain( BitMath.CountSetBits( playAgain ), PlayerCount, EveryonePresent );
      }
    }

    /// <summary>
    /// Runs the end-game notifications without the win/lose screen, resets the recorder, leaves the
    /// game and then starts the same puzzle again.
    /// </summary>
    public void Retry( ) {
      // Don't like copy/pasting this code, but we're throwing away the rest of the game on retry.
      var puzzleGuid = this.SGame.GameSetup.MissionGuid;
      // Retry always reports winner index 1 to handlers and metrics.
      var winnerIndex = 1;

      updateMusicMode( true );

      this.SoftReset( SoftResetStyle.EndGame );
      this.OnEndTurn( );

      this.gameObject.ExecuteInChildren<IEndGameHandler>( null, ( x, y ) => x.OnEndGame( winnerIndex ) );

      ClientController.Instance.OnGameEnd( );

      TutorialController.OnEndGame( );

      this.Metrics.EndGame( this.SGame, winnerIndex );

      GameRecorder.Instance.Reset( );

      // The mission GUID captured above is used in the exit callback to start the puzzle again.
      ClientController.Instance.SendExitGame(
        ( msg, _ ) => {
          if ( XDebug.Verify( puzzleGuid != GUID.Invalid ) ) {
            ClientController.Instance.BeginPuzzleGame( puzzleGuid );
          }
        }
      );
    }

    /// <summary>
    /// Merges when both sides are non-null. Otherwise it keeps the existing rewards, or takes the
    /// new ones when none are held yet.
    /// </summary>
    public void ReceiveReward( Rewards rewards ) {
      if ( this.Rewards != null && rewards != null ) {
        this.Rewards.Merge( rewards );
      }
      else {
        this.Rewards = this.Rewards == null ? rewards : this.Rewards;
      }
    }

    /// <summary>
    /// Builds a fresh Rewards object holding only tracked missions that changed value or completed,
    /// then merges in the rewards received from the server.
    /// </summary>
    public Rewards GetRewards( ) {
      var result = new Rewards( );

      if ( DailyMissionsProgress != null ) {
        foreach ( var kvp in DailyMissionsProgress ) {
          if ( kvp.Value.ProgressStart != kvp.Value.ProgressEnd || kvp.Value.IsComplete ) {
            result.AddDailyMissionProgress( kvp.Key, kvp.Value.ProgressStart, kvp.Value.ProgressEnd, kvp.Value.IsComplete );
          }
        }
      }

      result.Merge( this.Rewards );
      return result;
    }

    /// <summary>
    /// Resets the recorder and deactivates the controller before loading the previous scene.
    /// </summary>
    public void ExitGame( ) {
      GameRecorder.Instance.Reset( );
      IsActive = false;

      ClientController.Instance.LoadLastScene( );
    }

    /// <summary>
    /// Aborts all AI players and cancels animation paths in the scene named "combat" before any
    /// scene load.
    /// </summary>
    private void onBeforeSceneLoad( object sender, SceneLoadArgs sceneLoadArgs ) {
      foreach ( Player player in this.Players ) {
        if ( player.AI != null ) {
          player.AI.Abort( );
        }
      }

      foreach ( AnimPath animPath in FindObjectsOfType<AnimPath>( ) ) {
        if ( animPath.gameObject.scene.name == "combat" ) {
          animPath.Cancel( false );
        }
      }
    }
    #endregion

    /// <summary>
    /// Passes previousSgame, the state before the action, to the new tile.
    /// </summary>
    public void AddVisualHistory( DBID accountId, GameAction action ) {
      if ( !XDebug.Verify( this.VisualHistory != null ) ) return;

      this.VisualHistory.AddTile( this.PreviousSGame, accountId, action );
    }

    /// <summary>
    /// Plays the prefab only when the key is new, and stores the instance so it can be removed by
    /// key later.
    /// </summary>
    public void AddKeyedPersistentFx( string key, FxRoot fxPrefab, Entity source = null, Entity target = null, int intensity = 0 ) {
      if ( !XDebug.Verify( !String.IsNullOrEmpty( key ) && fxPrefab != null ) ) return;

      if( this.FxLookup != null && this.FxLookup.ContainsKey( key ) ) {
        // Prevent persistent fx where the condition is duplicated, which is detected through the key for the fx.
        // for example Fervor on both player and creature, or multiple Fervor fx where the hand size is the same.
        // This fails to consider multiple Fervor fx where the hand sizes are different, but we have accepted that behavior.
        return;
      }
      
      var fxObject = FxRoot.PlayFromPrefab( fxPrefab, new FxParams( source, target, intensity ) );
      if ( XDebug.Verify( fxObject != null ) ) {
        this.FxLookup.Add( key, fxObject );
      }
    }

    /// <summary>
    /// Unknown keys are ignored. A known key is removed from the lookup and its fx is stopped.
    /// </summary>
    public void RemoveKeyedPersistentFx( string key ) {
      if ( !XDebug.Verify( !String.IsNullOrEmpty( key ) ) ) return;
      
      FxRoot fxObject;
      if ( !this.FxLookup.TryGetValue( key, out fxObject ) ) {
        return;
      }
      this.FxLookup.Remove( key );
      fxObject.StopFx( );
    }

    public void RemoveKeyedPersistentFx( Predicate< string > predicate ) {
      if ( !XDebug.Verify( predicate != null ) ) return;
      
      // Matching keys are collected first, because removing entries from a Dictionary while
      // enumerating it throws.
      List< string > table = null;
      foreach ( var kvp in this.FxLookup ) {
        if( predicate( kvp.Key ) ) {
          XList.GetAndCreateIfNull( ref table );
          table.Add( kvp.Key );
        }
      }
      
      if ( table != null ) {
        foreach ( var key in table ) {
          FxRoot fxObject;
          if ( !this.FxLookup.TryGetValue( key, out fxObject ) ) {
            continue;
          }

          this.FxLookup.Remove( key );
          fxObject.StopFx( );
        }
      }
    }

    /// <summary>
    /// Loads and spawns a seasonal effect when the server's UTC date falls inside a fixed window of
    /// days.
    /// </summary>
    private void initSpecialEvents( ) {
      DateTime serverTime = ClientController.Instance.ServerTimeUtc;
      if ( serverTime.Month == 3 && serverTime.Day >= 16 && serverTime.Day <= 18 ) {
        var obj = AssetBundleLoader.Instance.Load<GameObject>( "SpecialEvents/StPatricks/FallingClovers" );
        if ( XDebug.Verify( obj != null ) ) {
          XDebug.Verify( Instantiate( obj, Vector3.zero, Quaternion.identity ) != null );
        }
      }
    }

    /// <summary>
    /// Mutes the emotes of every seat whose setup id equals the account.
    /// </summary>
    public void MutePlayer(DBID accountId ) {
      foreach( Player p in this.Players )
      {
        if( p.SetupData.id == accountId )
        {
          if( p.EmoteControl != null )
          {
            p.EmoteControl.Muted = true;
          }
        }
      }
    }

    /// <summary>
    /// Forwards to the CardTracker when both the controller and the tracker exist. Otherwise the
    /// call does nothing.
    /// </summary>
    public static void TrackCard( int ownerIndex, int controllerIndex, IID iid, GUID cardGuid, BurnState burnState, CardFlags flags, uint revealed, CardTracker.TrackedZone zone = CardTracker.TrackedZone.NoChange ) {
      if ( IsInstantiated ) {
        var instance = Instance;
        if ( instance.CardTracker != null ) {
          instance.CardTracker.TrackCard( ownerIndex, controllerIndex, iid, cardGuid, burnState, flags, revealed, zone );
        }
      }
    }

    public void ChangedShadowQuality( ) {
      foreach ( var team in this.teams ) {
        team.ChangedShadowQuality( );
      }
    }

    #region Graveyard

    public void DestroyTempGraveyardCards( ) {
      foreach ( var player in this.Players ) {
        player.Graveyard.DestroyTempCards( );
      }
    }

    #endregion

    #region StaticFinder Methods

    /// <summary>
    /// Fades the music and ambience out, ends combat in the client, then exits.
    /// </summary>
    public void ExitGameAfterFade( ) {
      AudioData.Instance.MusicController.Stop( AudioData.Instance.MusicFadeOutTime );
      if ( AudioData.Instance.GameplayCombatSceneAmbient != null )
        AudioData.Instance.GameplayCombatSceneAmbient.Stop( Moona.MUtil.StopMode.STOP_DUCK, AudioData.Instance.MusicFadeOutTime );
      ClientController.Instance.EndCombat( );
      this.ExitGame( );
    }

    /// <summary>
    /// Calls the action on local, non-AI seats that can take normal turn actions, in seat order,
    /// and stops at the first one that returns true.
    /// </summary>
    public bool ForEachPlayerUntilSuccess( Func<Player, bool> action, bool respectSecondaryPlayerKeyModifier = true ) {
      foreach ( Player player in this.Players ) {
        if ( player.IsLocal && !player.IsAi && CanPerformNormalTurnActions( player.Index ) ) {
          // In four-player games, holding Ctrl limits the choice to odd-index seats. For example,
          // with local seats 0 and 1, seat 0 is skipped and seat 1 is tried.
          if ( !respectSecondaryPlayerKeyModifier || !this.SGame.IsFourPlayer || ( !Input.GetKey( KeyCode.LeftControl ) && !Input.GetKey( KeyCode.RightControl ) || ( player.Index % 2 != 0 ) ) )
            if ( action( player ) ) {
              return true;
            }
        }
      }
      return false;
    }

    public static bool CanPerformNormalTurnActions( int playerIndex ) {
      // The remaining-time check passes for untimed games, because GetTurnTimeRemaining returns
      // 1000 for them.
      return IsGameValid && Instance.HasTurnBegun && Instance.SGame.CanPerformNormalTurnActions( playerIndex ) && Instance.GetTurnTimeRemaining( ) > 0f;
    }

    /// <summary>
    /// In Two-Headed Giant, creatures, lane enchantments and lanes on lane 6 pick between the
    /// team's primary and primary+1 seats. Every other case returns the entity's own seat.
    /// </summary>
    public static int GetActiveController( IEntity entity ) {
      if ( !IsInstantiated ) return -1;

      var sgame = Instance.SGame;
      switch ( sgame.GameMode ) {
        case GameMode.TwoHeadedGiant:
          switch ( entity.ActionTargetType ) {
            case ActionTarget.Type.Creature:
            case ActionTarget.Type.LaneEnchantment:
            case ActionTarget.Type.Lane:
              if ( entity.Lane != 6 ) {
                return entity.PlayerIdx;
              }
              else {
                // select alternative primary/secondary player based on ctrl input
                int primaryPlayerIndex = sgame.GetPrimaryPlayerIndex( entity.PlayerIdx );
                var primaryPlayer = GetPlayer( primaryPlayerIndex );
                var secondaryPlayer = GetPlayer( primaryPlayerIndex + 1 );
                // A seat counts as selectable when it is local and not AI. Ctrl picks the
                // secondary seat only when both seats are selectable.
                var primaryAsPlayer = primaryPlayer.IsLocal && !primaryPlayer.IsAi;
                if ( !( secondaryPlayer.IsLocal && !secondaryPlayer.IsAi ) ) {
                  return primaryPlayer.Index; // if the other player is nonlocal, choose primary
                }
                else if ( !primaryAsPlayer ) {
                  return secondaryPlayer.Index; // choose secondary if primary is nonlocal
                }
                else {
                  if ( Input.GetKey( KeyCode.LeftControl ) || Input.GetKey( KeyCode.RightControl ) ) {
                    return secondaryPlayer.Index;
                  }
                  else {
                    return primaryPlayer.Index;
                  }
                }
              }
          }
          break;
      }

      return entity.PlayerIdx;
    }
    
    /// <summary>
    /// In Two-Headed Giant, lanes below 6 belong to seat team*2 and lanes above 6 to seat team*2+1,
    /// so team 1 with lane 3 gives seat 2. Lane 6 uses the same primary/secondary choice as
    /// GetActiveController.
    /// </summary>
    internal static Player getActiveController( ActionTarget.Type type, int owner, int team, int lane ) {
      if( !IsInstantiated ) return null;

      var mode = Instance.SGame.GameMode;
      switch ( mode ) {
        case GameMode.TwoHeadedGiant:
          if ( !XDebug.Verify(
            type == ActionTarget.Type.Creature || type == ActionTarget.Type.LaneEnchantment || type == ActionTarget.Type.Lane
          ) ) return GetPlayer( owner );
          if ( lane < 6 ) {
            return GetPlayer( team * 2 );
          }
          else if ( lane > 6 ) {
            return GetPlayer( team * 2 + 1 );
          }
          else {
            int primaryPlayerIndex = team * 2;
            var primaryPlayer = GetPlayer( primaryPlayerIndex );
            var secondaryPlayer = GetPlayer( primaryPlayerIndex + 1 );
            var primaryAsPlayer = primaryPlayer.IsLocal && !primaryPlayer.IsAi;
            if ( !(secondaryPlayer.IsLocal && !secondaryPlayer.IsAi) ) {
              return primaryPlayer; // if the other player is nonlocal, choose primary
            }
            if ( !primaryAsPlayer ) {
              return secondaryPlayer; // choose secondary if primary is nonlocal
            }
            if ( Input.GetKey( KeyCode.LeftControl ) || Input.GetKey( KeyCode.RightControl ) ) {
              return secondaryPlayer;
            }
            else {
              return primaryPlayer;
            }
          }
      }
      
      // Outside Two-Headed Giant, the team index is used directly as the seat index.
      return GetPlayer( team );
    }

    /// <summary>
    /// In Two-Headed Giant the controller is a team index. For example, seat 3 with controller 1 on
    /// lane 8 passes, because 3/2 = 1 and 3 == 1*2+1. Other modes compare the controller with the
    /// seat directly.
    /// </summary>
    public bool CanBeControlledBy( Player player, int controller, int lane ) {
      var mode = this.SGame.GameMode;

      switch ( mode ) {
        case GameMode.TwoHeadedGiant:
          if ( controller != player.Index / 2 ) {
            return false;
          }
          if ( lane < 6 ) {
            return player.Index == controller * 2;
          }
          else if ( lane > 6 ) {
            return player.Index == controller * 2 + 1;
          }
          else {
            //the shared lane can be controlled by either player of the team
            return true;
          }
      }
      return controller == player.Index;
    }

    #endregion

    #region PendingInputAction

    /// <summary>
    /// Does nothing until AddPendingInputAction has created the lists.
    /// </summary>
    public void CancelPendingInputAction( int playerIndex, Action action ) {
      if ( this.playerPendingInputActions != null ) {
        if ( XDebug.Verify( playerIndex >= 0 && playerIndex < this.playerPendingInputActions.Count ) ) {
          this.playerPendingInputActions[playerIndex].Remove( action );
        }
      }
    }

    /// <summary>
    /// The per-seat lists are sized from players.Count on first use. Seats beyond that count fail
    /// the range Verify.
    /// </summary>
    public void AddPendingInputAction( int playerIndex, Action action ) {
      if ( this.playerPendingInputActions == null ) {
        this.playerPendingInputActions = new List<List<Action>>( );
        for ( int ii = 0; ii < this.players.Count; ii++ ) {
          this.playerPendingInputActions.Add( new List<Action>( ) );
        }
      }

      if ( XDebug.Verify( this.playerPendingInputActions != null && playerIndex >= 0 && playerIndex < this.playerPendingInputActions.Count ) ) {
        var playerPendingAction = this.playerPendingInputActions[playerIndex];

        // Removing before adding keeps each action at most once per seat, even if the duplicate
        // Verify fails.
        var result = playerPendingAction.Remove( action );
        XDebug.Verify( !result ); //the action should not have been in the pending input list

        playerPendingAction.Add( action );
      }
    }

    /// <summary>
    /// Runs the action only when it was still pending for that seat, so an action never runs twice.
    /// </summary>
    public void TriggerPendingInputAction( int playerIndex, Action action ) {
      if ( !XDebug.Verify( action != null ) ) return;
      if ( XDebug.Verify( this.playerPendingInputActions != null && playerIndex >= 0 && playerIndex < this.playerPendingInputActions.Count ) ) {
        if ( XDebug.Verify( this.playerPendingInputActions[playerIndex].Remove( action ) ) ) {
          action( );
        }
      }
    }

    public void TriggerAllPendingInputActions( int playerIndex ) {
      if ( this.playerPendingInputActions != null ) {
        if ( XDebug.Verify( this.playerPendingInputActions != null && playerIndex >= 0 && playerIndex < this.playerPendingInputActions.Count ) ) {
          var playerPendingAction = this.playerPendingInputActions[playerIndex];

          // Actions run in insertion order and the list is cleared afterwards. An action must not
          // add or cancel pending actions for the same seat, because changing a List during
          // foreach throws.
          foreach ( Action action in playerPendingAction ) {
            action( );
          }

          playerPendingAction.Clear( );
        }
      }
    }

    #endregion
  }
}
