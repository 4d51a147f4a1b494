/*
 * Holds the client-side state of the card game in one singleton: the server connection, a buffer
 * of reliable messages, a random number generator, the scene and panel stacks, login info, player
 * data, and matchmaking and game records. LoginParameters bundles what a single login attempt
 * needs, and its factory methods fill in only the fields that the chosen login action uses.
 * StandaloneCrucibleContext serves the gold, level and inventory it is asked for from the local
 * player save, and queues copies of outgoing messages in crucibleNetMessages instead of sending
 * them. The remaining helpers build profile data, work out crafting amounts as rarity values times
 * per-rarity multipliers, save user settings, and push locale, time zone and time scale.
 */
using System;
using UnityEngine;
using System.Collections.Generic;
using System.Diagnostics;
using BrisaTec;
using BrisaTec.Util;


namespace BrisaTec.Ccg
{
  public partial class ClientController : Util.GlobalSingleton<ClientController>
  {
    private ClientServerConnection clientConnection = new ClientServerConnection(Json.OptionFlags.DoNotMask | Json.OptionFlags.Transmit);
    private NetMessageReliableBuffer netMessageReliableBuffer = new NetMessageReliableBuffer();
    /// <summary>
    /// Filled only by StandaloneCrucibleContext.SendMessage, which adds a serialized copy of each
    /// message here instead of sending it over clientConnection.
    /// </summary>
    private List<NetMessage> crucibleNetMessages = new List<NetMessage>();
    private StandaloneCrucibleContext crucibleContext = new StandaloneCrucibleContext();


    /// <summary>
    /// Seeded from the clock, so each run gets a different sequence. [NonSerialized] keeps Unity
    /// from saving or restoring it.
    /// </summary>
    [NonSerialized] public Rng Rng = new Rng(Rng.GetClockSeed());
      
    private Ping ping = new Ping();


    private SceneStack sceneStack = new SceneStack();
    public PanelStack PanelStack = new PanelStack();

    public PersistedLoginInfo LoginInfo = new PersistedLoginInfo();

    //! Data related to local player and creature
    [NonSerialized] private PlayerData playerData = new PlayerData();
    /// <summary>
    /// Readonly, so clearData empties this instance with HardClear and never replaces it.
    /// </summary>
    public readonly RankingCache RankingCache = new RankingCache();
    [NonSerialized] public HashSet<GUID> PuzzleCompleted = new HashSet<GUID>();
    /// <summary>
    /// Starts at DateTime.MinValue, earlier than any real time, until the private setter assigns a
    /// real refresh time.
    /// </summary>
    public DateTime NextDailyMissionRefresh { get; private set; } = DateTime.MinValue;

    /// <summary>
    /// Groups the state of the current queue entry and of the match on deck into one object,
    /// referenced through matchMakingData.
    /// </summary>
    class MatchMakingData
    {
      public DBID matchSessionId;
      public long matchQueueEnterTime;
      public MatchType matchType;
      public DBID matchGroupId;
      public DBID matchDeckId;
      public DBID onDeckGameId;
      public long onDeckExpiry;
      public bool allowAutoReady;
      public bool triggerAutoReady;
      public bool localPlayerReady;
      public int playerCount;
      public int readyCount;
    }
    private MatchMakingData matchMakingData = new MatchMakingData();

    public enum MatchMakingEvent
    {
      MatchOnDeck,
      StatusUpdate,
      ReturnToQueue,
      Cancelled,
    }

    class GameData
    {
      public DBID GameId;
      public ReplayType ReplayType;
    }
    private GameData gameData = new GameData();

    private enum GameState
    {
      Idle,
      StartingGame_SP,
      InGame,
    }

    #region Static Utility

    /// <summary>
    /// A mutable bag of inputs and callbacks for one login attempt. Each factory sets LoginAction
    /// and only the fields that action reads, so other fields keep their defaults.
    /// </summary>
    public class LoginParameters
    {
      public enum ELoginAction
      {
        None,
        LoginWithPassword,
        LoginWithToken,
        LoginAsGuest,
        LoginWithOAuth,
        CreateGuestAccount,
        Reconnect,
      }
      public enum ELoginPhase
      {
        FetchingSiteConfig,
        Connecting,
        Connected,
        VersionCheck,
        Authenticating,
        AwaitingTFA,
        CreatingGuestAccount,
        Failed,
      }
      public long Timeout = 20000;

      public long Start;
      public long LastConnectAttempt;
      
      public string ServerAddress;

      public ELoginAction LoginAction;
      // Used in LoginWithToken and Reconnect
      public DBID AccountId;
      // Used in LoginWithPassword
      public string Email;
      public byte[] Password;
      // Used in LoginWithToken
      public string Token;
      // Used in LoginAsGuest
      public string GuestPassword;
      /// <summary>
      /// Defaults to DBID.Invalid, while AccountId keeps the DBID default. Only LoginAsGuest
      /// assigns this field.
      /// </summary>
      public DBID GuestAccount = DBID.Invalid;
      // Used in Reconnect
      public ulong ReconnectToken;
      public bool Reconnect;

      // Used in LoginWithOAuth
      public OAuthProvider OAuthProvider;
      public string OAuthUserId;

      /// <summary>
      /// Any of these callbacks may be null: CreateGuestAccount leaves OnTFA unset, and
      /// LoginReconnect sets only OnFail. OnFail receives the parameters object itself along with
      /// an error string.
      /// </summary>
      public Action<ELoginPhase> PhaseUpdate;
      public Action OnSuccess;
      public Action<LoginParameters, string> OnFail;
      public Action OnTFA;
      public int Attempt;

      /// <summary>
      /// The only factory that sets OnTFA, so only password logins carry a two-factor callback.
      /// </summary>
      public static LoginParameters LoginWithPassword(string email, byte[] password, Action<ELoginPhase> phaseUpdate, Action onSuccess, Action<LoginParameters, string> onFail, Action onTFA)
      {
        return new LoginParameters()
        {
          LoginAction = ELoginAction.LoginWithPassword,
          Email = email,
          Password = password,
          PhaseUpdate = phaseUpdate,
          OnSuccess = onSuccess,
          OnFail = onFail,
          OnTFA = onTFA,
        };
      }

      /// <summary>
      /// Builds the same object as LoginWithAccountIdAndToken below: a LoginWithToken action
      /// carrying AccountId and Token.
      /// </summary>
      public static LoginParameters LoginWithToken(DBID accountId, string token, Action<ELoginPhase> phaseUpdate, Action onSuccess, Action<LoginParameters, string> onFail)
      {
        return new LoginParameters()
        {
          LoginAction = ELoginAction.LoginWithToken,
          AccountId = accountId,
          Token = token,

          PhaseUpdate = phaseUpdate,
          OnSuccess = onSuccess,
          OnFail = onFail,
        };
      }

      /// <summary>
      /// Puts the account id in GuestAccount and the password in GuestPassword, not in AccountId or
      /// Password.
      /// </summary>
      public static LoginParameters LoginAsGuest(DBID accountId, string password, Action<ELoginPhase> phaseUpdate, Action onSuccess, Action<LoginParameters, string> onFail)
      {
        return new LoginParameters()
        {
          LoginAction = ELoginAction.LoginAsGuest,
          GuestAccount = accountId,
          GuestPassword = password,
          PhaseUpdate = phaseUpdate,
          OnSuccess = onSuccess,
          OnFail = onFail,
        };
      }

      public static LoginParameters CreateGuestAccount(Action<ELoginPhase> phaseUpdate, Action onSuccess, Action<LoginParameters, string> onFail)
      {
        return new LoginParameters()
        {
          LoginAction = ELoginAction.CreateGuestAccount,
          PhaseUpdate = phaseUpdate,
          OnSuccess = onSuccess,
          OnFail = onFail,
        };
      }

      /// <summary>
      /// Reads AccountId and ReconnectToken from the singleton at the moment of the call. If
      /// LoginInfo is null, the Verify fails and AccountId becomes DBID.Invalid. No PhaseUpdate or
      /// OnSuccess is set.
      /// </summary>
      public static LoginParameters LoginReconnect()
      {
        var lp = new LoginParameters()
        {
          LoginAction = ELoginAction.Reconnect,
          AccountId = XDebug.Verify(Util.GlobalSingleton<ClientController>.Instance.LoginInfo != null) ? Util.GlobalSingleton<ClientController>.Instance.LoginInfo.AccountId : DBID.Invalid,
          ReconnectToken = Util.GlobalSingleton<ClientController>.Instance.ReconnectToken,
          Reconnect = true,
        };
        // Drops the incoming error string and always reports "Timeout" through onReconnectFailed,
        // whatever the failure was.
        lp.OnFail = (LoginParameters lp, string err) =>
          {
            Util.GlobalSingleton<ClientController>.Instance.onReconnectFailed("Timeout");
          };
        return lp;
      }

      /// <summary>
      /// Stores the provider code in Token. OAuthUserId stays unset here.
      /// </summary>
      public static LoginParameters LoginOAuth(OAuthProvider oauthProvider, string code, Action<ELoginPhase> phaseUpdate, Action onSuccess, Action<LoginParameters, string> onFail)
      {
        return new LoginParameters()
        {
          LoginAction = ELoginAction.LoginWithOAuth,

          OAuthProvider = oauthProvider,
          Token = code,

          PhaseUpdate = phaseUpdate,
          OnSuccess = onSuccess,
          OnFail = onFail,
        };
      }

      public static LoginParameters LoginWithAccountIdAndToken(DBID accountId, string token, Action<ELoginPhase> phaseUpdate, Action onSuccess, Action<LoginParameters, string> onFail)
      {
        return new LoginParameters()
        {
          LoginAction = ELoginAction.LoginWithToken,
          AccountId = accountId,
          Token = token,

          PhaseUpdate = phaseUpdate,
          OnSuccess = onSuccess,
          OnFail = onFail,
        };
      }

    }

    #endregion

    private ResponseTable responseTable = new ResponseTable();

    public MessageResponseTable DefaultMessageHandler = new MessageResponseTable();
    public MessageResponseTable MessageHandler = new MessageResponseTable();
    private PropertyChangeResponseTable PropertyChangeHandler = new PropertyChangeResponseTable();
    
    /// <summary>
    /// Reports the singleton's AccountId, or DBID.Invalid when no instance exists. The progress
    /// methods for missions and achievements do nothing on this side.
    /// </summary>
    private class ClientServerPlayer : IServerPlayer
    {
      public DBID AccountId { get { return GlobalSingleton<ClientController>.IsInstantiated ? GlobalSingleton<ClientController>.Instance.AccountId : DBID.Invalid; } }

      public void DailyMissionProgressIncrement(GUID dailyMissionGuid, long incrementAmount) { }
      public void AchievementProgressIncrement(GUID achievementGuid, long incrementAmount) { }
    }

    /// <summary>
    /// Every property looks up the ClientController singleton on each access, so nothing is cached
    /// and each value reflects the current local save.
    /// </summary>
    private class StandaloneCrucibleContext : ISCrucibleContext
    {
      public int Gold
      {
        get { return Util.GlobalSingleton<ClientController>.Instance.LocalPlayerSave.Gold; }
        // Each write updates the gold and then calls SaveLocal(false, true), so a run of
        // assignments saves once per assignment.
        set
        {
          Util.GlobalSingleton<ClientController>.Instance.localUpdateGold(value);
          Util.GlobalSingleton<ClientController>.Instance.SaveLocal(false, true);
        }
      }

      public int Level { get { return Util.GlobalSingleton<ClientController>.Instance.LocalPlayerSave.Level; } }

      public Inventory Inventory { get { return Util.GlobalSingleton<ClientController>.Instance.LocalPlayerSave.Inventory; } }

      public IPlayerData IPlayerData { get { return Util.GlobalSingleton<ClientController>.Instance.PlayerData; } }

      public IServerSettings IServerSettings { get { return Util.MTSingleton<StandaloneSettingsHandle>.Instance.ServerSettings; } }

      /// <summary>
      /// Writing the message to Json and parsing it back yields an independent copy to queue. If
      /// the parse fails, the message is dropped without any report.
      /// </summary>
      public void SendMessage(NetMessage message)
      {
        NetMessage copy;
        if (Json.Parse<NetMessage>(Json.Write<NetMessage>(message, Json.OptionFlags.DoNotMask, int.MaxValue), out copy, Json.OptionFlags.None))
          Util.GlobalSingleton<ClientController>.Instance.crucibleNetMessages.Add(copy);
      }
    }

    /// <summary>
    /// Creates a Ranking on first use. When there is no player data, the Verify reports it and the
    /// league join is skipped.
    /// </summary>
    public void HandleJoinLeague(int seasonIndex, DBID leagueId, string leagueName, int rp)
    {
      if (XDebug.Verify(HasPlayerData))
      {
        if (PlayerData.Ranking == null)
          PlayerData.Ranking = new Ranking();
        PlayerData.Ranking.JoinLeague(seasonIndex, leagueId, leagueName, rp);
      }
    }

    /// <summary>
    /// Registers a handler owned by this controller and returns its token. Error messages are
    /// reported through Verify, with "Cast error" if the object is not an ErrorMessage, and are
    /// never passed to optionalHandler. Any other message goes to optionalHandler if one was given;
    /// without one, it is flagged as unexpected when expectResponse is set and otherwise ignored.
    /// </summary>
    public ulong RegisterErrorMessageHandler(bool expectResponse = false, Action<NetMessage, ResponseTable.CallbackContext> optionalHandler = null)
    {
      return RegisterMessageHandler(this, (NetMessage untypedResponse, ResponseTable.CallbackContext callbackContext) =>
      {
        switch (untypedResponse.EMessage)
        {
          case EMessage.Error:
            {
              ErrorMessage asErrorMessage = untypedResponse as ErrorMessage;
              string message = asErrorMessage == null ? "Cast error" : asErrorMessage.Error;
              XDebug.Verify(false, "Error={0}", message);
            }
            break;
          default:
            if (optionalHandler != null)
              optionalHandler(untypedResponse, callbackContext);
            else if (expectResponse)
              XDebug.Verify(false, "Unexpected response");
            break;
        }
      });
    }

    private void clearData()
    {
      RankingCache.HardClear();
    }

    #region Player Profile Data
    /// <summary>
    /// Calls loadLocal before the HasPlayerData check and returns null without data. The card count
    /// is worked out from Collection when it is loaded, and otherwise falls back to the cached
    /// CardCompletion.
    /// </summary>
    public PlayerProfileData GetPlayerProfileData()
    {
      loadLocal();
      if (!HasPlayerData)
        return null;

      PlayerProfileData data = new PlayerProfileData();
      data.Id = AccountId;
      data.Name = PlayerName;
      data.Pic = Portrait;
      data.Level = PlayerLevel;
      data.XP = Experience;
      data.Maat = Maat;
      data.Wins = playerData.PlayStats.Wins;
      data.Ranking = playerData.Ranking;
      if (Collection != null)
        data.Cards = PlayerProfileData.GetCollectionCompletionCount(Collection);
      else
        data.Cards = playerData.CardCompletion;
      data.MatchHistory = MatchHistory;
      data.FavoriteCard = FavoriteCard;
      data.Creation = Creation;
      data.TotalTimePlayed = TotalTimePlayed;
      return data;
    }

    /// <summary>
    /// Has three paths: the local player's own profile is built from local data and ignores the
    /// profileData argument; a mob's profile uses the profileData passed in; any other player is
    /// requested from the server and shown when the reply arrives. A mob with null profileData
    /// falls through to the server request. In standalone mode the Verify fails and nothing is
    /// shown.
    /// </summary>
    public void ShowPlayerProfile(PlayerProfileDetailsPanel prefab, MonoBehaviour parent, Transform parentTransform, DBID playerId, EPanel panel, ModalState modalState, bool clearHistory, bool pushed, bool immediate = false, string page = null, float scrollPos = 1f, PlayerProfileData profileData = null)
    {
      if (XDebug.Verify(prefab != null && parent != null && parentTransform != null))
      {
        if (!XDebug.Verify(parentTransform != null))
          return;

        bool mob = playerId.IsMob;
        if (playerId == AccountId)
        {
          profileData = GetPlayerProfileData();
          PlayerProfileDetailsPanel.InstantiateAndShow(prefab, parentTransform, panel, modalState, clearHistory, profileData, pushed, immediate, page, scrollPos);
          return;
        }
        if (mob)
        {
          if (XDebug.Verify(profileData != null))
          {
            PlayerProfileDetailsPanel.InstantiateAndShow(prefab, parentTransform, panel, modalState, clearHistory, profileData, pushed, immediate, page, scrollPos);
            return;
          }
        }
        if (XDebug.Verify(!Util.GlobalSingleton<ClientController>.Instance.IsStandAlone))
        {
          // The handler is owned by parent, and its token goes into the GetPlayerProfile_ClFe
          // request sent just below. The panel opens only if the reply casts to
          // GetPlayerProfile_FeCl and carries Data.
          ulong tok = RegisterMessageHandler(parent, (NetMessage untypedMessage, ResponseTable.CallbackContext tok) => {
                GetPlayerProfile_FeCl message = untypedMessage as GetPlayerProfile_FeCl;
                if (XDebug.Verify(message != null && message.Data != null))
                {
                  PlayerProfileDetailsPanel.InstantiateAndShow(prefab, parentTransform, panel, modalState, clearHistory, message.Data, pushed, immediate, page, scrollPos);
                }
              });
              Util.GlobalSingleton<ClientController>.Instance.Send(new GetPlayerProfile_ClFe(tok, playerId));
        }
      }
    }
    #endregion // Player Profile Data

    public GUID FavoriteCard
    {
      // Without PlayerData, the getter returns a fixed fallback GUID and the setter does nothing.
      get { return XDebug.Verify(PlayerData != null) ? PlayerData.FavoriteCard : new GUID(71156249580506694ul); }
      set { if (XDebug.Verify(PlayerData != null)) PlayerData.FavoriteCard = value; }
    }

    /// <summary>
    /// Clears the partner background and trim to GUID.Invalid for players who are not partners.
    /// With no player data it returns default(DeckCardback).
    /// </summary>
    public DeckCardback FavoriteCardback
    {
      get
      {
        if (!HasPlayerData)
          return default(DeckCardback);

        DeckCardback cb = playerData.FavoriteCardback;

        // if we don't have access to partner cardbacks, return nothing
        if (cb.CardbackBackground == Util.MTSingleton<WorldDatabase>.Instance.GetCardbacks().PartnerCardback && !IsPartner)
          cb.CardbackBackground = GUID.Invalid;
        if (cb.CardbackTrim == Util.MTSingleton<WorldDatabase>.Instance.GetCardbacks().PartnerCardtrim && !IsPartner)
          cb.CardbackTrim = GUID.Invalid;

        return cb;
      }
    }

    #region Local Processing

    /// <summary>
    /// Because of the Conditional attributes, calls to these methods, including the evaluation of
    /// their arguments, are kept only in builds that define UNITY_EDITOR or DEVELOPMENT_BUILD. Both
    /// bodies are empty.
    /// </summary>
    [Conditional("UNITY_EDITOR")]
    [Conditional("DEVELOPMENT_BUILD")]
    internal void LoopbackSend(NetMessage message) { }

    [Conditional("UNITY_EDITOR")]
    [Conditional("DEVELOPMENT_BUILD")]
    public void LoopbackSend(List<NetMessage> messages) { }

    #endregion

    #region Wild Card Utils
    /// <summary>
    /// Both wild card helpers pass the current Collection to CardDatabase, which does the actual
    /// work.
    /// </summary>
    public uint GetApplicableWildCardCount(CardData carddata)
    {
      return Util.MTSingleton<CardDatabase>.Instance.GetApplicableWildCardCount(Collection, carddata);
    }

    public bool DecrementApplicableWildCardCount(CardData carddata, out GUID wildGuid)
    {
      return Util.MTSingleton<CardDatabase>.Instance.DecrementApplicableWildCardCount(Collection, carddata, out wildGuid);
    }
    #endregion

    #region Crafting Utils
    /// <summary>
    /// Multiplies the rarity's make value by the per-rarity base multiplier, and for vanity cards
    /// also by the vanity multiplier. A missing base entry counts as 0, so the result is 0, while a
    /// missing vanity entry counts as 1. For example, make 100, base 0.5 and vanity 2 gives
    /// (int)(100*1.0)=100. The cast truncates, and Max clamps negative results to 0.
    /// </summary>
    public int GetMakeAmount(CardData cardData)
    {
      RarityData rarityData = Util.MTSingleton<WorldDatabase>.Instance.GetRarityData(cardData.rarity);
      if (!XDebug.Verify(rarityData != null))
        return 0;

      float[] makeMultipliers = GameSettings.CraftingMakeMultipliers;
      float multiplier = makeMultipliers != null && makeMultipliers.Length > (int)cardData.rarity ? makeMultipliers[(int)cardData.rarity] : 0.0f;
      if (cardData.IsVanity)
      {
        float[] makeVanityMultipliers = GameSettings.CraftingMakeVanityMultipliers;
        multiplier *= makeVanityMultipliers != null && makeVanityMultipliers.Length > (int)cardData.rarity ? makeVanityMultipliers[(int)cardData.rarity] : 1.0f;
      }
      return Util.XMath.Max((int)(rarityData.make * multiplier), 0);
    }

    /// <summary>
    /// Stacks the base unmake multiplier with the wild multiplier and the vanity multiplier, each
    /// applied only if its case matches. A missing base entry counts as 0; the others count as 1.
    /// For example, unmake 20, base 1.0, wild 0.5 and vanity 3 gives (int)(20*1.5)=30.
    /// </summary>
    public int GetUnmakeAmount(CardData cardData)
    {
      RarityData rarityData = Util.MTSingleton<WorldDatabase>.Instance.GetRarityData(cardData.rarity);
      if (!XDebug.Verify(rarityData != null))
        return 0;

      float[] unmakeMultipliers = GameSettings.CraftingUnmakeMultipliers;
      float multiplier = unmakeMultipliers != null && unmakeMultipliers.Length > (int)cardData.rarity ? unmakeMultipliers[(int)cardData.rarity] : 0.0f;
      if (cardData.type == CardType.Wild)
      {
        float[] unmakeWildMultipliers = GameSettings.CraftingUnmakeWildMultipliers;
        multiplier *= unmakeWildMultipliers != null && unmakeWildMultipliers.Length > (int)cardData.rarity ? unmakeWildMultipliers[(int)cardData.rarity] : 1.0f;
      }
      if (cardData.IsVanity)
      {
        float[] vanityMultipliers = GameSettings.CraftingUnmakeVanityMultipliers;
        multiplier *= vanityMultipliers != null && vanityMultipliers.Length > (int)cardData.rarity ? vanityMultipliers[(int)cardData.rarity] : 1.0f;
      }
      return Util.XMath.Max((int)(rarityData.unmake * multiplier), 0);
    }

    /// <summary>
    /// Returns 0 for cards that are not vanity cards, and also when the upgrade multiplier entry
    /// for this rarity is missing.
    /// </summary>
    public int GetPrestigeUpgradeAmount(CardData cardData)
    {
      RarityData rarityData = Util.MTSingleton<WorldDatabase>.Instance.GetRarityData(cardData.rarity);
      if (!XDebug.Verify(rarityData != null))
        return 0;

      if (!cardData.IsVanity)
        return 0;

      float[] vanityMultipliers = GameSettings.CraftingUpgradeVanityMultipliers;
      float vanityMultiplier = vanityMultipliers != null && vanityMultipliers.Length > (int)cardData.rarity ? vanityMultipliers[(int)cardData.rarity] : 0.0f;
      return Util.XMath.Max((int)(rarityData.prestige * vanityMultiplier), 0);
    }

    #endregion

    #region User Profile Stats

    public long Creation
    {
      // Returns 0 until player data has arrived, which is marked by a DataReceiveTime other than
      // zero.
      get { return XDebug.Verify(playerData != null && playerData.DataReceiveTime != 0) ? playerData.Creation : 0; }
    }

    public long TotalTimePlayed
    {
      // Adds the time elapsed since the data arrived to the stored total. For example, a stored
      // 3,600,000 received 60,000 ms ago gives 3,660,000.
      get { return XDebug.Verify(playerData != null && playerData.DataReceiveTime != 0) ? playerData.TotalTimePlayed + (Util.XTime.Milliseconds - playerData.DataReceiveTime) : 0; }
    }

    #endregion // User Profile Stats

    #region Notifications

    /// <summary>
    /// In standalone mode it logs an error and returns without ever invoking callback. The local
    /// flag changes only after a SuccessMessage; the callback then receives null on success and
    /// "InternalError" for any other reply.
    /// </summary>
    public void SetIsSignedUpForMobileNotifications(bool isSignedUpForMobileNotifications, Action<string> callback)
    {
      if (IsStandAlone)
      {
        XDebug.LogError("Not supported");
        return;
      }

      ulong tok = RegisterMessageHandler(this, (NetMessage untypedResponse, ResponseTable.CallbackContext callbackContext) =>
      {
        if (untypedResponse as SuccessMessage != null)
        {
          this.PlayerData.IsSignedUpForMobileNotifications = isSignedUpForMobileNotifications;
          callback?.Invoke(null);
        }
        else
        {
          XDebug.LogWarning("Unhandled response: {0}", untypedResponse);
          callback?.Invoke("InternalError");
        }
      });

      Send(new SetIsSignedUpForMobileNotifications_ClFe(tok, isSignedUpForMobileNotifications));
    }

    public void SetShowAbilityTooltip(GUID guid, bool value)
    {
      if (XDebug.Verify(PlayerData != null && PlayerData.UserSettings != null))
      {
        PlayerData.UserSettings.SetShowTooltip(guid, value);
      }
    }

    /// <summary>
    /// Returns true when UserSettings is missing. Unlike the setter, a null UserSettings here
    /// raises no Verify.
    /// </summary>
    public bool GetShowAbilityTooltip(GUID guid)
    {
      if (XDebug.Verify(PlayerData != null) && PlayerData.UserSettings != null)
        return PlayerData.UserSettings.GetShowTooltip(guid);
      return true;
    }

    /// <summary>
    /// Skips the save when the CRC of the current settings equals LastSavedCRC. Otherwise it saves
    /// locally in standalone mode, or sends the settings to the server when connected.
    /// </summary>
    public void SaveUserSettings()
    {
      if (!XDebug.Verify(PlayerData != null && PlayerData.UserSettings != null))
        return;

      // Only send if client-side hash has changed from last hash confirmed by server
      if (PlayerData.UserSettings.CalculateCRC() == PlayerData.UserSettings.LastSavedCRC)
        return;

      if (IsStandAlone)
        SaveLocal(false, true);
      else
        Send(new SetUserSettingsMessage(PlayerData.UserSettings));
    }

    #endregion // Notifications

    #region Game

    /// <summary>
    /// Multiplies the recorder's scale by the game controller's scale, treating a missing one as 1.
    /// For example, 2 × 0.5 sets Time.timeScale to 1.
    /// </summary>
    public static void UpdateTimeScale()
    {
      float timescale = 1.0f;
      if (GameRecorder.IsInstantiated)
        timescale *= GameRecorder.Instance.TimeScale;
      if (Util.SceneSingleton<GameController>.IsInstantiated)
        timescale *= GameController.Instance.TimeScale;
      UnityEngine.Time.timeScale = timescale;
    }

    #endregion

    #region Websocket

    public void SendLocale()
    {
      if (!IsStandAlone)
        Send(new SetLocale_ClFe(Localization.CurrentLocale));
    }

    public void SendTimeZone()
    {
      // Sends BaseUtcOffset in milliseconds, which is the standard offset without daylight saving.
      // For example, UTC-5 sends -18,000,000.
      if (!IsStandAlone)
        Send(new SetTimeZone_ClFe((long)(TimeZoneInfo.Local.BaseUtcOffset.TotalSeconds * 1000.0)));
    }

    #endregion

    /// <summary>
    /// Always false.
    /// </summary>
    public bool TournamentsEnabled { get { return false; } }
  }

  /// <summary>
  /// An immutable payload that carries player and ready counts for a match on deck.
  /// </summary>
  public class MatchOnDeckUpdatedArgs : EventArgs
  {
    public readonly int PlayerTotal;
    public readonly int ReadyCount;

    public MatchOnDeckUpdatedArgs(int playerTotal, int readyCount)
    {
      PlayerTotal = playerTotal;
      ReadyCount = readyCount;
    }
  }

  public class SceneLoadArgs : EventArgs
  {
    public readonly string SceneName;

    public SceneLoadArgs(string sceneName)
    {
      SceneName = sceneName;
    }
  }
  #region PanelBehavior

  /// <summary>
  /// The constructor leaves Show and Hide null but creates the three collections, so callers can
  /// add to them without null checks. Priors is an ordered list, while Companions and Cohabitable
  /// are sets.
  /// </summary>
  class PanelBehavior
  {
    public EPanel Panel;
    public Action<bool, bool, object> Show;
    public Action<bool, bool> Hide;
    public HashSet<EPanel> Companions;
    public HashSet<EPanel> Cohabitable;
    public List<EPanel> Priors;

    public PanelBehavior(EPanel panel)
    {
      Panel = panel;
      Show = null;
      Hide = null;

      Companions = new HashSet<EPanel>();
      Cohabitable = new HashSet<EPanel>();
      Priors = new List<EPanel>();
    }
  }

  #endregion // PanelBehavior
}
