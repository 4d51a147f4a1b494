/*
 * Drives the gauntlet screen. It shows one scroll-list node for drafting or deck editing, then one
 * node per fight, plus action buttons, a rewards or abandon button, escrowed gold, life pips and
 * an expiry countdown. Show draws any cached state, locks the buttons and asks ClientController
 * for fresh state; UpdateState then rebuilds everything from ClientController.GauntletState and
 * ends by making the panel interactable again. Each action handler locks the buttons first. It
 * then either activates a node and loads the draft, editor or combat scene, or sends a gauntlet
 * message and acts on the registered reply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrisaTec;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// Relies on the inherited instance field as the owner of the MainMenuLoadInPanel modal state,
	/// both when checking that a state reply still applies and when closing.
	/// </summary>
	public class GauntletPanel : XBandPanel<GauntletPanel>
	{
		public Text LevelText;
		public Text InstructionText;
		public Text CoinText;
		public Text ExpireText;
		public ProxyButton ButtonA;
		public ProxyButton ButtonB;
		public ProxyButton BackButton;
		public XScrollList StagesScrollList;
		/// <summary>
		/// Rich-text size used for the second, smaller line of the entry button label built by
		/// generateDoubleLineButtonText.
		/// </summary>
		public int DetailTextSize = 48;

		//these are the images unknown antagonists until name revealed during fight once it is given
		public Texture2D[] UnknownAntagonistImage = new Texture2D[9];

		public Sprite LifePipFull;
		public Sprite LifePipEmpty;
		/// <summary>
		/// Number of children named Pip0, Pip1 and Pip2 looked up under PipsPanel.
		/// </summary>
		private const int MaxNumPips = 3;
		public GameObject LivesPanel, PipsPanel;

		public Texture2D DraftImage;
		public ProxyButton RewardsButton;

		//how fast to scroll the scroll list at the start
		public float ScrollVelocity = 0.05f;


		/// <summary>
		/// Shared by every EditorSettings built in edit and draftDone, so drafting and deck editing
		/// open the editor with the same restrictions.
		/// </summary>
		public static EditorSettings.EFlags EditorFlags =
			  EditorSettings.EFlags.DraftFilter
			| EditorSettings.EFlags.DisallowImport
			| EditorSettings.EFlags.DisallowOverInclude;

		/// <summary>
		/// Rewards and back buttons start hidden; UpdateState decides whether to show the rewards
		/// button.
		/// </summary>
		protected override void Awake()
		{
			base.Awake();
			ProxyButton.VerifySetButtonActive(RewardsButton, false);
			ProxyButton.VerifySetButtonActive(BackButton, false);
		}

		/// <summary>
		/// The content width is set before base.Start so the list lays out at the panel's full
		/// width.
		/// </summary>
		protected override void Start()
		{
			// Fill the width of the container
			if (XDebug.Verify(StagesScrollList != null && StagesScrollList.Content != null))
				StagesScrollList.Content.sizeDelta =
					new Vector2(Width, StagesScrollList.Content.sizeDelta.y);

			base.Start();
		}

		/// <summary>
		/// active says whether the level has this life slot; full says whether that life is still
		/// left. With 3 level lives and 1 remaining, Pip0 is full and Pip1 and Pip2 are empty.
		/// </summary>
		private void SetupLifePip(GameObject pipObject, bool active, bool full)
		{
			pipObject.SetActive(active);
			if (active)
			{
				var image = pipObject.GetComponent<Image>();
				if (XDebug.Verify(image != null))
					image.sprite = full ? LifePipFull : LifePipEmpty;
			}
		}

		/// <summary>
		/// Produces a single rich-text label, for example the fee text shown after "Enter Gauntlet"
		/// at DetailTextSize.
		/// </summary>
		private string generateDoubleLineButtonText(string textA, string textB)
		{
			return string.Format("{0} <size={1}>{2}</size>", textA, DetailTextSize, textB);
		}

		/// <summary>
		/// Runs UpdateState before disableButtons, so cached state is drawn but cannot be clicked
		/// until the fresh state reply calls UpdateState again.
		/// </summary>
		public override void Show(bool immediate = false, object param = null)
		{
			base.Show(immediate, param);

			if (ClientController.Instance.HasGauntletState)
				UpdateState();
			else
			{
				// clear last batch of state
				ExpireText.SetGameObjectActive(false);
				LivesPanel.SetGameObjectActive(false);
				ProxyButton.VerifySetButtonActive(RewardsButton, false);
				// With no state yet, the level 1 name and instruction are shown as the default.
				setupInstructionText(1);
			}

			disableButtons();
			retrieveGauntletState();
		}

		private void retrieveGauntletState()
		{
			// The instance is captured so the reply is dropped if the panel is gone or its modal
			// state was cleared or taken over before the server answered.
			var capturedInstance = instance;
			ClientController.Instance.RetrieveGauntletState(() =>
			{
				if (!IsInstantiated || !ModalStates.Instance.IsActive(ModalState.MainMenuLoadInPanel, capturedInstance))
					return;

				UpdateState();
			});
		}

		/// <summary>
		/// Must run after every state change, because it is the step that sets Interactable back to
		/// true at the end.
		/// </summary>
		private void UpdateState()
		{
			var gs = ClientController.Instance.GauntletState;
			if (!XDebug.Verify(gs != null))
				return;

			// Set up the expiration counter
			if (XDebug.Verify(ExpireText != null))
			{
				// only show countdown if in an active gauntlet
				if (gs.InProgress && gs.State != GauntletState.EState.Complete)
				{
					ExpireText.SetGameObjectActive(true);
					// calculate based on the last play-time plus the expiry
					TimeSpan timeLeft = TimeSpan.FromMilliseconds(Math.Max(0, gs.LastPlayTime + GauntletState.Expiry -
					                                                                     XTime.Milliseconds));
					ExpireText.text = Localization.GetCountdownTimer("GauntletExpiryCountdown", timeLeft);
				}
				else
					ExpireText.SetGameObjectActive(false);
			}

			// Set the stages
			XScrollListItem item = null;
			if (XDebug.Verify(StagesScrollList != null))
			{
				XDebug.Verify(StagesScrollList.ListItemPrefab != null);

				// Uses the stage list from the state when the server sent one; otherwise it takes
				// the stage count for the level from the gauntlet database.
				int numStates = gs.Stages != null ? gs.Stages.Length : MTSingleton<WorldDatabase>.Instance.gauntletdb.GetNumStagesInLevel(gs.Level);

				StagesScrollList.ClearItems();
				// Item 0 is the draft or edit node, and items 1 to numStates are fights, so item i
				// stands for stage i - 1.
				StagesScrollList.Reserve(1 + numStates);
				string nodeText = gs.State == GauntletState.EState.Drafting ? "GauntletNode_Draft" : "GauntletNode_EditDeck";
				GauntletNode node = StagesScrollList.AddItem(Localization.Get(nodeText), 0) as GauntletNode;
				if (XDebug.Verify(node != null && DraftImage != null))
				{
					node.SetImage(DraftImage);
				}

				for (int i = 1; i <= numStates; ++i)
				{
					string fightText = string.Format("GauntletNode_Fight{0}", i);
					node = StagesScrollList.AddItem(Localization.Get(fightText), i) as GauntletNode;
					if (XDebug.Verify(node != null && UnknownAntagonistImage[i%UnknownAntagonistImage.Length] != null))
					{
						node.SetImage(UnknownAntagonistImage[i%UnknownAntagonistImage.Length]);
					}
				}

				// item ends up as the last node marked current, won or lost in list order, and the
				// list scrolls to that node.
				item = null;
				List<XScrollListItem> items = StagesScrollList.Items;
				node = items[0] as GauntletNode;
				if (XDebug.Verify(node != null))
				{
					// draft or deck builder
					node.SetIcon(gs.State <= GauntletState.EState.Drafting ? GauntletNode.IconStyle.None : GauntletNode.IconStyle.Done);

					node.Interactable = gs.State == GauntletState.EState.Drafting || gs.State == GauntletState.EState.OnDeck;

					// A finished draft that has not moved past Drafting opens the editor instead
					// of the draft.
					var isDraftComplete = gs.State == GauntletState.EState.Drafting && gs.DraftState != null && gs.DraftState.Done;
					if (gs.State == GauntletState.EState.Drafting && !isDraftComplete)
					{
						node.SetClickAction(() =>
						                    {
							                    ContinueDraft();
						                    });
					}
					else if (gs.State == GauntletState.EState.OnDeck || isDraftComplete)
					{
						node.SetClickAction(() =>
						                    {
							                    EditDeck();
						                    });
					}
					item = node;
				}

				// Battles
				for (int i = 1; i < items.Count; ++i)
				{
					// Stage indexes are zero-based, while node indexes are shifted by one for the
					// draft node.
					int stage = i - 1;
					node = items[i] as GauntletNode;
					if (XDebug.Verify(node != null))
					{
						var state = GauntletState.GauntletStage.EState.None;
						GUID art = GUID.Invalid;
						if (gs.Stages != null)
						{
							// A missing or null stage entry leaves state as None, so the node
							// shows as an unplayed fight.
							if (XDebug.Verify(stage < gs.Stages.Length) && gs.Stages[stage] != null)
							{
								state = gs.Stages[stage].State;
								art = gs.Stages[stage].Art;
							}
						}

						switch (state)
						{
							case GauntletState.GauntletStage.EState.None:
								// no status yet, set the unknown opponent image for this battle in the list
								int imageToUse = stage % UnknownAntagonistImage.Length;
								if (XDebug.Verify(UnknownAntagonistImage != null && UnknownAntagonistImage.Length > 0 && UnknownAntagonistImage[imageToUse] != null))
									node.SetImage(UnknownAntagonistImage[imageToUse]);
								node.SetIcon(GauntletNode.IconStyle.None);
								// Only the upcoming stage is clickable between fights. For
								// example, gs.Stage 2 enables item 3.
								if (gs.State == GauntletState.EState.OnDeck && gs.Stage == stage)
								{
									node.Interactable = true;
									node.SetClickAction(() =>
									                    {
										                    NextBattle();
									                    });
									item = node;
								}
								else
								{
									node.Interactable = false;
									node.SetClickAction(null);
								}
								break;
							case GauntletState.GauntletStage.EState.InProgress:
								// If the stage or overall state does not match, the node keeps
								// whatever it was given when the list was built.
								if (XDebug.Verify(stage == gs.Stage) && gs.State == GauntletState.EState.InCombat)
								{
									node.SetImage(art);
									node.SetIcon(GauntletNode.IconStyle.None);
									node.Interactable = true;
									node.SetClickAction(() =>
									                    {
										                    ContinueBattle();
									                    });
									item = node;
								}
								break;
							case GauntletState.GauntletStage.EState.Won:
								node.SetImage(art);
								node.SetIcon(GauntletNode.IconStyle.Won);
								node.Interactable = false;
								node.SetClickAction(null);
								item = node;
								break;
							case GauntletState.GauntletStage.EState.Lost:
								node.SetImage(art);

								// if its end of gauntlet, eligible for restart, its currently awaiting player input
								if (XDebug.Verify(stage == gs.Stage) && gs.State == GauntletState.EState.OnDeck)
								{
									node.SetIcon(GauntletNode.IconStyle.None);
									node.Interactable = true;
									node.SetClickAction(() =>
									                    {
										                    NextBattle();
									                    });
								}
								else
								{
									node.SetIcon(GauntletNode.IconStyle.Lose);
									node.Interactable = false;
									node.SetClickAction(null);
								}
								item = node;
								break;
						}
					}
				}

				// Scroll into view the current item
				if (item != null)
					StagesScrollList.ScrollIntoView(item, ScrollVelocity);
			}

			// Update buttons
			if (!XDebug.Verify(ButtonA != null && ButtonB != null))
				return;

			// Set per state below and applied to the rewards button afterwards.
			bool showRewards = false;
			switch (gs.State)
			{
				case GauntletState.EState.None:
				case GauntletState.EState.Expired:
					ButtonA.gameObject.SetActive(true);
					{
						int entryFee = ClientController.Instance.GameSettings.GauntletEntryFeeGold;
						if (entryFee > 0)
							ButtonA.Text = generateDoubleLineButtonText(Localization.Get("Enter Gauntlet"),
										Localization.GetFormatted("Enter Gauntlet Gold", entryFee));
						else
							ButtonA.Text = Localization.Get("Enter Gauntlet");
						// With a fee of 0 the button is always enabled; otherwise the player's
						// gold must cover the fee.
						ButtonA.Instance.Interactable = ClientController.Instance.Gold >= entryFee;
						ProxyButton.VerifySetButtonClickHandler(ButtonA, () => StartGauntlet(true));
					}
					ButtonB.gameObject.SetActive(false);
					break;
				case GauntletState.EState.Drafting:
					ButtonA.gameObject.SetActive(true);
					if (gs.DraftState == null || !gs.DraftState.Done)
					{
						ButtonA.Text = Localization.Get("Continue Draft");
						ProxyButton.VerifySetButtonClickHandler(ButtonA, () =>
						{
							ContinueDraft();
						});
					}
					else
					{
						ButtonA.Text = Localization.Get("Edit Deck");
						ProxyButton.VerifySetButtonClickHandler(ButtonA, () =>
						{
							EditDeck();
						});
					}
					ButtonA.Instance.Interactable = true;

					ButtonB.gameObject.SetActive(false);
					break;
				case GauntletState.EState.OnDeck:
					ButtonA.gameObject.SetActive(true);
					// Fight localization keys are one-based, so the upcoming zero-based stage
					// gs.Stage selects key gs.Stage + 1.
					ButtonA.Text = Localization.GetFormatted("Next Battle", Localization.Get(string.Format("GauntletNode_Fight{0}", gs.Stage +1)));
					// The next battle cannot start until the state reports a valid deck.
					ButtonA.Instance.Interactable = gs.IsDeckValid;
					ProxyButton.VerifySetButtonClickHandler(ButtonA, () =>
					{
						NextBattle();
					});

					ButtonB.Text = Localization.Get("Edit Deck");
					ButtonB.Instance.Interactable = true;
					ProxyButton.VerifySetButtonClickHandler(ButtonB, () =>
					{
						EditDeck();
					});
					ButtonB.gameObject.SetActive(true);

					showRewards = true;
					break;
				case GauntletState.EState.InCombat:
					ButtonA.gameObject.SetActive(true);
					ButtonA.Text = Localization.Get("Continue Battle");
					ButtonA.Instance.Interactable = true;
					ProxyButton.VerifySetButtonClickHandler(ButtonA, () =>
					{
						ContinueBattle();
					});

					ButtonB.gameObject.SetActive(false);
					showRewards = false;
					break;
				case GauntletState.EState.Complete:
					ButtonA.gameObject.SetActive(false);
					ButtonB.gameObject.SetActive(false);
					showRewards = true;
					break;
			}

			// The same button collects rewards when the run is Complete and abandons the run in
			// any other state.
			if (XDebug.Verify(RewardsButton != null))
			{
				ProxyButton.VerifySetButtonActive(RewardsButton, showRewards);
				ProxyButton.VerifySetButtonInteractable(RewardsButton, showRewards);
				if (gs.State == GauntletState.EState.Complete)
				{
					ProxyButton.VerifySetButtonClickHandler(RewardsButton, CollectReward);
					// gs.Stage > 0 picks the "Collect Reward" label; otherwise the button reads
					// "End Gauntlet".
					RewardsButton.Text = gs.Stage > 0 ? "Collect Reward" : "End Gauntlet";
				}
				else
				{
					//abandon gauntlet, but show warning first
					RewardsButton.Text = "Abandon Gauntlet";
					ProxyButton.VerifySetButtonClickHandler(RewardsButton, () =>{
						// The panel is locked while the dialog is open. Cancel unlocks it; OK
						// hands over to CollectReward, which unlocks it again either on a declined
						// coin warning or through UpdateState.
						Interactable = false;
						GameDialog.Show(
							Localization.Get(gs.Stage > 0 ? "AbandonGauntletWarning" : "AbandonGauntletNoRewards"),
							Localization.Get("OK"), (int tok) => {
								GameDialog.Hide(tok);
								CollectReward();
							},
							Localization.Get("Cancel"), (int tok) => {
								GameDialog.Hide(tok);
								Interactable = true;
							},
							0.7f);
					});
				}
			}

			{
				// Rebuild the layout after changing buttons
				RectTransform parentTrans;
				if (XDebug.Verify(ButtonA != null && ButtonA.transform.parent != null) &&
				    (parentTrans = ButtonA.transform.parent.GetComponent<RectTransform>()) != null)
				{
					// Buttons were turned on and off in this same pass, so the layout is rebuilt
					// at once instead of waiting for the next layout pass.
					LayoutRebuilder.ForceRebuildLayoutImmediate(parentTrans);
				}
			}

			setupInstructionText(gs.Level);

			if (XDebug.Verify(CoinText != null))
			{
				// Adds only gold rewards from the escrow, and a null escrow gives 0. For example,
				// 50 gold plus a card shows 50.
				var level = gs.RewardsEscrow?.Sum(r => r.type == Rewards.Type.Gold ? r.value.iValue : 0) ?? 0;
				CoinText.text = level.ToString();
			}

			var gld = MTSingleton<WorldDatabase>.Instance.gauntletdb.GetLevel(gs.Level);
			if (gld != null)
			{
				if (XDebug.Verify(LivesPanel != null && PipsPanel != null))
				{
					// Pips appear only while another bout remains and the level allows more than
					// one life.
					if(gs.HasNextBout && gld.Lives > 1)
					{
						LivesPanel.SetActive(true);
						for (int i = 0; i < MaxNumPips; ++i)
						{
							// Only the first MaxNumPips slots are set, so a level with more lives
							// than that shows just those three.
							var pip = PipsPanel.transform.Find($"Pip{i}");
							if (XDebug.Verify(pip != null))
								SetupLifePip(pip.gameObject, i < gld.Lives, i < gs.Lives);
						}
					}
					else
					{
						LivesPanel.SetActive(false);
					}
				}
			}

			Interactable = true;
		}

		/// <summary>
		/// The level number picks both the name key and the instruction key; the instruction is
		/// filled with the estimated trickle gold and a highlight or lowlight colour.
		/// </summary>
		private void setupInstructionText(int level)
		{
			// Update Level Text
			if (XDebug.Verify(LevelText != null))
				LevelText.text = Localization.Get(string.Format("GauntletLevel_Name{0}", level));

			if (XDebug.Verify(InstructionText != null))
			{
				var trickleGoldAmt = BaseGameMode.EstimateTrickleGoldReward(ClientController.Instance.GameSettings, ClientController.Instance.PlayerData, false, true, 1f, out bool isHighlighted);

				var uiData = GameDatabase.UiData;
				// The out flag from the estimate picks the colour, which is passed to the
				// localized string as an HTML colour.
				var textColor = isHighlighted ? uiData.UiCostHighlightColor : uiData.UiCostLowlightColor;

				var instructionKey = string.Format("GauntletLevel_Instruction{0}", level);
				InstructionText.text =
					Localization.GetFormatted(instructionKey, trickleGoldAmt, textColor.ToHtmlColorString());
			}
		}

		public override void Hide(bool immediate = false)
		{
			base.Hide(immediate);
		}

		/// <summary>
		/// Clearing the modal state also makes a pending state reply from retrieveGauntletState
		/// return without redrawing.
		/// </summary>
		public void ClickBack()
		{
			ModalStates.Instance.Clear(ModalState.MainMenuLoadInPanel, instance);
		}

		/// <summary>
		/// Called at the start of every action so repeated clicks do nothing until UpdateState sets
		/// the buttons again.
		/// </summary>
		private void disableButtons()
		{
			ButtonA.Instance.Interactable = false;
			ButtonB.Instance.Interactable = false;
		}

		/// <summary>
		/// The gold flag goes to ClientController, and the reply's success flag decides whether the
		/// draft node activates.
		/// </summary>
		public void StartGauntlet(bool gold)
		{
			disableButtons();
			ClientController.Instance.StartGauntlet(gold, (success) =>
			{
				// Load the drafting phase
				draft(success);
			});
		}

		public void ContinueDraft()
		{
			disableButtons();
			draft(true);
		}

		public void EditDeck()
		{
			disableButtons();
			edit();
		}

		static void doOnComplete(Action<bool> onComplete, bool value)
		{
			if (onComplete != null)
				onComplete(value);
		}

		/// <summary>
		/// Static so the editor callback can use it without the panel. If the player is not logged
		/// in, or the deck is null, onComplete is never called.
		/// </summary>
		public static void SendDeck(Action<bool> onComplete)
		{
			if (ClientController.Instance.IsLoggedIn)
			{
				var deck = ClientController.Instance.GauntletState.Deck;
				if (!XDebug.Verify(deck != null))
					return;

				var handlerId = ClientController.Instance.RegisterMessageHandler(null, (untypedMessage, callbackContext) =>
				{
					var gauntletAction = untypedMessage as GauntletAction_FeCl;
					// Success needs a reply of the expected type, for the Deck action, with Value
					// 1; only then is the local state updated through SetDeck.
					bool success = gauntletAction != null && gauntletAction.Action == GauntletState.EAction.Deck &&
					               gauntletAction.Value == 1;

					if (success)
						ClientController.Instance.GauntletState.SetDeck();

					doOnComplete(onComplete, success);
				});
				ClientController.Instance.Send(new GauntletActionSendDeck_ClFe(handlerId, GauntletState.EAction.Deck,
							deck.Cards, deck.PlayerModifiers, deck.Name, deck.Art, deck.Cardback));
			}
		}

		/// <summary>
		/// The node is found at gs.Stage + 1 because item 0 is the draft node.
		/// </summary>
		public void NextBattle()
		{
			disableButtons();

			if (!XDebug.Verify(ClientController.Instance.HasGauntletState))
				return;
			var gs = ClientController.Instance.GauntletState;

			if (!XDebug.Verify(gs.IsDeckValid))
				return;

			GauntletNode node = getNode(gs.Stage + 1);
			if (XDebug.Verify(node != null))
			{
				// On success the list is locked, the opponent art is revealed on the node, and the
				// combat scene loads once the node's activation finishes; nothing here re-enables
				// the buttons on failure.
				ClientController.Instance.BeginGauntletBout(success =>
				{
					if (success)
					{
						StagesScrollList.Interactable = false;
						GUID unknownAntagonist = gs.CurrentOpponentArt;
						if (XDebug.Verify(unknownAntagonist != GUID.Invalid))
							node.SetImage(unknownAntagonist);
						node.Activate(() => { ClientController.Instance.LoadCombatScene("Gauntlet", null, null, null); });
					}
				});
			}
		}

		/// <summary>
		/// Returns true as soon as the Continue request is sent; the combat scene loads only when a
		/// matching next-bout reply arrives.
		/// </summary>
		private bool continueBout()
		{
			if (!XDebug.Verify(ClientController.Instance.GauntletState != null))
				return false;
			if (!XDebug.Verify(ClientController.Instance.GauntletState.InCombat))
				return false;

			// Load the next bout
			if (XDebug.Verify(ClientController.Instance.IsLoggedIn))
			{
				var handlerId = ClientController.Instance.RegisterMessageHandler(this, (untypedMessage, callbackContext) =>
				{
					switch (untypedMessage.EMessage)
					{
						// ResumeGame messages are ignored here and do not count as an unexpected
						// reply.
						case EMessage.ResumeGame:
							return;
						case EMessage.GauntletAction:
							var gauntletAction = untypedMessage as GauntletActionNextBout_FeCl;
							if (gauntletAction != null)
							{
								// The game setup is applied before HandleNextBout and the scene
								// load, so the combat scene starts with the new setup.
								if (gauntletAction.Action == GauntletState.EAction.Next &&
								    gauntletAction.GameSetup != null && gauntletAction.Stage != null &&
								    ClientController.Instance.GauntletState != null)
								{
									ClientController.Instance.SetGameSetup(gauntletAction.GameSetup);
									ClientController.Instance.GauntletState.HandleNextBout(gauntletAction.Stage);
									ClientController.Instance.LoadCombatScene("Gauntlet", null, null, null);
									return;
								}
							}
							break;
					}
					XDebug.Verify(false, "Unexpected response");
				});
				ClientController.Instance.Send(
					new GauntletAction_ClFe(handlerId, GauntletState.EAction.Continue,
							ClientController.Instance.GauntletState.Stage));
				return true;
			}

			return false;
		}

		/// <summary>
		/// Uses the same gs.Stage + 1 node lookup as NextBattle, but asks the server to resume the
		/// bout instead of starting a new one.
		/// </summary>
		public void ContinueBattle()
		{
			disableButtons();

			if (!XDebug.Verify(ClientController.Instance.HasGauntletState))
				return;
			var gs = ClientController.Instance.GauntletState;
			if (!XDebug.Verify(gs.InCombat))
				return;

			GauntletNode node = getNode(gs.Stage + 1);
			if (XDebug.Verify(node != null))
			{
				// Make it let you continue
				StagesScrollList.Interactable = false;
				// Activation plays first, and the continue request is sent only after that.
				node.Activate(() => { continueBout(); });
			}
		}

		/// <summary>
		/// The coin-limit check runs on the most gold the escrow could give before anything is
		/// sent; declining only unlocks the panel.
		/// </summary>
		private void CollectReward()
		{
			XDebug.Log("Collect reward");
			if (!XDebug.Verify(ClientController.Instance.HasGauntletState))
				return;
			var gs = ClientController.Instance.GauntletState;

			CoinLimitWarning.ShowIfNeeded(CoinLimitWarning.CalculateGoldRewardMax(gs.RewardsEscrow),
				MainMenu2.Instance?.LoadInPanelParent, continueAnyway =>
				{
					if (continueAnyway)
					{
						disableButtons();

						if (XDebug.Verify(ClientController.Instance.IsLoggedIn))
						{
							var handlerId = ClientController.Instance.RegisterMessageHandler(this, (untypedMessage, callbackContext) =>
							{
								switch (untypedMessage.EMessage)
								{
									case EMessage.GauntletAction:
										var gauntletAction = untypedMessage as GauntletActionRewards_FeCl;
										if (XDebug.Verify(gauntletAction != null))
										{
											if (gauntletAction.Rewards != null && gauntletAction.Rewards.Count > 0)
											{
												// Rewards are applied as soon as the reply arrives,
												// before the rewards screen opens.
												ClientController.Instance.ApplyRewards(gauntletAction.Rewards,
														MatchType.Gauntlet, true);
											}

											showRewards("No Rewards", gauntletAction.Rewards, () =>
											{
												RewardsController.Instance.Hide();

												// Reset and the cleared GauntletInProgress flag come
												// before UpdateState, so the panel redraws in the
												// state with no run in progress.
												gs.Reset("collect rewards");
												ClientController.Instance.SetPlayerDataFlag(PlayerDataStatusFlags.GauntletInProgress, false);
												UpdateState();
											});
											return;
										}
										break;
								}
								XDebug.Verify(false, "Unexpected response");
							});
							ClientController.Instance.Send(new GauntletAction_ClFe(handlerId, GauntletState.EAction.CollectReward, 0));
						}
					}
					else
					{
						Interactable = true;
					}
				});
		}

		private void showRewards(string noRewardsText, Rewards rewards, Action onRewardsComplete)
		{
			RewardsController.InstantiateAndShow("No Rewards", rewards, onRewardsComplete);
		}

		/// <summary>
		/// The deck is built from the draft state only the first time, with the player's favourite
		/// card back; after that the stored deck is edited. MainMenu2 is pushed so the editor can
		/// return here.
		/// </summary>
		private void edit()
		{
			var gs = ClientController.Instance.GauntletState;
			if (XDebug.Verify(gs != null && (gs.DraftState != null || gs.Deck != null)))
			{
				if (gs.Deck == null)
				{
					gs.Deck = gs.DraftState.ConstructDeck();
					gs.Deck.Cardback = ClientController.Instance.FavoriteCardback;
				}
				ClientController.Instance.PushScene("MainMenu2", "Gauntlet");
				ClientController.Instance.ShowEditor(
						new EditorSettings("Title_GauntletEdit", gs.Relics, gs.Collection, gs.Deck, EditorFlags,
								(uint)gs.MinDeckSize, ui => editDone(ui)));
			}
		}

		/// <summary>
		/// Callback given to LoadDraft; it does the same lazy deck build as edit and opens the
		/// editor only when a draft UI is passed.
		/// </summary>
		private void draftDone(Draft draftUi)
		{
			var gs = ClientController.Instance.GauntletState;
			if (XDebug.Verify(gs != null && (gs.DraftState != null || gs.Deck != null)))
			{
				if (gs.Deck == null)
				{
					gs.Deck = gs.DraftState.ConstructDeck();
					gs.Deck.Cardback = ClientController.Instance.FavoriteCardback;
				}

				if (XDebug.Verify(draftUi != null))
				{
					ClientController.Instance.PushScene("MainMenu2", "Gauntlet");
					ClientController.Instance.ShowEditor(new EditorSettings("Title_GauntletEdit", gs.Relics,
							gs.Collection, gs.Deck, EditorFlags, (uint)gs.MinDeckSize, ui => editDone(ui)));
				}
			}
		}

		/// <summary>
		/// An invalid deck shows the minimum size and leaves the player in the editor. A valid deck
		/// is sent, and only a confirmed send returns to the gauntlet scene.
		/// </summary>
		private static void editDone(DeckEditorUi editorUi)
		{
			var gs = ClientController.Instance.GauntletState;
			if (!XDebug.Verify(gs != null && gs.Deck != null))
				return;

			if (!gs.IsDeckValid)
			{
				GameDialog.Show(Localization.GetFormatted("InvalidDraftDeck", gs.MinDeckSize), Localization.Get("OK"), null);
				return;
			}

			SendDeck(success =>
			{
				if (success)
				{
					if (editorUi != null)
					{
						ClientController.Instance.PushScene("MainMenu2", "Gauntlet");
						ClientController.Instance.LoadLastScene();
					}
				}
			});
		}

		/// <summary>
		/// The overload with no arguments, passed to node activation. A finished draft goes to the
		/// editor; otherwise the draft scene loads with draftPick and draftDone as callbacks.
		/// </summary>
		private void draft()
		{
			if (!XDebug.Verify(ClientController.Instance.HasGauntletState))
				return;
			var gs = ClientController.Instance.GauntletState;
			if (!XDebug.Verify(gs.DraftState != null))
				return;

			if (gs.DraftState.Done)
				edit();
			else
				ClientController.Instance.LoadDraft(gs.DraftState, "Gauntlet", null, "Title_GauntletDraft", draftPick,
						draftDone);
		}

		/// <summary>
		/// In stand-alone mode the game is saved locally after each pick.
		/// </summary>
		private static void draftPick()
		{
			if (ClientController.Instance.IsStandAlone)
			{
				var gs = ClientController.Instance.GauntletState;
				ClientController.Instance.SaveLocal(false, true);
				return;
			}

			XDebug.LogError("NYI");
		}

		/// <summary>
		/// On a failed start nothing happens, so the buttons stay locked until the panel is shown
		/// again.
		/// </summary>
		private void draft(bool success)
		{
			if (success)
			{
				GauntletNode node = getNode(0);
				if (XDebug.Verify(node != null))
				{
					StagesScrollList.Interactable = false;
					node.Activate(draft);
				}
			}
		}

		/// <summary>
		/// Returns null when the list is missing; a wrong item type also yields null through the as
		/// cast.
		/// </summary>
		private GauntletNode getNode(int index)
		{
			return XDebug.Verify(StagesScrollList != null) ? StagesScrollList.GetItem(index) as GauntletNode : null;
		}
	}
}
