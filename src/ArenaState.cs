/*
 * Tracks one player's arena run: drafting a card collection, building a deck from it, playing up
 * to nine stages and paying out rewards. Begin resets the run and starts in Drafting with a new
 * SDraft. SetDeck or OnDeck moves the run to OnDeck once the draft has reached its target rounds.
 * HandleNextBout and HandleBoutResult store stages in Stages and advance Stage, ending in Complete
 * after the last index. Per-game gold is moved into RewardsEscrow by GetRewards and paid out, with
 * the completion loot, by GetFinalRewards. PostReceiveFixup rebuilds the draft parameters of a
 * draft still in progress.
 */
using BrisaTec.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;



namespace BrisaTec.Ccg
{
  [Serializable]
  public class ArenaState : BaseGameMode, IJsonSerializeReceiver, ISequencedPersistenceData, IPersistenceData
  {
    /// <summary>
    /// The order of values matters: GetFinalRewards tests State &gt;= BonusDraft, so BonusDraft,
    /// OnDeck and Complete pass, while None, Expired and Drafting do not.
    /// </summary>
    public enum EState
    {
      None = 0,
      Expired,
      Drafting,
      BonusDraft,
      OnDeck,
      Complete,
    }

    public enum EAction
    {
      Start = 0,
      Deck,
      Yield,
      Next,
      Result,
      CollectReward,
    }

    /// <summary>
    /// One bout slot; StageIndex is its position in Stages, which HandleNextBout and
    /// HandleBoutResult both hold to the range 0 to 8.
    /// </summary>
    [Serializable]
    public class ArenaStage
    {
      public enum EState
      {
        None = 0,
        InProgress,
        Won,
        Lost,
      }

      public int StageIndex;
      public DBID Id;
      public string Name;
      public GUID Art;
      public uint Params;
      public EState State;
      public SGame GameState;
      public GameHistory GameHistory;

      private ArenaStage() {}

      public ArenaStage( int stageIndex, DBID id ) {
        State = EState.None;
        StageIndex = stageIndex;
        Id = id;
        GameState = null;
      }
    }

    public long PersistenceSequenceNumber;
    public long StartTime;
    public long LastPlayTime;
    public EState State;
    /// <summary>
    /// Index of the next stage to play; HandleBoutResult sets it to the finished index plus one,
    /// except after the last stage.
    /// </summary>
    public int Stage;
    public int Wins;
    public int Losses;
    public bool PaidEntry;
    /// <summary>
    /// Entry fee held since Begin; GetFinalRewards returns it only on 5 or more wins, and zeroes it
    /// either way.
    /// </summary>
    public int PaidEscrow;
    public HashSet<GUID> Relics;
    public CardList Collection;
    /// <summary>
    /// Filled by Begin with the ManaType values from Blue up to, but not including, integer value
    /// 6.
    /// </summary>
    public HashSet<ManaType> AvailableDraftColors;
    public Deck Deck;
    public SDraft DraftState;
    public int MinDeckSize;
    public ArenaStage[] Stages;
    public Rewards RewardsEscrow;

    /// <summary>
    /// In milliseconds, the same unit as XTime.Milliseconds used for StartTime and LastPlayTime;
    /// the value exceeds the int range, so it must be a long.
    /// </summary>
    public static long Expiry = 5184000000; // 60 * 24 * 60 * 60 * 1000; // 60 days
    public static ManaType ColorRange = ManaType.Green;


    public void OnBeforeJsonSerialize( Json.OptionFlags flags ) { }

    long ISequencedPersistenceData.PersistenceSequenceNumber { get { return PersistenceSequenceNumber; } set { PersistenceSequenceNumber = value; } }


    /// <summary>
    /// Leaves State, MinDeckSize, RewardsEscrow and PersistenceSequenceNumber as they are; reset
    /// and expire set State themselves.
    /// </summary>
    private void clear() {
      Stage = 0;
      Wins = Losses = 0;
      Relics = null;
      Collection = null;
      AvailableDraftColors = null;
      Deck = null;
      DraftState = null;
      Stages = null;
      StartTime = LastPlayTime = 0;
      PaidEntry = false;
      PaidEscrow = 0;
    }

    /// <summary>
    /// A null reason only skips the log line; the state is still cleared.
    /// </summary>
    private void reset( string reason ) {
      if ( reason != null ) {
        XDebug.Log( "Reset arena state: {0}", reason );
      }
      State = EState.None;
      StartTime = 0;
      LastPlayTime = 0;
      clear();
    }

    private void expire() {
      XDebug.Log( "Expired arena state" );
      State = EState.Expired;
      clear();
    }


    /// <summary>
    /// Works on a clone, so the TargetRounds increase made by initParams stays on this copy.
    /// </summary>
    private SDraftParameters getDraftParameters() {
      return SDraftParameters.GetOrLoadFromResource( "DraftParameters" ).Clone();
    }

    public void OnAfterJsonDeserialize( Json.OptionFlags flags ) {
      // Deck name was localized, fix it up
      if ( Deck != null && Deck.Name == null ) {
        Deck.Name = Localization.Get( "DraftDeck" );
      }
    }

    /// <summary>
    /// Returns false only when a draft state lacks Collection, AvailableDraftColors or DraftState.
    /// In Drafting, the draft is re-initialised with the stock parameters. In BonusDraft,
    /// initParams first raises TargetRounds. If the parameters fail to load, the draft is left
    /// untouched and true is still returned.
    /// </summary>
    public bool PostReceiveFixup() {
      // On receive pre-drafted mutable data while in "Drafting" state fixup the SDraft parameters to match our client's db version
      if ( State == EState.Drafting ) {
        if ( !XDebug.Verify( Collection != null && AvailableDraftColors != null && DraftState != null ) ) {
          return false; // state is corrupt
        }

        var draftParams = getDraftParameters();
        if ( XDebug.Verify( draftParams != null ) ) {
          // NOTE: The target rounds will reset.
          DraftState.Init( null, draftParams, Relics, Collection, AvailableDraftColors, null );
        }
      }

      if ( State == EState.BonusDraft ) {
        if ( !XDebug.Verify( Collection != null && AvailableDraftColors != null && DraftState != null ) ) {
          return false; // state is corrupt
        }

        var draftParams = getDraftParameters();
        if ( XDebug.Verify( draftParams != null ) ) {
          // Example: with Losses 3, drafts is 1, so TargetRounds grows by BonusRoundPicks[1]; the
          // return value is not used here.
          initParams( draftParams ); // increment target rounds
          DraftState.Init( null, draftParams, Relics, Collection, AvailableDraftColors, null );
        }
      }

      if ( Relics == null ) {
        Relics = new HashSet<GUID>();
      }

      return true;
    }


    /// <summary>
    /// A win counts twice as much as a loss; 3 wins and 2 losses give (6 + 2) * 150 = 1200.
    /// </summary>
    public static int CalculateArenaMmr( int wins, int losses ) {
      return ( wins * 2 + losses ) * 150;
    }

    /// <summary>
    /// Linear scale in which 1200 maps to 59999; 600 gives 600 * 59999 / 1200 = 29999 after integer
    /// division.
    /// </summary>
    public static int ArenaMmrToRpEquivalent( int arenaMmr ) {
      int rpEquiv = 59999;
      int arenaMmr_MAX = 1200;
      return arenaMmr * rpEquiv / arenaMmr_MAX;
    }


    public int ArenaMmr => CalculateArenaMmr( Wins, Losses );
    public bool IsDeckValid => Deck != null && (long)Deck.Count >= (long)MinDeckSize;
    /// <summary>
    /// True for Drafting, BonusDraft, OnDeck and Complete.
    /// </summary>
    public bool InProgress => State != EState.None && State != EState.Expired;
    public bool HasNextBout => InProgress && State != EState.Complete;
    public bool IsReady => State == EState.OnDeck && IsDeckValid;
    public bool CanEditDeck => State == EState.Drafting || State == EState.BonusDraft || State == EState.OnDeck;

    /// <summary>
    /// Returns null on success, or an error text. Name, art and cardback are checked first, and
    /// ValidateCardback may replace the cardback through ref. A non-null list is pruned in place to
    /// the drafted Collection and becomes a new Deck. A null list only renames and restyles the
    /// existing Deck. An invalid result is reported without touching State.
    /// </summary>
    public string SetDeck( CardList deck, List<GUID> playerModifiers, string name, GUID art, DeckCardback cardback, IPlayerData playerData ) {
      if ( !Deck.ValidateDeckName( name ) ) {
        return "Invalid deck name";
      }

      if ( !Deck.ValidateDeckArt( art ) ) {
        return "Invalid deck art";
      }

      string validateError = DeckCardback.ValidateCardback( playerData, ref cardback );
      if ( validateError != null ) {
        return validateError;
      }

      if ( deck != null ) {
        deck.Prune( Collection ); // keep only cards from the drafted collection
        // arena color must be computed from the deck data
        this.Deck = new Deck( DBID.Invalid, name, art, cardback, 0, 0, deck.Count, DeckFlags.Arena, Deck.FindFirstPlayerModifierOfType( playerModifiers, CardType.Path ), Deck.FindFirstPlayerModifierOfType( playerModifiers, CardType.Power ), deck.CardColorFlags, null );
        this.Deck.SetAllCards( deck );
        this.Deck.SetPlayerModifiers( playerModifiers, Relics );
      }
      else if ( this.Deck != null ) {
        this.Deck.Name = name;
        this.Deck.Art = art;
        this.Deck.Cardback = cardback;
      }

      if ( !IsDeckValid ) {
        return "Invalid deck";
      }

      // Example: at Round 20 of TargetRounds 30, the deck is stored but the draft continues and
      // State keeps its draft value.
      if ( DraftState != null && DraftState.Round < DraftState.TargetRounds ) {
        return null; // don't change state, just set deck
      }

      State = EState.OnDeck;
      DraftState = null;
      LastPlayTime = XTime.Milliseconds;
      return null;
    }

    /// <summary>
    /// Leaves the draft even if rounds remain; from any other state, only the Verify fails and
    /// nothing changes.
    /// </summary>
    public void OnDeck() {
      if ( XDebug.Verify( State == EState.Drafting || State == EState.BonusDraft || State == EState.OnDeck ) ) {
        State = EState.OnDeck;
        DraftState = null;
      }
    }

    /// <summary>
    /// If the draft parameters cannot be loaded, it returns false before reset, so an existing run
    /// survives. PaidEscrow records the fee in force at entry.
    /// </summary>
    public bool Begin( Rng rng, GameSettings gameSettings, bool paidEntry, Dictionary<GUID, uint> availablePrestigeCards ) {
      SDraftParameters draftParams = getDraftParameters();
      if ( !XDebug.Verify( draftParams != null ) ) {
        return false;
      }

      reset( "begin arena" );

      StartTime = XTime.Milliseconds;
      State = EState.Drafting;
      Stage = 0;
      Wins = Losses = 0;
      PaidEntry = paidEntry;
      PaidEscrow = paidEntry ? gameSettings.ArenaEntryFeeGold : 0;
      Relics = new HashSet<GUID>();
      Collection = new CardList();
      AvailableDraftColors = new HashSet<ManaType>();
      for ( ManaType color = ManaType.Blue; (int)color < 6; ++color ) {
        AvailableDraftColors.Add( color );
      }
      // The same Relics, Collection and AvailableDraftColors objects created above are handed to
      // the new SDraft.
      DraftState = new SDraft( rng, draftParams, Relics, Collection, AvailableDraftColors, availablePrestigeCards, 0 );
      MinDeckSize = draftParams.MinDeckSize;
      Stages = null;
      return true;
    }


    /// <summary>
    /// Null unless State is OnDeck and Stage indexes an existing slot, so the opponent name and art
    /// can be read only between bouts.
    /// </summary>
    private ArenaStage currentStage {
      get {
        if ( !XDebug.VerifyWarn( State == EState.OnDeck ) ) {
          return null;
        }
        if ( !XDebug.Verify( Stages != null && Stage >= 0 && Stage < Stages.Length ) ) {
          return null;
        }
        return Stages[Stage];
      }
    }


    public string CurrentOpponentName {
      get {
        var stage = currentStage;
        if ( !XDebug.VerifyWarn( stage != null ) ) {
          return null;
        }
        return stage.Name;
      }
    }


    public GUID CurrentOpponentArt {
      get {
        var stage = currentStage;
        if ( !XDebug.VerifyWarn( stage != null ) ) {
          return GUID.Invalid;
        }
        return stage.Art;
      }
    }


    /// <summary>
    /// Stores the stage in its slot and sets OnDeck without moving Stage. The array of nine is
    /// created only when the first incoming stage has index 0.
    /// </summary>
    public bool HandleNextBout( ArenaStage stage ) {
      if ( !XDebug.Verify( stage != null ) ) {
        return false;
      }
      if ( !XDebug.Verify( stage.StageIndex >= 0 && stage.StageIndex < 9 ) ) {
        return false;
      }
      if ( Stages == null ) {
        if ( !XDebug.Verify( stage.StageIndex == 0 ) ) {
          return false;
        }
        Stages = new ArenaStage[9];
      }
      Stages[stage.StageIndex] = stage;
      State = EState.OnDeck;
      return true;
    }


    /// <summary>Return the target number of rounds.</summary>
    private int initParams( SDraftParameters draftParams ) {
      int r = draftParams.TargetRounds;
      int drafts = XMath.Max( 0, Losses / 2 );
      if ( XDebug.Verify( draftParams != null && draftParams.BonusRoundPicks != null && drafts < draftParams.BonusRoundPicks.Count ) ) {
        if ( drafts > 0 ) {
          r += draftParams.BonusRoundPicks[drafts - 1];
        }
        draftParams.TargetRounds += draftParams.BonusRoundPicks[drafts];
      }
      return r;
    }

    /// <summary>
    /// The message replaces the stage, Wins, Losses and State rather than adding to them.
    /// </summary>
    public bool HandleBoutResult( ArenaActionBoutResult_FeCl message ) {
      if ( !XDebug.Verify( message != null && message.Stage != null && message.Stage.StageIndex >= 0 && message.Stage.StageIndex < 9 ) ) {
        return false;
      }

      if ( Stages == null ) {
        Stages = new ArenaStage[9];
      }

      int i = message.Stage.StageIndex;
      Stages[i] = message.Stage;
      Wins = message.Wins;
      Losses = message.Losses;
      // A bonus draft the server grants is kept; otherwise the stage index decides between
      // Complete and OnDeck below.
      State = message.State;

      // Index 8 ends the run as Complete with Stage unchanged; index 3 sets Stage to 4 and OnDeck
      // unless a bonus draft was granted.
      if ( i >= Stages.Length - 1 ) {
        State = EState.Complete;
      }
      else {
        Stage = i + 1;
        if ( State != EState.BonusDraft ) {
          State = EState.OnDeck;
        }
      }

      // The energy change goes straight to the client's player data through the ClientController
      // singleton.
      if ( message.EnergyDelta != 0 ) {
        ClientController.Instance.PlayerData.ModifyArenaEnergy( ClientController.Instance.GameSettings, message.EnergyDelta );
      }

      LastPlayTime = XTime.Milliseconds;

      return true;
    }

    private static DBID generateGameId( int stage ) {
      return DBID.Generate( DBID.Class.Game, stage ); // no one should depend on the ID of a game that conceptually doesn't exist
    }

    /// <summary>
    /// Unlike reset, in standalone mode it also clears the in-progress flag and writes the local
    /// save.
    /// </summary>
    public void Reset( string reason ) {
      reset( reason );

      if ( ClientController.Instance.IsStandAlone ) {
        ClientController.Instance.ArenaInProgress = false;
        ClientController.Instance.SaveLocal( false, true ); // faster if we write it only on reset instead of reset() so we don't write do disk on every win / lost
      }
    }

    /// <summary>
    /// Gold entries are added to RewardsEscrow, zeroed and then removed, so 30 gold raises the
    /// escrow by 30 and leaves the returned list; other reward types pass through unchanged.
    /// </summary>
    public Rewards GetRewards( IRng rng, GameSetup gameSetup, IServerSettings serverSettings, IPlayerData playerData, GameResult gameResult ) {
      var rewards = BaseGameMode.GetStandardRewards( rng, gameSetup, serverSettings, playerData, gameResult, "Arena", gameTypeScaler: 1f, rewardTrickleGold: true, rewardExperience: true, rewardDailyWins: false, rewardEmblems: false, rewardUnownedRelic: false, rewardPortrait: true, rewardCardback: true );

      // transform gold reward into escrow
      foreach ( var reward in rewards ) {
        switch ( reward.type ) {
          case Rewards.Type.Gold:
            if ( RewardsEscrow == null ) {
              RewardsEscrow = new Rewards();
            }
            RewardsEscrow.AddGold( reward.value.iValue );
            reward.value.iValue = 0;
            break;
          default:
            break;
        }
      }

      // Also removes gold entries that were zero before the loop.
      rewards.rewards.RemoveAll( reward => reward.type == Rewards.Type.Gold && reward.value.iValue == 0 );

      return rewards;
    }

    /// <summary>
    /// Returns null before BonusDraft or when no stage has been recorded. The escrow is handed over
    /// and cleared, so a second call carries no escrowed gold.
    /// </summary>
    public Rewards GetFinalRewards( IServerSettings serverSettings, IPlayerData playerData, IRng rng ) {
      if ( !XDebug.Verify( playerData != null && serverSettings != null ) ) { return null; }
      if ( !XDebug.Verify( State >= EState.BonusDraft ) ) { return null; }

      if ( Stages == null ) {
        XDebug.Verify( State == EState.OnDeck && Stage == 0 ); // not attempted
        return null;
      }
      if ( !XDebug.Verify( Stage >= 0 && Stage < Stages.Length ) ) {
        return null;
      }

      // sum rewards from escrow
      var rewards = RewardsEscrow != null ? RewardsEscrow : new Rewards();
      RewardsEscrow = null;

      // conditional payout of arena escrow
      if ( PaidEscrow > 0 ) {
        // Capped at today's fee; with 150 paid and a current fee of 100, only 100 is returned.
        int g = XMath.Min( PaidEscrow, serverSettings.GameSettings.ArenaEntryFeeGold );
        if ( Wins >= 5 ) {
          rewards.AddGold( g );
        }
        PaidEscrow = 0;
      }

      // arena completionbonus
      var lootTableId = WorldDatabase.Instance.GetArenaRewards( Wins );
      if ( lootTableId != GUID.Invalid ) {
        LootTable lt = LootTableDatabase.Instance.Get( lootTableId );
        if ( XDebug.Verify( lt != null ) ) {
          var items = new List<Item>();
          if ( XDebug.Verify( lt.GenerateItems( items, serverSettings, playerData, rng ) == LootTableResult.Success ) ) {
            rewards.AddLootTableResults( items, true );
          }
        }
      }

      return rewards;
    }
  }

}
