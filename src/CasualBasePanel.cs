/*
 * Base for casual matchmaking panels that shows matchmaking progress as a queue of timed status
 * states. Each state sets the status text, the dot animation, timer visibility, whether the
 * preference toggles can be changed, the DiscordButton and loading tips, and up to two buttons.
 * Subclasses supply the localization keys, the match type and EnterQueue and clickBackCancel. They
 * start a search through enterMatchQueue or enterMatchQueueChallenge, which register the callback
 * under a fresh ClientController response token, and stop it through cancelMatch. Update applies
 * queued states every frame and refreshes the dots, timer and deck text every quarter second.
 */
using System;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.UI;
using BrisaTec.Util;
using BrisaTec;

namespace BrisaTec.Ccg
{
    public abstract class CasualBasePanel<T> : XBandPanel<T> where T : CasualBasePanel<T>
    {
        protected const string MatchCanceled = "Match_Canceled";

        //
        // References
        //
        public Text MatchMakingText;
        public Text MatchMakingTime;
        public ProxyToggle AllowAiMatchToggle;
        public ProxyToggle AllowPlayerMatchToggle;
        public ProxyToggle AllowExpandedWindowToggle;
        public ProxyToggle AllowRankedPlayersInCasual;
        public Text DiscordText;
        public Text SelectedDeckText;
        public XButton DiscordButton;
        public ProxyButton CancelButton;
        public ProxyButton OkButton;
        public Text RulesText;
        public ProxyGameObject LoadingTipsProxy;
        /// <summary>
        /// Fetched once in Awake from LoadingTipsProxy; if the proxy is missing it stays null and
        /// updateStatusStateQueue leaves loading tips alone.
        /// </summary>
        private LoadingTipsController LoadingTipsController;

        //
        // State Queue
        //
        float statusStateTime;
        /// <summary>
        /// Copied from the last applied state; updateStatusDots does nothing while it is false.
        /// </summary>
        bool showDots;
        const float UpdateInterval = 0.25f;
        /// <summary>
        /// Time.time at which Update next runs the throttled dots, timer and deck refresh.
        /// </summary>
        float nextUpdate;

        //
        // Abstract
        //
        protected abstract string MatchMakingIntro { get; }
        protected abstract string EnteringQueue { get; }
        protected abstract string LookingForOpponent { get; }
        protected abstract string MatchMakingQueueUpdate { get; }
        protected abstract string MatchOnDeckUpdate { get; }
        protected abstract string MatchOnDeckReady { get; }
        /// <summary>
        /// Key for every preference read and write in this class and for the coin limit warning in
        /// clickEnterQueue.
        /// </summary>
        protected abstract MatchType matchType { get; }
        public abstract bool IsMatchmaking { get; }
        /// <summary>
        /// Called from clickEnterQueue only after the coin limit warning callback reports that the
        /// player wants to continue.
        /// </summary>
        protected abstract void EnterQueue();
        protected abstract void clickBackCancel();

        //
        // Button Text
        //
        protected const string BackButtonText = "BACK";
        protected const string CancelButtonText = "CANCEL";
        protected const string EnterQueueButtonText = "ENTER";
        protected const string PlayButtonText = "PLAY";

        //
        // Message Handling
        //
        protected ulong matchToken { get; private set; }

        //
        // Initialization
        //
        protected override void Awake()
        {
            base.Awake();

            if (XDebug.Verify(LoadingTipsProxy != null))
            {
                LoadingTipsController = LoadingTipsProxy.Instance.GetComponent<LoadingTipsController>();
            }

            initDiscordText();
        }

        protected override void OnDestroy()
        {
            // Unregisters the token's handler before the panel goes away, so the client does not
            // keep a handler for a destroyed panel.
            cleanupMessageHandler();
            base.OnDestroy();
        }

        public override void Show(bool immediate = false, object param = null)
        {
            base.Show(immediate, param);

            // Pull key prefs into local properties. Change handlers will update the
            // prefs, but the panel owns the UI, so we need to make sure the
            // latest state is used for initial display.

            if (AllowAiMatchToggle != null)
            {
                // The change handler is cleared before isOn is set from the stored pref and
                // attached again after, so loading the initial value does not go through the
                // write-back callback; the same pattern repeats for each toggle below.
                AllowAiMatchToggle.SetValueChanged(null);
                AllowAiMatchToggle.isOn = ClientController.Instance.GetPlayerPrefs_AllowAiMatch(matchType);
                AllowAiMatchToggle.SetValueChanged((bool allow) =>
                {
                    ClientController.Instance.SetPlayerPrefs_AllowAiMatch(matchType, allow);
                });
            }

            if (AllowPlayerMatchToggle != null)
            {
                AllowPlayerMatchToggle.SetValueChanged(null);
                AllowPlayerMatchToggle.isOn = ClientController.Instance.GetPlayerPrefs_AllowPlayerMatch(matchType);
                AllowPlayerMatchToggle.SetValueChanged((bool allow) =>
                {
                    ClientController.Instance.SetPlayerPrefs_AllowPlayerMatch(matchType, allow);
                });
            }

            if (AllowExpandedWindowToggle != null)
            {
                AllowExpandedWindowToggle.SetValueChanged(null);
                AllowExpandedWindowToggle.isOn = ClientController.Instance.GetPlayerPrefs_AllowMatchExpandedWindow(matchType);
                AllowExpandedWindowToggle.SetValueChanged((bool allow) =>
                {
                    ClientController.Instance.SetPlayerPrefs_AllowMatchExpandedWindow(matchType, allow);
                });
            }

            if (AllowRankedPlayersInCasual != null)
            {
                AllowRankedPlayersInCasual.SetValueChanged(null);
                AllowRankedPlayersInCasual.isOn = ClientController.Instance.GetPlayerPrefs_AllowRankedPlayersInCasual(matchType);
                AllowRankedPlayersInCasual.SetValueChanged((bool allow) =>
                {
                    ClientController.Instance.SetPlayerPrefs_AllowRankedPlayersInCasual(matchType, allow);
                });
            }
        }

        public override void Hide(bool immediate = false)
        {
            base.Hide(immediate);
        }

        //
        // Updates
        //
        private void Update()
        {
            if (IsActive())
            {
                // The state queue is checked every frame, but only one state is applied per call.
                // The refreshes below are throttled: at Time.time 10.1, nextUpdate becomes 10.35.
                updateStatusStateQueue();

                if (Time.time > nextUpdate)
                {
                    updateStatusDots();
                    updateStatusTime();
                    updateSelectedDeck();
                    nextUpdate = Time.time + UpdateInterval;
                }
            }
        }

        /// <summary>
        /// Hook that cancelMatch calls before queuing the intro state; the base version does
        /// nothing.
        /// </summary>
        protected virtual void init()
        {
        }

        protected void enterMatchQueue(MatchType matchType, Action<NetMessage, ResponseTable.CallbackContext> callback)
        {
            // Each call takes a new token. In standalone mode no handler is registered, but the
            // callback still goes to JoinMatchmakingQueue directly, with DBID.Invalid as the
            // group.
            matchToken = ClientController.Instance.GetResponseToken();

            if (!ClientController.Instance.IsStandAlone)
            {
                ClientController.Instance.RegisterMessageHandler(this, matchToken, callback);
            }

            ClientController.Instance.JoinMatchmakingQueue(matchType, matchToken, callback, DBID.Invalid);
        }

        protected void enterMatchQueueChallenge(MatchType matchType, DBID matchGroupId, Action<NetMessage, ResponseTable.CallbackContext> callback)
        {
            // Same token handling as enterMatchQueue, but the request is a QueueChallengeGame_ClFe
            // message carrying matchGroupId, and the callback is not sent with it.
            matchToken = ClientController.Instance.GetResponseToken();

            if (!ClientController.Instance.IsStandAlone)
            {
                ClientController.Instance.RegisterMessageHandler(this, matchToken, callback);
            }

            ClientController.Instance.Send(new QueueChallengeGame_ClFe(matchToken, matchGroupId));
        }

        protected void reregisterMatchHandler(Action<NetMessage, ResponseTable.CallbackContext> handler)
        {
            // Swaps the callback registered for the existing token; it does nothing when no token
            // is held or in standalone mode.
            if (matchToken != 0 && !ClientController.Instance.IsStandAlone)
            {
                ClientController.Instance.RegisterMessageHandler(this, matchToken, (NetMessage u, ResponseTable.CallbackContext i) =>
                {
                    handler(u, i);
                });
            }
        }

        private void cleanupMessageHandler()
        {
            if (matchToken != 0)
            {
                // The unregister is skipped when ClientController no longer exists, but the token
                // is zeroed either way, so a second call does nothing.
                if (ClientController.IsInstantiated)
                {
                    ClientController.Instance.UnregisterMessageHandler(matchToken);
                }

                matchToken = 0;
            }
        }

        protected void cancelMatch()
        {
            // The server queue is left only while the subclass reports matchmaking; the handler
            // cleanup and reset happen in every case.
            if (IsMatchmaking)
            {
                ClientController.Instance.CancelMatchQueue();
            }

            cleanupMessageHandler();

            init();

            // Pending states are not flushed here, so this intro state appears only after earlier
            // queued states have used up their minTime. It is localized, has no dots, timer, or
            // DiscordButton, enables preferences, and offers only the ENTER button, so the second
            // button is hidden.
            queueStatusState(
                MatchMakingIntro,
                true,
                false,
                false,
                false,
                true,
                0.0f,
                null,
                EnterQueueButtonText,
                clickEnterQueue);
        }

        //
        // State Queue
        //
        class StatusState
        {
            public string statusText;
            public bool showDots;
            public bool showTime;
            
            public bool enableDiscord;
            public bool enableMatchmakingPreferences;
            
            /// <summary>
            /// Runs last, after both buttons are set up, and receives the OK and cancel buttons so
            /// a state can adjust them further.
            /// </summary>
            public Action<ProxyButton, ProxyButton> onActivate;
            
            /// <summary>
            /// A null label hides that button; labels are already localized by queueStatusState.
            /// </summary>
            public string button1;
            public UnityEngine.Events.UnityAction action1;

            public string button2;
            public UnityEngine.Events.UnityAction action2;

            public float minTime;
        };

        Queue<StatusState> statusStateQueue = new Queue<StatusState>();

        /// <summary>
        /// Applies at most one state per call and returns while the queue is empty or the previous
        /// state's hold has not expired. A state with minTime 2 applied at Time.time 5 holds the
        /// next one until 7.
        /// </summary>
        private void updateStatusStateQueue()
        {
            if (statusStateQueue.Count <= 0 || Time.time < statusStateTime)
            {
                return;
            }

            StatusState state = statusStateQueue.Dequeue();
            statusStateTime = Time.time + state.minTime;

            Text matchMakingText = MatchMakingText;
            Text matchMakingTime = MatchMakingTime;
            ProxyButton okButton = OkButton;
            ProxyButton cancelButton = CancelButton;

            if (XDebug.Verify(matchMakingText != null))
            {
                matchMakingText.text = state.statusText;
                // showDots only changes when the status text exists, so a missing text keeps the
                // previous dot setting.
                showDots = state.showDots;
            }

            if (XDebug.Verify(matchMakingTime != null))
            {
                matchMakingTime.gameObject.SetActive(state.showTime);
            }

            if (DiscordButton != null)
            {
                DiscordButton.gameObject.SetActive(state.enableDiscord);
            }

            if (XDebug.Verify(LoadingTipsController != null))
            {
                // Loading tips follow enableDiscord and are only shown or hidden when their
                // current visibility differs.
                if (state.enableDiscord != LoadingTipsController.IsShowing)
                {
                    if (state.enableDiscord)
                    {
                        LoadingTipsController.ShowLoadingTips();
                    }
                    else
                    {
                        LoadingTipsController.HideLoadingTips();
                    }
                }
            }

            if (AllowAiMatchToggle != null)
            {
                ProxyToggle.VerifySetInteractable(AllowAiMatchToggle, state.enableMatchmakingPreferences);
                // Toggle values are re-read from prefs on every state change, so they match
                // whatever was stored while the panel was hidden or busy.
                AllowAiMatchToggle.isOn = ClientController.Instance.GetPlayerPrefs_AllowAiMatch(matchType);
            }

            if (AllowPlayerMatchToggle != null)
            {
                ProxyToggle.VerifySetInteractable(AllowPlayerMatchToggle, state.enableMatchmakingPreferences);
                AllowPlayerMatchToggle.isOn = ClientController.Instance.GetPlayerPrefs_AllowPlayerMatch(matchType);
            }

            if (AllowExpandedWindowToggle != null)
            {
                ProxyToggle.VerifySetInteractable(AllowExpandedWindowToggle, state.enableMatchmakingPreferences);
                AllowExpandedWindowToggle.isOn = ClientController.Instance.GetPlayerPrefs_AllowMatchExpandedWindow(matchType);
            }

            if (AllowRankedPlayersInCasual != null)
            {
                ProxyToggle.VerifySetInteractable(AllowRankedPlayersInCasual, state.enableMatchmakingPreferences);
                AllowRankedPlayersInCasual.isOn = ClientController.Instance.GetPlayerPrefs_AllowRankedPlayersInCasual(matchType);
            }

            // A label with no action leaves the button visible but not interactable; a null label
            // hides it, whatever the action is.
            if (state.button1 == null)
            {
                if (okButton != null)
                {
                    okButton.gameObject.SetActive(false);
                }
            }
            else if (XDebug.Verify(okButton != null))
            {
                okButton.gameObject.SetActive(true);
                okButton.Text = state.button1;
                okButton.SetButtonClickHandler(state.action1);
                okButton.Interactable = state.action1 != null;
            }

            if (state.button2 == null)
            {
                if (cancelButton != null)
                {
                    cancelButton.gameObject.SetActive(false);
                }
            }
            else if (XDebug.Verify(cancelButton != null))
            {
                cancelButton.gameObject.SetActive(true);
                cancelButton.Text = state.button2;
                cancelButton.SetButtonClickHandler(state.action2);
                cancelButton.Interactable = state.action2 != null;
            }

            if (state.onActivate != null)
            {
                state.onActivate(okButton, cancelButton);
            }
        }

        /// <summary>
        /// Drops every pending state and clears the hold, so the next queueStatusState call is
        /// applied at once.
        /// </summary>
        protected void flushStatusStateQueue()
        {
            statusStateQueue.Clear();
            statusStateTime = 0.0f;
        }

        /// <summary>
        /// The localize flag only applies to statusText; button labels are always looked up in
        /// Localization when they are not null. After enqueueing, it tries to apply a state at
        /// once, so with no hold pending the state shows during this call.
        /// </summary>
        protected void queueStatusState(
            string statusText,
            bool localize,
            bool dots,
            bool showTime,
            bool enableDiscord,
            bool enableMatchmakingPreferences,
            float minTime,
            Action<ProxyButton, ProxyButton> onActivate,
            string button1,
            UnityEngine.Events.UnityAction action1,
            string button2 = null,
            UnityEngine.Events.UnityAction action2 = null)
        {
            StatusState state = new StatusState();
            state.statusText = localize ? Localization.Get(statusText) : statusText;
            state.showTime = showTime;

            if (showTime)
            {
                // The time text is only written if its object is already active, because the new
                // state's showTime is applied later.
                updateStatusTime();
            }

            state.showDots = dots;
            state.enableDiscord = enableDiscord;
            state.enableMatchmakingPreferences = enableMatchmakingPreferences;
            state.minTime = minTime;
            state.onActivate = onActivate;
            state.button1 = button1 != null ? Localization.Get(button1) : null;
            state.button2 = button2 != null ? Localization.Get(button2) : null;
            state.action1 = action1;
            state.action2 = action2;

            statusStateQueue.Enqueue(state);
            updateStatusStateQueue();
        }

        /// <summary>
        /// Cycles the trailing dots: each tick adds one until the text ends in "...", then cuts
        /// two. "Searching" becomes "Searching.", "Searching..", "Searching...", then "Searching."
        /// again.
        /// </summary>
        private void updateStatusDots()
        {
            if (!showDots)
            {
                return;
            }

            Text text = MatchMakingText;

            if (!XDebug.Verify(text != null))
            {
                return;
            }

            string dots = text.text;

            if (dots.EndsWith("..."))
            {
                text.text = dots.Substring(0, dots.Length - 2);
            }
            else
            {
                text.text = dots + ".";
            }
        }

        private void updateStatusTime()
        {
            if (timeTextEnabled)
            {
                // While a match is on deck, the timer shows that match's expiry; otherwise it
                // shows time spent in the queue.
                long currentTime = ClientController.Instance.IsMatchOnDeck
                    ? ClientController.Instance.MatchOnDeckExpiry
                    : ClientController.Instance.TimeInMatchQueue;

                setTimeText(currentTime);
            }
        }

        private void updateSelectedDeck()
        {
            string selectedDeckText;
            // When no deck text is available, null is passed, which hides the deck label.
            if (MatchPanel.GetSelectedDeckText(IsMatchmaking, out selectedDeckText))
            {
                setSelectedDeckText(selectedDeckText);
            }
            else
            {
                setSelectedDeckText(null);
            }
        }

        /// <summary>
        /// Uses activeSelf, so it reflects the time object's own flag, which setTimeText and status
        /// states set, even when a parent is hidden.
        /// </summary>
        private bool timeTextEnabled
        {
            get
            {
                Text text = MatchMakingTime;
                return text != null && text.gameObject.activeSelf;
            }
        }

        private void setTimeText(long milliseconds)
        {
            Text timeText = MatchMakingTime;

            if (XDebug.Verify(timeText != null) && timeText.gameObject.activeSelf)
            {
                // A negative value hides the timer. timeTextEnabled is then false, so later
                // refreshes skip it until a state with showTime turns it back on.
                if (milliseconds < 0)
                {
                    timeText.gameObject.SetActive(false);
                }
                else
                {
                    TimeSpan elapsed = TimeSpan.FromMilliseconds(milliseconds);
                    string format = "m:ss";

                    if (elapsed.Hours > 0)
                    {
                        format = "H:mm:ss";
                    }

                    // The span is turned into a DateTime so a custom format can be used: 75,000 ms
                    // gives "1:15", and 3,725,000 ms (1 h 2 m 5 s) gives "1:02:05".
                    DateTime localTime = new DateTime(elapsed.Ticks);
                    timeText.text = localTime.ToString(format);
                }
            }
        }

        private void setSelectedDeckText(string text)
        {
            if (SelectedDeckText != null)
            {
                // The label is hidden for null or empty text, and null is written as an empty
                // string.
                MonoBehaviourUtil.SetGameObjectActive(SelectedDeckText, !string.IsNullOrEmpty(text));
                SelectedDeckText.VerifySetText(text ?? string.Empty);
            }
        }

        private void initDiscordText()
        {
            // Needs both the label and DiscordButton; the button gets an open-URL action and the
            // label gets localized text.
            if (DiscordText != null && DiscordButton != null)
            {
                DiscordText.text = Localization.Get("DiscordText");

                const string DiscordUrl = "https://chat.example/invite";

                ProxyButton.VerifySetOpenUrl(DiscordButton, DiscordUrl);
            }
        }

        protected void startMatch(ProxyButton button)
        {
            // Does nothing unless a match is on deck. After MatchReady(true) is sent, the pressed
            // button is disabled so it cannot be pressed again.
            if (ClientController.Instance.IsMatchOnDeck)
            {
                ClientController.Instance.MatchReady(true);

                if (button != null)
                {
                    button.Instance.interactable = false;
                }
            }
        }

        protected void clickEnterQueue()
        {
            // The warning is parented under the main menu's LoadInPanelParent, and EnterQueue only
            // runs when its callback passes true.
            RankedPanel.ShowCoinLimitWarningIfNeeded(matchType, SceneSingleton<MainMenu2>.Instance.LoadInPanelParent,
                continueAnyway =>
            {
                if (continueAnyway)
                {
                    EnterQueue();
                }
            });
        }
    }
}
