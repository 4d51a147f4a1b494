/*
 * Drives the arena menu panel. While no run exists it shows entry buttons with their fees. Once
 * the server returns arena state, it rebuilds a scroll list of one deck node and nine fight nodes,
 * and sets two action buttons and a rewards button to match the run state. Show subscribes to
 * matchmaking changes, starts a fee-polling coroutine when no state is cached, and requests state;
 * the reply reaches UpdateState only while this panel is still the active modal. Clicks lead into
 * drafting, deck editing, deck submission, battle matchmaking or reward collection, and each first
 * disables the action buttons. Hide and OnDestroy drop the matchmaking subscription that Show
 * adds.
 */
using System.Collections;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Uses the base panel for instance, IsInstantiated, Interactable, Width and the Show/Hide
    /// lifecycle; each override below calls the base version first.
    /// </summary>
    public class ArenaPanel : XBandPanel<ArenaPanel>
    {
        /// <summary>
        /// Font size for the second, smaller line of the entry buttons, written as a rich-text size
        /// tag by generateDoubleLineButtonText.
        /// </summary>
        public int DetailTextSize = 48;

        public Text InstructionText;
        public ProxyButton ButtonA;
        public ProxyButton ButtonB;
        [Space(9.0f)]
        public ProxyButton BackButton;

        [Space(9.0f)]
        public XScrollList StagesScrollList;
        public GameObject RecordPanel;
        public Text RecordText;
        public Texture2D DraftImage;
        /// <summary>
        /// Placeholder art for fights with no result; it is indexed modulo its length, so any stage
        /// number maps to a slot.
        /// </summary>
        public Texture2D[] UnknownAntagonistImage = new Texture2D[9];
        /// <summary>
        /// Passed to ScrollIntoView when UpdateState brings the current node into view.
        /// </summary>
        public float ScrollVelocity = 0.05f;
        public int OpponentNameFontSize = 16;

        [Space(9.0f)]
        public ProxyButton RewardsButton;

        [Space(9.0f)]
        public MatchPanel MatchPanelInstance;
        public LerpToggleCanvasGroup MatchPanelLerpToggle;

        /// <summary>
        /// Seconds between passes of the fee-button polling loop.
        /// </summary>
        private const float FeeUpdatePeriod = 1f;
        /// <summary>
        /// Handle for the fee loop; SafeStartSingleCoroutine takes it by ref so only one loop runs,
        /// and UpdateState stops it for in-run states.
        /// </summary>
        private Coroutine updateFeeCoroutine;

        /// <summary>
        /// Compared against the queued match type and against each matchmaking event, so events for
        /// other modes are ignored.
        /// </summary>
        private MatchType matchType = MatchType.Arena;

        /// <summary>
        /// Set by NextBattle when a battle handler is registered; cancelMatch resets it to
        /// ClientController.kInvalidToken after unregistering.
        /// </summary>
        private ulong matchToken = 0; // invalid token.

        public bool IsMatchmaking
        {
            // False when the controller is gone or its queue is for another mode, even if
            // matchmaking is running elsewhere.
            get
            {
                return ClientController.IsInstantiated && ClientController.Instance.MatchQueueMatchType == matchType;
            }
        }

        /// <summary>
        /// Together with the two properties below, passed to MatchPanel.Init; all three are fixed
        /// to false for the arena.
        /// </summary>
        public bool AllowAiMatch { get { return false; } }

        public bool AllowExpandedWindow { get { return false; } }

        public bool AllowCasualPlayersInRanked { get { return false; } }

        protected override void Awake()
        {
            // UpdateState shows RewardsButton again only for the run states that allow it.
            base.Awake();

            // Disable this button by default...
            ProxyButton.VerifySetButtonActive(RewardsButton, false);
            ProxyButton.VerifySetButtonActive(BackButton, false); // disable this button. It isn't required.
        }

        protected override void Start()
        {
            if (XDebug.Verify(StagesScrollList != null && StagesScrollList.Content != null))
            {
                // Stretches the scroll content to the panel's Width and keeps its height.
                StagesScrollList.Content.sizeDelta = new Vector2(Width, StagesScrollList.Content.sizeDelta.y);
            }

            setupInstructionText();

            base.Start();
        }

        /// <summary>
        /// The free-entry countdown treats each missing energy point as one second: with a fee of
        /// 3600 and energy 3000, (3600 - 3000) clamped to 0..3600 gives 600 seconds. Energy at or
        /// above the fee clamps to zero. The gold figure is the estimate for a win against a human
        /// at scaler 1. It is tinted with the highlight colour when that reward is capped.
        /// </summary>
        private void setupInstructionText()
        {
            if (!XDebug.Verify(InstructionText != null))
            {
                return;
            }

            long energy = ClientController.Instance.PlayerData.GetArenaEnergy();
            long energyMax = ClientController.Instance.GameSettings.ArenaEntryFeeEnergy;
            System.TimeSpan timeSpan = System.TimeSpan.FromSeconds(XMath.Clamp(energyMax - energy, 0, energyMax));
            string countdownText = Localization.GetCountdownTimer("ArenaFreeEntryCountdown", timeSpan);

            int goldReward = BaseGameMode.EstimateTrickleGoldReward(ClientController.Instance.GameSettings, ClientController.Instance.PlayerData, hadHumanOpponent: true, isWinner: true, gameTypeScaler: 1.0f, out bool rewardCapped);
            var uiData = GameDatabase.UiData;
            Color32 rewardColor = rewardCapped ? uiData.UiCostHighlightColor : uiData.UiCostLowlightColor;

            InstructionText.text = Localization.GetFormatted("Arena_Instruction"
                , goldReward
                , rewardColor.ToHtmlColorString()
                , countdownText);
        }

        /// <summary>
        /// With the default size of 48 this yields "A &lt;size=48&gt;B&lt;/size&gt;", so the detail
        /// part renders at its own size after the main label.
        /// </summary>
        private string generateDoubleLineButtonText(string textA, string textB)
        {
            return $"{textA} <size={DetailTextSize}>{textB}</size>";
        }

        public override void Show(bool immediate = false, object param = null)
        {
            base.Show(immediate, param);

            // Removing before adding keeps exactly one subscription even when Show runs twice
            // without a Hide between.
            ClientController.Instance.OnMatchMakingDataChanged -= onMatchMakingDataChanged;
            ClientController.Instance.OnMatchMakingDataChanged += onMatchMakingDataChanged;

			// Buttons stay disabled until the fee loop or UpdateState decides whether they can be
			// used.
			enableButtons(false);

            if (!ClientController.Instance.HasArenaState)
            {
                // If we don't have a state, set up the "enter arena" buttons.
                StagesScrollList.ClearItems();
                RecordPanel.SetActive(false);
                ProxyButton.VerifySetButtonActive(RewardsButton, false);

                // Starts the fee loop only when there is no cached run; UpdateState restarts or
                // stops it once state arrives.
                this.SafeStartSingleCoroutine(ref updateFeeCoroutine, updateArenaEntryButtons());
            }
            // State is requested even when a cached copy exists, so the panel is rebuilt from the
            // server's answer.
            retrieveArenaState();

            MatchPanelLerpToggle.SetGameObjectActive(true);
            // SnapTo jumps straight to the end value, so reopening the panel during matchmaking
            // shows the match panel at once.
            MatchPanelLerpToggle.SnapTo(IsMatchmaking ? 1f : 0f);

            if (IsMatchmaking)
            {
                MatchPanelInstance.Init(matchType, null, null, cancelMatch, AllowAiMatch, AllowExpandedWindow, AllowCasualPlayersInRanked);
                MatchPanelInstance.Show(immediate);
                MatchPanelInstance.SetSelectedDeckText(null);

                // With auto-ready pending, a synthetic MatchOnDeck event is replayed so the match
                // panel shows the on-deck state; otherwise a plain status update.
                if (ClientController.Instance.MatchTriggerAutoReady)
                {
                    onMatchMakingDataChanged(ClientController.MatchMakingEvent.MatchOnDeck, matchType);
                }
                else
                {
                    onMatchMakingDataChanged(ClientController.MatchMakingEvent.StatusUpdate, matchType);
                }
            }
        }

        /// <summary>
        /// Rewrites the entry buttons every FeeUpdatePeriod. With enough energy, one free button is
        /// shown; otherwise A charges gold and B charges mythril. Until state arrives the buttons
        /// stay non-interactable. After that, each button's interactable flag follows the player's
        /// balance, and clicks call StartArena with mode 0 (free), 1 (gold) or 2 (mythril).
        /// </summary>
        private IEnumerator updateArenaEntryButtons()
        {
            if (!XDebug.Verify(ButtonA != null && ButtonB != null))
            {
                yield break;
            }

            while (true)
            {
                long energy = ClientController.Instance.PlayerData.GetArenaEnergy();
                // Example: with a fee of 3600 energy, 3600 or more gives free entry and 3599 does
                // not.
                bool freeEntry = (energy >= ClientController.Instance.GameSettings.ArenaEntryFeeEnergy);
                int goldCost = ClientController.Instance.GameSettings.ArenaEntryFeeGold;
                int mythrilCost = ClientController.Instance.GameSettings.ArenaEntryFeeMythril;

                if (freeEntry)
                {
                    ButtonA.Text = generateDoubleLineButtonText(Localization.Get("Enter Arena"), Localization.Get("Enter Arena Energy"));
                    ButtonA.SetGameObjectActive(true);
                    ButtonB.SetGameObjectActive(false);
                }
                else
                {
                    ButtonA.Text
                        = generateDoubleLineButtonText(Localization.Get("Enter Arena"), Localization.GetFormatted("Enter Arena Gold", goldCost));
                    ButtonA.SetGameObjectActive(true);

                    ButtonB.Text
                        = generateDoubleLineButtonText(Localization.Get("Enter Arena"), Localization.GetFormatted("Enter Arena Mythril", mythrilCost));
                    ButtonB.SetGameObjectActive(true);
                }

                if (!ClientController.Instance.HasArenaState)
                {
                    // Waiting for arena state to come back from server.
                    // Disable entry buttons.
                    ProxyButton.VerifySetButtonInteractable(ButtonA, false);
                    // On free entry ButtonB is hidden, so its state is left alone.
                    if (!freeEntry)
                    {
                        ProxyButton.VerifySetButtonInteractable(ButtonB, false);
                    }
                }
                else if (XDebug.Verify(ClientController.Instance.ArenaState != null))
                {
                    // Not waiting. Enable buttons if we have resources.
                    ButtonA.Instance.Interactable = freeEntry || ClientController.Instance.Gold >= goldCost;
                    // The lambda captures this pass's freeEntry, so the handler sends the mode
                    // chosen when it was set; a later pass replaces it.
                    ProxyButton.VerifySetButtonClickHandler(ButtonA, () => StartArena(freeEntry ? 0 : 1));


                    if (!freeEntry)
                    {
                        ButtonB.Instance.Interactable = ClientController.Instance.Mythril >= mythrilCost;
                        ProxyButton.VerifySetButtonClickHandler(ButtonB, () => StartArena(2));
                    }
                    else
                    {
                        // Only the mythril fee entry button requires update, bail out of loop.
                        yield break; 
                    }
                }
                // Between passes, growing energy or a balance change can flip free entry or the
                // interactable flags on the next pass.
                yield return new WaitForSeconds(FeeUpdatePeriod);
            }
        }

        private void retrieveArenaState()
        {
            // Captured now so the reply can check that this same panel instance still owns the
            // modal state.
            ArenaPanel capturedInstance = instance;
            ClientController.Instance.RetrieveArenaState(() => {

                if (!IsInstantiated || !ModalStates.Instance.IsActive(ModalState.MainMenuLoadInPanel, capturedInstance) )
                {
                    // Return back to this panel and we could set this state, then things
                    // become messy when the server finally responds. Cancel the response.
                    return;
                }

                UpdateState();

            });
        }

        /// <summary>
        /// Rebuilds the panel from ClientController's cached ArenaState: the node list first, then
        /// the action buttons per run state, then the rewards button, a layout rebuild and the
        /// win/loss record.
        /// </summary>
        private void UpdateState()
        {
            ArenaState arenaState = ClientController.Instance.ArenaState;

            if (!XDebug.Verify(arenaState != null))
            {
                return;
            }

            setupInstructionText();

            // "Scroll Area" controls...
            if (XDebug.Verify(StagesScrollList != null))
            {
                XDebug.Verify(StagesScrollList.ListItemPrefab != null);

                // The list holds 1 + maxStages items: index 0 is the deck node, indices 1..9 are
                // fights, and each item's value is its index.
                int maxStages = 9;
                StagesScrollList.ClearItems();
                StagesScrollList.Reserve(1 + maxStages); // Reserve this so the ScrollList never needs to increase.

                // The Deck-building icon/node
                string deckLabelKey = (arenaState.State == ArenaState.EState.Drafting) ? "GauntletNode_Draft" : "GauntletNode_EditDeck";
                var node = StagesScrollList.AddItem(Localization.Get(deckLabelKey), 0, true) as GauntletNode;
                if( XDebug.Verify(node != null && DraftImage != null))
                {
                    node.SetImage(DraftImage);
                }

                for (int stage = 1; stage <= maxStages; stage++)
                {
                    string fightNodeLabelKey = $"GauntletNode_Fight{stage}";
                    node = StagesScrollList.AddItem(Localization.Get(fightNodeLabelKey), stage, true) as GauntletNode;
                    // Each fight node gets placeholder art here; the loop below sets the final
                    // art, icon and label from each stage's state.
                    if (XDebug.Verify(node != null && UnknownAntagonistImage[stage % UnknownAntagonistImage.Length] != null))
                    {
                        node.SetImage(UnknownAntagonistImage[stage % UnknownAntagonistImage.Length]);
                    }
                }

                // Defaults to the deck node; the on-deck fight node replaces it when there is one.
                GauntletNode centerNode = null; // node to scroll into view.
                var nodes = StagesScrollList.Items;
                node = nodes[0] as GauntletNode;
                if (XDebug.Verify(node != null))
                {
                    // Any state up to OnDeck shows no icon on the deck node and later states show
                    // Done; this depends on the order of the EState values.
                    node.SetIcon(arenaState.State <= ArenaState.EState.OnDeck ? GauntletNode.IconStyle.None : GauntletNode.IconStyle.Done);
                    // The deck node is clickable only in Drafting, BonusDraft and OnDeck; in every
                    // other state it is inert.
                    node.Interactable = (arenaState.State == ArenaState.EState.Drafting || arenaState.State == ArenaState.EState.BonusDraft || arenaState.State == ArenaState.EState.OnDeck);

                    bool draftComplete = (arenaState.State == ArenaState.EState.Drafting) && arenaState.DraftState != null && arenaState.DraftState.Done;
                    // Drafting and BonusDraft go to ContinueDraft, which opens the editor itself
                    // once the draft is done; OnDeck goes straight to the editor.
                    if ((arenaState.State == ArenaState.EState.Drafting || arenaState.State == ArenaState.EState.BonusDraft) || draftComplete)
                    {
                        node.SetClickAction(() => ContinueDraft());
                    }
                    else if ((arenaState.State == ArenaState.EState.OnDeck) || draftComplete)
                    {
                        node.SetClickAction(() => EditDeck());
                    }

                    centerNode = node;
                }

                // List item i shows battle i - 1, so item 1 shows Stages[0].
                for (int i = 1; i < nodes.Count; ++i)
                {
                    int battle = i - 1;
                    node = nodes[i] as GauntletNode;
                    if (XDebug.Verify(node != null))
                    {
                        // Stays None when Stages is null, too short or holds a null entry, so that
                        // node falls back to the unknown-opponent look.
                        ArenaState.ArenaStage.EState stageState = ArenaState.ArenaStage.EState.None;
                        GUID stageArtGuid = GUID.Invalid; // Prevent "may be unassigned" warning.
                        string stageName = null;
                        if (arenaState.Stages != null && XDebug.Verify(battle < arenaState.Stages.Length) && arenaState.Stages[battle] != null)
                        {
                            stageState = arenaState.Stages[battle].State;
                            stageArtGuid = arenaState.Stages[battle].Art;
                            stageName = arenaState.Stages[battle].Name;
                        }

                        switch (stageState)
                        {
                            case ArenaState.ArenaStage.EState.None: 
                                {
                                    int imageIndex = battle % UnknownAntagonistImage.Length;
                                    if (XDebug.Verify(UnknownAntagonistImage != null && UnknownAntagonistImage.Length != 0 && UnknownAntagonistImage[imageIndex] != null))
                                    {
                                        node.SetImage(UnknownAntagonistImage[imageIndex]);
                                    }
                                    node.SetIcon(GauntletNode.IconStyle.None);
                                    // Only the fight at the current Stage is clickable during
                                    // OnDeck. With Stage 2, Stages[2] is list item 3, and its
                                    // label key GauntletNode_Fight3 matches the Stage + 1 used for
                                    // the Next Battle text.
                                    if (arenaState.State == ArenaState.EState.OnDeck && arenaState.Stage == battle)
                                    {
                                        node.Interactable = true;
                                        node.SetClickAction(() =>
                                        {
                                            NextBattle();
                                        });
                                        centerNode = node;
                                    }
                                    else
                                    {
                                        node.Interactable = false;
                                        node.SetClickAction(null);
                                    }
                                } break;

                            case ArenaState.ArenaStage.EState.InProgress:
                                {
                                    // This should never happen...
                                    XDebug.Verify(false);
                                } break;

                            case ArenaState.ArenaStage.EState.Won:
                                {
                                    // Played stages show the stage's art, result icon and opponent
                                    // name at OpponentNameFontSize instead of the placeholder.
                                    node.SetImage(stageArtGuid);
                                    node.SetIcon(GauntletNode.IconStyle.Won);
                                    node.SetLabel(stageName);
                                    node.SetLabelFontSize(OpponentNameFontSize, OpponentNameFontSize);
                                    node.Interactable = false;
                                    node.SetClickAction(null);
                                } break;

                            case ArenaState.ArenaStage.EState.Lost:
                                {
                                    node.SetImage(stageArtGuid);
                                    node.SetIcon(GauntletNode.IconStyle.Lose);
                                    node.SetLabel(stageName);
                                    node.SetLabelFontSize(OpponentNameFontSize, OpponentNameFontSize);
                                    node.Interactable = false;
                                    node.SetClickAction(null);
                                } break;
                        }
                    }
                }

                // No node is centred when the deck node's cast failed and no fight is on deck.
                if (centerNode != null)
                {
                    StagesScrollList.ScrollIntoView(centerNode, ScrollVelocity);
                }
            }

            if( !XDebug.Verify(ButtonA != null && ButtonB != null) )
            {
                return;
            }

            // Stays false for None and Expired and for any value not listed, so the rewards button
            // is hidden then.
            bool showRewardsButton = false;
            switch (arenaState.State)
            {
                case ArenaState.EState.None:
                case ArenaState.EState.Expired:
                    {
                        // In None and Expired the entry flow applies again, so the fee loop takes
                        // back control of both buttons.
                        this.SafeStartSingleCoroutine(ref updateFeeCoroutine, updateArenaEntryButtons());
                    } break;

                case ArenaState.EState.Drafting:
                    {
                        // Each in-run state stops the fee loop first, or a later pass would
                        // overwrite the text and handlers set here.
                        this.SafeStopCoroutine(ref updateFeeCoroutine);

                        // A null DraftState counts as an unfinished draft and shows Continue
                        // Draft.
                        if (arenaState.DraftState == null || !arenaState.DraftState.Done)
                        {
                            ButtonA.Text = Localization.Get("Continue Draft");
                            ProxyButton.VerifySetButtonClickHandler(ButtonA, () => ContinueDraft());
                        }
                        else
                        {
                            ButtonA.Text = Localization.Get("Edit Deck");
                            ProxyButton.VerifySetButtonClickHandler(ButtonA, () => EditDeck());
                        }

                        // Re-enables ButtonA, which Show and the click methods disable.
                        ButtonA.Instance.Interactable = true;
                        ButtonA.gameObject.SetActive(true);
                        ButtonB.gameObject.SetActive(false);
                    } break;

                case ArenaState.EState.BonusDraft:
                    {
                        this.SafeStopCoroutine(ref updateFeeCoroutine);
                        ButtonA.Text = Localization.Get("Bonus Draft");
                        ButtonA.Instance.Interactable = true;
                        ProxyButton.VerifySetButtonClickHandler(ButtonA, () => ContinueDraft());
                        ButtonA.gameObject.SetActive(true);
                        ButtonB.gameObject.SetActive(false);
                        showRewardsButton = true;
                    } break;

                case ArenaState.EState.OnDeck:
                    {
                        this.SafeStopCoroutine(ref updateFeeCoroutine);
                        // Stage is zero-based, so Stage 0 shows the label for GauntletNode_Fight1.
                        ButtonA.Text = Localization.GetFormatted("Next Battle", Localization.Get($"GauntletNode_Fight{arenaState.Stage + 1}"));
                        // An invalid deck leaves Next Battle disabled while Edit Deck stays
                        // usable; NextBattle also checks validity.
                        ButtonA.Instance.Interactable = arenaState.IsDeckValid;
                        ProxyButton.VerifySetButtonClickHandler(ButtonA, () => NextBattle());
                        ButtonA.gameObject.SetActive(true);

                        ButtonB.Text = Localization.Get("Edit Deck");
                        ButtonB.Instance.Interactable = true;
                        ProxyButton.VerifySetButtonClickHandler(ButtonB, () => EditDeck());
                        ButtonB.gameObject.SetActive(true);

                        showRewardsButton = true;
                    } break;

                case ArenaState.EState.Complete:
                    {
                        this.SafeStopCoroutine(ref updateFeeCoroutine);
                        // A finished run offers only the rewards button.
                        ButtonA.gameObject.SetActive(false);
                        ButtonB.gameObject.SetActive(false);
                        showRewardsButton = true;
                    } break;
            }

            if( XDebug.Verify(RewardsButton != null) )
            {
                ProxyButton.VerifySetButtonActive(RewardsButton, showRewardsButton);
                // Turning interactable off with the active flag keeps a hidden button from taking
                // clicks; each rebuild turns it back on.
                ProxyButton.VerifySetButtonInteractable(RewardsButton, showRewardsButton); // avoids double-hits on button breaking repeat shows.

                // Complete collects at once, with its label depending on whether any fight was
                // won; any other state abandons through a confirmation dialog.
                if (arenaState.State == ArenaState.EState.Complete)
                {
                    ProxyButton.VerifySetButtonClickHandler(RewardsButton, CollectReward);
                    RewardsButton.Text = arenaState.Wins > 0 ? "Collect Reward" : "End Arena";
                }
                else
                {
                    RewardsButton.Text = "Abandon Arena";
                    ProxyButton.VerifySetButtonClickHandler(RewardsButton,
                        () =>
                        {
                            // Locks the whole panel while the dialog is open. OK goes on to
                            // CollectReward, and Cancel restores interaction.
                            Interactable = false;
                            GameDialog.Show(Localization.Get(arenaState.Wins > 0 ? "AbandonArenaWarning" : "AbandonArenaNoRewards"), Localization.Get("OK"), (tok)=>
                                {
                                    GameDialog.Hide(tok);
                                    CollectReward();
                                }, Localization.Get("Cancel"), (tok) =>
                                {
                                    GameDialog.Hide(tok);
                                    Interactable = true;
                                }, opacity: 0.7f, autoHideDelay: 0f);
                        });
                }
            }

            // Try to force a rebuild of the buttons after they've been updated, in case the size has changed.
            // Important for a 2 -> 1 button count change.
            if (XDebug.Verify(ButtonA != null && ButtonA.transform.parent != null))
            {
                // The rebuild runs on the buttons' parent because switching between one and two
                // visible buttons changes the layout size.
                RectTransform parent = ButtonA.transform.parent.GetComponent<RectTransform>();
                if (parent != null)
                {
                    LayoutRebuilder.ForceRebuildLayoutImmediate(parent);
                }
            }

            if (XDebug.Verify(RecordPanel != null && RecordText != null))
            {
                // Ties are stages played that were neither wins nor losses: Stage 5 with 3 wins
                // and 1 loss gives 1 tie and "3-1-1", while Stage 4 gives "3-1". Each count is
                // clamped to 0..9.
                if (arenaState != null && arenaState.InProgress)
                {
                    RecordPanel.SetActive(true);
                    int wins = XMath.Clamp(arenaState.Wins, 0, 9);
                    int losses = XMath.Clamp(arenaState.Losses, 0, 9);
                    int ties = XMath.Clamp(arenaState.Stage - wins - losses, 0, 9);
                    string fmt = (ties == 0) ? "{0}-{1}" : "{0}-{1}-{2}";
                    RecordText.text = string.Format(fmt, wins, losses, ties);
                }
                else
                {
                    RecordPanel.SetActive(false);
                }
            }
        }

        public override void Hide(bool immediate = false)
        {
            base.Hide(immediate);

            // The controller may already be destroyed during teardown, so the unsubscribe is
            // guarded.
            if (ClientController.IsInstantiated)
            {
                ClientController.Instance.OnMatchMakingDataChanged -= onMatchMakingDataChanged;
            }
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            if (ClientController.IsInstantiated)
            {
                ClientController.Instance.OnMatchMakingDataChanged -= onMatchMakingDataChanged;
            }
        }

        private void onBackClicked()
        {
            // Clears the modal state owned by this instance.
            ModalStates.Instance.Clear(ModalState.MainMenuLoadInPanel, instance);
        }

        /// <summary>
        /// Touches only ButtonA and ButtonB; the rewards button and the panel-wide Interactable
        /// flag are managed elsewhere.
        /// </summary>
        private void enableButtons(bool value)
        {
            ButtonA.Instance.Interactable = value;
            ButtonB.Instance.Interactable = value;
        }

        /// <summary>
        /// Mode is 0 for free, 1 for gold and 2 for mythril, as set by the fee loop; the server
        /// reply's success flag goes to draft(bool).
        /// </summary>
        public void StartArena(int mode)
        {
            enableButtons(false);

            ClientController.Instance.StartArena(mode, (success) => draft(success));
        }

        public void ContinueDraft()
        {
            // Skips the server call: draft(true) plays the deck node's activation and then opens
            // the draft or the editor.
            enableButtons(false);

            draft(true);
        }

        public void EditDeck()
        {
            enableButtons(false);

            edit();
        }

        /// <summary>
        /// Lets SendDeck's callers pass null for onComplete.
        /// </summary>
        private static void doOnComplete( System.Action<bool> onComplete, bool value )
        {
            if( onComplete != null )
            {
                onComplete(value);
            }
        }

        /// <summary>
        /// Submits the cached arena deck and reports through onComplete whether the server accepted
        /// it. The deck counts as valid only when the reply is an ArenaAction_FeCl for the Deck
        /// action with Value 1; that also moves the cached state to OnDeck. Any other reply reports
        /// false. With no deck the method returns early and onComplete is never called.
        /// </summary>
        public static void SendDeck(System.Action<bool> onComplete)
        {
            Deck deck = ClientController.Instance.ArenaState.Deck;
            if (!XDebug.Verify(deck != null))
            {
                return;
            }

            // The handler is registered before Send, so its token exists and goes out with the
            // message.
            ulong responseToken = ClientController.Instance.RegisterMessageHandler(null, (untypedMessage, callbackContext) =>
            {
                ArenaAction_FeCl response = untypedMessage as ArenaAction_FeCl;
                bool isDeckValid = (response != null && (response.Action == ArenaState.EAction.Deck && response.Value == 1));
                if (isDeckValid)
                {
                    ClientController.Instance.ArenaState.OnDeck();
                }
                doOnComplete(onComplete, isDeckValid);
            });

            ClientController.Instance.Send
                ( new ArenaActionSendDeck_ClFe( responseToken
                                              , ArenaState.EAction.Deck
                                              , deck.Cards
                                              , deck.PlayerModifiers
                                              , deck.Name
                                              , deck.Art
                                              , deck.Cardback ) );
        }

        /// <summary>
        /// Starts matchmaking for the current fight. The run must have state and a valid deck, and
        /// the list must hold a node for the current fight at index Stage + 1. The match panel is
        /// opened with back and cancel hooks, then a token handler is registered before
        /// BeginArenaBout so the server's reply can be routed back.
        /// </summary>
        public void NextBattle()
        {
            if(!XDebug.Verify(ClientController.Instance.HasArenaState))
            {
                return;
            }

            ArenaState arenaState = ClientController.Instance.ArenaState;
            if (!XDebug.Verify(arenaState.IsDeckValid))
            {
                return;
            }

            enableButtons(false);

            if (XDebug.Verify(getNode(arenaState.Stage + 1) != null))
            {
                MatchPanelInstance.Init(matchType, null, onBackClickedMatch, cancelMatch, AllowAiMatch, AllowExpandedWindow, AllowCasualPlayersInRanked);
                MatchPanelInstance.Show(immediate: true);
                MatchPanelInstance.ShowIntro(null);
                MatchPanelInstance.SetSelectedDeckText(null);

                matchToken = ClientController.Instance.GetResponseToken();
                // The handler is owned by this panel and forwards every reply on matchToken to
                // matchResponseFromServer.
                ClientController.Instance.RegisterMessageHandler(this, matchToken, (u, i) => matchResponseFromServer(u, i));
                ClientController.Instance.BeginArenaBout(matchToken);
            }
        }

        private void reregisterMatchHandler()
        {
            // Re-attaches the same handler only while a bout token is outstanding.
            if (matchToken != ClientController.kInvalidToken)
            {
                ClientController.Instance.RegisterMessageHandler(this, matchToken, (u, i) => matchResponseFromServer(u, i) );
            }
        }

        private void onBackClickedMatch()
        {
            // Only hides the match panel; the queue and the token handler stay in place.
            MatchPanelLerpToggle.IsOn = false;
        }

        /// <summary>
        /// Leaves the arena queue if one is active. If a bout token is outstanding, it also
        /// re-enables the buttons, unregisters the handler and clears the token; the handler is
        /// unregistered before the token is reset because the token is still needed to name it.
        /// </summary>
        private void cancelMatch()
        {
            if(IsMatchmaking)
            {
                ClientController.Instance.CancelMatchQueue();
            }

            if(matchToken != ClientController.kInvalidToken)
            {
                enableButtons(true);

                ClientController.Instance.UnregisterMessageHandler(matchToken);
                matchToken = ClientController.kInvalidToken; // canceled.
            }
        }

		private void matchResponseFromServer(NetMessage untypedResponse, ResponseTable.CallbackContext callbackContext)
		{
            // Only UndefinedMessageResponse is acted on and is treated as a cancellation; any
            // other message type is ignored.
            EMessage responseType = untypedResponse.EMessage;

            switch( responseType )
            {
                /* Done matchmaking... */
                case EMessage.UndefinedMessageResponse:
                    {
                        cancelMatch();
                    }break;
            }
		}

        private void onMatchMakingDataChanged(ClientController.MatchMakingEvent matchMakingEvent, MatchType eventMatchType)
        {
            if (eventMatchType != matchType)
            {
                // These messages can be delayed (MatchTrigger_MatchOnDeck) and we might
                // have jumped to another match type in the meantime.
                return;
            }

            // Opens or closes the match panel to follow the queue state, then forwards the event.
            MatchPanelLerpToggle.IsOn = IsMatchmaking;
            MatchPanelInstance.OnMatchMakingDataChanged(matchMakingEvent, IsMatchmaking);
        }

        /// <summary>
        /// Collects or abandons the run's rewards. The gold cap warning may ask first: declining
        /// restores the panel's interaction. Accepting, while logged in, disables the buttons and
        /// sends a CollectReward action. The reply is applied, shown on the rewards screen, and
        /// when that screen closes the local run is reset and Show rebuilds the panel.
        /// </summary>
        public void CollectReward()
        {
            if (!XDebug.Verify(ClientController.Instance.HasArenaState))
            {
                return;
            }

            ArenaState arenaState = ClientController.Instance.ArenaState;

            // The maximum gold in escrow is what the coin-limit warning checks against.
            int rewardAmount = CoinLimitWarning.CalculateGoldRewardMax(arenaState.RewardsEscrow);
            CoinLimitWarning.ShowIfNeeded(rewardAmount, MainMenu2.Instance?.LoadInPanelParent, (continueAnyway) =>
            {
                if (continueAnyway)
                {
                    if (XDebug.Verify(ClientController.Instance.IsLoggedIn))
                    {
                        enableButtons(false);

                        ulong token = ClientController.Instance.RegisterMessageHandler(this, (untypedMessage, callbackContext) =>
                        {
                            var mt = untypedMessage.EMessage;
                            // Any reply that is not a rewards ArenaAction falls through to the
                            // unexpected-response check below.
                            if (mt == EMessage.ArenaAction)
                            {
                                ArenaActionRewards_FeCl response = untypedMessage as ArenaActionRewards_FeCl;
                                if (XDebug.Verify(response != null))
                                {
                                    Interactable = true;

                                    if (response.Rewards != null && response.Rewards.Count > 0)
                                    {
                                        // Rewards are applied only when the list is non-empty; the
                                        // rewards screen is shown either way.
                                        ClientController.Instance.ApplyRewards(response.Rewards, MatchType.Arena);
                                    }

                                    showRewards("No Rewards", response.Rewards, () =>
                                    {
                                        RewardsController.Instance.Hide();

                                        // Local reset and clearing the in-progress flag happen
                                        // only after the player dismisses the rewards screen.
                                        arenaState.Reset("collect rewards");
                                        ClientController.Instance.SetPlayerDataFlag(PlayerDataStatusFlags.ArenaInProgress, false);

                                        // Show re-runs the panel setup and requests state again.
                                        Show();
                                    });
                                    // Returning here skips the unexpected-response check below.
                                    return;
                                }
                            }

                            XDebug.Verify(false, "Unexpected response");
                        });

                        ClientController.Instance.Send(new ArenaAction_ClFe(token, ArenaState.EAction.CollectReward, 0));
                    }
                }
                else
                {
                    Interactable = true;
                }

            });
        }

        /// <summary>
        /// Opens the rewards screen with the given rewards; onRewardsComplete runs when it
        /// finishes.
        /// </summary>
        private void showRewards(string noRewardsText, Rewards rewards, System.Action onRewardsComplete)
        {
            RewardsController.InstantiateAndShow("No Rewards", rewards, onRewardsComplete);
        }

        /// <summary>
        /// Opens the deck editor for the run. A deck is built from the draft when none exists yet,
        /// so DraftState or Deck must be present. The pushed scene brings the user back to the
        /// Arena panel, and leaving the editor calls editDone.
        /// </summary>
        private void edit()
        {
            ArenaState arenaState = ClientController.Instance.ArenaState;
            if (XDebug.Verify(arenaState != null && (arenaState.DraftState != null || arenaState.Deck != null)))
            {
                if (arenaState.Deck == null)
                {
                    arenaState.Deck = arenaState.DraftState.ConstructDeck();
                    // A freshly built deck takes the player's favourite cardback.
                    arenaState.Deck.Cardback = ClientController.Instance.FavoriteCardback;
                }

                ClientController.Instance.PushScene("MainMenu2", "Arena");
                ClientController.Instance.ShowEditor(new EditorSettings
                    ( "Title_ArenaEdit"
                    , arenaState.Relics
                    , arenaState.Collection
                    , arenaState.Deck
                    , GauntletPanel.EditorFlags
                    , (uint)arenaState.MinDeckSize
                    , (ui) => editDone(ui) ) );
            }
        }

        /// <summary>
        /// Runs when the draft screen finishes. It uses the same deck-building rule as edit, then
        /// opens the editor only when the draft UI is passed in.
        /// </summary>
        private void draftDone(Draft draftUi)
        {
            ArenaState arenaState = ClientController.Instance.ArenaState;

            if (XDebug.Verify(arenaState != null && (arenaState.DraftState != null || arenaState.Deck != null)))
            {
                if (arenaState.Deck == null)
                {
                    arenaState.Deck = arenaState.DraftState.ConstructDeck();
                    arenaState.Deck.Cardback = ClientController.Instance.FavoriteCardback;
                }

                if (XDebug.Verify(draftUi != null))
                {
                    ClientController.Instance.PushScene("MainMenu2", "Arena");
                    ClientController.Instance.ShowEditor(new EditorSettings("Title_ArenaEdit", arenaState.Relics, arenaState.Collection, arenaState.Deck, GauntletPanel.EditorFlags, (uint)arenaState.MinDeckSize, (ui) => editDone(ui)));
                }
            }

        }

        /// <summary>
        /// Static so it can run after this panel is gone. A locally invalid deck shows a dialog at
        /// once. A valid deck goes to the server, and a rejection shows the same dialog.
        /// </summary>
        private static void editDone(DeckEditorUi editorUi)
        {
            // Re-arrived at Arena Editor after editing arena deck...
            ArenaState arenaState = ClientController.Instance.ArenaState;
            if (!XDebug.Verify(arenaState != null && arenaState.Deck != null))
            {
                return;
            }

            if (!arenaState.IsDeckValid) // Local min size requirement verification.
            {
                GameDialog.Show(Localization.GetFormatted("InvalidDraftDeck", arenaState.MinDeckSize), Localization.Get("OK"), null);
            }
            else
            {
                SendDeck(success =>
                {
                    if (editorUi != null) // Have we left the editor before we get the response?
                    {
                        if (success)
                        {
                            // Reveal our Ui! It would be better to ActivateState but MainMenu transitions to next panel at end of Loading state.
                            ClientController.Instance.PushScene("MainMenu2", "Arena");
                            // Pushing the Arena scene and loading the last scene returns from the
                            // editor to this panel, which then rebuilds from the updated state.
                            ClientController.Instance.LoadLastScene();
                        }
                        else
                        {
                            GameDialog.Show(Localization.GetFormatted("InvalidDraftDeck", arenaState.MinDeckSize), Localization.Get("OK"), null);
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Picks the next step for the deck node. A finished draft opens the editor; otherwise the
        /// draft screen loads with draftPick for each pick and draftDone at the end.
        /// </summary>
        private void draft()
        {
            if(!XDebug.Verify(ClientController.Instance.HasArenaState))
            {
                return;
            }

            ArenaState arenaState = ClientController.Instance.ArenaState;
            if (!XDebug.Verify(arenaState.DraftState != null))
            {
                return;
            }

            if (arenaState.DraftState.Done)
            {
                edit();
            }
            else
            {
                ClientController.Instance.LoadDraft(arenaState.DraftState, "Arena", null, "Title_ArenaDraft", draftPick, draftDone);
            }
        }

        private static void draftPick()
        {
        }

        /// <summary>
        /// On success, locks the scroll list and plays the deck node's activation before the draft
        /// screen opens.
        /// </summary>
        private void draft(bool success)
        {
            if (success)
            {
                GauntletNode node = getNode(0);
                if (XDebug.Verify(node != null))
                {
                    StagesScrollList.Interactable = false;
                    node.Activate(() => draft());
                }
            }
        }

        /// <summary>
        /// Returns null when the list is missing or the item is not a GauntletNode; index 0 is the
        /// deck node and index n is fight n.
        /// </summary>
        private GauntletNode getNode(int index)
        {
            if( !XDebug.Verify(StagesScrollList != null) )
            {
                return null;
            }

            return StagesScrollList.GetItem(index) as GauntletNode;
        }
    }
}
