/*
 * Drives the main-menu profile strip: it shows the player's name, portrait, level, experience bar,
 * slot counts, rank and equipped deck from the ClientController singleton, and routes its row of
 * menu buttons to MainMenu2. Start installs the click handlers and then starts lateStart, which
 * waits one fixed update, registers the server message and property handlers and calls Refresh;
 * OnDestroy unregisters the same set through cleanupHandlers. Refresh is the main redraw and hands
 * off to updateRanking, refreshEquippedDeck and UpdateCues. Show, Hide and OnMoveEnd share the
 * hiding flag, so the object is deactivated once a slide out ends.
 */
using System;
using System.Collections;
using BrisaTec;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
	public class PlayerProfilePanel : XPanel
	{
		public RectTransform Background;

		public RectTransform SafeArea;

		public XButton Portrait;

		public Text Name;

		public Text Level;

		public Text Experience;

		public XPanel ExperienceFrame;

		/// <summary>
		/// The bar's width is set in Refresh to the frame width minus twice the bar's anchored x.
		/// This assumes the inset on the right matches the inset on the left.
		/// </summary>
		public XPanel ExperienceBar;

		public Text RelicSlots;

		public Text ArtifactSlots;

		public XPanel RankPanel;

		public Text Rank;

		public XPanel RankPointsPanel;

		public Text RankPoints;

		public XPanel RankPointsBar;

		public XButton Deck;

		public Text DeckName;

		public RectTransform OutTarget;

		/// <summary>
		/// Hide slides the panel from InTarget to OutTarget and Show slides it back. Only their
		/// anchoredPosition values are read.
		/// </summary>
		public RectTransform InTarget;

		public Material LegalDeckArtMaterial;

		/// <summary>
		/// These are template materials. DeckArt gets a fresh copy of one of them on each deck
		/// refresh, while DeckButton receives the template itself.
		/// </summary>
		public Material InvalidDeckArtMaterial;

		public Color LegalDeckNameColor;

		public Color InvalidDeckNameColor;

		public Animator MainMenuAnimator;

		public RawImage PortraitArt;

		public RawImage DeckArt;

		public MainMenuProxyButton PortraitButton;

		public MainMenuProxyButton DeckButton;

		public MainMenuProxyButton CollectionButton;

		/// <summary>
		/// Unlike the other menu buttons, Play shows its selected state through the animator bool
		/// "Active" and not through SetButtonForceSelected. The paging methods read that bool back.
		/// </summary>
		public ProxyButton PlayButton;

		public MainMenuProxyButton StoreButton;

		public MainMenuProxyButton MissionsButton;

		public MainMenuProxyButton SocialButton;

		/// <summary>
		/// Set by Hide, cleared by Show and read by OnMoveEnd. Because it starts false, Show does
		/// nothing until Hide has run at least once.
		/// </summary>
		private bool hiding;

		/// <summary>
		/// When null, Refresh shows ClientController.PlayerName.
		/// </summary>
		private string overrideName;

		/// <summary>
		/// This material copy belongs to the panel. It is destroyed before it is replaced and again
		/// in OnDestroy, so the panel holds at most one copy at a time.
		/// </summary>
		private Material deckArtMaterialInstance;

		/// <summary>
		/// Looked up under DeckButton in Awake. It stays null if DeckButton is missing, and
		/// refreshEquippedDeck checks it before use.
		/// </summary>
		public Image DeckTagIcon { get; private set; }

		/// <summary>
		/// The lookup runs in Awake, so DeckTagIcon is ready before lateStart's first Refresh
		/// reaches refreshEquippedDeck.
		/// </summary>
		protected override void Awake()
		{
			base.Awake();
			if (XDebug.Verify(DeckButton != null, default(ParamGuard), "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\WorldUi\\PlayerProfilePanel.cs", 67)) {
				DeckTagIcon = DeckButton.FindAnchorChild<Image>("TagIcon");
			}
		}

		protected override void OnDestroy()
		{
			// Handlers are removed before the base teardown, and the owned deck-art material copy
			// is released.
			this.cleanupHandlers();
			GameObjectUtil.SafeDestroyMaterial(ref this.deckArtMaterialInstance);
			base.OnDestroy();
		}

		/// <summary>
		/// The portrait and deck click actions are always attempted. The seven proxy-button
		/// handlers are wired only when a MainMenu2 instance exists, and each one calls
		/// MainMenu2.Instance when clicked.
		/// </summary>
		protected override void Start()
		{
			base.Start();
			if (XDebug.Verify(this.Portrait != null, default(ParamGuard), "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\WorldUi\\PlayerProfilePanel.cs", 85)) {
				this.Portrait.SetClickAction(new UnityAction(this.onClickPortrait));
			}
			if (XDebug.Verify(this.Deck != null, default(ParamGuard), "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\WorldUi\\PlayerProfilePanel.cs", 89)) {
				this.Deck.SetClickAction(new UnityAction(this.onClickDeck));
			}
			if (XDebug.Verify(SceneSingleton<MainMenu2>.IsInstantiated, default(ParamGuard), "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\WorldUi\\PlayerProfilePanel.cs", 94)) {
				ProxyButton.VerifySetButtonClickHandler(this.PortraitButton, delegate {
					SceneSingleton<MainMenu2>.Instance.ProfileClick();
				});
				ProxyButton.VerifySetButtonClickHandler(this.DeckButton, delegate {
					SceneSingleton<MainMenu2>.Instance.DeckClick();
				});
				ProxyButton.VerifySetButtonClickHandler(this.CollectionButton, delegate {
					SceneSingleton<MainMenu2>.Instance.CollectionMenuClick();
				});
				ProxyButton.VerifySetButtonClickHandler(this.PlayButton, delegate {
					SceneSingleton<MainMenu2>.Instance.PlayMenuClick();
				});
				ProxyButton.VerifySetButtonClickHandler(this.StoreButton, delegate {
					SceneSingleton<MainMenu2>.Instance.StoreMenuClick();
				});
				ProxyButton.VerifySetButtonClickHandler(this.MissionsButton, delegate {
					SceneSingleton<MainMenu2>.Instance.QuestsMenuClick();
				});
				ProxyButton.VerifySetButtonClickHandler(this.SocialButton, delegate {
					SceneSingleton<MainMenu2>.Instance.CommunityMenuClick();
				});
			}
			base.StartCoroutine(this.lateStart());
		}

		/// <summary>
		/// Finds the selected button from the ClientController panel stack. The checks run in a
		/// fixed order and the first match wins, so at most one flag is true. For example, if both
		/// DeckSelect and Store are on the stack, only Deck is selected. DailyMissions and
		/// Achievements both select Missions. If nothing matches, every button is cleared.
		/// </summary>
		public void RefreshMenuButtons()
		{
			bool profileSelected = false;
			bool deckSelected = false;
			bool collectionSelected = false;
			bool playSelected = false;
			bool storeSelected = false;
			bool missionsSelected = false;
			bool socialSelected = false;
			if (GlobalSingleton<ClientController>.Instance.PanelStack.Contains(EPanel.PlayerProfileMenu)) {
				profileSelected = true;
			} else if (GlobalSingleton<ClientController>.Instance.PanelStack.Contains(EPanel.DeckSelect)) {
				deckSelected = true;
			} else if (GlobalSingleton<ClientController>.Instance.PanelStack.Contains(EPanel.CollectionMenu)) {
				collectionSelected = true;
			} else if (GlobalSingleton<ClientController>.Instance.PanelStack.Contains(EPanel.PlayMenu)) {
				playSelected = true;
			} else if (GlobalSingleton<ClientController>.Instance.PanelStack.Contains(EPanel.Store)) {
				storeSelected = true;
			} else if (GlobalSingleton<ClientController>.Instance.PanelStack.Contains(EPanel.DailyMissions) || GlobalSingleton<ClientController>.Instance.PanelStack.Contains(EPanel.Achievements)) {
				missionsSelected = true;
			} else if (GlobalSingleton<ClientController>.Instance.PanelStack.Contains(EPanel.Community)) {
				socialSelected = true;
			}
			this.PortraitButton.SetButtonForceSelected(profileSelected);
			this.DeckButton.SetButtonForceSelected(deckSelected);
			this.CollectionButton.SetButtonForceSelected(collectionSelected);
			// Play's animator is written only while its object is active and enabled.
			if (this.PlayButton.Instance.isActiveAndEnabled) {
				this.PlayButton.Instance.animator.SetBool(PlayerProfilePanel.AnimatorBoolActive, playSelected);
			}
			this.StoreButton.SetButtonForceSelected(storeSelected);
			this.MissionsButton.SetButtonForceSelected(missionsSelected);
			this.SocialButton.SetButtonForceSelected(socialSelected);
			// Cues are refreshed together with the selection state.
			this.UpdateCues();
		}

		/// <summary>
		/// Mirrors the six registrations in lateStart, passing freshly built delegates for the same
		/// methods. It is skipped when ClientController is no longer instantiated.
		/// </summary>
		private void cleanupHandlers()
		{
			if (GlobalSingleton<ClientController>.IsInstantiated) {
				GlobalSingleton<ClientController>.Instance.UnregisterPropertyChangeHandler(Property.Experience, new PropertyChangeResponseTable.MessageHandler<int>(this.onExperienceChanged));
				GlobalSingleton<ClientController>.Instance.MessageHandler.Unregister(EMessage.SetEquippedDeck, new MessageResponseTable.MessageHandler(this.onEquippedDeck));
				GlobalSingleton<ClientController>.Instance.MessageHandler.Unregister(EMessage.GuestAccountRegisterPending, new MessageResponseTable.MessageHandler(this.onGuestAccountRegisterPending));
				GlobalSingleton<ClientController>.Instance.MessageHandler.Unregister(EMessage.JoinRanked, new MessageResponseTable.MessageHandler(this.onJoinLeague));
				GlobalSingleton<ClientController>.Instance.MessageHandler.Unregister(EMessage.GetPlayerData, new MessageResponseTable.MessageHandler(this.onGetPlayerData));
				GlobalSingleton<ClientController>.Instance.UnregisterPropertyChangeHandler(Property.RP, new PropertyChangeResponseTable.MessageHandler<int>(this.onRPChanged));
			}
		}

		/// <summary>
		/// Same action as PortraitButton's proxy handler, but it checks that MainMenu2 exists at
		/// click time.
		/// </summary>
		private void onClickPortrait()
		{
			if (SceneSingleton<MainMenu2>.IsInstantiated) {
				SceneSingleton<MainMenu2>.Instance.ProfileClick();
			}
		}

		private void onClickDeck()
		{
			if (SceneSingleton<MainMenu2>.IsInstantiated) {
				SceneSingleton<MainMenu2>.Instance.DeckClick();
			}
		}

		private IEnumerator lateStart()
		{
			// Registration and the first Refresh happen only after this wait, so none of these
			// handlers is active during Start itself.
			yield return TempObject.WaitForFixedUpdate;
			GlobalSingleton<ClientController>.Instance.RegisterPropertyChangeHandler(Property.Experience, new PropertyChangeResponseTable.MessageHandler<int>(this.onExperienceChanged));
			GlobalSingleton<ClientController>.Instance.MessageHandler.Register(EMessage.SetEquippedDeck, new MessageResponseTable.MessageHandler(this.onEquippedDeck));
			GlobalSingleton<ClientController>.Instance.MessageHandler.Register(EMessage.GuestAccountRegisterPending, new MessageResponseTable.MessageHandler(this.onGuestAccountRegisterPending));
			GlobalSingleton<ClientController>.Instance.MessageHandler.Register(EMessage.JoinRanked, new MessageResponseTable.MessageHandler(this.onJoinLeague));
			GlobalSingleton<ClientController>.Instance.MessageHandler.Register(EMessage.GetPlayerData, new MessageResponseTable.MessageHandler(this.onGetPlayerData));
			GlobalSingleton<ClientController>.Instance.RegisterPropertyChangeHandler(Property.RP, new PropertyChangeResponseTable.MessageHandler<int>(this.onRPChanged));
			this.Refresh();
			yield break;
		}

		/// <summary>
		/// The message contents are not read. The whole panel is redrawn from ClientController, but
		/// only while this panel exists in the scene and is active and enabled.
		/// </summary>
		private void onGetPlayerData(NetMessage untypedMessage)
		{
			if (this.ExistsInScene<PlayerProfilePanel>() && base.isActiveAndEnabled) {
				this.Refresh();
			}
		}

		/// <summary>
		/// Only the message type is checked. The deck shown comes from
		/// ClientController.EquippedDigest.
		/// </summary>
		private void onEquippedDeck(NetMessage untypedMessage)
		{
			if (XDebug.Verify(untypedMessage is SetEquippedDeckMessage, default(ParamGuard), "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\WorldUi\\PlayerProfilePanel.cs", 224)) {
				this.refreshEquippedDeck();
			}
		}

		private void onGuestAccountRegisterPending(NetMessage untypedMessage)
		{
			if (XDebug.Verify(untypedMessage is GuestAccountRegisterPendingMessage, default(ParamGuard), "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\WorldUi\\PlayerProfilePanel.cs", 234)) {
				this.Refresh();
			}
		}

		/// <summary>
		/// Messages of another type, and joins whose League is DBID.Invalid, leave the rank display
		/// unchanged.
		/// </summary>
		private void onJoinLeague(NetMessage untypedMessage)
		{
			JoinLeague_FeCl joinMessage = untypedMessage as JoinLeague_FeCl;
			if (joinMessage != null && joinMessage.League != DBID.Invalid) {
				this.updateRanking();
			}
		}

		/// <summary>
		/// A rank-point change redraws only the rank widgets, not the full profile.
		/// </summary>
		private void onRPChanged(Property property, int value)
		{
			this.updateRanking();
		}

		private void onMmrChanged(Property property, int value)
		{
		}

		/// <summary>
		/// Stores a name and portrait to show in place of the player's own. Passing a null name and
		/// GUID.Invalid returns both to the ClientController values at this Refresh. The portrait
		/// button is made non-interactable when IsMob is true.
		/// </summary>
		public void SetOverride(string name, GUID portrait)
		{
			this.overrideName = name;
			this.overridePortrait = portrait;
			if (XDebug.Verify(this.Portrait != null, default(ParamGuard), "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\WorldUi\\PlayerProfilePanel.cs", 266)) {
				this.Portrait.Interactable = !GlobalSingleton<ClientController>.Instance.IsMob;
			}
			this.Refresh();
		}

		/// <summary>
		/// The value argument is ignored, and both texts are read again from ClientController. Only
		/// these two texts change here; the progress bar and slot counts are recomputed only by
		/// Refresh.
		/// </summary>
		private void onExperienceChanged(Property property, int value)
		{
			if (XDebug.Verify(this.Experience != null, default(ParamGuard), "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\WorldUi\\PlayerProfilePanel.cs", 277)) {
				this.Experience.text = string.Format("{0:n0}", GlobalSingleton<ClientController>.Instance.Experience);
			}
			if (XDebug.Verify(this.Level != null, default(ParamGuard), "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\WorldUi\\PlayerProfilePanel.cs", 281)) {
				this.Level.text = GlobalSingleton<ClientController>.Instance.PlayerLevel.ToString();
			}
		}

		/// <summary>
		/// Button interactability is set before the player-data check, so the buttons update even
		/// while nothing else can be drawn.
		/// </summary>
		public void Refresh()
		{
			ProxyButton.VerifySetButtonInteractable(this.CollectionButton, SceneSingleton<MainMenu2>.Instance.CollectionMenuValidateEnabled());
			ProxyButton.VerifySetButtonInteractable(this.PlayButton, GlobalSingleton<ClientController>.Instance.HasPlayerData);
			ProxyButton.VerifySetButtonInteractable(this.MissionsButton, SceneSingleton<MainMenu2>.Instance.QuestsMenuValidateEnabled());
			ProxyButton.VerifySetButtonInteractable(this.StoreButton, MainMenu2.StoreMenuValidateEnabled());
			if (!GlobalSingleton<ClientController>.Instance.HasPlayerData) {
				return;
			}
			int playerLevel = GlobalSingleton<ClientController>.Instance.PlayerLevel;
			int experience = GlobalSingleton<ClientController>.Instance.Experience;
			int relicSlots = 0;
			int artifactSlots = 0;
			PlayerLevelData playerLevelData = MTSingleton<WorldDatabase>.Instance.GetPlayerLevelData(playerLevel);
			if (playerLevelData != null) {
				relicSlots = playerLevelData.RelicSlots;
				artifactSlots = playerLevelData.ArtifactSlots;
			}
			// Progress stays 0, giving an empty bar, when IsMob is true or the player is at
			// MaxPlayerLevel.
			float progress = 0f;
			if (!GlobalSingleton<ClientController>.Instance.IsMob && playerLevel < MTSingleton<WorldDatabase>.Instance.MaxPlayerLevel) {
				PlayerLevelData nextLevelData = MTSingleton<WorldDatabase>.Instance.GetPlayerLevelData(playerLevel + 1);
				bool hasNextLevel = nextLevelData != null;
				ParamGuard levelGuard = default(ParamGuard);
				if (XDebug.Verify(hasNextLevel, levelGuard, "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\WorldUi\\PlayerProfilePanel.cs", 316)) {
					// Progress is measured within the current level. For example, if this level
					// starts at 1000, the next at 2000, and experience is 1500, then gained is
					// 500, needed is 1000 and progress is 0.5. The clamp keeps out-of-range
					// experience within 0 to 1.
					int gained = experience - playerLevelData.Experience;
					int needed = nextLevelData.Experience - playerLevelData.Experience;
					progress = XMath.Clamp((float)gained / (float)needed, 0f, 1f);
				}
			}
			// An override portrait wins unless it is GUID.Invalid.
			GUID portraitGuid = (this.overridePortrait != GUID.Invalid) ? this.overridePortrait : GlobalSingleton<ClientController>.Instance.Portrait;
			MainMenu2.InitializePortrait(this.PortraitArt, portraitGuid, this.PortraitAspectRatio);
			bool hasPortraitButton = this.PortraitButton != null;
			ParamGuard guard = default(ParamGuard);
			if (XDebug.Verify(hasPortraitButton, guard, "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\WorldUi\\PlayerProfilePanel.cs", 325)) {
				this.PortraitButton.SetArtMaterial(null, portraitGuid, this.PortraitAspectRatio);
			}
			bool hasName = this.Name != null;
			guard = default(ParamGuard);
			if (XDebug.Verify(hasName, guard, "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\WorldUi\\PlayerProfilePanel.cs", 329)) {
				this.Name.text = ((this.overrideName != null) ? this.overrideName : GlobalSingleton<ClientController>.Instance.PlayerName);
			}
			bool hasLevel = this.Level != null;
			guard = default(ParamGuard);
			if (XDebug.Verify(hasLevel, guard, "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\WorldUi\\PlayerProfilePanel.cs", 333)) {
				this.Level.text = playerLevel.ToString();
			}
			bool hasExperience = this.Experience != null;
			guard = default(ParamGuard);
			if (XDebug.Verify(hasExperience, guard, "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\WorldUi\\PlayerProfilePanel.cs", 337)) {
				this.Experience.text = string.Format(string.Format("{0:n0}", experience), Array.Empty<object>());
			}
			bool hasExperienceBar = this.ExperienceBar != null && this.ExperienceFrame != null;
			guard = default(ParamGuard);
			if (XDebug.Verify(hasExperienceBar, guard, "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\WorldUi\\PlayerProfilePanel.cs", 341)) {
				// Example: a bar anchored at x 4 inside a 200-wide frame gives an inset of 8 and a
				// barSpace of 192. At progress 0.5 the width becomes 96.
				float inset = this.ExperienceBar.AnchoredPosition.x * 2f;
				float barSpace = this.ExperienceFrame.Width - inset;
				// If barSpace is zero or negative, the bar keeps its previous width.
				bool hasBarSpace = barSpace > 0f;
				guard = default(ParamGuard);
				if (XDebug.Verify(hasBarSpace, guard, "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\WorldUi\\PlayerProfilePanel.cs", 345)) {
					this.ExperienceBar.Width = XMath.Round(progress * barSpace, 1f);
				}
			}
			this.updateRanking();
			bool hasRelicSlots = this.RelicSlots != null;
			guard = default(ParamGuard);
			if (XDebug.Verify(hasRelicSlots, guard, "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\WorldUi\\PlayerProfilePanel.cs", 351)) {
				this.RelicSlots.text = relicSlots.ToString();
			}
			bool hasArtifactSlots = this.ArtifactSlots != null;
			guard = default(ParamGuard);
			if (XDebug.Verify(hasArtifactSlots, guard, "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\WorldUi\\PlayerProfilePanel.cs", 355)) {
				this.ArtifactSlots.text = artifactSlots.ToString();
			}
			this.refreshEquippedDeck();
			this.UpdateCues();
			// Open buffet panels are redrawn so they match the new player data. Panels that are
			// missing or hidden are skipped.
			if (XBandPanel<PlayBuffetPanel>.IsInstantiated && XBandPanel<PlayBuffetPanel>.Instance.PanelShown) {
				XBandPanel<PlayBuffetPanel>.Instance.Refresh();
			}
			if (XBandPanel<CollectionBuffetPanel>.IsInstantiated && XBandPanel<CollectionBuffetPanel>.Instance.PanelShown) {
				XBandPanel<CollectionBuffetPanel>.Instance.Refresh();
			}
		}

		/// <summary>
		/// Runs only when the verify on the rank widgets passes and a Ranking exists. The season
		/// index falls back to -1 when there is no season database or current season.
		/// </summary>
		private void updateRanking()
		{
			Ranking ranking = GlobalSingleton<ClientController>.Instance.Ranking;
			if (XDebug.Verify(this.RankPanel != null && this.RankPointsPanel != null && this.Rank != null && this.RankPoints != null && this.RankPointsBar != null, default(ParamGuard), "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\WorldUi\\PlayerProfilePanel.cs", 376) && ranking != null) {
				int seasonIndex = MTSingleton<WorldDatabase>.Instance.seasondb?.GetCurrent()?.Index ?? -1;
				// Rank panels are shown only when ranked mode is unlocked and the player has a
				// ranking for the season. The texts below are still written while the panels are
				// hidden.
				bool showRank = GlobalSingleton<ClientController>.Instance.RankedModeUnlocked && ranking.HasRanking(seasonIndex);
				this.RankPanel.gameObject.SetActive(showRank);
				this.RankPointsPanel.gameObject.SetActive(showRank);
				this.Rank.text = ranking.GetRankCode(seasonIndex);
				RankTier rankTier = ranking.GetRankTier(seasonIndex);
				this.Rank.color = Ranking.GetRankColor(rankTier);
				this.RankPoints.text = Ranking.GetRankPointsShort(ranking, seasonIndex);
			}
		}

		/// <summary>
		/// Without an equipped digest, the name is empty, the deck counts as not legal (invalid
		/// colour and material), and the art falls back to NewDeckArt. IsMob forces legal styling.
		/// A phantom deck is styled as not legal even when IsStandardLegal is true.
		/// </summary>
		private void refreshEquippedDeck()
		{
			string name = "";
			bool isStandardLegal = false;
			GUID artGuid = GUID.Invalid;
			DeckDigest equippedDigest = GlobalSingleton<ClientController>.Instance.EquippedDigest;
			if (equippedDigest != null) {
				isStandardLegal = (GlobalSingleton<ClientController>.Instance.IsMob || (equippedDigest.IsStandardLegal && !equippedDigest.IsPhantom));
				name = equippedDigest.Name;
				artGuid = equippedDigest.Art;
			}
			// A digest with no art also falls back to the default deck art.
			if (artGuid == GUID.Invalid) {
				artGuid = Globals.NewDeckArt;
			}
			bool hasDeckName = this.DeckName != null;
			ParamGuard guard = default(ParamGuard);
			if (XDebug.Verify(hasDeckName, guard, "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\WorldUi\\PlayerProfilePanel.cs", 409)) {
				// The null-coalesce covers a digest whose Name is null.
				this.DeckName.text = (name ?? "");
				this.DeckName.color = (isStandardLegal ? this.LegalDeckNameColor : this.InvalidDeckNameColor);
			}
			bool hasTagIcon = this.DeckTagIcon != null;
			guard = default(ParamGuard);
			if (XDebug.Verify(hasTagIcon, guard, "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\WorldUi\\PlayerProfilePanel.cs", 415)) {
				this.DeckTagIcon.SetGameObjectActive(equippedDigest != null && equippedDigest.IsFeatured);
			}
			bool hasDeckArt = this.DeckArt != null;
			guard = default(ParamGuard);
			if (XDebug.Verify(hasDeckArt, guard, "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\WorldUi\\PlayerProfilePanel.cs", 420)) {
				// If no texture loads, DeckArt keeps its previous texture and material.
				Texture2D texture = CardUtil.LoadTexture(artGuid, ArtTextureQuality.Default);
				bool hasTexture = texture != null;
				guard = default(ParamGuard);
				if (XDebug.Verify(hasTexture, guard, "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\WorldUi\\PlayerProfilePanel.cs", 423)) {
					this.DeckArt.texture = texture;
					// The old copy is destroyed before a new one is made. Offset and scale are
					// then set on the copy, not on the template material fields.
					GameObjectUtil.SafeDestroyMaterial(ref this.deckArtMaterialInstance);
					this.deckArtMaterialInstance = UnityEngine.Object.Instantiate<Material>(isStandardLegal ? this.LegalDeckArtMaterial : this.InvalidDeckArtMaterial);
					ArtDatabase.Instance.SetMaterialOffsetScale(this.deckArtMaterialInstance, texture, artGuid, GlobalSingleton<GameDatabase>.Instance.uiData.DeckArtAspectRatio);
					this.DeckArt.material = this.deckArtMaterialInstance;
					this.DeckArt.color = Color.white;
				}
			}
			bool hasDeckButton = this.DeckButton != null;
			guard = default(ParamGuard);
			if (XDebug.Verify(hasDeckButton, guard, "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\WorldUi\\PlayerProfilePanel.cs", 434)) {
				// DeckButton gets the template material and the same art and aspect ratio
				// directly, not the panel's copy.
				this.DeckButton.SetHighlightArtTexture(artGuid, GlobalSingleton<GameDatabase>.Instance.uiData.DeckArtAspectRatio);
				this.DeckButton.SetArtMaterial(isStandardLegal ? this.LegalDeckArtMaterial : this.InvalidDeckArtMaterial, artGuid, GlobalSingleton<GameDatabase>.Instance.uiData.DeckArtAspectRatio);
				this.DeckButton.Text = name;
			}
		}

		/// <summary>
		/// Play has no cue. Each of the other six buttons takes its cue state from the matching
		/// MainMenu2 query.
		/// </summary>
		public void UpdateCues()
		{
			this.PortraitButton.SetCueEnabled(SceneSingleton<MainMenu2>.Instance.ProfileHasCue());
			this.DeckButton.SetCueEnabled(SceneSingleton<MainMenu2>.Instance.DecksHasCue());
			this.CollectionButton.SetCueEnabled(SceneSingleton<MainMenu2>.Instance.CollectionsHasCue());
			this.StoreButton.SetCueEnabled(SceneSingleton<MainMenu2>.Instance.StoreHasCue());
			this.MissionsButton.SetCueEnabled(SceneSingleton<MainMenu2>.Instance.QuestsHasCue());
			this.SocialButton.SetCueEnabled(SceneSingleton<MainMenu2>.Instance.SocialHasChallengeCue());
		}

		/// <summary>
		/// In immediate mode the panel jumps straight to target. Otherwise MoveTo animates from
		/// origin to target over time, and OnMoveEnd then acts on the hiding flag.
		/// </summary>
		private void slideInOut(bool immediate, RectTransform target, RectTransform origin, float time)
		{
			if (XDebug.Verify(target != null && origin != null, default(ParamGuard), "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\WorldUi\\PlayerProfilePanel.cs", 498)) {
				if (immediate) {
					base.AnchoredPosition = target.anchoredPosition;
					return;
				}
				base.MoveTo(target.anchoredPosition, origin.anchoredPosition, time);
			}
		}

		public override void Hide(bool immediate = false)
		{
			// Repeat Hide calls are ignored until Show clears the flag. The MainMenu modal state
			// held by this panel is cleared when the hide starts.
			if (!this.hiding) {
				this.hiding = true;
				ModalStates.Instance.Clear(ModalState.MainMenu, this);
				this.slideInOut(immediate, this.OutTarget, this.InTarget, this.MoveTime);
			}
		}

		public override void Show(bool immediate = false)
		{
			// Show does nothing unless the panel was hidden and player data is loaded. The object
			// is reactivated before sliding, because a finished slide out deactivates it.
			if (!this.hiding) {
				return;
			}
			if (!GlobalSingleton<ClientController>.Instance.HasPlayerData) {
				return;
			}
			this.hiding = false;
			base.gameObject.SetActive(true);
			this.slideInOut(immediate, this.InTarget, this.OutTarget, this.MoveTime);
		}

		/// <summary>
		/// Buttons cycle in the order Portrait, Deck, Collection, Play, Store, Missions, Social.
		/// Paging left clicks the previous button, and Portrait wraps round to Social. If nothing
		/// is selected, Play is clicked.
		/// </summary>
		private void onPageLeft()
		{
			if (this.PortraitButton.IsForceSelected) {
				this.SocialButton.Instance.Click();
				return;
			}
			if (this.DeckButton.IsForceSelected) {
				this.PortraitButton.Instance.Click();
				return;
			}
			if (this.CollectionButton.IsForceSelected) {
				this.DeckButton.Instance.Click();
				return;
			}
			if (this.PlayButton.Instance.animator.GetBool(PlayerProfilePanel.AnimatorBoolActive)) {
				this.CollectionButton.Instance.Click();
				return;
			}
			if (this.StoreButton.IsForceSelected) {
				this.PlayButton.Instance.Click();
				return;
			}
			if (this.MissionsButton.IsForceSelected) {
				this.StoreButton.Instance.Click();
				return;
			}
			if (this.SocialButton.IsForceSelected) {
				this.MissionsButton.Instance.Click();
				return;
			}
			this.PlayButton.Instance.Click();
		}

		/// <summary>
		/// Paging right clicks the next button in the same cycle, and Social wraps round to
		/// Portrait. If nothing is selected, Play is clicked.
		/// </summary>
		private void onPageRight()
		{
			if (this.PortraitButton.IsForceSelected) {
				this.DeckButton.Instance.Click();
				return;
			}
			if (this.DeckButton.IsForceSelected) {
				this.CollectionButton.Instance.Click();
				return;
			}
			if (this.CollectionButton.IsForceSelected) {
				this.PlayButton.Instance.Click();
				return;
			}
			if (this.PlayButton.Instance.animator.GetBool(PlayerProfilePanel.AnimatorBoolActive)) {
				this.StoreButton.Instance.Click();
				return;
			}
			if (this.StoreButton.IsForceSelected) {
				this.MissionsButton.Instance.Click();
				return;
			}
			if (this.MissionsButton.IsForceSelected) {
				this.SocialButton.Instance.Click();
				return;
			}
			if (this.SocialButton.IsForceSelected) {
				this.PortraitButton.Instance.Click();
				return;
			}
			this.PlayButton.Instance.Click();
		}

		/// <summary>
		/// After a slide out the object is deactivated. After a slide in the main menu animator
		/// gets its "Boop" trigger.
		/// </summary>
		public override void OnMoveEnd()
		{
			base.OnMoveEnd();
			if (this.hiding) {
				base.gameObject.SetActive(false);
				return;
			}
			if (XDebug.Verify(this.MainMenuAnimator != null, default(ParamGuard), "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\WorldUi\\PlayerProfilePanel.cs", 605)) {
				this.MainMenuAnimator.SetTrigger("Boop");
			}
		}

		/// <summary>
		/// Slide duration used for both Show and Hide.
		/// </summary>
		public float MoveTime = 0.4f;

		/// <summary>
		/// Passed to both portrait art calls in Refresh.
		/// </summary>
		public float PortraitAspectRatio = 1f;

		public float DefaultHeight = 38f;

		/// <summary>
		/// GUID.Invalid means no override, so Refresh uses ClientController.Portrait.
		/// </summary>
		private GUID overridePortrait = GUID.Invalid;

		/// <summary>
		/// Hashed once and shared by RefreshMenuButtons and both paging methods.
		/// </summary>
		private static readonly int AnimatorBoolActive = Animator.StringToHash("Active");
	}
}
