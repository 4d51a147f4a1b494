/*
 * Collection, store and progression operations for the controller, each split on IsStandAlone. In
 * standalone mode they change playerData and LocalPlayerSave directly, run store and chest logic
 * locally, persist with SaveLocal and raise PropertyChangeHandler or MessageHandler events.
 * Otherwise they call RegisterMessageHandler first, because its returned id goes inside the
 * outgoing message passed to Send, and the registered lambda later turns the server's reply into
 * the caller's callback. Crafting replies also add or remove pending operations on Collection, at
 * the index or amount worked out earlier by CraftingPanel. Hints, in-progress game flags and saved
 * story games share the same controller state.
 */
using UnityEngine;
using UnityEngine.UI;

using System;
using System.Collections.Generic;

using BrisaTec;
using BrisaTec.Util;
using static BrisaTec.Util.Json;


namespace BrisaTec.Ccg
{
  using A = ClientController;


  public partial class ClientController : GlobalSingleton<ClientController>
  {
    #region StandAlone Helpers

    /// <summary>
    /// Standalone only: the chained assignment writes one gold value into both the live playerData
    /// and the local save, so the two stay equal, then notifies listeners. If not standalone or no
    /// save is loaded, XDebug.Verify fails and nothing changes, and no event fires.
    /// </summary>
    void localUpdateGold(int value)
    {
      if (XDebug.Verify(IsStandAlone) && XDebug.Verify(LocalPlayerSave != null))
      {
        playerData.Gold = LocalPlayerSave.Gold = value;
        PropertyChangeHandler.Activate(Property.Gold, LocalPlayerSave.Gold);
      }
    }

    /// <summary>
    /// Ranking points live on the first ranking entry. Each side is checked on its own, so an empty
    /// Data list on one side is skipped without an index error while the other side still updates.
    /// The RP event fires even when both lists are empty.
    /// </summary>
    void localSetRp(int value)
    {
      if (XDebug.Verify(IsStandAlone) && XDebug.Verify(LocalPlayerSave != null))
      {
        if (playerData.Ranking.Data.Count > 0)
        {
          playerData.Ranking.Data[0].RP = value;
        }

        if (LocalPlayerSave.Ranking.Data.Count > 0)
        {
          LocalPlayerSave.Ranking.Data[0].RP = value;
        }

        PropertyChangeHandler.Activate(Property.RP, value);
      }
    }

    /// <summary>
    /// MMR sits directly on Ranking, so unlike localSetRp no list-length guard is needed before
    /// writing both copies.
    /// </summary>
    void localSetMmr(int value)
    {
      if (XDebug.Verify(IsStandAlone) && XDebug.Verify(LocalPlayerSave != null))
      {
        playerData.Ranking.MMR = value;
        LocalPlayerSave.Ranking.MMR = value;
        PropertyChangeHandler.Activate(Property.MMR, value);
      }
    }

    /// <summary>
    /// Public and not limited to standalone: the live value is set whenever playerData exists, the
    /// save only in standalone mode. The Essence event fires in every case, even when playerData
    /// was null.
    /// </summary>
    public void LocalUpdateEssence(int value)
    {
      if (XDebug.Verify(playerData != null))
      {
        playerData.Essence = value;
      }

      if (IsStandAlone)
      {
        if (XDebug.Verify(LocalPlayerSave != null))
          LocalPlayerSave.Essence = value;
      }

      PropertyChangeHandler.Activate(Property.Essence, value);
    }

    /// <summary>
    /// Mythril is stored in the Premium field of both objects; the Mythril event carries the saved
    /// value.
    /// </summary>
    void localUpdateMythril(int value)
    {
      if (XDebug.Verify(IsStandAlone) && XDebug.Verify(LocalPlayerSave != null))
      {
        playerData.Premium = LocalPlayerSave.Premium = value;
        PropertyChangeHandler.Activate(Property.Mythril, LocalPlayerSave.Premium);
      }
    }

    /// <summary>
    /// Same standalone-only pattern as gold, for emblems.
    /// </summary>
    public void LocalUpdateEmblems(int value)
    {
      if (XDebug.Verify(IsStandAlone) && XDebug.Verify(LocalPlayerSave != null))
      {
        playerData.Emblems = LocalPlayerSave.Emblems = value;
        PropertyChangeHandler.Activate(Property.Emblems, LocalPlayerSave.Emblems);
      }
    }

    int localGetGold()
    {
      return localGetCurrency(p => p.Gold);
    }

    int localGetMythril()
    {
      return localGetCurrency(p => p.Premium);
    }

    int localGetEssence()
    {
      return localGetCurrency(p => p.Essence);
    }

    /// <summary>
    /// Calls loadLocal so LocalPlayerSave is current, then reads one field through the selector;
    /// localGetGold, for example, passes p =&gt; p.Gold. Outside standalone mode it returns 0
    /// without loading, so 0 does not tell an empty balance from a non-standalone client.
    /// </summary>
    int localGetCurrency(Func<PlayerSaveData, int> getCurrency)
    {
      int currency = 0;

      if (XDebug.Verify(IsStandAlone))
      {
        loadLocal();
        currency = getCurrency(LocalPlayerSave);
      }

      return currency;
    }

    #endregion

    #region Inventory

    /// <summary>
    /// In standalone mode the inventory reply is built from local data and delivered after 0.1
    /// seconds through handleMessageLoggedIn, the same path a server reply takes, so callers see
    /// deferred delivery in both modes. Online the request goes out only when logged in, and only
    /// if no inventory is held yet unless force is set.
    /// </summary>
    public void GetInventory(bool force = false)
    {
      if (IsStandAlone)
      {
        this.DoAfterDelay(0.1f, () =>
        {
          loadLocal();
          handleMessageLoggedIn(new InventoryGetResponse_FeCl(0, PlayerData.Inventory));
        });

      }
      else
      {
        if(IsLoggedIn && (force || !HasInventory))
          Send(new InventoryGet_ClFe(0));
      }
    }

    #endregion

    #region Transfer

    /// <summary>
    /// Standalone purchases run the SStore routine for the chosen currency against playerData;
    /// localMessages starts null and is passed by ref so the routine can return extra messages to
    /// broadcast. Online, real-money items go to PaymentHandler, while gold and mythril go through
    /// a registered reply handler.
    /// </summary>
    public void BuyStoreItem(Currency currency, GUID storeItemGuid, int count, Action<PurchaseResult> callback)
    {
      if (IsStandAlone)
      {
        PurchaseResult result;
        List<NetMessage> localMessages = null;
        switch (currency)
        {
          case Currency.Gold:
            result = SStore.ProcessPurchaseWithGold(StandaloneSettingsHandle.Instance.ServerSettings, playerData, storeItemGuid, count, false, this.StandAloneRewardsController, ref localMessages);
            break;
          case Currency.Mythril:
            result = SStore.ProcessPurchaseWithMythril(StandaloneSettingsHandle.Instance.ServerSettings, playerData, storeItemGuid, count, false, this.StandAloneRewardsController, ref localMessages);
            break;
          case Currency.RealMoney:
            result = SStore.ProcessPurchaseWithUsd(StandaloneSettingsHandle.Instance.ServerSettings, playerData, storeItemGuid, 1, false, this.StandAloneRewardsController, ref localMessages);
            break;
          default:
            XDebug.LogError("Invalid currency type");
            result = PurchaseResult.Failed("InternalError");
            break;
        }

        // Only a successful purchase applies rewards, broadcasts and saves; a failure leaves the
        // save untouched but still reaches the callback.
        if (result.Resolution == PurchaseResult.ResolutionT.Succeeded)
        {
          if(result.Rewards != null)
            this.ApplyRewards(result.Rewards, MatchType.None);

          // The purchase routine changed playerData balances; passing them back through these
          // setters copies them into LocalPlayerSave and fires the Gold and Mythril events.
          localUpdateGold(playerData.Gold);
          localUpdateMythril(playerData.Premium);
          MessageHandler.Activate(new InventoryGetResponse_FeCl(0, LocalPlayerSave.Inventory));
          
          if (localMessages != null)
          {
            foreach(var localMessage in localMessages)
              MessageHandler.Activate(localMessage);
          }
          
          this.SaveLocal(false);
        }

        if (callback != null)
        {
          // The callback is delayed 0.25 seconds for success and failure alike.
          this.DoAfterDelay(0.25f, () =>
          {
            callback(result);
          });
        }
      }
      else
      {
        if (currency == Currency.RealMoney)
        {
          this.PaymentHandler.PurchaseStoreItem(storeItemGuid, callback);
        }
        else
        {

          // Three reply shapes are accepted: a typed purchase response passes its Result through,
          // a plain SuccessMessage becomes Succeeded, and an ErrorMessage becomes Failed with its
          // error text. Any other message is reported as InternalError.
          var callbackGuid = RegisterMessageHandler(this, (untypedResponse, callbackContext) => {

            if (untypedResponse is BuyStoreItemPurchaseResponse_FeCl)
            {
              var response = (BuyStoreItemPurchaseResponse_FeCl)untypedResponse;

              if (callback != null)
                callback(response.Result);
            }
            else if (untypedResponse is SuccessMessage)
            {
              if (callback != null)
                callback(PurchaseResult.Succeeded);
            }
            else if (untypedResponse is ErrorMessage)
            {
              var response = (ErrorMessage)untypedResponse;
              
              if (callback != null)
                callback(PurchaseResult.Failed(response.Error, true));
            }
            else
            {
              XDebug.Verify(false, "Unhandled response: {0}", untypedResponse);

              if (callback != null)
                callback(PurchaseResult.Failed("InternalError"));
            }

          });

          NetMessage message;
          // RealMoney was routed to PaymentHandler above, so only Mythril and Gold build a message
          // here; any other currency leaves message null, nothing is sent, and the registered
          // handler is never called.
          switch (currency)
          {
            case Currency.Mythril:
              message = new BuyStoreItemWithMythril_ClFe(callbackGuid, storeItemGuid, count);
              break;
            case Currency.Gold:
              message = new BuyStoreItemWithGold_ClFe(callbackGuid, storeItemGuid, count);
              break;
            default:
              message = null;
              break;
          }

          if (XDebug.Verify(message != null))
            Send(message);
        }
      }
    }


    #endregion


    #region Collection


    /// <summary>
    /// In standalone mode no code is accepted: "redeemed" reports already redeemed, every other
    /// string reports invalid, and rewards stay empty. The answer is deferred one frame, so the
    /// callback never runs inside this call.
    /// </summary>
    public void RedeemCode(string code, System.Action<string, Rewards> callback)
    {
      if (this.IsStandAlone)
      {
        this.DoNextFrame(() =>
        {
          string error = null;
          Rewards rewards = new Rewards();

          switch (code)
          {
            case "redeemed":
              error = "RedemptionCodeAlreadyRedeemed";
              break;
            default:
              error = "RedemptionCodeInvalid";
              break;
          }

          if (callback != null)
            callback(error, rewards);
        });
      }
      else
      {
        // register a callback for the response
        var messageId = RegisterMessageHandler(this, (untypedResponse, callbackContext) => {

          // The as-cast yields null for any other message type, which then reports InternalError
          // with null rewards.
          var response = untypedResponse as RedeemCodeResponseMessage_FeCl;

          string error;
          Rewards rewards = null;
          if (response != null)
          {
            error = response.Error;
            rewards = response.Rewards;
          }
          else
          {
            XDebug.LogWarning("Unhandled response {0}", untypedResponse);
            error = "InternalError";
          }

          if (callback != null)
            callback(error, rewards);
        });

        // send
        Send(new RedeemCodeMessage_ClFe(messageId, code));
      }
    }

    /// <summary>
    /// Returns without calling back when there is no collection. A card the player owns no copies
    /// of, or one missing from the card database, calls back at once with a formatted error and
    /// sends nothing.
    /// </summary>
    public void UnmakeCard(GUID cardGuid, Action<string> callback)
    {
      if (!XDebug.Verify(Collection != null))
        return;

      if (!XDebug.Verify(Collection.GetCardCount(cardGuid) != 0))
      {
        if (callback != null)
          callback(string.Format( "Collection count is zero for guid: {0}", cardGuid));
        return;
      }

      var cardData = CardDatabase.Instance.GetCardData(cardGuid);
      
      if (!XDebug.Verify(cardData != null))
      {
        if (callback != null)
          callback(string.Format( "Unable to get card data for guid: {0}", cardGuid));
        return;
      }

      int opindex;
      // GetUnmakeAmount returns the amount to request and, through opindex, the index of a pending
      // operation to undo, or a negative value when there is none.
      int amt = CraftingPanel.GetUnmakeAmount(cardData, out opindex);

      var callbackGuid = RegisterMessageHandler(this, (untypedResponse, callbackContext) =>
      {
        var response = untypedResponse as UnmakeCard_FeCl;
        var err = "Unhandled message";
        ErrorMessage errMsg = null;
        if (response != null)
        {
          // A pending operation is removed by index. Otherwise an Unmake operation with the
          // server's amount is recorded, but only while the card count is still below the rarity's
          // per-deck maximum.
          if (opindex >= 0)
          {
            Collection.RemoveOp(opindex);
          }
          else
          {
            var unmakeCardData = CardDatabase.Instance.GetCardData(response.CardGuid);
            if (XDebug.Verify(unmakeCardData != null))
            {
              uint maxCountInDeck = GameDatabase.GetMaxCountInDeckByRarity(unmakeCardData.rarity);
              if (Collection.GetCardCount(response.CardGuid) < maxCountInDeck)
                Collection.AddOp(CardOp.Unmake, response.CardGuid, response.Amt);
            }
          }

          err = null;
        }
        else if ((errMsg = untypedResponse as ErrorMessage) != null)
        {
          err = errMsg.Error;
        }

        // The callback gets null on success, the server's error text for an ErrorMessage, or
        // "Unhandled message" for anything else.
        if (callback != null)
          callback(err);
      });

      Send(new UnmakeCard_ClFe(callbackGuid, cardGuid, amt));
    }


    /// <summary>
    /// Adds count copies, marks the card new and sets the HasNewCards flag so HasNewCards reports
    /// true without a scan. CardsInCollection is then refreshed from the collection's Count.
    /// Returns false only when no collection exists.
    /// </summary>
    public bool AddCardToCollection(GUID cardGuid, uint count)
    {
      var col = Collection;

      if (!XDebug.Verify(col != null))
        return false;

      col.AddCard(cardGuid, count);
      col.SetIsNew(cardGuid, true);
      SetPlayerDataFlag(PlayerDataStatusFlags.HasNewCards);

      this.PlayerData.CardsInCollection = (int)col.Count;
      if (this.PlayerData != null)
        ((IPlayerData)this.PlayerData).UpdateCardCompletion();

      return true;
    }



    public void MakeCard(GUID cardGuid, bool useWild, bool prestigeUpgrade, Action<string> callback)
    {
      var cardData = CardDatabase.Instance.GetCardData(cardGuid);
      if (!XDebug.Verify(cardData != null))
      {
        if (callback != null)
          callback(string.Format( "Unable to get card data for guid: {0}", cardGuid));
        return;
      }

      int opindex = -1;
      var op = CardOp.MakeEss;
      int amt = 0;

      // The request's operation is chosen with prestigeUpgrade ahead of useWild, one card each;
      // plain essence crafting takes its amount and pending-op index from GetMakeAmount.
      if (prestigeUpgrade)
      {
        op = CardOp.Upgrade;
        amt = 1;
      }
      else if (useWild)
      {
        op = CardOp.MakeWild;
        amt = 1;
      }
      else
      {
        amt = CraftingPanel.GetMakeAmount(cardData, out opindex);
      }

      var callbackGuid = RegisterMessageHandler(this, (untypedResponse, callbackContext) =>
        {
          var response = untypedResponse as MakeCard_FeCl;
          var err = "Unhandled message";
          ErrorMessage errMsg = null;
          // A reply with Count 0 is not a success and is not an ErrorMessage either, so the
          // callback gets "Unhandled message".
          if (response != null && response.Count > 0)
          {
            err = null;

            if (useWild)
            {
              op = CardOp.MakeWild;
              amt = 1;
            }
            else if (prestigeUpgrade)
            {
              op = CardOp.Upgrade;
              amt = 1;
            }
            else
            {
              // For essence crafting the recorded amount is the server's Amt, not the amount that
              // was requested.
              op = CardOp.MakeEss;
              amt = response.Amt;
            }

            // A pending operation found earlier is undone by index; otherwise a new operation is
            // recorded, and an amount of 0 records nothing.
            if (opindex >= 0)
            {
              Collection.RemoveOp(opindex);
            }
            else if (amt > 0)
            {
              Collection.AddOp(op, response.CardGuid, amt);
            }

            // When the craft used up another card, that card's count is overwritten with the
            // server's Remaining value and the open UI redraws it, the collection screen taking
            // priority over the deck editor.
            if (response.CostCardGuid != GUID.Invalid)
            {
              if (XDebug.Verify(Collection != null))
              {
                Collection.SetCardCount(response.CostCardGuid, response.Remaining);
              }

              if (CardCollectionUi.IsInstantiated)
                CardCollectionUi.Instance.UpdateCard(response.CostCardGuid);
              else if (DeckEditorUi.IsInstantiated)
                DeckEditorUi.Instance.UpdateCard(response.CostCardGuid);
            }

          }
          else if ((errMsg = untypedResponse as ErrorMessage) != null)
          {
            err = errMsg.Error;
          }

          if (callback != null)
            callback(err);
        });

      Send(new MakeCard_ClFe(callbackGuid, cardGuid, useWild, prestigeUpgrade, amt));
    }


    /// <summary>
    /// Has no standalone branch. A valid reply adds each returned card once, only when a collection
    /// is held, and hands the list to the callback with a null error.
    /// </summary>
    public void OpenPack(GUID packType, Action<List<GUID>, string> callback, float debugDelay)
    {
      var callbackGuid = RegisterMessageHandler(this, (untypedResponse, callbackContext) => {

        var response = untypedResponse as OpenPackResponse_FeCl;
        if (XDebug.Verify(response != null))
        {
          if (XDebug.Verify(response.Error == null))
          {
            if (XDebug.Verify(response.CardGuids != null))
            {
              if (HasCollection)
              {
                foreach (var cardGuid in response.CardGuids)
                  AddCardToCollection(cardGuid, 1);
              }

              callback(response.CardGuids, null);
              return;
            }
          }
          // Reached when the reply carries an error or no card list: the callback gets a null list
          // with the reply's error. A reply of any other type never reaches the callback.
          callback(null, response.Error);
        }

      });

      Send(new OpenPack_ClFe(callbackGuid, packType));
    }

    #endregion

    public void OpenWeeklyChest(Action<Rewards, string> callback)
    {
      // Standalone opening runs the chest logic on PlayerData, saves, and calls back
      // synchronously.
      if(IsStandAlone)
      {
        var result = SStoreWeeklyChest.OpenChest(StandaloneSettingsHandle.Instance.ServerSettings, PlayerData);
        this.SaveLocal(false);
        callback(result.Rewards, result.Error);
      }
      else
      {
        var callbackGuid = RegisterMessageHandler(this, (untypedResponse, callbackContext) =>
        {
          var response = untypedResponse as WeeklyChestOpenResponse_FeCl;
          if (response != null)
          {
            // The open time and energy timestamp are copied even when the reply carries an error;
            // the emblem cost is deducted only on success.
            playerData.WeeklyChestLastOpen = response.LastOpen;
            playerData.WeeklyChestEnergyTimestamp = response.EnergyTimestamp;
            if (response.Error == null)
              playerData.Emblems -= GameSettings.WeeklyChestEmblemCost;
            callback?.Invoke(response.Rewards, response.Error);
            return;
          }

          XDebug.Verify(false, "Unexpected response from server: {0}. Expected {1}", untypedResponse, typeof(WeeklyChestOpenResponse_FeCl));
        });

        Send(new WeeklyChestOpen_ClFe(callbackGuid));
      }
    }

    /// <summary>
    /// The reply goes to the caller's callback unchanged and is registered to this controller,
    /// whereas the claim below registers to the caller's behaviour.
    /// </summary>
    public void DailyMissionReroll(GUID guid, Action<NetMessage, ResponseTable.CallbackContext> callback)
    {
      var callbackGuid = RegisterMessageHandler(this, callback);

      Send(new DailyMissionReroll_ClFe(callbackGuid, guid));
    }

    public void ClaimDailyMissionReward(GUID dailyMissionGuid, MonoBehaviour behaviour, Action<NetMessage, ResponseTable.CallbackContext> callback)
    {
      var callbackGuid = RegisterMessageHandler(behaviour, callback);

      Send(new DailyMissionClaim_ClFe(callbackGuid, dailyMissionGuid));
    }

    /// <summary>
    /// For example, with a threshold of 10, a mission at 8 incremented by 3 becomes 11 and is
    /// marked complete. Every entry with a matching Guid is updated, saved, and reported one frame
    /// later as a progress update; an unknown Guid changes nothing.
    /// </summary>
    public void HandleStandaloneDailyMissionProgressIncrement(GUID dailyMissionGuid, long incrementAmount)
    {
      if (XDebug.Verify(IsStandAlone) == false)
        return;

      SDailyMissionStateCollection collection = LocalPlayerSave.DailyMissionCollection;

      if (collection == null)
        return;

      foreach (SDailyMissionState dailyMission in collection.DailyMissions)
      {
        if (dailyMission.Guid == dailyMissionGuid)
        {
          DailyMissionData data = DailyMissionDatabase.Instance.Get(dailyMissionGuid);
          dailyMission.CurrentValue += incrementAmount;

          // Completion requires reaching the threshold, and once complete a mission stays
          // complete.
          if (dailyMission.IsComplete == false && dailyMission.CurrentValue >= data.Threshold)
          {
            dailyMission.IsComplete = true;
          }

          this.SaveLocal(false);

          this.DoNextFrame(() =>
          {
            handleDailyMissionProgressUpdate(new DailyMissionProgressUpdate_FeCl(dailyMission.Guid, dailyMission.CurrentValue, dailyMission.IsComplete));
          });
        }
      }
    }

    /// <summary>
    /// The handler is registered in both modes, but the request is sent only online.
    /// </summary>
    public void ClaimAchievementReward(GUID achievementGuid, MonoBehaviour behaviour, Action<NetMessage, ResponseTable.CallbackContext> callback)
    {
      var callbackGuid = RegisterMessageHandler(behaviour, callback);

      if (IsStandAlone == false)
        Send(new AchievementRewardClaim_ClFl(callbackGuid, achievementGuid));
    }

    public bool GetPlayerFlag(PlayerDataStatusFlags flag)
    {
      return PlayerData.GetFlag(flag);
    }

    /// <summary>
    /// The flag short-circuits the check; without it, the collection is scanned for any card still
    /// marked new.
    /// </summary>
    public bool HasNewCards()
    {
      if (GetPlayerFlag(PlayerDataStatusFlags.HasNewCards))
        return true;

      if (!HasCollection)
        return false;

      foreach (var c in Collection)
      {
        if (Collection.GetIsNew(c.Key))
          return true;
      }

      return false;
    }

    #region Hints


    /// <summary>
    /// Clears the shared hint set and the running game's hints, then persists: a local save in
    /// standalone mode, otherwise SetHintMessage with null.
    /// </summary>
    public void ClearHintState()
    {
      if (XDebug.Verify(SHints != null))
        SHints.Clear();

      if (GameController.IsInstantiated)
        GameController.Instance.Hints.Clear();

      if (IsStandAlone)
      {
        SaveLocal(false);
      }
      else
      {
        Send(new SetHintMessage(null));
      }
    }

    public void SetHint(Hint hint)
    {
      if (!XDebug.Verify(SHints != null))
        return;

      int iter;
      // Saving or sending happens only when Add reports a change; the iter value it returns
      // travels with the hint to the server.
      if (SHints.Add(hint, out iter))
      {
        if (IsStandAlone)
        {
          SaveLocal(false);
        }
        else
        {
          Send(new SetHintMessage(hint, iter));
        }
      }
    }

    #endregion


    /// <summary>
    /// Ranked play needs player data and level 5 or higher.
    /// </summary>
    public bool RankedModeUnlocked { get { return HasPlayerData && ClientController.Instance.PlayerLevel >= 5; } }
    

    /// <summary>
    /// Brawl, story and puzzle flags are always cleared; gauntlet and arena only when resetGauntlet
    /// is set. Standalone non-IsMob clients keep the GauntletState object and reset it in place,
    /// while the others drop it.
    /// </summary>
    void resetSaveState(bool resetGauntlet = false)
    {
      BrawlGameInProgress = false;
      StoryGameInProgress = false;
      PuzzleGameInProgress = false;

      if (resetGauntlet)
      {
        GauntletInProgress = false;
        if (IsStandAlone && !IsMob)
        {
          if (GauntletState != null)
            GauntletState.Reset("reset save state");
        }
        else
        {
          GauntletState = null;
        }

        ArenaInProgress = false;
        ArenaState = null;
      }
    }

    public void ResetInProgressGames(MonoBehaviour behaviour, Action callback)
    {
      // loadLocal's result picks the path: on true the reset, save and callback all happen
      // synchronously; otherwise the server is asked, and any reply at all triggers the callback.
      if (this.loadLocal())
      {
        resetSaveState(true);
        this.SaveLocal(false);

        if (callback != null)
          callback.Invoke();
      }
      else
      {
        var callbackGuid = RegisterMessageHandler(behaviour, (msg, t) =>
        {
          if (callback != null)
            callback.Invoke();
        });

        Send(new ResetSaveStateMessage(callbackGuid, MatchType.None));
      }
    }

    /// <summary>
    /// This will return a Mission corresponding to the current in progress persisted Story game.  Otherwise 'null'
    /// </summary>
    public MissionData GetStoryGameInProgress()
    {
      if (!StoryGameInProgress)
        return null;

      GUID missionGuid = GUID.Invalid;
      // Standalone mode requires the saved game to be a Story match for the same mission as
      // InProgressGuid; online mode takes InProgressGuid as given.
      if (IsStandAlone)
      {
        if (SavedGameState == null)
          return null;

        var gameSetup = SavedGameState.GameSetup;
        if (!XDebug.Verify(gameSetup != null))
          return null;

        if (!XDebug.Verify(gameSetup.MatchType == MatchType.Story))
          return null;

        if (!XDebug.Verify(gameSetup.MissionGuid == GlobalSingleton<ClientController>.Instance.InProgressGuid))
          return null;

        missionGuid = gameSetup.MissionGuid;
      }
      else
      {
        missionGuid = GlobalSingleton<ClientController>.Instance.InProgressGuid;
      }

      if (missionGuid == GUID.Invalid)
        return null;

      var mission = WorldDatabase.Instance.GetMission(missionGuid);

      XDebug.Verify(mission != null);

      // Hidden and DevOnly missions are never offered as resumable and return null.
      if (!XDebug.Verify(!mission.Hide))
        return null;

      if (mission.DevOnly)
        return null;

      return mission;
    }


    /// <summary>
    /// Save folder under the platform's persistent data path, rebuilt on every read.
    /// </summary>
    public static string GameSavePath { get { return FileSystem.PersistentDataPath + "/Save"; } }
    /// <summary>
    /// Accepts every game: returns true without looking at either argument.
    /// </summary>
    public static bool StandAloneSaveAdapter(SGame sgame, GameHistory history)
    {
      return true;
    }

    /// <summary>
    /// A missing or empty file yields null; otherwise the text is parsed with versioning enabled.
    /// </summary>
    public static GameRecord LoadGameState(string filepath)
    {
      string xmlstr = FileSystem.ReadAllText(filepath);
      if (xmlstr == null || xmlstr.Length <= 0)
        return null;


      return GameRecord.Parse(xmlstr, OptionFlags.PerformVersioning);
    }
  }

}
