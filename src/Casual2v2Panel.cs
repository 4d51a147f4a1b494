/*
 * Drives the casual 2v2 match panel for match type TwoHG: it finds four player seat widgets, turns
 * off the AI-match option and keeps the queue status and seats in line with the client's
 * matchmaking and challenge state. Show subscribes to matchmaking and social events and replays
 * one event so the panel starts in the current state; Hide and OnDestroy remove those
 * subscriptions. Each matchmaking event for TwoHG goes through onMatchMakingDataChanged, which
 * queues one status state and then calls RefreshChallengeState to repaint every seat. EnterQueue
 * sends a queue request whose replies come back to matchResponseFromServer, which registers itself
 * again after each reply except an empty one.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using BrisaTec.Util;
using BrisaTec;

using Debug = BrisaTec.XDebug;

namespace BrisaTec.Ccg {
	public class Casual2v2Panel : CasualBasePanel<Casual2v2Panel>
	{
	    /// <summary>
	    /// Localization key for the rules text; updateRulesText fills it with max rewards, win
	    /// reward, highlight colour, emblem text and card text, in that order.
	    /// </summary>
	    private const string Rules = "2v2Rules";

	    /// <summary>
	    /// The container order sets the seat index, and RefreshChallengeState compares that index
	    /// with PlayerStates indices and with the local player's slot.
	    /// </summary>
	    public GameObject PlayerSlotContainer0;
	    public GameObject PlayerSlotContainer1;
	    public GameObject PlayerSlotContainer2;
	    public GameObject PlayerSlotContainer3;
	    public Text ErrorText;

	    /// <summary>
	    /// Holds only the seats that were found, so it can have fewer than four entries.
	    /// RefreshChallengeState then stops early whenever a challenge state exists, because the
	    /// counts no longer match.
	    /// </summary>
	    private readonly List<MatchPlayerSlot> playerSlots = new List<MatchPlayerSlot>();

	    protected override string MatchMakingIntro
	    {
	        get
	        {
	            // Becomes true only when an active challenge state exists for TwoHG and it reports
	            // a challenger. A challenge with no challenger keeps the plain intro.
	            var challengeHasReceiver = false;
	            Challenge challenge;
	            Challenger challenger;
	            if (ClientController.GetActiveChallengeState(out challenge, out challenger, matchType)) {
	                if (null != challenger) {
	                    challengeHasReceiver = true;
	                }
	            }

	            return challengeHasReceiver ? "CasualMenu_IntroChallenge2v2" : "CasualMenu_Intro2v2";
	        }
	    }

	    protected override string EnteringQueue
	    {
	        get { return "Match_EnteringQueue"; }
	    }

	    protected override string LookingForOpponent
	    {
	        get { return "Match_Looking2v2"; }
	    }

	    protected override string MatchMakingQueueUpdate
	    {
	        get { return "CasualMenu_QueueUpdate2v2"; }
	    }

	    protected override string MatchOnDeckUpdate
	    {
	        get { return "Match_OnDeckUpdate"; }
	    }

	    protected override string MatchOnDeckReady
	    {
	        get { return "Match_OnDeckReady"; }
	    }

	    protected override MatchType matchType
	    {
	        get { return MatchType.TwoHG; }
	    }

	    public override bool IsMatchmaking
	    {
	        get
	        {
	            // Checks IsInstantiated first so that Instance is not read when no controller
	            // exists. The seat logic and the status selection both branch on this flag.
	            return GlobalSingleton<ClientController>.IsInstantiated && GlobalSingleton<ClientController>.Instance.MatchQueueMatchType == matchType;
	        }
	    }

	    /// <summary>
	    /// When Debug.Verify rejects a missing container or a missing MatchPlayerSlot, that seat is
	    /// skipped and later seats take lower indices.
	    /// </summary>
	    private void addPlayerSlot(GameObject playerSlotContainer)
	    {
	        if (Debug.Verify(null != playerSlotContainer)) {
	            var playerSlot = playerSlotContainer.GetComponentInChildrenCreateProxies<MatchPlayerSlot>();
	            if (Debug.Verify(null != playerSlot)) {
	                playerSlots.Add(playerSlot);
	            }
	        }
	    }

	    protected override void Awake()
	    {
	        base.Awake();

	        // Seats are collected before init() runs, so they exist before any event handler reads
	        // playerSlots.
	        addPlayerSlot(PlayerSlotContainer0);
	        addPlayerSlot(PlayerSlotContainer1);
	        addPlayerSlot(PlayerSlotContainer2);
	        addPlayerSlot(PlayerSlotContainer3);

	        // This panel never offers AI opponents: the preference is forced off for TwoHG and the
	        // toggle is hidden.
	        GlobalSingleton<ClientController>.Instance.SetPlayerPrefs_AllowAiMatch(matchType, false);
	        if (null != AllowAiMatchToggle) {
	            AllowAiMatchToggle.SetGameObjectActive(false);
	        }

	        init();
	    }

	    override public void Show(bool immediate, object param = null)
	    {
	        base.Show(immediate, param);

	        updateRulesText();

	        // Removing the handler before adding it keeps a single subscription when Show runs
	        // several times without a Hide in between.
	        GlobalSingleton<ClientController>.Instance.OnMatchMakingDataChanged -= onMatchMakingDataChanged;
	        GlobalSingleton<ClientController>.Instance.OnMatchMakingDataChanged += onMatchMakingDataChanged;

	        GlobalSingleton<ClientSocialManager>.Instance.SocialActionResponse -= OnSocialActionResponse;
	        GlobalSingleton<ClientSocialManager>.Instance.SocialActionResponse += OnSocialActionResponse;

	        // Pending status states are flushed before the event below queues a fresh state for
	        // the current situation.
	        flushStatusStateQueue();

	        // A synthetic event starts the panel in the current state. MatchOnDeck lets the
	        // handler send the auto-ready, while StatusUpdate matches no case and only selects a
	        // status.
	        if (true == GlobalSingleton<ClientController>.Instance.MatchTriggerAutoReady) {
	            onMatchMakingDataChanged(ClientController.MatchMakingEvent.MatchOnDeck, matchType);
	        } else {
	            onMatchMakingDataChanged(ClientController.MatchMakingEvent.StatusUpdate, matchType);
	        }
	    }

	    override public void Hide(bool immediate = false)
	    {
	        base.Hide(immediate);

	        // Hiding also clears the FindPlayerDialog modal state, so it does not remain after the
	        // panel is gone.
	        ModalStates.Instance.Clear(ModalState.FindPlayerDialog);

	        // Each unsubscribe checks IsInstantiated, so teardown never reads Instance for a
	        // singleton that does not exist.
	        if (GlobalSingleton<ClientController>.IsInstantiated) {
	            GlobalSingleton<ClientController>.Instance.OnMatchMakingDataChanged -= onMatchMakingDataChanged;
	        }
	        if (GlobalSingleton<ClientSocialManager>.IsInstantiated) {
	            GlobalSingleton<ClientSocialManager>.Instance.SocialActionResponse -= OnSocialActionResponse;
	        }
	    }

	    protected override void OnDestroy()
	    {
	        base.OnDestroy();

	        if (GlobalSingleton<ClientController>.IsInstantiated) {
	            GlobalSingleton<ClientController>.Instance.OnMatchMakingDataChanged -= onMatchMakingDataChanged;
	        }
	        if (GlobalSingleton<ClientSocialManager>.IsInstantiated) {
	            GlobalSingleton<ClientSocialManager>.Instance.SocialActionResponse -= OnSocialActionResponse;
	        }
	    }

	    private void OnSocialActionResponse(SocialAction action, DBID gameId, ClientSocialRelation other, string error)
	    {
	    }

	    private void setErrorText(string errorMsg)
	    {
	        if (Debug.Verify(ErrorText != null)) {
	            ErrorText.text = errorMsg;
	        }
	    }

	    /// <summary>
	    /// Three cases set the seat layout. With an own challenge: active is true, the local seat
	    /// is 0 and the account is the local one. With a received challenger: active is false, the
	    /// local seat is found by matching the local account in PlayerStates (-1 when absent) and
	    /// the account is the challenger's. With neither: active is true, seat 0, and all IDs are
	    /// invalid.
	    /// </summary>
	    public void RefreshChallengeState()
	    {
	        Challenge challenge;
	        Challenger challenger;
	        ClientController.GetActiveChallengeState(out challenge, out challenger, matchType);

	        ClientChallengeState challengeState = null;
	        var active = true;
	        var localPlayerSlot = 0;
	        DBID accountIdForChallenge = DBID.Invalid;
	        var matchGroupId = DBID.Invalid;
	        var deckId = DBID.Invalid;
	        if (null != challenge) {
	            accountIdForChallenge = GlobalSingleton<ClientController>.Instance.AccountId;
	            matchGroupId = challenge.MatchGroupId;
	            deckId = challenge.ChallengerDeckId;
	            challengeState = challenge.ToClientChallengeState();
	        } else if (null != challenger) {
	            active = false;
	            localPlayerSlot = -1;
	            accountIdForChallenge = challenger.Other.AccountId;
	            matchGroupId = challenger.MatchGroupId;
	            deckId = challenger.DeckId;
	            challengeState = challenger.ChallengeState;
	            if (null != challengeState) {
	                localPlayerSlot = System.Array.FindIndex(challengeState.PlayerStates, playerState => {
	                    return null != playerState.Player && playerState.Player.AccountId == GlobalSingleton<ClientController>.Instance.AccountId;
	                });
	            }
	        }

	        // A challenge state whose player count differs from the number of seats is not drawn
	        // at all, so no seat is changed.
	        if (!Debug.Verify((null == challengeState) || (challengeState.PlayerStates.Count() == playerSlots.Count))) {
	            return;
	        }

	        var joinedCount = 0;
	        for (var i = 0; i < playerSlots.Count; ++i) {
	            var slot = playerSlots[i];
	            var isLocalSlot = (i == localPlayerSlot);
	            // Outside matchmaking, the sender sees join buttons on every other seat, and a
	            // receiver sees one only on their own seat. Example: a receiver at seat 2 gets a
	            // button on seat 2 alone.
	            var showJoinButton = !IsMatchmaking && (active && !isLocalSlot || !active && isLocalSlot);
	            // Alliance is only computed when the local seat is known; a receiver missing from
	            // PlayerStates (-1) sees no allies.
	            var isAllied = (localPlayerSlot >= 0) && Challenge.IsAllySlot(matchType, localPlayerSlot, i);

	            if (null != challengeState && null != challengeState.PlayerStates[i].Player) {
	                var playerState = challengeState.PlayerStates[i];
	                slot.PlayerName = playerState.Player.Name;

	                var statusText = string.Empty;
	                // Status text for an occupied seat appears only outside matchmaking, never on
	                // the local seat or seat 0. Accepted takes priority, then ally challenge, then
	                // plain challenge.
	                if (!IsMatchmaking && !isLocalSlot && i != 0) {
	                    statusText = playerState.Accepted ? Localization.Get("SocialStatus_Accepted")
	                    : isAllied ? Localization.Get("SocialStatus_ChallengingAlly") : Localization.Get("SocialStatus_Challenging");
	                }

	                slot.UpdateState(
	                    showJoinButton,
	                    isLocalSlot,
	                    accountIdForChallenge,
	                    playerState.Player.AccountId,
	                    matchGroupId,
	                    isAllied,
	                    statusText);

	                ++joinedCount;
	            } else {
	                // For an empty seat, only the local seat shows the player's own account and
	                // name; every other empty seat shows the unknown-player label.
	                var accountIdForSlot = DBID.Invalid;
	                if (isLocalSlot) {
	                    accountIdForSlot = GlobalSingleton<ClientController>.Instance.AccountId;
	                    slot.PlayerName = GlobalSingleton<ClientController>.Instance.PlayerName;
	                } else {
	                    slot.PlayerName = Localization.Get("MatchPlayerSlotPlayerUnknown");
	                }

	                string statusText;
	                // Outside matchmaking, every empty seat counts as joined with no text. During
	                // matchmaking, empty seats are marked Found in index order until joinedCount
	                // reaches MatchPlayerCount. Example: count 3 with the local player at seat 0
	                // gives seat 0 joined, seats 1 and 2 Found, and seat 3 Looking.
	                if (!IsMatchmaking || isLocalSlot) {
	                    statusText = string.Empty;
	                    ++joinedCount;
	                } else if (joinedCount < GlobalSingleton<ClientController>.Instance.MatchPlayerCount) {
	                    statusText = Localization.Get("MatchPlayerSlotStatus_Found");
	                    ++joinedCount;
	                } else {
	                    statusText = Localization.Get("MatchPlayerSlotStatus_Looking");
	                }

	                slot.UpdateState(
	                    showJoinButton,
	                    isLocalSlot,
	                    accountIdForChallenge,
	                    accountIdForSlot,
	                    matchGroupId,
	                    isAllied,
	                    statusText);
	            }

	            // Only the local seat shows a deck. It uses the challenge's deck when digests are
	            // loaded and the ID is valid, and otherwise the equipped digest. An empty lookup
	            // leaves the name blank.
	            DeckDigest deckForSlot = null;
	            if (isLocalSlot) {
	                if ((GlobalSingleton<ClientController>.Instance.DeckDigests != null)
	                    && (deckId != DBID.Invalid)) {
	                    deckForSlot = GlobalSingleton<ClientController>.Instance.DeckDigests.Find(entry => entry.Dbid == deckId);
	                } else {
	                    deckForSlot = GlobalSingleton<ClientController>.Instance.EquippedDigest;
	                }
	            }

	            if (deckForSlot != null) {
	                slot.DeckName = deckForSlot.Name;
	            } else {
	                slot.DeckName = string.Empty;
	            }
	        }
	    }

	    protected override void init()
	    {
	        // Runs from Awake after base.init(); it sets the rules text and clears any error left
	        // over.
	        base.init();

	        updateRulesText();
	        setErrorText(string.Empty);
	    }

	    private void updateRulesText()
	    {
	        if (Debug.Verify(RulesText != null)) {
	            // GetRewardsPreview fills all the values below. playerCanMatch only chooses
	            // between the highlight and the lowlight colour.
	            var gameSettings = MTSingleton<StandaloneSettingsHandle>.Instance.ServerSettings.GameSettings;

	            int winReward;
	            bool playerCanMatch;
	            int maxRewards;
	            int maxEmblems;
	            int maxCards;
	            BaseGameMode.GetRewardsPreview(MTSingleton<StandaloneSettingsHandle>.Instance.ServerSettings, matchType, GlobalSingleton<ClientController>.Instance.PlayerData, true, out winReward, out playerCanMatch, out maxRewards, out maxEmblems, out maxCards);

	            var gameDatabase = GameDatabase.UiData;
	            var highlightColor = playerCanMatch ? gameDatabase.UiCostHighlightColor : gameDatabase.UiCostLowlightColor;

	            // The emblem line appears only when maxEmblems is above 0, but the card line
	            // appears even when maxCards is 0 and is dropped only for negative values.
	            var emblemsString = maxEmblems > 0 ? Localization.GetFormatted("RulesEmblem20", maxEmblems) : "";
	            var cardsString = maxCards >= 0 ? Localization.GetFormatted("RulesSingleCard20", maxCards, gameSettings.DailyWinRewards) : "";

	            RulesText.text = Localization.GetFormatted(Rules, maxRewards, winReward, highlightColor.ToHtmlColorString(), emblemsString, cardsString);
	        }
	    }

	    protected override void EnterQueue()
	    {
	        setErrorText(string.Empty);

	        // When the social current challenge is for TwoHG, its group is queued; otherwise the
	        // open TwoHG queue is joined. Both replies go to matchResponseFromServer.
	        var currentChallenge = GlobalSingleton<ClientController>.Instance.Social != null ? GlobalSingleton<ClientController>.Instance.Social.CurrentChallenge : null;
	        if (currentChallenge != null && currentChallenge.MatchType == matchType) {
	            this.enterMatchQueueChallenge(matchType, currentChallenge.MatchGroupId, (u, i) => matchResponseFromServer(u, i));
	        } else {
	            this.enterMatchQueue(matchType, (u, i) => matchResponseFromServer(u, i));
	        }

	        // Shows the entering-queue status right away with a cancel action, before the server
	        // replies.
	        this.queueStatusState(EnteringQueue, true, false, true, false, true, 1f, null, EnterQueueButtonText, null, CancelButtonText, cancelMatch);
	    }

	    protected override void clickBackCancel()
	    {
	        // TryEscape returns false here, so the back action always pops the 2v2 panel.
	        if (!TryEscape()) {
	            MainMenu2.Instance.PopPanel(EPanel.Casual2v2, false, false);
	        }
	    }

	    /// <summary>
	    /// Both roles cancel the local match first. A sender then cancels by match group, and a
	    /// receiver declines by the challenger's account.
	    /// </summary>
	    private void cancelChallenge()
	    {
	        Challenge challenge;
	        Challenger challenger;
	        if (ClientController.GetActiveChallengeState(out challenge, out challenger, matchType)) {
	            if (null != challenge) {
	                cancelMatch();
	                GlobalSingleton<ClientSocialManager>.Instance.CancelChallenge(challenge.MatchGroupId);
	            }

	            if (null != challenger) {
	                cancelMatch();
	                GlobalSingleton<ClientSocialManager>.Instance.DeclineChallenge(challenger.Other.AccountId);
	            }
	        }
	    }

	    public bool TryEscape()
	    {
	        return false;
	    }

	    protected void onMatchMakingDataChanged(ClientController.MatchMakingEvent matchMakingEvent, MatchType eventMatchType)
	    {
	        // Events for other match types are ignored, so the panel reacts only to TwoHG.
	        if (eventMatchType != matchType) {
	            return;
	        }

	        switch (matchMakingEvent) {
	        case ClientController.MatchMakingEvent.ReturnToQueue:
	        case ClientController.MatchMakingEvent.Cancelled:
	            queueStatusState(MatchCanceled, true, false, false, false, true, 0.5f, null, EnterQueueButtonText, null, CancelButtonText, cancelMatch);
	            break;

	        case ClientController.MatchMakingEvent.MatchOnDeck:
	            // Auto-ready happens only while matchmaking, while the panel is active and while
	            // auto-ready is allowed. The check of the local ready flag stops MatchReady(true)
	            // from being sent twice.
	            if (IsMatchmaking && IsActive() && GlobalSingleton<ClientController>.Instance.MatchAllowAutoReady) {
	                if (!GlobalSingleton<ClientController>.Instance.MatchLocalPlayerReady) {
	                    GlobalSingleton<ClientController>.Instance.MatchReady(true);
	                }
	            }
	            break;
	        }

	        // Status priority: match on deck first, then waiting in the queue, then idle. Each
	        // branch queues exactly one status state.
	        if (IsMatchmaking && GlobalSingleton<ClientController>.Instance.IsMatchOnDeck) {
	            UnityAction onPlay = null;
	            // The play button gets an action only until the local player is ready; after that
	            // the button does nothing.
	            if (!GlobalSingleton<ClientController>.Instance.MatchLocalPlayerReady) {
	                onPlay = () => startMatch(OkButton);
	            }

	            // The ready and player counts fill the format string, for example 2 and 4 for two
	            // of four players ready.
	            var intro = Localization.GetFormatted(
	                GlobalSingleton<ClientController>.Instance.MatchLocalPlayerReady ? MatchOnDeckReady : MatchOnDeckUpdate,
	                new object[] { GlobalSingleton<ClientController>.Instance.MatchReadyCount, GlobalSingleton<ClientController>.Instance.MatchPlayerCount });
	            queueStatusState(intro, false, false, true, false, false, 0.25f, null, PlayButtonText, onPlay, CancelButtonText, cancelMatch);
	        } else if (IsMatchmaking && GlobalSingleton<ClientController>.Instance.InMatchQueue) {
	            // A count of 1 means only the local player is queued, so the text shows the player
	            // is still looking; larger counts use the count format.
	            if (GlobalSingleton<ClientController>.Instance.MatchPlayerCount == 1) {
	                queueStatusState(LookingForOpponent, true, false, true, false, true, 0.25f, null, EnterQueueButtonText, null, CancelButtonText, cancelMatch);
	            } else {
	                var intro = Localization.GetFormatted(MatchMakingQueueUpdate, GlobalSingleton<ClientController>.Instance.MatchPlayerCount);
	                queueStatusState(intro, false, false, true, false, true, 0.25f, null, EnterQueueButtonText, null, CancelButtonText, cancelMatch);
	            }
	        } else {
	            // When idle, entering the queue is allowed when there is no challenge or when the
	            // player's own challenge validates. A received challenge, or one that fails
	            // validation, leaves the action null.
	            UnityAction enterQueueAction = null;
	            Challenge challenge;
	            Challenger challenger;
	            if (ClientController.GetActiveChallengeState(out challenge, out challenger, matchType)) {
	                if (null != challenge) {
	                    string errorMsg;
	                    if (!challenge.ValidateChallenge(out errorMsg)) {
	                        setErrorText(errorMsg);
	                        enterQueueAction = null;
	                    } else {
	                        setErrorText(string.Empty);
	                        enterQueueAction = clickEnterQueue;
	                    }
	                }
	            } else {
	                enterQueueAction = clickEnterQueue;
	            }

	            queueStatusState(MatchMakingIntro, true, false, false, false, true, 0, null, EnterQueueButtonText, enterQueueAction, null, null);
	        }

	        // Seats are repainted after every handled event, including the synthetic ones from
	        // Show.
	        RefreshChallengeState();
	    }

	    private void matchResponseFromServer(NetMessage untypedResponse, ResponseTable.CallbackContext callbackContext)
	    {
	        // An empty reply cancels the match and returns without registering the handler again.
	        // A queue-challenge reply with an error cancels and shows the localized error.
	        switch (untypedResponse.EMessage) {
	        case EMessage.None:
	            cancelMatch();
	            return;

	        case EMessage.QueueChallengeGame:
	            var error = untypedResponse as QueueChallengeGame_FeCl;
	            if (Debug.Verify(null != error) &&
	                !string.IsNullOrEmpty(error.Error)) {
	                cancelMatch();
	                setErrorText(Localization.Get(error.Error));
	            }
	            break;
	        }

	        // Registers this handler again so that later replies from the server still reach it.
	        reregisterMatchHandler(matchResponseFromServer);
	    }
	}
}
