/*
 * Holds two pieces of game logic: combat helpers for the game simulator, and GauntletState, the
 * saved runtime state of a gauntlet run. The combat helpers cover lane focus lookup, damage
 * reduction with piercing, blast projectile FX sequencing, and per-defender round bookkeeping in
 * DefenderContext. GauntletState is a state machine. Begin starts Drafting, SetDeck moves it to
 * OnDeck, HandleNextBout records a stage and enters InCombat, Complete applies a win or loss to
 * Stage and Lives, and CompleteLevel raises Level. GetRewards diverts bout gold into
 * RewardsEscrow, which GetFinalRewards pays out together with emblem, relic and level rewards.
 */
using BrisaTec.Util;
using static BrisaTec.Util.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrisaTec.Ccg
{
  //=================================================================================================
  public partial class GameSimulator
  {

    //===============================================================================================
    public partial struct CombatContext
    {
      /// <summary>
      /// Yields the creature's Focused value only if the creature exists and stands in otherLane; a
      /// null creature or one in another lane yields 0. For example, a creature in lane 2 queried
      /// with otherLane 1 gives 0.
      /// </summary>
      static private int GetFocus(SCreature screature, int otherLane) => screature == null || screature.Lane != otherLane ? 0 : screature.Focused;

      /// <summary>
      /// A piercing attacker cancels all reduction. Otherwise the defending creature's reduction
      /// applies, or the defending player's when no creature defends, so defendingPlayer must be
      /// non-null in that case. A null attacker counts as not piercing.
      /// </summary>
      private static int CalculateDamageReduction(SCreature attacker, SCreature defender, SPlayer defendingPlayer)
      {
        bool piercing = attacker != null && attacker.HasEffectFlag(CardEffectFlag.Piercing);
        int damageReduction = piercing ? 0 : defender != null ? defender.DamageReduction : defendingPlayer.DamageReduction;
        return damageReduction;
      }

      // Choreographs the presentation of a blast attack sequencing target FX
      private static void sequenceBlastProjectile(Presentation presentation, IID sourceIid, IID targetIid)
      {
        // The configured FX time is passed as the length of the step sequenced on the target's
        // Position and Fx channels.
        var projectileSpeed = GlobalSingleton<GameDatabase>.Instance.uiData.BlastProjectileFxTime;
        presentation.Sequence(targetIid, PresentationChannel.Position | PresentationChannel.Fx, 0, projectileSpeed, delegate ()
        {
          // The scene objects are looked up when the callback runs, not when it is queued. If the
          // source lane or the target creature is gone by then, no FX plays.
          var sourceLane = SceneSingleton<GameController>.Instance.TryGetObject<Lane>(sourceIid);
          var target = SceneSingleton<GameController>.Instance.TryGetObject<Creature>(targetIid);
          if (sourceLane != null && target != null)
          {
            sourceLane.PlayFxFromPrefab(GlobalSingleton<GameDatabase>.Instance.prefabs.BlastProjectileFx, target);
          }
        });
      }

      //===============================================================================================
      // Used to fix up damage for defenders as creatures appear and disappear in a turn
      public struct DefenderContext
      {
        public SPlayer DefendingPlayer;
        public SCreature Defender;
        public int LaneIndex;
        public int BaseHealth;
        public int BaseHealthMax;
        public int TemporaryHealth;
        public int TemporaryHealthMax;
        public bool IsAlive;
        public bool ReceivedLethalDamage;
        public bool StrikesThisRound;
        public int HealthAtStartOfRound;
        public int DamageTakenThisRound;
        public int DamageDealtThisRound;
        public int RegenThisRound;
        public int DamageReduced;
        public bool AttackedByDeadly;
        public int PresentationAttack;
        public int PresentationAttackModifier;

        // Computed properties
        public int Health => BaseHealth + TemporaryHealth;

        /// <summary>
        /// Sets every health and round field to zero or false. Call Initialize to copy the
        /// creature's current health; with a null Defender the health stays 0 and IsAlive stays
        /// false.
        /// </summary>
        public DefenderContext(SPlayer player, SCreature defender, int laneIndex)
        {
          DefendingPlayer = player;
          Defender = defender;
          LaneIndex = laneIndex;
          BaseHealth = 0;
          BaseHealthMax = 0;
          TemporaryHealth = 0;
          TemporaryHealthMax = 0;
          IsAlive = false;
          StrikesThisRound = false;
          HealthAtStartOfRound = 0;
          ReceivedLethalDamage = false;
          DamageTakenThisRound = 0;
          DamageDealtThisRound = 0;
          RegenThisRound = 0;
          DamageReduced = 0;
          AttackedByDeadly = false;
          PresentationAttack = 0;
          PresentationAttackModifier = 0;
        }

        // Initialize a defender's state from the current creature state
        public void Initialize()
        {
          // A null Defender means the player itself is the target, so there is no creature state
          // to copy.
          if (Defender != null)
          {
            BaseHealth = Defender.BaseHealth;
            BaseHealthMax = Defender.BaseHealthMax;
            TemporaryHealth = Defender.TemporaryHealth;
            TemporaryHealthMax = Defender.TemporaryHealthMax;
            IsAlive = Defender.IsAlive;
          }
        }
      }
    }

  }

  //=================================================================================================
  // This is the runtime state of an gauntlet
  [Serializable]
  public class GauntletState : BaseGameMode, IJsonSerializeReceiver, ISequencedPersistenceData, IPersistenceData
  {
    public static long Expiry = 604800000L;

    //---------------------------------------------
    [Serializable]
    public class GauntletStage
    {
      public int StageLevel;
      public int StageIndex;
      public DBID Id;
      public string Name;
      public GUID Art;
      public UInt32 Params;
      public EState State;
      public SGame GameState;
      public GameHistory GameHistory;

      public enum EState
      {
        None,
        InProgress,
        Won,
        Lost
      };

      /// <summary>
      /// Private, so outside code must build stages with a level, an index and an id.
      /// </summary>
      private GauntletStage()
      { }

      public GauntletStage(int stageLevel, int stageIndex, DBID id)
      {
        // Starts as None. Complete later accepts the stage only once its State reads InProgress.
        State = EState.None;
        StageLevel = stageLevel;
        StageIndex = stageIndex;
        Id = id;
        GameState = null;
      }
    };

    //---------------------------------------------
    public enum EState { None, Expired, Drafting, OnDeck, InCombat, Complete }
    public enum EAction { Start, Deck, Yield, Next, Continue, CollectReward }

    //---------------------------------------------

    public long PersistenceSequenceNumber;
    /// <summary>
    /// Both times are XTime.Milliseconds values. clear resets them to 0, and Begin, SetDeck and
    /// Complete refresh them.
    /// </summary>
    public long StartTime;
    public long LastPlayTime;
    /// <summary>
    /// Starts at 1. Only CompleteLevel raises it, and never past the level count reported by the
    /// gauntlet database.
    /// </summary>
    public int Level = 1;
    public EState State;
    public int Lives;
    /// <summary>
    /// Index into Stages of the bout being played. Complete advances it only after a win on a stage
    /// that is not the last.
    /// </summary>
    public int Stage;
    public int Rounds;
    public HashSet<GUID> Relics;
    public CardList Collection;
    public HashSet<ManaType> AvailableDraftColors;
    public Deck Deck;
    public SDraft DraftState;
    /// <summary>
    /// Copied from the draft parameters in Begin; IsDeckValid compares Deck.Count against it.
    /// </summary>
    public int MinDeckSize;
    public GauntletStage[] Stages;
    /// <summary>
    /// Gold from each bout's GetRewards accumulates here. GetFinalRewards merges it into its result
    /// and then sets it to null.
    /// </summary>
    public Rewards RewardsEscrow;


    //---------------------------------------------
    public void OnBeforeJsonSerialize(OptionFlags flags)
    {
    }

    long ISequencedPersistenceData.PersistenceSequenceNumber { get => PersistenceSequenceNumber; set => PersistenceSequenceNumber = value; }

    /// <summary>
    /// Leaves State, Level, Rounds, MinDeckSize and RewardsEscrow untouched, so callers must set
    /// State themselves.
    /// </summary>
    private void clear()
    {
      Lives = 0;
      Stage = 0;
      Relics = null;
      Collection = null;
      AvailableDraftColors = null;
      Deck = null;
      DraftState = null;
      Stages = null;
      StartTime = LastPlayTime = 0;
    }

    /// <summary>
    /// Passing a null reason resets silently without logging.
    /// </summary>
    private void reset(string reason)
    {
      if (reason != null)
        XDebug.Log("Reset gauntlet state: {0}", reason);

      State = EState.None;
      StartTime = 0;
      LastPlayTime = 0;
      clear();
    }

    private void expire()
    {
      XDebug.Log("Expired gauntlet state");

      // Expired counts as not in progress, so InProgress and HasNextBout both become false.
      State = EState.Expired;
      clear();
    }

    private static SDraftParameters getDraftParameters()
    {
      return SDraftParameters.GetOrLoadFromResource("DraftParameters");
    }

    private static SDraftParameters getAiDraftParameters()
    {
      return SDraftParameters.GetOrLoadFromResource("DraftParameters");
    }

    public void OnAfterJsonDeserialize(OptionFlags flags) { }

    /// <summary>
    /// Runs after the state is received. A Drafting state missing its collection, colors or draft
    /// fails with false. Otherwise the draft is re-initialised from the stored sets, with a null
    /// rng and no prestige cards. If the draft parameters cannot be loaded, the draft is not
    /// re-initialised, but the method still returns true.
    /// </summary>
    public bool PostReceiveFixup()
    {
      if (State == EState.Drafting)
      {
        if (!XDebug.Verify(Collection != null) ||
            !XDebug.Verify(AvailableDraftColors != null) ||
            !XDebug.Verify(DraftState != null))
        {
          return false;
        }

        var parameters = getDraftParameters();
        if (XDebug.Verify(parameters != null))
        {
          DraftState.Init(null, parameters, Relics, Collection, AvailableDraftColors, null);
        }
      }

      XHashSet.GetOrCreate(ref Relics);
      return true;
    }

    public bool IsDeckValid => Deck != null && Deck.Count >= MinDeckSize;
    /// <summary>
    /// True in Drafting, OnDeck, InCombat and Complete.
    /// </summary>
    public bool InProgress => State != EState.None && State != EState.Expired;
    /// <summary>
    /// True only in Drafting, OnDeck and InCombat.
    /// </summary>
    public bool HasNextBout => InProgress && State != EState.Complete;
    public int StageCount => Stages == null ? 0 : Stages.Length;

    /// <summary>
    /// All conditions must hold: a valid deck, the InCombat state, a Stage index inside Stages, and
    /// a present stage marked InProgress.
    /// </summary>
    public bool InCombat => IsDeckValid && State == EState.InCombat && Stages != null && Stage >= 0 && Stage < Stages.Length
      && Stages[Stage] != null && Stages[Stage].State == GauntletStage.EState.InProgress;

    /// <summary>
    /// Call to indicate that the player has chosen a deck that's complete enough to use to play
    /// gauntlet
    /// </summary>
    public void SetDeck()
    {
      // Only a Drafting state moves to OnDeck at stage 0. DraftState is dropped whatever the
      // state, and deck validity is not checked here.
      if (State == EState.Drafting)
      {
        State = EState.OnDeck;
        Stage = 0;
      }

      DraftState = null;
    }

    /// <summary>
    /// Returns null on success, or an error string. Name, art and cardback are checked in that
    /// order, and the cardback may be adjusted through ref. A null deck keeps the current Deck and
    /// only re-checks its validity.
    /// </summary>
    public string SetDeck(CardList deck, List<GUID> playerModifiers, string name, GUID art, DeckCardback cardback, IPlayerData playerData)
    {
      if (!BrisaTec.Ccg.Deck.ValidateDeckName(name))
        return "Invalid deck name";

      if (!BrisaTec.Ccg.Deck.ValidateDeckArt(art))
        return "Invalid deck art";

      string error = DeckCardback.ValidateCardback(playerData, ref cardback);
      if (error != null)
        return error;

      if (deck != null)
      {
        // Pruning runs before deck.Count is read, so the new Deck's size and cards reflect the
        // pruned list.
        deck.Prune(Collection);
        Deck = new Deck(DBID.Invalid, name, art, cardback, 0, 0, deck.Count, DeckFlags.Gauntlet, 
          BrisaTec.Ccg.Deck.FindFirstPlayerModifierOfType(playerModifiers, CardType.Path),
          BrisaTec.Ccg.Deck.FindFirstPlayerModifierOfType(playerModifiers, CardType.Power), deck.CardColorFlags, null);
        Deck.SetAllCards(deck);
        Deck.SetPlayerModifiers(playerModifiers, Relics);
      }

      // The Deck has already been replaced by this point, so a too-small new deck stays stored
      // even though the call returns an error.
      if (!IsDeckValid)
        return "Invalid deck";

      if (State == EState.Drafting)
      {
        State = EState.OnDeck;
        Stage = 0;
      }

      DraftState = null;
      LastPlayTime = XTime.Milliseconds;
      return null;
    }

    public bool Begin(Rng rng, Dictionary<GUID, uint> availablePrestigeCards)
    {
      // Both lookups are verified before reset, so a failure leaves the previous run intact.
      var parameters = getDraftParameters();
      if (!XDebug.Verify(parameters != null))
        return false;

      var levelData = MTSingleton<WorldDatabase>.Instance.GetGauntletLevelData(Level);
      if (!XDebug.Verify(levelData != null))
        return false;

      reset("begin");
      StartTime = LastPlayTime = XTime.Milliseconds;
      State = EState.Drafting;
      Lives = levelData.Lives;
      Stage = 0;
      Relics = new HashSet<GUID>();
      Collection = new CardList();

      AvailableDraftColors = new HashSet<ManaType>();
      // Adds every mana type from Blue up to, but not including, Count.
      for (var manaType = ManaType.Blue; manaType < ManaType.Count; manaType++)
        AvailableDraftColors.Add(manaType);

      // SDraft receives the same Relics, Collection and AvailableDraftColors instances that this
      // state holds.
      DraftState = new SDraft(rng, parameters, Relics, Collection, AvailableDraftColors, availablePrestigeCards, 0);
      MinDeckSize = parameters.MinDeckSize;
      // Stays null until the first HandleNextBout call sizes it.
      Stages = null;
      return true;
    }

    private GauntletStage currentStage
    {
      get
      {
        // Reports a missing stage with a warning outside OnDeck and InCombat. The verify after it
        // fails on an out-of-range index, and a slot that was never filled still returns null.
        if (!XDebug.VerifyWarn(State == EState.OnDeck || State == EState.InCombat))
          return null;

        if (!XDebug.Verify(Stages != null && Stage >= 0 && Stage < Stages.Length))
          return null;

        return Stages[Stage];
      }
    }

    public string CurrentOpponentName
    {
      get
      {
        var currentStage = this.currentStage;
        if (!XDebug.VerifyWarn(currentStage != null))
          return null;

        return currentStage.Name;
      }
    }

    public GUID CurrentOpponentArt
    {
      get
      {
        var currentStage = this.currentStage;
        if (!XDebug.VerifyWarn(currentStage != null))
          return GUID.Invalid;

        return currentStage.Art;
      }
    }

    /// <summary>
    /// Stores the stage in its slot and enters InCombat; the Stage field is not changed here. The
    /// first call must carry stage index 0, and it allocates one slot per stage in the level.
    /// </summary>
    public bool HandleNextBout(GauntletStage stage)
    {
      if (!XDebug.Verify(stage != null))
        return false;

      if (!XDebug.Verify(stage.StageLevel == Level))
        return false;

      int numStagesInLevel = MTSingleton<WorldDatabase>.Instance.gauntletdb.GetNumStagesInLevel(Level);
      if (!XDebug.Verify(numStagesInLevel > 0))
        return false;

      if (!XDebug.Verify(stage.StageIndex >= 0 && stage.StageIndex < numStagesInLevel))
        return false;

      if (Stages == null)
      {
        if (!XDebug.Verify(stage.StageIndex == 0))
          return false;

        Stages = new GauntletStage[numStagesInLevel];
      }

      // A repeated index overwrites the earlier stage record.
      Stages[stage.StageIndex] = stage;
      State = EState.InCombat;
      return true;
    }

    static private DBID generateGameId(int stage) => DBID.Generate(DBID.Class.Game, stage);

    /// <summary>
    /// Accepts only the current, InProgress stage with a matching id. A win on the last stage
    /// completes the run, and any other win advances Stage. A loss with 2 lives leaves 1 and
    /// replays the same Stage from OnDeck. A loss with 1 life sets Lives to 0 and ends the run:
    /// None at stage 0, Complete later. With neither flag set, the stage is marked Lost with no
    /// life spent.
    /// </summary>
    public void Complete(int stage, DBID dbid, bool won, bool lose)
    {
      if (!XDebug.Verify(Stages != null && stage >= 0 && Stages.Length > stage && Stages[stage] != null))
        return;

      if (!XDebug.Verify(State == EState.InCombat))
        return;

      if (!XDebug.Verify(Stage == stage && Stages[Stage].Id == dbid && Stages[Stage].State == GauntletStage.EState.InProgress))
        return;

      if (won)
      {
        Stages[Stage].State = GauntletStage.EState.Won;
        if (Stage >= Stages.Length - 1)
          State = EState.Complete;
        else
        {
          Stage++;
          State = EState.OnDeck;
        }
      }
      else if (lose)
      {
        Stages[Stage].State = GauntletStage.EState.Lost;
        if (Lives > 1)
        {
          Lives--;
          State = EState.OnDeck;
        }
        else
        {
          Lives = 0;
          State = Stage == 0 ? EState.None : EState.Complete;
        }
        // On a standalone client, a run that ended at stage 0 clears the in-progress flag and
        // saves locally.
        if (State == EState.None && GlobalSingleton<ClientController>.Instance.IsStandAlone)
        {
          GlobalSingleton<ClientController>.Instance.GauntletInProgress = false;
          GlobalSingleton<ClientController>.Instance.SaveLocal(false, true);
        }
      }
      else
      {
        Stages[Stage].State = GauntletStage.EState.Lost;
        State = EState.OnDeck;
      }

      LastPlayTime = XTime.Milliseconds;
    }

    /// <summary>
    /// Requires a Complete run whose last stage was won with the given id. With three levels, Level
    /// 3 fails the verify and stays 3.
    /// </summary>
    public void CompleteLevel(int level, DBID dbid)
    {
      if (!XDebug.Verify(Level == level))
        return;

      if (!XDebug.Verify(Stages != null && Stages.Length != 0 && Stages[Stages.Length - 1] != null))
        return;

      if (!XDebug.Verify(State == EState.Complete))
        return;

      if (!XDebug.Verify(Stage == Stages.Length - 1 && Stages[Stage].Id == dbid && Stages[Stage].State == GauntletStage.EState.Won))
        return;

      if (XDebug.Verify(Level < MTSingleton<WorldDatabase>.Instance.gauntletdb.GetNumLevels()))
      {
        Level++;
      }
    }

    public void Reset(string reason)
    {
      reset(reason);

      if (GlobalSingleton<ClientController>.Instance.IsStandAlone)
      {
        GlobalSingleton<ClientController>.Instance.GauntletInProgress = false;
        GlobalSingleton<ClientController>.Instance.SaveLocal(false, true);
      }
    }

    public Rewards GetRewards(BrisaTec.Util.IRng rng, GameSetup gameSetup, IServerSettings serverSettings, GameResult gameResult, IPlayerData playerData)
    {
      if (!XDebug.Verify(Stages != null) ||
          !XDebug.Verify(Stage < Stages.Length) ||
          !XDebug.Verify(Stages[Stage] != null))
      {
        return null;
      }

      if (!XDebug.Verify(gameResult != null) ||
          !XDebug.Verify(playerData != null))
      {
        return null;
      }

      var playerResult = gameResult.GetPlayerResult(playerData.AccountId);
      if (!XDebug.Verify(playerResult != null))
        return null;

      var rewards = GetStandardRewards(rng, gameSetup, serverSettings, playerData, gameResult, "Gauntlet");
      // The extra coin applies only when the player wins the final stage.
      if (Stage == Stages.Length - 1 && playerResult.IsWinner)
      {
        rewards.AddGold(serverSettings.GameSettings.PerfectGauntletExtraCoin);
        var gold = ExtractTrickleGoldFromBonusPools(serverSettings.GameSettings, playerData, false, 0, serverSettings.GameSettings.PerfectGauntletExtraBonusCoin);
        rewards.AddGold(gold);
      }

      // Each gold amount is moved into RewardsEscrow and zeroed. The RemoveAll after the loop then
      // drops those entries, and any gold entry that was already zero.
      foreach (var reward in rewards)
      {
        switch (reward.type)
        {
          case Rewards.Type.Gold:
            if (RewardsEscrow == null)
              RewardsEscrow = new Rewards();

            RewardsEscrow.AddGold(reward.value.iValue);
            reward.value.iValue = 0;
            break;
        }
      }

      rewards.rewards.RemoveAll(reward => reward.type == Rewards.Type.Gold && reward.value.iValue == 0);

      rewards.AddGauntletStage(Stage, Stages[Stage].Id, playerResult.IsWinner, playerResult.IsLoser);
      return rewards;
    }

    public Rewards GetFinalRewards(IServerSettings serverSettings, IPlayerData playerData, IRng rng)
    {
      if (!XDebug.Verify(playerData != null))
        return null;

      if (!XDebug.Verify(State == EState.Complete || State == EState.OnDeck))
        return null;

      // For Stage above 0 this takes the current stage, falling back to the previous one when the
      // current slot is still empty or past the array. For example, after winning stage 0,
      // Stages[1] is null until the next bout, so Stages[0] is used.
      var stage = Stage > 0 ? Stages?.ElementAtOrDefault(Stage) ?? Stages?.ElementAtOrDefault(Stage - 1) : Stages?.ElementAtOrDefault(Stage);
      if (stage == null)
        return null;

      var otherRewards = new Rewards();
      // The escrow is cleared after merging, so a second call does not pay the same gold again.
      otherRewards = Rewards.Merge(otherRewards, RewardsEscrow);
      RewardsEscrow = null;

      // Points at the last won stage: the stage itself if won, otherwise the one before it. For
      // example, a Lost stage 2 uses stage 1, which must be Won. Stage 0 Lost gives -1, and no
      // emblem roll is made.
      int stageForData = stage.State == GauntletStage.EState.Won ? stage.StageIndex : stage.StageIndex - 1;
      if (stageForData >= 0 && XDebug.Verify(Stages[stageForData]?.State == GauntletStage.EState.Won))
      {
        var stageData = MTSingleton<WorldDatabase>.Instance.GetGauntletData(Stages[stageForData].StageLevel, stageForData);
        if (XDebug.Verify(stageData != null))
        {
          if (rng.GenerateInt(100) <= stageData.EmblemChance)
            otherRewards.AddEmblems(1);
        }
      }

      // Only a won final stage grants a relic from the unowned-relic loot table. It also grants a
      // level reward, unless Level is already the last level.
      if (stage.StageIndex == Stages.Length - 1 && stage.State == GauntletStage.EState.Won)
      {
        AddRewardsFromLootTable(serverSettings, playerData, rng, otherRewards, MTSingleton<LootTableDatabase>.Instance.RandomUnownedRelicTable);

        if (Level < MTSingleton<WorldDatabase>.Instance.gauntletdb.GetNumLevels())
          otherRewards.AddGauntletLevel(Level, stage.Id);
      }

      return otherRewards;
    }
  }

}
