/*
 * Drives the matchmaking status panel: it shows a status line with optional animated dots, an
 * elapsed or remaining time readout, up to two action buttons, matchmaking preference toggles, a
 * selected-deck label and a Discord/loading-tips area. Callers never write the status line
 * directly. SetMessageText and queueStatusState enqueue Pending entries, and Update dequeues at
 * most one per frame once the previous entry's minimum display time has passed. That entry then
 * sets the text, time visibility, dots flag and both buttons. OnMatchMakingDataChanged maps
 * ClientController matchmaking state to one of the intro, looking, on-deck or canceled states, so
 * Init must run first to supply the enter-queue and cancel callbacks.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using System;
using BrisaTec;
using UnityEngine.Events;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class MatchPanel : XPanel
    {
        #region Fields and Properties

        /// <summary>
        /// Snapshot of one queued panel state, holding the status text, dots/time flags, the two
        /// button labels and handlers, and how long it must stay up before the next entry may
        /// replace it.
        /// </summary>
        private class Pending
        {
            public bool ShowDots;
            public bool ShowTime;
            public string MessageText;
            public string Button0Text;
            public UnityAction OnButton0Click;
            public string Button1Text;
            public UnityAction OnButton1Click;
            public float MinTimeToDisplay;

            public Pending(string message, float minTimeToDisplay, bool showDots, bool showTime, string button0, UnityAction onClick0, string button1 = null, UnityAction onClick1 = null)
            {
                ShowDots = showDots;
                ShowTime = showTime;
                MessageText = message;
                MinTimeToDisplay = minTimeToDisplay;
                Button0Text = button0;
                OnButton0Click = onClick0;
                Button1Text = button1;
                OnButton1Click = onClick1;
            }
        }

        /// <summary>
        /// FIFO of states waiting to be shown, drained one entry at a time by
        /// updatePendingMessages.
        /// </summary>
        private Queue<Pending> pendingMessages = new Queue<Pending>();

        public Text Text;
        public Text TimeText;

        public ProxyButton Button0;
        public ProxyButton Button1;

        public GameObject DiscordPanel;
        public Text DiscordText;
        public XButton DiscordButton;

        public ProxyGameObject LoadingTipsProxy;
        private LoadingTipsController LoadingTipsController;

        public ProxyToggle AllowAiMatchToggle;
        public ProxyToggle AllowExpandedWindowToggle;
        public ProxyToggle AllowCasualPlayerInRanked;
        public Text SelectedDeckText;
        public Text ErrorText;

        private MatchType matchType;

        private UnityAction clickEnterQueueAction;
        private UnityAction clickBackAction;
        private UnityAction clickCancelAction;

        private string MatchIntro;

        private const string MatchEnteringQueue = "Match_EnteringQueue";
        private const string MatchLooking = "Match_Looking";
        private const string MatchOnDeckUpdate = "Match_OnDeckUpdate";
        private const string MatchOnDeckReady = "Match_OnDeckReady";
        protected const string MatchCanceled = "Match_Canceled";
        protected const string BackButtonText = "BACK";
        protected const string CancelButtonText = "CANCEL";
        protected const string EnterQueueButtonText = "ENTER";
        protected const string PlayButtonText = "PLAY";

        /// <summary>
        /// Text of the state most recently shown, or null before the first one; it is kept so that
        /// a repeat of the same text can skip its wait.
        /// </summary>
        private string messageText;

        private UnityAction onButtonClickAction;
        /// <summary>
        /// Dots and the time readout refresh at most every 0.25 seconds of Time.time, and on-deck
        /// and looking states also use this value as their minimum display time.
        /// </summary>
        private const float UpdateInterval = 0.25f;
        private float nextUpdate;

        /// <summary>
        /// Time.time before which no further queued state is applied; 0 means the next one is
        /// applied on the next Update.
        /// </summary>
        private float pendingTime;
        private const float PendingBuffer = 0.5f;

        /// <summary>
        /// Copied from the current Pending entry and read by updateStatusDots on each refresh tick.
        /// </summary>
        private bool showDots;

        #endregion // Fields and Properties

        #region MonoBehaviour

        /// <summary>
        /// Resolves the loading-tips controller from its proxy and puts the panel in a blank state:
        /// both buttons hidden, status and error text emptied, and the Discord link and its
        /// localized label set.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();

            if (XDebug.Verify(LoadingTipsProxy != null))
            {
                LoadingTipsController = LoadingTipsProxy.Instance.GetComponent<LoadingTipsController>();
            }

            // Button0's click starts out routed through onButtonClick, which hides the panel when
            // no onButtonClickAction is set.
            ProxyButton.VerifySetButtonClickHandler(Button0, onButtonClick);
            ProxyButton.VerifySetOpenUrl(DiscordButton, "https://discord.gg/example-invite");
            UITextUtility.VerifySetText(DiscordText, Localization.Get("DiscordText"));
            UITextUtility.VerifySetText(Text, string.Empty);
            UITextUtility.VerifySetText(ErrorText, string.Empty);
            ProxyButton.VerifySetButtonActive(Button0, false);
            ProxyButton.VerifySetButtonActive(Button1, false);
        }

        /// <summary>
        /// Only enqueues the state, so the text appears on a later Update, after any earlier
        /// entries have used up their minimum display times. Null text is rejected by XDebug.Verify
        /// and nothing is queued.
        /// </summary>
        public void SetMessageText(string text, float minTimeToDisplay, bool showDots, bool showTime, 
            string button0Text = null, UnityAction onButton0Click = null, string button1Text = null, UnityAction onButton1Click = null)
        {
            if (XDebug.Verify(text != null))
            {
                pendingMessages.Enqueue(new Pending(text, minTimeToDisplay, showDots, showTime, button0Text, onButton0Click, button1Text, onButton1Click));
            }
        }

        public void SetErrorText(string text)
        {
            UITextUtility.VerifySetText(ErrorText, text);
        }

        /// <summary>
        /// Pending messages are checked every frame, but dots and time are refreshed on a 0.25 s
        /// cadence. For example, with nextUpdate at 10.0, a frame at 10.1 refreshes and sets
        /// nextUpdate to 10.35.
        /// </summary>
        protected void Update()
        {
            updatePendingMessages();
            if (Time.time > nextUpdate)
            {
                updateStatusDots();
                updateStatusTime();
                nextUpdate = Time.time + UpdateInterval;
            }
        }

        /// <summary>
        /// A null label hides the button and clears its handler. A non-null label shows it but
        /// leaves it non-interactable when the action is null, which is how the disabled ENTER
        /// button appears during queueing.
        /// </summary>
        private void initButton(ProxyButton button, string text, UnityAction action)
        {
            if (button != null)
            {
                if (text != null)
                {
                    button.Text = text;
                    ProxyButton.VerifySetButtonActive(button, true);
                    ProxyButton.VerifySetButtonClickHandler(button, action);
                    ProxyButton.VerifySetButtonInteractable(button, action != null); 
                }
                else
                {
                    button.Text = "";
                    ProxyButton.VerifySetButtonActive(button, false);
                    ProxyButton.VerifySetButtonClickHandler(button, null);
                }
            }
        }

        /// <summary>
        /// Applies the oldest queued state once now has reached pendingTime, then pushes
        /// pendingTime forward by that entry's minimum time, so a burst of queued states is shown
        /// one after another rather than all at once.
        /// </summary>
        private void updatePendingMessages()
        {
            var now = Time.time;
            if (pendingMessages.Count > 0 && now >= pendingTime)
            {
                // time to process pending messages
                var pendingMessage = pendingMessages.Dequeue();
                var minTime = pendingMessage.MinTimeToDisplay;
                // Case-insensitive repeat check. If "Looking" is already shown and another
                // "looking" arrives with a 0.25 s minimum, it is applied with a 0 s hold, so the
                // next queued entry can follow on the next frame.
                if (messageText != null && string.Compare(messageText, pendingMessage.MessageText, true) == 0)
                    // do not wait to provide more info to the user, no point to wait around
                    minTime = 0;
                messageText = pendingMessage.MessageText;
                if (Text != null)
                {
                    Text.text = messageText;
                }
                if (XDebug.Verify(TimeText != null))
                {
                    TimeText.gameObject.SetActive(pendingMessage.ShowTime);
                }
                showDots = pendingMessage.ShowDots;

                initButton(Button0, pendingMessage.Button0Text, pendingMessage.OnButton0Click);
                initButton(Button1, pendingMessage.Button1Text, pendingMessage.OnButton1Click);

                // Example: an entry with MinTimeToDisplay 0.5 applied at 12.0 holds the panel
                // until 12.5.
                pendingTime = now + minTime;
            }
        }

        /// <summary>
        /// Cycles the trailing dots on each refresh tick while the current state asks for them. Any
        /// text change made elsewhere is kept and dots are appended to it.
        /// </summary>
        private void updateStatusDots()
        {
            if (!showDots)
            {
                return;
            }
            var uiText = Text;
            if (!XDebug.Verify(uiText != null))
            {
                return;
            }

            var textString = uiText.text;
            // Three dots are cut back to one, otherwise a dot is added: "Looking" becomes
            // "Looking." then "Looking.." then "Looking..." then "Looking." again.
            uiText.text = textString.EndsWith("...") ? textString.Substring(0, textString.Length - 2) : textString + ".";
        }

        /// <summary>
        /// Shows the on-deck expiry while a match is on deck, otherwise the time spent in the
        /// queue. Both are read from ClientController as milliseconds.
        /// </summary>
        private void updateStatusTime()
        {
            var timeRemainingInMilliseconds = ClientController.Instance.IsMatchOnDeck ? ClientController.Instance.MatchOnDeckExpiry : ClientController.Instance.TimeInMatchQueue;
            setTimeText(timeRemainingInMilliseconds);
        }

        /// <summary>
        /// Picks the match-selected deck only when asked to and it is valid, and otherwise falls
        /// back to the equipped digest's deck. It returns false with empty text only when neither
        /// gives a valid id. A valid id whose name is empty or whose deck is not usable still
        /// returns true, with the localized invalid-deck message.
        /// </summary>
        public static bool GetSelectedDeckText(bool useMatchSelectedDeckId, out string text)
        {
            // 1) if matchselected deckid has value, use that value
            // 2) else, use equipped digest value
            var deckId = useMatchSelectedDeckId ? ClientController.Instance.MatchSelectedDeckId : DBID.Invalid;
            if (!deckId.IsValid && ClientController.Instance.EquippedDigest != null)
            {
                deckId = ClientController.Instance.EquippedDigest.Dbid;
            }
            if (deckId.IsValid)
            {
                var deckName = ClientController.Instance.DeckList.GetDeckName(deckId);
                // An id can be valid yet name no listed deck, and this branch covers that case
                // too.
                if (string.IsNullOrEmpty(deckName) || !ClientController.Instance.IsDeckUsable(deckId))
                {
                    text = Localization.Get("Match_SelectedDeckInvalid");
                    return true;
                }
                text = Localization.GetFormatted("Match_SelectedDeck", deckName);
                return true;
            }
            text = string.Empty;
            return false;
        }

        /// <summary>
        /// Null or empty text hides the label, so callers can pass the text from
        /// GetSelectedDeckText straight through.
        /// </summary>
        public void SetSelectedDeckText(string text)
        {
            MonoBehaviourUtil.SetGameObjectActive(SelectedDeckText, !string.IsNullOrEmpty(text));
            UITextUtility.VerifySetText(SelectedDeckText, text ?? string.Empty);
        }

        /// <summary>
        /// Formats milliseconds as m:ss, or H:mm:ss when the hours component is at least one. It is
        /// skipped while the readout is inactive, and a negative value hides the readout until a
        /// later state with ShowTime turns it back on.
        /// </summary>
        private void setTimeText(long milliseconds)
        {
            var timeText = TimeText;
            if (!XDebug.Verify(timeText != null))
                return;

            // Visibility is owned by the applied Pending state, so this method only updates text
            // and never re-shows the readout.
            if (!timeText.gameObject.activeSelf)
                return;
            if (milliseconds < 0)
            {
                timeText.gameObject.SetActive(false);
                return;
            }

            // Example: 95,000 ms becomes "1:35"; 3,725,000 ms has Hours = 1 and becomes "1:02:05".
            var timeRemaining = TimeSpan.FromMilliseconds(milliseconds);

            var timeFormat = "m:ss";
            // hours is only shown if it is greater than zero
            if (timeRemaining.Hours > 0)
            {
                timeFormat = @"H:mm:ss";
            }

            // use the DateTime class for all of its formatting functionality without any support for time-zones or any other nonsense
            var time = new System.DateTime(timeRemaining.Ticks);
            timeText.text = time.ToString(timeFormat);
        }

        #endregion // MonoBehaviour

        #region XPanel Events

        /// <summary>
        /// Must be called before the intro or any matchmaking state is shown, because ShowIntro and
        /// OnMatchMakingDataChanged use the actions stored here. Each toggle is shown only when
        /// enabled, and its isOn is true only if it is enabled and the saved per-match-type
        /// preference allows it.
        /// </summary>
        public void Init(MatchType matchType, Action clickEnterQueue, Action clickBack, Action clickCancel, bool enableAllowAiMatch, bool enableAllowExpandedWindow, bool enableAllowCasualPlayerInRanked)
        {
            ProxyToggle.VerifySetActive(AllowAiMatchToggle, enableAllowAiMatch);
            if (XDebug.Verify(AllowAiMatchToggle != null))
            {
                // set playerprefs values.
                AllowAiMatchToggle.SetValueChanged(null);
                // isOn is assigned while the value-changed handler is cleared, and only then is
                // the save handler attached. Each save lambda captures the matchType parameter, so
                // a toggle always writes the preference for the type given to the latest Init.
                AllowAiMatchToggle.isOn = enableAllowAiMatch && ClientController.Instance.GetPlayerPrefs_AllowAiMatch(matchType);
                AllowAiMatchToggle.SetValueChanged((allow) =>
                {
                    ClientController.Instance.SetPlayerPrefs_AllowAiMatch(matchType, allow); // save the new setting.
                });
            }

            ProxyToggle.VerifySetActive(AllowExpandedWindowToggle, enableAllowExpandedWindow);
            if (XDebug.Verify(AllowExpandedWindowToggle != null))
            {
                // set playerprefs values.
                AllowExpandedWindowToggle.SetValueChanged(null);
                AllowExpandedWindowToggle.isOn = enableAllowExpandedWindow && ClientController.Instance.GetPlayerPrefs_AllowMatchExpandedWindow(matchType);
                AllowExpandedWindowToggle.SetValueChanged(
                    (allow) => {
                        ClientController.Instance.SetPlayerPrefs_AllowMatchExpandedWindow(matchType, allow); // save the new setting.
                    });
            }

            ProxyToggle.VerifySetActive(AllowCasualPlayerInRanked, enableAllowCasualPlayerInRanked);
            if (XDebug.Verify(AllowCasualPlayerInRanked != null))
            {
                // set playerprefs values.
                AllowCasualPlayerInRanked.SetValueChanged(null);
                AllowCasualPlayerInRanked.isOn = enableAllowCasualPlayerInRanked && ClientController.Instance.GetPlayerPrefs_AllowCasualPlayersInRanked(matchType);
                AllowCasualPlayerInRanked.SetValueChanged(
                    (allow) => {
                        ClientController.Instance.SetPlayerPrefs_AllowCasualPlayersInRanked(matchType, allow); // save the new setting.
                    });
            }

            // Only the Init parameters are used by the closures below; this field stores the type
            // separately.
            this.matchType = matchType;

            // The wrapped action first queues the "entering queue" state, with ENTER shown but
            // disabled and CANCEL wired to cancelMatch, and then invokes the caller's callback, so
            // the UI changes before the request goes out.
            if (clickEnterQueue != null)
            {
                clickEnterQueueAction = () =>
                {
                    queueStatusState(MatchEnteringQueue, true, false, true, true, false, 1.0f, null, EnterQueueButtonText, null, CancelButtonText, cancelMatch);
                    clickEnterQueue?.Invoke();
                };
            }
            else
                clickEnterQueueAction = null;

            if (clickBack != null)
            {
                clickBackAction = () =>
                {
                    clickBack?.Invoke();
                };
            }
            else
                clickBackAction = null;

            if (clickCancel != null)
            {
                clickCancelAction = () =>
                {
                    clickCancel?.Invoke();
                };
            }
            else
                clickCancelAction = null;
        }

        /// <summary>
        /// Resetting pendingTime lets the first queued state apply on the next Update instead of
        /// waiting out a hold left from before the panel was hidden.
        /// </summary>
        public override void Show(bool immediate = false)
        {
            base.Show(immediate);
            pendingTime = 0f; // show immediately
        }

        /// <summary>
        /// Drops any queued states and shows the given intro text, passed through localization,
        /// with an enabled ENTER button and the preference toggles interactable. The intro is
        /// remembered so OnMatchMakingDataChanged can return to it.
        /// </summary>
        public void ShowIntro(string matchIntro)
        {
            pendingMessages.Clear();
            pendingTime = 0f;
            MatchIntro = matchIntro;
            queueStatusState(MatchIntro, true, false, false, false, true, 0f, null, EnterQueueButtonText, clickEnterQueueAction);
        }

        #endregion // XPanel Events

        #region Match

        /// <summary>
        /// Sets preference-toggle interactivity and the Discord/tips area immediately, then
        /// enqueues the text and buttons as a Pending state. When localize is set, statusText is
        /// treated as a localization key, and null or empty text becomes an empty string.
        /// onActivate is accepted but not passed on.
        /// </summary>
        private void queueStatusState(
            string statusText, 
            bool localize, 
            bool dots, 
            bool showTime, 
            bool enableDiscord, 
            bool enableMatchmakingPreferences, 
            float minTime, 
            Action<ProxyButton, ProxyButton> onActivate, 
            string button1, 
            UnityAction action1, 
            string button2 = null, 
            UnityAction action2 = null)
        {
            ProxyToggle.VerifySetInteractable(AllowAiMatchToggle, enableMatchmakingPreferences);
            ProxyToggle.VerifySetInteractable(AllowExpandedWindowToggle, enableMatchmakingPreferences);
            ProxyToggle.VerifySetInteractable(AllowCasualPlayerInRanked, enableMatchmakingPreferences);
            var text = !string.IsNullOrEmpty(statusText) ? (localize ? Localization.Get(statusText) : statusText) : string.Empty;

            // The pairs are crossed here: button2/action2 go to Button0 and button1/action1 go to
            // Button1. So in calls such as (ENTER, null, CANCEL, cancelMatch), CANCEL lands on
            // Button0 and ENTER on Button1.
            SetMessageText(text, minTime, dots, showTime, button2, action2, button1, action1);
            SetDiscordPanelActive(enableDiscord);
            // Writes the time at once, but only if the readout is already active; the queued state
            // may switch it on later.
            if (showTime)
            {
                updateStatusTime();
            }
        }

        /// <summary>
        /// Sends the ready signal only while a match is on deck, then disables the pressed button
        /// so the signal is not sent again from it.
        /// </summary>
        private void startMatch(ProxyButton button)
        {
            //Play button was clicked on match on-deck
            if (ClientController.Instance.IsMatchOnDeck)
            {
                ClientController.Instance.MatchReady(true);
                if (button != null)
                {
                    button.Instance.interactable = false;
                }
            }
        }

        /// <summary>
        /// Forwards to the cancel callback from Init; it does nothing if none was supplied.
        /// </summary>
        private void cancelMatch()
        {
            clickCancelAction?.Invoke();
        }

        /// <summary>
        /// First reacts to the event itself, then redraws from current ClientController state. On
        /// deck wins over in queue, and both require isMatchmaking; anything else falls back to the
        /// intro. For example, a Cancelled event with nothing queued shows the canceled text for
        /// 0.5 s and then the intro.
        /// </summary>
        public void OnMatchMakingDataChanged(ClientController.MatchMakingEvent matchMakingEvent, bool isMatchmaking)
        {
            switch (matchMakingEvent)
            {
            case ClientController.MatchMakingEvent.ReturnToQueue:
            case ClientController.MatchMakingEvent.Cancelled:
                queueStatusState(MatchCanceled, true, false, false, false, false, PendingBuffer, null, EnterQueueButtonText, null, CancelButtonText, cancelMatch);
                break;
            case ClientController.MatchMakingEvent.MatchOnDeck:
                // Auto-ready fires only while matchmaking, with the panel active and auto-ready
                // allowed, and only if the local player has not readied yet, so repeated
                // MatchOnDeck events do not resend it.
                if (isMatchmaking && IsActive() && ClientController.Instance.MatchAllowAutoReady && !ClientController.Instance.MatchLocalPlayerReady)
                {
                    ClientController.Instance.MatchReady(true);
                }
                break;
            }
            
            // Once the local player is ready, PLAY stays visible but gets no action, so initButton
            // leaves it non-interactable. The text is formatted with the ready and total player
            // counts and is not localized again.
            if (isMatchmaking && ClientController.Instance.IsMatchOnDeck)
            {
                UnityAction action1 = null;
                if (!ClientController.Instance.MatchLocalPlayerReady)
                {
                    action1 = () => startMatch(Button1);
                }

                var statusText = Localization.GetFormatted(ClientController.Instance.MatchLocalPlayerReady ? MatchOnDeckReady : MatchOnDeckUpdate, ClientController.Instance.MatchReadyCount, ClientController.Instance.MatchPlayerCount);
                queueStatusState(statusText, false, false, true, false, false, UpdateInterval, null, PlayButtonText, action1, CancelButtonText, cancelMatch);
            }
            else if (isMatchmaking && ClientController.Instance.InMatchQueue)
            {
                queueStatusState(MatchLooking, true, false, true, true, true, UpdateInterval, null, EnterQueueButtonText, null, CancelButtonText, cancelMatch);
            }
            else
            {
                // Same arguments as ShowIntro, but it does not clear the queue, so a canceled
                // message queued just before stays up for its 0.5 s first.
                queueStatusState(MatchIntro, true, false, false, false, true, 0f, null, EnterQueueButtonText, clickEnterQueueAction);
            }
        }


        #endregion // Match


        #region Misc

        /// <summary>
        /// Default click route for Button0 set in Awake: it runs onButtonClickAction when set and
        /// otherwise hides the panel.
        /// </summary>
        private void onButtonClick()
        {
            if (onButtonClickAction != null)
            {
                onButtonClickAction();
            }
            else
            {
                Hide();
            }
        }

        public void SetButtonInteractable(bool value)
        {
            ProxyButton.VerifySetButtonInteractable(Button0, value);
        }

        /// <summary>
        /// Also starts or stops the loading tips, only when the requested state differs from
        /// IsShowing, so repeated calls with the same value do not restart them.
        /// </summary>
        public void SetDiscordPanelActive(bool active)
        {
            if (XDebug.Verify(DiscordPanel != null))
            {
                DiscordPanel.SetActive(active);
            }

            if (XDebug.Verify(LoadingTipsController != null))
            {
                // Render loading tips 
                if (active != LoadingTipsController.IsShowing)
                {
                    // Show and Hide calls stay paired because the IsShowing comparison above
                    // filters out repeats.
                    if (active)
                    {
                        LoadingTipsController.ShowLoadingTips();
                    }
                    else
                    {
                        LoadingTipsController.HideLoadingTips();
                    }
                }
            }
        }
        #endregion // Misc
    }
}
