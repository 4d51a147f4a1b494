/*
 * Drives the casual one-versus-one matchmaking panel, supplying the base panel with its
 * localization keys and MatchType.Versus. While the panel is shown, it turns each ClientController
 * matchmaking event into a queued status state: an intro with an enter button, searching with
 * cancel, or on deck with ready counts and a play button. Show subscribes, flushes pending states
 * and replays the current world state as an event; Hide and OnDestroy unsubscribe. The rules text
 * is built from two reward previews, one per match and one per milestone.
 */
using BrisaTec;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    public class Casual1v1Panel : CasualBasePanel<Casual1v1Panel>
    {
        private const string Rules = "1v1Rules";

        protected override string MatchMakingIntro          { get { return "CasualMenu_Intro1v1"; } }
        protected override string EnteringQueue			    { get { return "Match_EnteringQueue"; } }
        protected override string LookingForOpponent	    { get { return "Match_Looking"; } }
        protected override string MatchMakingQueueUpdate    { get { return "CasualMenu_QueueUpdate1v1"; } }
        protected override string MatchOnDeckUpdate  	    { get { return "Match_OnDeckUpdate"; } }
        protected override string MatchOnDeckReady  	    { get { return "Match_OnDeckReady"; } }
        protected override MatchType matchType { get { return MatchType.Versus; } }

        public override bool IsMatchmaking
        {
            get
            {
                // IsInstantiated is checked first, so the property returns false when no
                // ClientController exists. It is true only while the active queue is a Versus
                // queue.
                return ClientController.IsInstantiated
                    && ClientController.Instance.MatchQueueMatchType == matchType;
            }
        }

        protected override void Awake()
        {
            base.Awake();

            init();
        }

        public override void Show(bool immediate, object param = null)
        {
            base.Show(immediate, param);

            updateRulesText();

			// register to receive match
            ClientController.Instance.OnMatchMakingDataChanged -= this.onMatchMakingDataChanged;
            ClientController.Instance.OnMatchMakingDataChanged += this.onMatchMakingDataChanged;

			// Pending status states are flushed before the forced event below, so the panel starts
			// from the current state.
			flushStatusStateQueue();

			// force a match event so we use the current world state
			if(ClientController.Instance.MatchTriggerAutoReady)
			{
				// When auto-ready is triggered, replaying MatchOnDeck lets the handler ready the
				// player if that is allowed. StatusUpdate matches no case in the switch and only
				// picks a status state from the queue flags.
				onMatchMakingDataChanged(ClientController.MatchMakingEvent.MatchOnDeck, matchType);
			}
			else
			{
				onMatchMakingDataChanged(ClientController.MatchMakingEvent.StatusUpdate, matchType);
			}
        }

        public override void Hide(bool immediate = false)
        {
            base.Hide(immediate);

            // The panel only unsubscribes when a ClientController exists, so it does not reach for
            // Instance when there is none.
            if (ClientController.IsInstantiated)
            {
				ClientController.Instance.OnMatchMakingDataChanged -= this.onMatchMakingDataChanged;
            }
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            if (ClientController.IsInstantiated)
            {
                ClientController.Instance.OnMatchMakingDataChanged -= this.onMatchMakingDataChanged;
            }
        }

        protected override void init()
        {
            base.init();

            updateRulesText();
        }

        // internal ------------------------
        private void updateRulesText()
        {
            if (XDebug.Verify(RulesText != null))
            {
                var gameSettings = MTSingleton<StandaloneSettingsHandle>.Instance.ServerSettings.GameSettings;
                var uiData = GameDatabase.UiData;

                int matchEmblem;
                bool doMatchEmblemRewards;
                int matchDarkMatter;
                int matchEmblemRewards;
                int matchDarkMatterRewards;
                // The fourth argument picks the preview: true fills the per-match values here, and
                // the second call, with false, fills the milestone values.
                BaseGameMode.GetRewardsPreview(MTSingleton<StandaloneSettingsHandle>.Instance.ServerSettings,
                                               matchType,
                                               ClientController.Instance.PlayerData,
                                               true,
                                               out matchDarkMatter,
                                               out doMatchEmblemRewards,
                                               out matchEmblem,
                                               out matchEmblemRewards,
                                               out matchDarkMatterRewards);
                // Amounts are tinted with the highlight color when emblem rewards apply and with
                // the lowlight color otherwise. The color is passed as an HTML color string.
                Color32 highlightOrLow = doMatchEmblemRewards ? 
                    uiData.UiCostHighlightColor : uiData.UiCostLowlightColor;
                // The emblem line appears only for a positive reward. The dark matter line uses >=
                // 0, so a reward of 0 still prints and only a negative value hides it.
                string emblemMatchMaat = (matchEmblemRewards > 0) ? 
                    Localization.GetFormatted("RulesEmblem20", matchEmblemRewards) : "";
                string matchMaatString = (matchDarkMatterRewards >= 0) ? 
                    Localization.GetFormatted("RulesSingleCard20", matchDarkMatterRewards, gameSettings.DailyWinRewards) : "";

                int milestoneEmblem;
                bool doMilestoneEmblemRewards;
                int milestoneDarkMatter;
                int milestoneEmblemRewards;
                int milestoneDarkMatterRewards;
                BaseGameMode.GetRewardsPreview(MTSingleton<StandaloneSettingsHandle>.Instance.ServerSettings,
                                               matchType,
                                               ClientController.Instance.PlayerData,
                                               false,
                                               out milestoneDarkMatter,
                                               out doMilestoneEmblemRewards,
                                               out milestoneEmblem,
                                               out milestoneEmblemRewards,
                                               out milestoneDarkMatterRewards);
                Color32 milestoneHighlightOrLow = doMilestoneEmblemRewards ? 
                    uiData.UiCostHighlightColor : uiData.UiCostLowlightColor;
                string emblemMilestoneMaat = (milestoneEmblemRewards > 0) ? 
                    Localization.GetFormatted("RulesEmblem20", milestoneEmblemRewards) : "";
                string milestoneMaatString = (milestoneDarkMatterRewards >= 0) ? 
                    Localization.GetFormatted("RulesSingleCard20", milestoneDarkMatterRewards, gameSettings.DailyWinRewards) : "";

                // Arguments 0 to 9 of the Rules string are, in order: match emblem, match dark
                // matter, match color, milestone emblem, milestone dark matter, milestone color,
                // then the four optional lines.
                var rulesText = Localization.GetFormatted(Rules,
                                                            matchEmblem,
                                                            matchDarkMatter,
                                                            highlightOrLow.ToHtmlColorString(),
                                                            milestoneEmblem,
                                                            milestoneDarkMatter,
                                                            milestoneHighlightOrLow.ToHtmlColorString(),
                                                            emblemMatchMaat,
                                                            matchMaatString,
                                                            emblemMilestoneMaat,
                                                            milestoneMaatString);

                RulesText.text = rulesText;
            }
        }

        protected override void EnterQueue()
        {
            // The server's reply goes to matchResponseFromServer. The entering-queue status is
            // queued at once with a cancel button, without waiting for that reply.
            enterMatchQueue(matchType, delegate (NetMessage u, ResponseTable.CallbackContext i)
            {
                matchResponseFromServer(u, i);
            });

            queueStatusState(EnteringQueue, true, false, true, true, true, 1f, null, EnterQueueButtonText, null, CancelButtonText, cancelMatch);
        }

        protected override void clickBackCancel()
        {
            MainMenu2.Instance.PopPanel(EPanel.Casual1v1, false, false);
        }

		// internal ------------------------------------------

		protected void onMatchMakingDataChanged(ClientController.MatchMakingEvent matchMakingEvent, MatchType eventMatchType)
		{
			// Events for any other match type are ignored, so only Versus queue changes reach this
			// panel.
			if(eventMatchType != matchType)
				return;

			// The switch reacts only to certain events. Whatever the event, a status state is then
			// picked from the queue flags below, so a Cancelled event queues the canceled message
			// and then whichever state those flags select.
			switch (matchMakingEvent)
			{
				case ClientController.MatchMakingEvent.ReturnToQueue:
				case ClientController.MatchMakingEvent.Cancelled:
					queueStatusState(MatchCanceled, true, false, false, false, true, 0.5f, null, EnterQueueButtonText, null, CancelButtonText, cancelMatch);
					break;
				case ClientController.MatchMakingEvent.MatchOnDeck:
					// Auto-ready is sent only while the panel is active and the player is not yet
					// ready, so repeated on-deck events do not resend MatchReady.
					if (IsMatchmaking && IsActive())
					{
	                    if (ClientController.Instance.MatchAllowAutoReady && !ClientController.Instance.MatchLocalPlayerReady)
		                    ClientController.Instance.MatchReady(true);
					}
					break;
			}

			if (IsMatchmaking && ClientController.Instance.IsMatchOnDeck)
			{
				UnityAction playAction = null;
				// The play button gets an action only until the local player is ready. After that
				// it has none and the message switches to the ready text; both messages are
				// formatted with the ready count and the player count, for example 1 and 2.
				if (!ClientController.Instance.MatchLocalPlayerReady)
				{
					playAction = () =>
					{
						startMatch(OkButton);
					};
				}

				string onDeckUpdate = Localization.GetFormatted(
					ClientController.Instance.MatchLocalPlayerReady ? MatchOnDeckReady : MatchOnDeckUpdate, 
					ClientController.Instance.MatchReadyCount,
					ClientController.Instance.MatchPlayerCount);
				queueStatusState(onDeckUpdate, false, false, true, false, false, 0.25f,
					null, PlayButtonText, playAction, CancelButtonText, cancelMatch);
			}
			else if (IsMatchmaking && ClientController.Instance.InMatchQueue)
			{
				var showWarning = true;
			    queueStatusState(LookingForOpponent, true, false, true, showWarning, true, 0.25f, null,
                     EnterQueueButtonText, null, CancelButtonText, cancelMatch);
			}
			else
			{
				// Outside the queue the panel falls back to the intro, whose button enters the
				// queue and which offers no cancel.
				queueStatusState(MatchMakingIntro, true, false, false, false, true, 0f, null, EnterQueueButtonText, clickEnterQueue, null, null);
			}
		}

		private void matchResponseFromServer(NetMessage untypedResponse, ResponseTable.CallbackContext callbackContext)
		{
            var result = untypedResponse.EMessage;

            // A denied start cancels the match. Any other reply re-registers this method, so it
            // also receives the next response.
            if (result == EMessage.GameStartDenied)
            {
                cancelMatch();
            }
            else
            {
                reregisterMatchHandler(matchResponseFromServer);
            }
		}
	}
}
