/*
 * Drives the main menu scene: it starts each login path (password, saved token, guest, and a
 * browser sign-in that polls the server), reacts to connection success, failure and reconnects,
 * and routes every panel change through a table of show and hide callbacks keyed by EPanel.
 * ShowPanel and PopPanel keep ClientController.Instance.PanelStack in step with what is visible,
 * and the topmost stack entry is the current panel. Showing a panel hides every other panel unless
 * it is declared a companion or a cohabitant of the one being shown. Nested CPanel classes wrap
 * CanvasGroups with alpha fades, a darken overlay and a shared focus stack. Start must run
 * initPanelBehaviors before anything is shown; logged-in network callbacks are set in onLogin and
 * cleared in OnDestroy or Disconnect.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using BrisaTec.Util;
using E = BrisaTec;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// Scene singleton that nested panels reach through SceneSingleton&lt;MainMenu2&gt;.Instance;
	/// they rely on this one instance to own focusedPanelStack and to run their fade coroutines and
	/// delayed calls.
	/// </summary>
	[System.Serializable]
	public class MainMenu2 : SceneSingleton<MainMenu2>
	{
		/// <summary>
		/// Default duration in seconds for panel fades and darken transitions; Hide's default
		/// argument and CLoginPanel.Hide both use it.
		/// </summary>
		private const float PanelFadeInTime = 0.25f;
		/// <summary>
		/// Alpha of the black darken overlay once it has fully faded in.
		/// </summary>
		private const float DarkenPanelAlpha = 0.95f;
		/// <summary>
		/// Seconds between steps of the animated trailing dots on the cancel modal text.
		/// </summary>
		private const float TextUpdateInterval = 0.25f;
		
		public RectTransform SafeArea;
		public Text VersionText;
		public EscapeMenu EscapeMenu;
		public Text MainMenuTooltip;
		public Text MainMenuTooltip2;
		public LoginWithGoogleClientTrusted LoginWithGoogleClientTrusted;
		public PlayerProfilePanel PlayerProfile;
		public SocialNotification SocialNotification { get; private set; }
		public QuickLaunchPanel QuickLaunchPanel;
		/// <summary>
		/// Parents for instantiated panels: LoadInPanelParent takes the modal and account panels,
		/// WelcomeLoadInPanelParent the welcome panel, and BandLoadInPanelParent every band panel.
		/// </summary>
		public Transform LoadInPanelParent;
		public Transform WelcomeLoadInPanelParent;
		public Transform BandLoadInPanelParent;
		/// <summary>
		/// Switched on by refreshBandPanelContainer exactly when the current panel is in
		/// BandPanels, so band panels appear inside a container that animates in and out.
		/// </summary>
		public LerpToggleCanvasGroup BandPanelContainer;
		public WelcomePanel WelcomePanelPrefab;
		public PlayBuffetPanel PlayBuffetPanelPrefab;
		public CollectionBuffetPanel CollectionBuffetPanelPrefab;
		public StoryPanel StoryPanelPrefab;
		public BrawlPanel BrawlPanelPrefab;
		public PuzzlePanel PuzzlePanelPrefab;
		public Casual1v1Panel Casual1v1PanelPrefab;
		public Casual2v2Panel Casual2v2PanelPrefab;
		public GauntletPanel GauntletPanelPrefab;
		public ArenaPanel ArenaPanelPrefab;
		public TournamentSchedulePanel TourneySchedulePanelPrefab;
		public PortraitSelectionUi PortraitSelectionUiPrefab;
		public PlayerProfileDetailsPanel PlayerProfileDetailsPanelPrefab;
		public DeckManager DeckManagerPrefab;
		public DailyMissionsBandPanel DailyMissionsBandPanelPrefab;
		public AchievementBandPanel AchievementBandPanelPrefab;
		public StoreBandPanel StoreBandPanelPrefab;
		public RankedPanel RankedPanelPrefab;
		public CommunityBandPanel CommunityPanelPrefab;
		public PathsPowersBandPanel PathsPowersPanelPrefab;
		/// <summary>
		/// Tooltip2 colors picked by the MenuValidate methods: default when the entry is usable,
		/// invalid when level, login or deck blocks it, and disabled when the server has turned the
		/// match type off.
		/// </summary>
		public Color MainMenuTooltip2DefaultColor = new Color32(181, 185, 160, 255);
		public Color MainMenuTooltip2InvalidColor = Color.red;
		public Color MainMenuTooltip2DisabledColor = Color.gray;
		public Credits CreditsPanel;
		public GuestAccountRegisterPendingButton GuestAccountRegisterPendingButtonPrefab;
		/// <summary>
		/// Created elsewhere from the prefab above; ChangeEmail success and registration changes
		/// refresh it, and OnGuestAccountRegistrationStatusChanged destroys it once the account is
		/// no longer a guest.
		/// </summary>
		private GuestAccountRegisterPendingButton GuestAccountRegisterPendingButton;
		public TermsOfServicePrivacyPolicyDialog TermsOfServicePrivacyPolicyDialog;
		
		/// <summary>
		/// Focus order shared by all CPanels: the last entry is the focused panel, whose
		/// TouchableBorder particles emit. CPanel.Focus and Unfocus edit it through the singleton.
		/// </summary>
		private readonly List<CPanel> focusedPanelStack = new List<CPanel>();
		/// <summary>
		/// Show and hide rules per panel, filled once by initPanelBehaviors; ShowPanel, PopPanel,
		/// ShowPanelSuppressed and IsBlocked all read it, so they must not run before Start.
		/// </summary>
		private Dictionary<EPanel, PanelBehavior> panelBehaviors;
		/// <summary>
		/// Maps enum names to values so a subscene string from the current scene can select the
		/// panel to show; for example the string "Store" maps to EPanel.Store.
		/// </summary>
		private Dictionary<string, EPanel> panelLookup;
		/// <summary>
		/// Marks the latest delayed reset scheduled by onConnectFail; zero means no delayed reset
		/// is pending.
		/// </summary>
		private int resetConnectionDialogToken;
		/// <summary>
		/// Static, so it outlives scene reloads: it is true only for the first Start in the
		/// process, which then plays the home screen load sound and passes true to onLogin.
		/// </summary>
		static bool firstLoad = true;
		/// <summary>
		/// Handle of the coroutine animating dots on the cancel modal text; kept so a new start
		/// replaces the running one.
		/// </summary>
		private Coroutine DoShowCancelModalPanelAppendDotsCoroutine = null;
		/// <summary>
		/// Browser sign-in polling coroutine; stopped when the user cancels the browser dialog and
		/// set to null when polling ends.
		/// </summary>
		private Coroutine loginWithOAuthPollCoroutine;
		/// <summary>
		/// True while queued login errors are being shown one after another, so EnqueueLoginError
		/// starts the chain only once.
		/// </summary>
		private bool displayingLogingErrors;

		
		/// <summary>
		/// Builds a set from a mix of single EPanel values and EPanel collections, flattening
		/// collections one level so sets can be composed from other sets; duplicates collapse. Any
		/// other argument is unboxed as EPanel and throws InvalidCastException. Example:
		/// Panels(PlayMenuSubPanels, EPanel.PathsPowers) yields the ten play modes plus
		/// PathsPowers.
		/// </summary>
		private static System.Collections.Generic.HashSet<EPanel> Panels(params object[] args)
		{
			var result = new HashSet<EPanel>();
			foreach(var o in args)
			{
				if(o is IEnumerable<EPanel> collection)
				{
					foreach(var ii in collection)
					{
						result.Add(ii);
					}
				}
				else
				{
					var panel = (EPanel)o;
					result.Add(panel);
				}
			}
			return result;
		}
		
		// Panels always present at the top of the panel stack
		public static HashSet<EPanel> basicPanels = Panels(
			EPanel.TopBar, EPanel.PlayerProfile
			);
		
		/// <summary>
		/// Panels that float over the menu; listed as cohabitable, they stay visible while center
		/// content changes.
		/// </summary>
		public static HashSet<EPanel> floatingPanels = Panels(
			EPanel.QuickLaunch, EPanel.Announcements, EPanel.RegisterPanel, EPanel.AccountUnverifiedPanel
			);

		/// <summary>
		/// Main content panels that fill the center; TopBar and PlayerProfile list them as
		/// cohabitable so the bar and profile stay up while any of them is shown.
		/// </summary>
		public static HashSet<EPanel> centerPanels = Panels(
			EPanel.PlayMenu, EPanel.CollectionMenu, EPanel.Story, EPanel.Brawl, EPanel.Trials, EPanel.Puzzle, EPanel.Gauntlet, EPanel.Arena, 
			EPanel.Casual1v1, EPanel.Casual2v2, EPanel.Ranked, EPanel.Store, 
			EPanel.PlayerProfileMenu, EPanel.DailyMissions, EPanel.Achievements, EPanel.DeckSelect, EPanel.PathsPowers
			);

		/// <summary>
		/// Small dialogs shown in the center that TopBar, PlayerProfile and Credits may sit beside.
		/// </summary>
		public static HashSet<EPanel> smallCenterPanels = Panels(
			EPanel.LoginNotification,
			EPanel.ChangeEmail
			);

		/// <summary>
		/// Panels opened from within another panel, such as the portrait picker and the profile
		/// details view.
		/// </summary>
		public static HashSet<EPanel> childPanels = Panels(
			EPanel.PortraitSelect, EPanel.PlayerProfileDetails
			);
		
		/// <summary>
		/// Modes reached from the play menu; every one of them registers PlayMenu as a prior, so
		/// opening a mode keeps PlayMenu directly beneath it and popping the mode returns there.
		/// </summary>
		public static HashSet<EPanel> PlayMenuSubPanels = Panels(
			EPanel.Story, EPanel.Brawl, EPanel.Trials, EPanel.Puzzle, EPanel.Gauntlet, EPanel.Arena, 
			EPanel.Casual1v1, EPanel.Casual2v2, EPanel.Ranked, EPanel.TourneySchedule
			);

		/// <summary>
		/// Everything shown inside the band besides the top-level band entries: the play modes,
		/// PathsPowers and the two profile child panels.
		/// </summary>
		public static HashSet<EPanel> BandSubPanels = Panels(PlayMenuSubPanels, EPanel.PathsPowers, 
			EPanel.PortraitSelect, EPanel.PlayerProfileDetails);

		/// <summary>
		/// Every panel shown inside the band container; refreshBandPanelContainer, popAllBandPanels
		/// and TryPopBandPanel test membership here.
		/// </summary>
		public static HashSet<EPanel> BandPanels = Panels(
			EPanel.PlayerProfileMenu, EPanel.DeckSelect, EPanel.CollectionMenu, EPanel.PlayMenu, EPanel.Store, 
			EPanel.DailyMissions, EPanel.Achievements, EPanel.Community, 
			BandSubPanels);

		/// <summary>
		/// Wraps one CanvasGroup as a fadeable panel with an optional black overlay. Show and Hide
		/// fade alpha with coroutines run on the MainMenu2 singleton, and the game object is
		/// deactivated whenever alpha reaches zero. Each Show moves the panel to the top of the
		/// shared focus stack and each Hide removes it, so particle effects follow the topmost
		/// visible panel.
		/// </summary>
		[System.Serializable]
		public class CPanel
		{
			public CanvasGroup CanvasGroup;
			public Image DarkenOverlay;
			public EventHandler OnHideBegin;
			/// <summary>
			/// Target alpha of the running fade, or -1 when none is known; lets fadePanel leave an
			/// identical fade running instead of restarting it.
			/// </summary>
			private float destAlpha = -1f;
			/// <summary>
			/// Coroutine handle for the current fade or darken, replaced each time a new one
			/// starts.
			/// </summary>
			private Coroutine fader;
			/// <summary>
			/// Uses activeSelf, so a panel that is fading out still reports active until its alpha
			/// reaches zero and the object is deactivated.
			/// </summary>
			public bool IsActive
			{
				get
				{
					return CanvasGroup != null && CanvasGroup.gameObject.activeSelf;
				}
			}

			public void SetActive(bool value)
			{
				CanvasGroup.gameObject.SetActive(value);
			}

			/// <summary>
			/// Sets the starting visibility without any fade and turns the overlay off; the
			/// wrappers call this from their own Start so every panel begins in a known state.
			/// </summary>
			public void Start(bool enabled)
			{
				if(XDebug.Verify(CanvasGroup != null))
				{
					CanvasGroup.gameObject.SetActive(enabled);
				}
				if(DarkenOverlay != null)
				{
					DarkenOverlay.gameObject.SetActive(false);
				}
			}

			public virtual void Show()
			{
				Show( false);
			}
			/// <summary>
			/// Makes the panel interactable and focused before any fade. A hidden panel fades in
			/// from alpha 0.1 over PanelFadeInTime, or is set to 1 at once when immediate. An
			/// already active panel snaps to full alpha, which also cancels a fade-out in progress.
			/// </summary>
			public virtual void Show(bool immediate)
			{
				CanvasGroup.interactable = true;
				Focus();
				if(!IsActive)
				{
					if(DarkenOverlay != null && DarkenOverlay.gameObject.activeSelf){
						DarkenOverlay.gameObject.SetActive(false);
					}
					fadePanel(0.1f, 1f, immediate ? 0f : PanelFadeInTime);
				}
				else
				{
					// in case it's the process of fading out
					fadePanel(CanvasGroup.alpha, 1f, 0f);
					if(DarkenOverlay != null && DarkenOverlay.gameObject.activeSelf)
					{
						// Fades a darkened overlay back to zero; darkenPanel deactivates the
						// overlay when it gets there, undoing Darken.
						darkenPanel(DarkenPanelAlpha, 0f, immediate ? 0f : PanelFadeInTime);
					}
				}
			}
			/// <summary>
			/// Does nothing for an inactive panel, so OnHideBegin fires once per hide. With a
			/// positive duration the alpha fades out and a delayed call switches the overlay off
			/// after the same duration; with zero, both objects are deactivated at once.
			/// </summary>
			public virtual void Hide(float duration = PanelFadeInTime)
			{
				if(IsActive)
				{
					OnHideBegin?.Invoke(this, EventArgs.Empty);

					CanvasGroup.interactable = false;
					Unfocus();
					if(duration > 0f)
					{
						fadePanel(CanvasGroup.alpha, 0f, duration);
						if(DarkenOverlay != null && DarkenOverlay.gameObject.activeSelf)
						{
							SceneSingleton<MainMenu2>.Instance.DoAfterDelay(duration, ()=>{DarkenOverlay.gameObject.SetActive(false);});
						}				
					}
					else{
						CanvasGroup.gameObject.SetActive(false);
						if (DarkenOverlay != null && DarkenOverlay.gameObject.activeSelf)
						{
							DarkenOverlay.gameObject.SetActive(false);
						}
					}
				}
			}
			/// <summary>
			/// Maps immediate to a zero duration; otherwise the default PanelFadeInTime applies.
			/// </summary>
			public virtual void Hide(bool immediate)
			{
				if(immediate)
					Hide(0);
				else
					Hide();
			}
			/// <summary>
			/// Only darkens a visible, interactable panel, so a second call while already darkened
			/// does nothing; Show on the active panel removes the darkening again.
			/// </summary>
			public void Darken(){
				if (IsActive && CanvasGroup.interactable)
				{
					if (XDebug.Verify(DarkenOverlay != null))
					{ 
						// Disable interaction with panel
						CanvasGroup.interactable = false;
						darkenPanel(0f, DarkenPanelAlpha, PanelFadeInTime);
					}
				}
			}
			
			/// <summary>
			/// Moves this panel to the top of the shared stack. Example: with [A, B], A.Focus()
			/// removes A, calls B.OnUnfocused, appends A and calls A.OnFocused, leaving [B, A]. If
			/// A is already on top nothing happens, so repeated Show calls do not re-trigger the
			/// callbacks.
			/// </summary>
			public void Focus()
			{
				var stack = SceneSingleton<MainMenu2>.Instance.focusedPanelStack;
				if(stack.Count > 0 && stack[stack.Count - 1] == this)
					return;

				stack.Remove(this);
				if(stack.Count > 0)
					stack[stack.Count - 1].OnUnfocused();
				stack.Add(this);
				OnFocused();
			}
			/// <summary>
			/// Removes this panel and refocuses the new top. OnUnfocused runs only when this panel
			/// was on top; if it sat lower down, the top panel still receives OnFocused again.
			/// </summary>
			public void Unfocus()
			{
				var stack = SceneSingleton<MainMenu2>.Instance.focusedPanelStack;
				if(stack.Count > 0 && stack[stack.Count - 1] == this)
					OnUnfocused();
				stack.Remove(this);
				if(stack.Count > 0)
				{
					stack[stack.Count - 1].OnFocused();
				}
			}
			/// <summary>
			/// Only active TouchableBorder components are affected, since GetComponentsInChildren
			/// is called without includeInactive.
			/// </summary>
			protected virtual void OnFocused()
			{
				var balls = CanvasGroup.gameObject.GetComponentsInChildren<TouchableBorder>();
				foreach(var ball in balls)
				{
					ball.EmitParticles = true;
				}
			}

			protected virtual void OnUnfocused()
			{				
				var balls = CanvasGroup.gameObject.GetComponentsInChildren<TouchableBorder>();
				foreach(var ball in balls)
				{
					ball.EmitParticles = false;
				}
			}

			/// <summary>
			/// Helper function for setting text on a single immediate child of a panel.
			/// </summary>
			protected static void setChildText(MonoBehaviour parent, string text)
			{
				// GetComponentInChildren also checks the parent itself and returns the first Text
				// it finds, so the child must be the first Text in the hierarchy.
				var textObj = parent.GetComponentInChildren<Text>();
				if(XDebug.Verify(textObj != null))
				{
					textObj.text = text;
				}
			}

			/// <summary>
			/// Helper function for setting text on all child components of a panel.
			/// </summary>
			protected static void setAllChildrenText(MonoBehaviour parent, string text)
			{
				// Writes the same text into every active Text under the parent, the parent
				// included.
				var texts = parent.GetComponentsInChildren<Text>();
				if(XDebug.Verify(texts != null))
				{
					foreach(var t in texts)
					{
						t.text = text;
					}
				}
			}

			/// <summary>
			/// A zero or negative time, or equal start and end, stops any running fader and applies
			/// the end state at once, deactivating the object at alpha 0. A fade already running
			/// toward the same destination while the object is active is left alone. Otherwise the
			/// object is activated at startAlpha and a new coroutine takes over the fader slot.
			/// </summary>
			protected void fadePanel(float startAlpha, float destAlpha, float time, float initialDelay = 0f)
			{
				if(XDebug.Verify(CanvasGroup != null))
				{
					if(time <= 0f || destAlpha == startAlpha)
					{
						SceneSingleton<MainMenu2>.Instance.SafeStopCoroutine(ref fader);
						CanvasGroup.alpha = destAlpha;
						CanvasGroup.gameObject.SetActive(destAlpha != 0f);
						this.destAlpha = -1f;
						return;
					}
					if(fader != null && CanvasGroup.gameObject.activeSelf && this.destAlpha == destAlpha)
					{
						return;
					}
					CanvasGroup.gameObject.SetActive(true);
					CanvasGroup.alpha = startAlpha;
					this.destAlpha = destAlpha;
					// Speed is alpha change per second. Example: start 0.1, end 1, time 0.25 gives
					// 4 × 0.9 = 3.6, about 0.06 per frame at 60 frames per second, so the fade
					// takes about 15 frames.
					float speed = (1f / time) * (destAlpha - startAlpha);
					SceneSingleton<MainMenu2>.Instance.SafeStartSingleCoroutine(ref fader, fadePanelCoroutine(startAlpha, destAlpha, speed, initialDelay));
				}
			}

			/// <summary>
			/// Steps alpha by speed times frame time, clamped to the range between start and end so
			/// it lands exactly on the destination and the loop ends; a destination of 0 then
			/// deactivates the panel.
			/// </summary>
			IEnumerator fadePanelCoroutine(float startAlpha, float destAlpha, float speed, float initialDelay){
				if(initialDelay > 0f)
				{
					yield return new WaitForSeconds(initialDelay);
				}
				var clampMin = XMath.Min(startAlpha, destAlpha);
				var clampMax = XMath.Max(startAlpha, destAlpha);
				while(CanvasGroup.alpha != destAlpha)
				{
					CanvasGroup.alpha = XMath.Clamp(CanvasGroup.alpha + (speed * Time.deltaTime), clampMin, clampMax);
					yield return null; // wait a frame
				}
				if(destAlpha == 0f){
					CanvasGroup.gameObject.SetActive(false);
				}
				destAlpha = -1f;
				// Clearing the handle tells fadePanel that no fade is running any more.
				fader = null;
			}

			/// <summary>
			/// Activates the overlay, sets it to black at startValue, then animates its alpha
			/// toward destValue. A zero time sets the final alpha directly and deactivates the
			/// overlay when that alpha is 0. The coroutine is stored in the same fader slot that
			/// alpha fades use.
			/// </summary>
			protected void darkenPanel(float startValue, float destValue, float time, float initialDelay = 0f){
				if (XDebug.Verify(this.DarkenOverlay  != null))
				{
					DarkenOverlay.gameObject.SetActive(true);
					if (time <= 0f || destValue == startValue)
					{
						DarkenOverlay.color = new Color(0f,0f,0f,destValue);
						DarkenOverlay.gameObject.SetActive(destValue != 0f);
						return;
					}
					this.DarkenOverlay.color = new Color(0f, 0f, 0f, startValue);
					var speed = (1f / time) * (destValue - startValue);
					SceneSingleton<MainMenu2>.Instance.SafeStartSingleCoroutine(ref this.fader, this.darkenPanelCoroutine(startValue, destValue, speed, initialDelay));
				}
			}

			IEnumerator darkenPanelCoroutine(float startValue, float destValue, float speed, float initialDelay){
				if(initialDelay > 0f)
				{
					yield return new WaitForSeconds(initialDelay);
				}
				var clampMin = XMath.Min(startValue, destValue);
				var clampMax = XMath.Max(startValue, destValue);
				// Compares whole colors; because the clamped alpha lands exactly on destValue and
				// the color stays black, the loop ends once the alpha arrives.
				while(DarkenOverlay.color != new Color(0f,0f,0f,destValue))
				{
					float val = XMath.Clamp(this.DarkenOverlay.color.a + (speed * Time.deltaTime), clampMin, clampMax);
					DarkenOverlay.color = new Color(0f, 0f, 0f, val);
					yield return null; // wait a frame
				}
				if(destValue == 0f){
					DarkenOverlay.gameObject.SetActive(false);
				}
				fader = null;
			}

			/// <summary>
			/// Delegates to XButton.VerifySetClickAction and reports only whether the button
			/// exists.
			/// </summary>
			protected static bool VerifySetButtonClickHandler(XButton button, UnityEngine.Events.UnityAction clickHandler)
			{
				BrisaTec.Util.XButton.VerifySetClickAction(button, clickHandler);
				return (button != null);
			}

			/// <summary>
			/// Removes every existing listener before adding, so calling Start again does not
			/// register the handler twice.
			/// </summary>
			protected static bool VerifySetButtonClickHandler(Button button, UnityEngine.Events.UnityAction clickHandler)
			{
				if(XDebug.Verify(button != null))
				{
					button.onClick.RemoveAllListeners();
					button.onClick.AddListener(clickHandler);
					return true;
				}
				return false;
			}

			protected static bool VerifySetButtonClickHandler(ProxyButton button, UnityEngine.Events.UnityAction clickHandler)
			{
				return ProxyButton.VerifySetButtonClickHandler(button, clickHandler);
			}
		}

		/// <summary>
		/// Email and password login form with remember-me, reset-password, register and browser
		/// sign-in links; the Login button stays disabled until both fields have text.
		/// </summary>
		[System.Serializable]
		public class CLoginPanel : CPanel
		{
			public ProxyInputField EmailField;
			public ProxyInputField PasswordField;
			public ProxyToggle RememberMeToggle;
			public ProxyButton BackButton;
			public ProxyButton LoginButton;
			public XButton ResetPasswordButton;
			public XButton RegisterAccountButton;
			public ProxyButton LoginWithGoogleButton;
			public ProxyButton LoginWithFacebookButton;
			public ProxyButton QuitButton;
			public LerpToggleBase QuitButtonLerpToggle;

			/// <summary>
			/// Wires every handler once. It pre-fills the email from the persisted login info and
			/// runs the email handler so the Login button state matches the pre-filled text.
			/// Outside stand-alone mode it also requests site config in the background with no
			/// callback.
			/// </summary>
			public void Start(){
				Start(false);
				
				if (XDebug.Verify(QuitButtonLerpToggle != null))
				{
					if (XDebug.Verify(QuitButton != null))
					{
						QuitButtonLerpToggle.gameObject.SetActive(true);
						// The quit button toggle starts snapped to its off position; Show turns it
						// on and Hide turns it off.
						QuitButtonLerpToggle.SnapTo(0f);
						VerifySetButtonClickHandler(QuitButton, onQuitButtonClicked);
					}
				}

				if (XDebug.Verify(EmailField != null && this.PasswordField != null && RememberMeToggle != null))
				{
					if (XDebug.Verify(ClientController.Instance.LoginInfo != null))
					{
						EmailField.Instance.text = ClientController.Instance.LoginInfo.Email;
					}
					ProxyInputField.VerifySetValueChangedHandler(EmailField, onEmailValueChanged);
					ProxyInputField.VerifySetValueChangedHandler(this.PasswordField, onPasswordValueChanged);
					ProxyInputField.VerifySetEndEditHandler(this.PasswordField, onPasswordEndEdit);
					RememberMeToggle.SetValueChanged(onRememberMeValueChanged);
					onEmailValueChanged(EmailField.Instance.text);
				}

				if(!ClientController.Instance.IsStandAlone)
				{
					ClientController.Instance.GetSiteConfigRetry(null);
				}
				
				VerifySetButtonClickHandler(ResetPasswordButton, () => {SceneSingleton<MainMenu2>.Instance.ShowPanel(EPanel.ResetPasswordPanel);});
				VerifySetButtonClickHandler(RegisterAccountButton, () => {SceneSingleton<MainMenu2>.Instance.ShowPanel(EPanel.RegisterInGamePanel);});
				// These buttons get their URL only when clicked: loginWithOAuthProvider starts
				// polling for the account and returns the URL to open.
				ProxyButton.VerifySetOpenUrl(LoginWithGoogleButton, () => { return SceneSingleton<MainMenu2>.Instance.loginWithOAuthProvider(OAuthProvider.Google); });
				ProxyButton.VerifySetOpenUrl(LoginWithFacebookButton, () => { return SceneSingleton<MainMenu2>.Instance.loginWithOAuthProvider(OAuthProvider.Facebook); });
				
				if (XDebug.Verify(BackButton != null && LoginButton != null))
				{
					VerifySetButtonClickHandler(BackButton, onBackButtonClicked);
					VerifySetButtonClickHandler(LoginButton, onLoginButtonClicked);
				}
			}

			/// <summary>
			/// Back appears only when LoginOrContinueAsGuest or LoginKnownUser is in the stack,
			/// since Back pops Login and shows whatever is then on top. Keyboard focus goes to the
			/// password field when only the email is filled, or to Login when both are.
			/// </summary>
			public override void Show()
			{
				base.Show();
				BackButton.gameObject.SetActive(ClientController.Instance.PanelStack.Contains(EPanel.LoginOrContinueAsGuest) || ClientController.Instance.PanelStack.Contains(EPanel.LoginKnownUser));
				
				if (XDebug.Verify(EmailField != null && this.PasswordField != null && RememberMeToggle != null))
				{
					RememberMeToggle.isOn = ClientController.Instance.RememberMe;
					
					if (string.IsNullOrEmpty(EmailField.Instance.text)) {
						LoginButton.Instance.interactable = false;
					} else if (string.IsNullOrEmpty(this.PasswordField.Instance.text)) {
						UiNavigation.SetCurrent(this.PasswordField.Instance);
						LoginButton.Instance.interactable = false;
					} else {
						UiNavigation.SetCurrent(LoginButton.Instance);
						LoginButton.Instance.interactable = true;
					}
				}

				// Subscribes the alert panel to login alert changes while the form is up; Hide
				// unsubscribes and hides it.
				SceneSingleton<MainMenu2>.Instance.LoginAlertPanel.Activate(true);
				
				if (XDebug.Verify(QuitButtonLerpToggle != null))
				{
					QuitButtonLerpToggle.IsOn = true;
				}
			}

			/// <summary>
			/// Fades over PanelFadeInTime whatever duration is passed in.
			/// </summary>
			public override void Hide(float duration = PanelFadeInTime)
			{
				base.Hide(PanelFadeInTime);

				SceneSingleton<MainMenu2>.Instance.LoginAlertPanel.Activate(false);

				if (XDebug.Verify(QuitButtonLerpToggle != null))
				{
					QuitButtonLerpToggle.IsOn = false;
				}
			}

			private void onRememberMeValueChanged(bool value)
			{
				ClientController.Instance.RememberMe = value;
			}

			private void onEmailValueChanged(string value)
			{
				updateLoginInteractable();
			}

			private void onPasswordValueChanged(string value)
			{
				updateLoginInteractable();
			}

			/// <summary>
			/// End-edit also fires when focus leaves the field; the key check limits auto-submit to
			/// Return or the Submit button pressed in the same frame.
			/// </summary>
			private void onPasswordEndEdit(string value)
			{
				updateLoginInteractable();
				if (Input.GetKeyDown(KeyCode.Return) || Input.GetButtonDown("Submit"))
				{
					onLoginButtonClicked();
				}
			}

			private void updateLoginInteractable()
			{
				LoginButton.Instance.interactable = !string.IsNullOrEmpty(EmailField.Text) && !String.IsNullOrEmpty(this.PasswordField.Text);
			}

			private void onBackButtonClicked()
			{
				SceneSingleton<MainMenu2>.Instance.PopPanel(EPanel.Login, true);
			}

			/// <summary>
			/// Hides the form first; loginWithPassword then clears the panel stack and shows the
			/// connecting modal. The password travels as its UTF-8 bytes.
			/// </summary>
			private void onLoginButtonClicked()
			{
				Hide();
				SceneSingleton<MainMenu2>.Instance.loginWithPassword(EmailField.Instance.text, Encoding.UTF8.GetBytes(this.PasswordField.Instance.text));
			}

			private void onQuitButtonClicked()
			{
				SceneSingleton<MainMenu2>.Instance.QuitMenuClick();
			}
		}

		/// <summary>
		/// One-click login for a remembered account, showing its name and portrait; Switch user
		/// opens the full login form instead.
		/// </summary>
		[System.Serializable]
		public class CLoginKnownUser : CPanel
		{
			public XRawImage Portrait;
			public Text PlayerName;
			public ProxyButton LoginButton;
			public ProxyButton SwitchUserButton;

			public void Start()
			{
				VerifySetButtonClickHandler(LoginButton, OnLoginButtonClicked);
				VerifySetButtonClickHandler(SwitchUserButton, OnSwitchUserButtonClicked);
			}

			public override void Show(bool immediate)
			{
				base.Show(immediate);

				if (XDebug.Verify(ClientController.Instance.LoginInfo != null))
				{
					PlayerName.text = ClientController.Instance.LoginInfo.PlayerName;
					// An aspect ratio of 1 asks ArtDatabase for a square crop of the portrait
					// texture.
					InitializePortrait(Portrait, ClientController.Instance.LoginInfo.Portrait, 1);
				}
			}

			private void OnLoginButtonClicked()
			{
				SceneSingleton<MainMenu2>.Instance.loginWithToken();
			}

			private void OnSwitchUserButtonClicked()
			{
				SceneSingleton<MainMenu2>.Instance.ShowPanel(EPanel.Login);
			}
		}

		/// <summary>
		/// Shows ClientController.Instance.LoginAlert while activated and non-empty. Activate(true)
		/// subscribes to alert changes and syncs at once; Activate(false), also reached through
		/// Dispose from OnDestroy, unsubscribes and hides.
		/// </summary>
		[System.Serializable]
		public class CLoginAlertPanel : CPanel, IDisposable
		{
			public Text AlertText;

			public void Activate(bool activate)
			{
				if (activate)
				{
					if (ClientController.IsInstantiated)
					{
						// Removing before adding keeps a single subscription even when
						// Activate(true) runs on every login form Show.
						ClientController.Instance.LoginAlertChanged -= OnLoginAlertChanged;
						ClientController.Instance.LoginAlertChanged += OnLoginAlertChanged;
					}
					UpdateFromText();
				}
				else
				{
					if (ClientController.IsInstantiated)
					{
						ClientController.Instance.LoginAlertChanged -= OnLoginAlertChanged;
					}
					Hide();
				}
			}
			public void Dispose()
			{
				Activate(false);
			}

			private void OnLoginAlertChanged(object sender, EventArgs args)
			{
				UpdateFromText();
			}

			private void UpdateFromText()
			{
				if (!string.IsNullOrEmpty(ClientController.Instance.LoginAlert))
				{
					Show();
				}
				else
				{
					Hide();
				}
			}

			/// <summary>
			/// Copies the current alert text before fading in, so a changed alert updates an
			/// already visible panel.
			/// </summary>
			public override void Show()
			{
				AlertText.text = ClientController.Instance.LoginAlert;
				base.Show();
			}
		}

		/// <summary>
		/// Server announcement box filled from ClientController.Instance.ServerAnnouncement; once
		/// the user closes it, TryShow keeps it closed.
		/// </summary>
		[System.Serializable]
		public class CServerAnnouncementPanel : CPanel
		{
			public RectTransform RectTransform;
			public Text Title;
			public Text Text;
			public ProxyButton CloseButton;

			/// <summary>
			/// Static, so a closed announcement stays closed across scene reloads within the
			/// process.
			/// </summary>
			public static bool Closed;

			public void Start()
			{
				Start(false);
				VerifySetButtonClickHandler(CloseButton, OnCloseButtonClicked);
				// An announcement box with no text starts hidden.
				if (Text != null && string.IsNullOrEmpty(Text.text))
				{
					Hide(PanelFadeInTime);
				}
			}

			public override void Hide(float duration = PanelFadeInTime)
			{
				base.Hide(duration);
			}

			private void OnCloseButtonClicked() {
				Closed = true;
				Hide();
			}

			public override void Show()
			{
				Title.text = ClientController.Instance.ServerAnnouncement.Title;
				Text.text = ClientController.Instance.ServerAnnouncement.Text;
				base.Show();
			}
			/// <summary>
			/// Shows only when the user has not closed it and the announcement has text; the return
			/// value tells the caller whether it appeared.
			/// </summary>
			public bool TryShow()
			{
				if (!Closed && !String.IsNullOrEmpty(ClientController.Instance.ServerAnnouncement.Text))
				{
					Show();
					return true;
				}
				return false;
			}
		}

		/// <summary>
		/// Decides its own visibility from player data: only a guest, not pending verification,
		/// with at least one win sees the register prompt; any other player, or no player data,
		/// hides it.
		/// </summary>
		[System.Serializable]
		public class CRegisterPanel : CPanel
		{
			public ProxyButton RegisterButton;
			public override void Show(bool immediate)
			{
				var playerData = ClientController.Instance.PlayerData;
				if (playerData != null && playerData.IsGuestAccount && !playerData.IsAccountPendingVerification && playerData.PlayStats.Wins > 0)
				{
					base.Show(immediate);
				}
				else
				{
					Hide(immediate);
				}
			}

			public void Start()
			{
				Start(false);
				VerifySetButtonClickHandler(RegisterButton, RegisterWarningPanel.ShowPanel);
			}
		}

		/// <summary>
		/// Visible only for a guest account pending verification; its button opens the change-email
		/// flow so the verification mail can be sent again.
		/// </summary>
		[System.Serializable]
		public class CAccountUnverifiedPanel : CPanel
		{
			public ProxyButton ResendEmailButton;

			public void Start()
			{
				Start(false);

				VerifySetButtonClickHandler(ResendEmailButton, OnResendEmailButtonClicked);
			}

			public override void Show(bool immediate)
			{
				var playerData = ClientController.Instance.PlayerData;
				if (playerData != null && playerData.IsGuestAccount && playerData.IsAccountPendingVerification)
				{
					base.Show(immediate);
				}
				else
				{
					Hide(immediate);
				}
			}

			private void OnResendEmailButtonClicked()
			{
				SceneSingleton<MainMenu2>.Instance.ChangeEmailPanel.Show();
			}
		}

		/// <summary>
		/// Two-factor passcode entry shown during login; Submit sends the code, Back abandons it
		/// and returns to the login form.
		/// </summary>
		[System.Serializable]
		public class CTFAPanel : CPanel
		{
			public InputField PasscodeField;
			public ProxyButton BackButton;
			public ProxyButton SubmitButton;
			public void Start()
			{
				Start(false);
				if (XDebug.Verify(PasscodeField != null))
				{
					// Writes the localized placeholder into the first Text under the input field.
					setChildText(PasscodeField, Localization.Get("MainMenu_Passcode"));
					PasscodeField.onValueChanged.AddListener(
						(string value) => { onPasscodeValueChanged(value); });
					// Clears any old code and syncs Submit to the empty value, which leaves it
					// disabled.
					PasscodeField.text = "";
					onPasscodeValueChanged(PasscodeField.text);
				}
				if (XDebug.Verify(BackButton != null && SubmitButton != null))
				{
					VerifySetButtonClickHandler(BackButton, onBackButtonClicked);
					VerifySetButtonClickHandler(SubmitButton, onSubmitButtonClicked);
				}
			}
			/// <summary>
			/// Hides this panel, drops the connecting modal from the stack without reshowing
			/// anything, and opens the login form unless it is already visible.
			/// </summary>
			private void onBackButtonClicked()
			{
				Hide();
				SceneSingleton<MainMenu2>.Instance.PopPanel(EPanel.CancelModalPanel, false);
				if (!SceneSingleton<MainMenu2>.Instance.LoginPanel.IsActive)
				{
					SceneSingleton<MainMenu2>.Instance.showLoginPanel();
				}
			}

			private void onSubmitButtonClicked()
			{
				// Convert.ToInt32 turns the field text into a number, so the code reaches the
				// server as an int.
				ClientController.Instance.SendTwoFactorCode(Convert.ToInt32(PasscodeField.text));
			}

			/// <summary>
			/// Submit is enabled whenever the field holds any text.
			/// </summary>
			private void onPasscodeValueChanged(string value)
			{
				if (string.IsNullOrEmpty(value) || string.IsNullOrEmpty(PasscodeField.text))
				{
					SubmitButton.Instance.interactable = false;
				}
				else
				{
					SubmitButton.Instance.interactable = true;
				}
			}
		}

		/// <summary>
		/// Single-button message box. The parameterless Show is blocked; callers pass the text, an
		/// optional button label, an action run after the box hides, and an optional auto-hide
		/// delay.
		/// </summary>
		[System.Serializable]
		public class CMessageBox : CPanel
		{
			public Text TextField;
			public ProxyButton Button0;
			private System.Action button0action;
			public string Text { get { return TextField.text; } set { TextField.text = value; } }

			public void Start()
			{
				Start(false);
				if (XDebug.Verify(Button0 != null))
				{
					Button0.Text = Localization.Get("OK");
					VerifySetButtonClickHandler(Button0, onButton0Click);
				}
			}

			/// <summary>
			/// Fails Verify and shows nothing; the text overloads are the entry points.
			/// </summary>
			public override void Show() { XDebug.Verify(false); }
			public void Show(string text, System.Action action0, float hideAfterDelay = 0f, System.Action onHideAction = null) {show(text, Localization.Get("OK"), action0, hideAfterDelay, onHideAction);}
			public void Show(string text, string button0text, System.Action action0, float hideAfterDelay = 0f, System.Action onHideAction = null) {show(text, button0text, action0, hideAfterDelay, onHideAction);}

			/// <summary>
			/// Does nothing while the text field is not in the scene. A positive hideAfterDelay
			/// schedules Hide followed by onHideAction; the button action is kept and still runs if
			/// the user clicks first.
			/// </summary>
			private void show(string text, string button0text, System.Action action0, float hideAfterDelay = 0f, System.Action onHideAction = null)
			{
				if (TextField.ExistsInScene())
				{
					Text = text;
					Button0.Text = button0text;
					button0action = action0;
					base.Show();
					if(hideAfterDelay > 0f)
					{
						SceneSingleton<MainMenu2>.Instance.DoAfterDelay(hideAfterDelay, 
							() => { Hide();
								if(onHideAction != null)
									onHideAction();
							});
					}
				}
			}


			private void onButton0Click()
			{
				Hide();
				if (button0action != null)
					button0action();
			}
		}

		/// <summary>
		/// Connection indicator. While Blinking, Update, called from MainMenu2.Update, pulses its
		/// alpha between 0.1 and 1.
		/// </summary>
		[System.Serializable]
		public class CStatusIcon : CPanel
		{
			public Button Button;
			public Image OnlineImage;
			public Image QueuingImage;

			/// <summary>
			/// The time to allow for the blink state to change.
			/// </summary>
			private float nextUpdate = 0f;
			private bool blinking = false;
			/// <summary>
			/// Only real transitions change state; turning blinking on delays the first pulse by
			/// one second.
			/// </summary>
			public bool Blinking
			{
				get
				{
					return blinking;
				}
				set
				{
					if (blinking && !value)
					{
						blinking = false;
						return;
					}
					else
					if (!blinking && value)
					{
						blinking = true;
						nextUpdate = Time.time + 1f; // Initial offset
						return;
					}
				}
			}

			/// <summary>
			/// The icon's button is display only and never reacts to clicks.
			/// </summary>
			public void Start()
			{
				Start(false);

				if (XDebug.Verify(Button != null))
				{
					Button.interactable = false;
				}
			}

			/// <summary>
			/// Used to change the transparency of the connection icon.
			/// This is performed by lerp to have an easier on the eye blink effect.
			/// This is like manual code luping but forced to be on the main thread by tying it to unity Update()
			/// </summary>
			public void Update()
			{
				// Called every frame from MainMenu2 update.
				// Only do this when active
				if (IsActive && Blinking)
				{
					// If it is time for the next update/change
					if (Time.time >= nextUpdate)
					{
						// Lerp towards completing the new state change
						if (CanvasGroup.alpha <= 0.5f)
						{
							// Each pulse fades for 0.5 s and a new one starts every second, so the
							// icon fades then rests: at 0.5 alpha or below it fades up to 1, above
							// that down to 0.1.
							fadePanel(CanvasGroup.alpha, 1, 0.5f);
						}
						else
						{
							fadePanel(CanvasGroup.alpha, 0.1f, 0.5f);
						}

						// Schedule the next state change
						nextUpdate = Time.time + 1f;
					}
				}
			}
			
			public void Show(int mode, bool blinking){
			}
		}

		/// <summary>
		/// Deck picker for the Crucible mode; deckGuids keeps each deck's id at the same index as
		/// its dropdown option, so the selected index maps straight to an id.
		/// </summary>
		[System.Serializable]
		public class CCruciblePanel : CPanel
		{
			public Button EnterButton;
			public Button CancelButton;
			public Dropdown DecksDropDown;
			readonly List<DBID> deckGuids = new List<DBID>();

			public void Start()
			{
				Start(false);

				VerifySetButtonClickHandler(EnterButton, OnEnterButton);
				VerifySetButtonClickHandler(CancelButton, OnCancelButton);
			}

			/// <summary>
			/// Rebuilds the options and ids together so their indices stay aligned, then shows the
			/// panel.
			/// </summary>
			public void Show(IEnumerable<STuple<DBID, string>> decks)
			{
				var options = new List<Dropdown.OptionData>();
				DecksDropDown.ClearOptions();

				deckGuids.Clear();
				foreach (var deck in decks)
				{
					deckGuids.Add(deck.Item1);
					options.AddOption(deck.Item2);
				}

				DecksDropDown.AddOptions(options);

				Show();
			}

			/// <summary>
			/// Starts the Crucible with the selected deck; success loads the Crucible scene, and an
			/// error is only logged.
			/// </summary>
			private void OnEnterButton()
			{
				ClientController.Instance.StartCrucible(deckGuids[DecksDropDown.value],
					(CrucibleState state, string error) =>
				{
					if (string.IsNullOrEmpty(error))
					{
						ClientController.Instance.LoadScene("Crucible");
					}
					else
					{
						XDebug.LogWarning("{0}", error);
						// NYI. Show error dialog.
						XDebug.Verify(!string.IsNullOrEmpty(Localization.Get(error)));
					}
				});
			}
			private void OnCancelButton()
			{
				Hide();
			}
		}

		/// <summary>
		/// First choice for a new player: log in with an account or play as a guest.
		/// </summary>
		[System.Serializable]
		public class CLoginOrContinueAsGuestPanel : CPanel
		{
			public ProxyButton LoginButton;
			public ProxyButton PlayAsGuestButton;

			public void Start()
			{
				Start(false);

				VerifySetButtonClickHandler(LoginButton, OnLoginButtonClicked);
				VerifySetButtonClickHandler(PlayAsGuestButton, OnPlayAsGuestButtonClicked);
			}

			public override void Show(bool immediate)
			{
				base.Show(immediate);

				if (XDebug.Verify(PlayAsGuestButton != null))
				{
					// The label is set to a localization key that depends on whether guest mode is
					// already available.
					PlayAsGuestButton.Text = ClientController.Instance.IsGuestModeAvailable ? "MainMenu_ContinueAsGuest" : "MainMenu_PlayAsGuest";
				}
			}

			public override void Hide(float duration = PanelFadeInTime)
			{
				base.Hide(duration);
			}

			private void OnLoginButtonClicked()
			{
				Hide();
				SceneSingleton<MainMenu2>.Instance.showLoginPanel();
			}

			/// <summary>
			/// Hides the choice and goes to createOrLoginAsGuest, which logs into a stored guest
			/// account or starts the terms and guest creation flow.
			/// </summary>
			private void OnPlayAsGuestButtonClicked()
			{
				Hide();
				SceneSingleton<MainMenu2>.Instance.createOrLoginAsGuest();
			}
		}

		/// <summary>
		/// Show does not display the panel itself: it sets the ChangeEmail modal state and pushes
		/// EPanel.ChangeEmail, whose registered callbacks call OnPanelPushed (clear the field and
		/// show) and OnPanelPopped (hide). Ending the modal pops the panel.
		/// </summary>
		[System.Serializable]
		public class CChangeEmailPanel : CPanel
		{
			public ProxyInputField EmailField;
			public ProxyButton SubmitButton;
			
			public void Start()
			{
				Start(false);
				VerifySetButtonClickHandler(SubmitButton, OnSubmitButtonClicked);
			}

			public override void Show()
			{
				ModalStates.Instance.Set(ModalState.ChangeEmail, null, OnModalEnd);
				SceneSingleton<MainMenu2>.Instance.ShowPanel(EPanel.ChangeEmail);
			}

			private void OnModalEnd()
			{
				SceneSingleton<MainMenu2>.Instance.PopPanel(EPanel.ChangeEmail, true);
			}

			public void OnPanelPushed()
			{
				EmailField.Text = string.Empty;
				base.Show();
			}

			public void OnPanelPopped(bool immediate)
			{
				base.Hide(immediate);
			}

			/// <summary>
			/// Ignores an empty field and disables Submit until the server answers, so one request
			/// is in flight at a time.
			/// </summary>
			private void OnSubmitButtonClicked()
			{
				if (!string.IsNullOrEmpty(EmailField.Text))
				{
					SubmitButton.Instance.interactable = false;
					ClientController.Instance.ChangeEmail(EmailField.Text, OnEmailChanged);
				}
			}

			/// <summary>
			/// A null error means success: the modal ends, the pending-register button refreshes
			/// and the unverified message names the new address. Otherwise the localized error is
			/// shown. Submit is re-enabled in both cases.
			/// </summary>
			private void OnEmailChanged(string error)
			{
				SubmitButton.Instance.interactable = true;
				ModalStates.Instance.Clear(ModalState.ChangeEmail);

				if (error == null)
				{
					if (SceneSingleton<MainMenu2>.Instance.GuestAccountRegisterPendingButton != null)
					{
						SceneSingleton<MainMenu2>.Instance.GuestAccountRegisterPendingButton.OnEmailUpdated();
					}
					SceneSingleton<MainMenu2>.Instance.MessageBox.Show(
						Localization.GetFormatted("MainMenu_UnverifiedDesc", EmailField.Text),
						() => {SceneSingleton<MainMenu2>.Instance.MessageBox.Hide();}
					);
				}
				else
				{
					SceneSingleton<MainMenu2>.Instance.MessageBox.Show(Localization.Get(error),
						() => {SceneSingleton<MainMenu2>.Instance.MessageBox.Hide();});
				}
			}
		}

		/// <summary>
		/// Login button for the WebGL start screen: it waits for site config, then drops the
		/// connecting modal and shows the known-user or full login panel; a failure shows the error
		/// in a dialog.
		/// </summary>
		[System.Serializable]
		public class CWebGLLoginPanel : CPanel
		{
			public Button LoginButton;

			public void Start()
			{
				Start(false);

				VerifySetButtonClickHandler(LoginButton, OnLoginButtonClicked);
			}

			public override void Show(bool immediate)
			{
				base.Show(immediate);
			}

			public override void Hide(float duration = PanelFadeInTime)
			{
				base.Hide(duration);
			}

			private void OnLoginButtonClicked()
			{
				ClientController.Instance.GetSiteConfigRetry(OnSiteConfigRetrieved);
			}

			private void OnSiteConfigRetrieved(SiteConfig siteConfig, string errorKey)
			{
				if (errorKey == null)
				{
					SceneSingleton<MainMenu2>.Instance.PopPanel(EPanel.CancelModalPanel, false);
					SceneSingleton<MainMenu2>.Instance.showLoginKnownUserOrLoginPanel();
				}
				else
				{
					GameDialog.ShowOk(Localization.Get(errorKey), null);
				}
			}
		}

		/// <summary>
		/// Content for one quick-launch card: title, name and button text passed to
		/// QuickLaunchPanel.Show, a background art id, and the action run by its button.
		/// </summary>
		public class QuickLaunchInfo
		{
			public string Title;
			public string Name;
			public string Button;
			public GUID Background;
			public Action ButtonAction;

			public QuickLaunchInfo(string title, string name, string button, GUID background, Action action)
			{
				Title = title;
				Name = name;
				Button = button;
				Background = background;
				ButtonAction = action;
			}
		}

		/// <summary>
		/// Errors waiting to be shown one at a time by DisplayNextLoginErrorMessage.
		/// </summary>
		private readonly Queue<string> loginErrorMessages = new Queue<string>();

		/// <summary>
		/// Panel wrappers configured in the inspector; Start calls the Start of all of them except
		/// LoginAlertPanel before login decides what to show.
		/// </summary>
		public CLoginPanel LoginPanel = new CLoginPanel();
		public CLoginKnownUser LoginKnownUser = new CLoginKnownUser();
		public CLoginAlertPanel LoginAlertPanel = new CLoginAlertPanel();
		public CServerAnnouncementPanel ServerAnnouncements = new CServerAnnouncementPanel();
		public CRegisterPanel RegisterPanel = new CRegisterPanel();
		public CAccountUnverifiedPanel AccountUnverifiedPanel = new CAccountUnverifiedPanel();
		public CTFAPanel TFAPanel = new CTFAPanel();
		public CMessageBox MessageBox = new CMessageBox();
		public CStatusIcon StatusIcon = new CStatusIcon();
		public CCruciblePanel CruciblePanel = new CCruciblePanel();
		public CLoginOrContinueAsGuestPanel LoginOrContinueAsGuestPanel = new CLoginOrContinueAsGuestPanel();
		public CChangeEmailPanel ChangeEmailPanel = new CChangeEmailPanel();
		public CWebGLLoginPanel WebGLLoginPanel = new CWebGLLoginPanel();

		/// <summary>
		/// Builds both lookup tables once; the null checks turn later calls into no-ops. Each
		/// addPanelBehavior call names how to show and hide a panel and which other panels stay
		/// with it. The lambdas adapt the shared (pushed, immediate, param) and (popped, immediate)
		/// signatures to each panel's own methods, dropping arguments a panel ignores.
		/// </summary>
		private void initPanelBehaviors()
		{
			if (panelLookup == null)
			{
				panelLookup = new Dictionary<string, EPanel>();
				foreach (EPanel panel in Enum.GetValues(typeof(EPanel)))
				{
					// Keys are the exact enum names, matched case-sensitively against subscene
					// strings.
					panelLookup.Add(Enum.GetName(typeof(EPanel), panel), panel);
				}
			}

			if (panelBehaviors == null)
			{
				panelBehaviors = new Dictionary<EPanel, PanelBehavior>();
				// Welcome keeps only TopBar beside it; every other panel is hidden while it shows.
				addPanelBehavior(EPanel.Welcome, showWelcomePanel, hideWelcomePanel, Panels(EPanel.TopBar));

				addPanelBehavior(EPanel.LoginOrContinueAsGuest,
					(bool p, bool i, object o) => { LoginOrContinueAsGuestPanel.Show(); },
					(bool p, bool i) => { LoginOrContinueAsGuestPanel.Hide(); }, Panels(EPanel.TopBar));

				addPanelBehavior(EPanel.TermsOfServicePrivacyPolicy,
					(bool p, bool i, object o) => { TermsOfServicePrivacyPolicyDialog.Show(i); },
					(bool p, bool i) => { TermsOfServicePrivacyPolicyDialog.Hide(i); }, Panels(EPanel.TopBar));

				addPanelBehavior(EPanel.Login,
					(bool p, bool i, object o) => { LoginPanel.Show(); },
					(bool p, bool i) => { LoginPanel.Hide(i); }, Panels(EPanel.TopBar));

				addPanelBehavior(EPanel.LoginKnownUser,
					(bool p, bool i, object o) => { LoginKnownUser.Show(i); },
					(bool p, bool i) => { LoginKnownUser.Hide(i); }, Panels(EPanel.TopBar));

				// TopBar and PlayerProfile may sit beside any basic, floating, center, small
				// center or child panel and Credits, which keeps them visible through most
				// navigation.
				addPanelBehavior(EPanel.TopBar,
					(bool p, bool i, object o) => { showTopBar(); },
					(bool p, bool i) => { hideTopBar(); },
					null,
					Panels(basicPanels, EPanel.Credits, floatingPanels, centerPanels, smallCenterPanels, childPanels)
				);

				addPanelBehavior(EPanel.PlayerProfile,
					showPlayerProfile,
					hidePlayerProfile,
					null,
					Panels(basicPanels, EPanel.Credits, floatingPanels, centerPanels, smallCenterPanels, childPanels)
					);
				
				addPanelBehavior(EPanel.Credits,
					(bool p, bool i, object o) => { CreditsPanel.Show(i); },
					(bool p, bool i) => { CreditsPanel.Hide(i); },
					null,
					Panels(basicPanels, floatingPanels, smallCenterPanels)
					);
				
				// Main has no content of its own: its companions are pushed and shown whenever
				// Main is shown, which is how the top bar, profile, credits, quick launch and
				// announcements appear on the home screen.
				var PlayerProfilePanels = new List<EPanel>(){
					EPanel.TopBar, EPanel.PlayerProfile, EPanel.Credits, EPanel.QuickLaunch, EPanel.Announcements};

				addPanelBehavior(EPanel.Main,
					(bool p, bool i, object o) => { },
					(bool p, bool i) => { },
					PlayerProfilePanels,
					Panels(basicPanels, EPanel.Credits, floatingPanels)
					);

				addPanelBehavior(EPanel.QuickLaunch,
					(bool p, bool i, object o) => { showQuickLaunchPanel(p, i); },
					hideQuickLaunchPanel,
					null,
					Panels(basicPanels, EPanel.Credits, floatingPanels)
					);

				addPanelBehavior(EPanel.Announcements,
					(bool p, bool i, object o) => { showAnnouncementsPanel(i); },
					(bool p, bool i) => { hideAnnouncementsPanel(i); },
					null,
					Panels(basicPanels, EPanel.Credits, floatingPanels)
					);

				addPanelBehavior(EPanel.RegisterPanel,
					(bool p, bool i, object o) => { RegisterPanel.Show(i); },
					(bool p, bool i) => { RegisterPanel.Hide(i); },
					null,
					Panels(basicPanels, EPanel.Credits, floatingPanels)
					);

				addPanelBehavior(EPanel.AccountUnverifiedPanel,
					(bool p, bool i, object o) => { AccountUnverifiedPanel.Show(i); },
					(bool p, bool i) => { AccountUnverifiedPanel.Hide(i); },
					null,
					Panels(basicPanels, EPanel.Credits, floatingPanels)
					);

				// ChangeEmail uses the panel's push and pop hooks rather than Show and Hide,
				// because CChangeEmailPanel.Show itself pushes this entry.
				addPanelBehavior(EPanel.ChangeEmail,
					(bool p, bool i, object o) => { ChangeEmailPanel.OnPanelPushed(); },
					(bool p, bool i) => { ChangeEmailPanel.OnPanelPopped(i); },
					null,
					Panels(basicPanels, EPanel.Credits)
				);

				addPanelBehavior(EPanel.ResetPasswordPanel,
					(bool p, bool i, object o) => { showResetPasswordPanel(p, i); },
					hideResetPasswordPanel,
					null,
					Panels(basicPanels, EPanel.Credits)
					);

				// The cancel modal is created on first show under LoadInPanelParent; its hide
				// checks IsInstantiated, so popping it before it exists does nothing.
				addPanelBehavior(EPanel.CancelModalPanel,
					(bool p, bool i, object o) => { CancelModalPanel.InstantiateAndShow(LoadInPanelParent, p, i); },
					(bool p, bool i) => {if (CancelModalPanel.IsInstantiated) {CancelModalPanel.Instance.HideIfVisible(p, i);}},
					null,
					Panels(basicPanels, EPanel.Credits)
					);

				addPanelBehavior(EPanel.LinkRegisterRhinoAccountPanel,
					(bool p, bool i, object o) => { LinkRegisterRhinoAccount.InstantiateAndShow(LoadInPanelParent, p, i); },
					(bool p, bool i) => {if (LinkRegisterRhinoAccount.IsInstantiated) {LinkRegisterRhinoAccount.Instance.HideIfVisible(p, i);}},
					null,
					Panels(basicPanels, EPanel.Credits)
					);

				addPanelBehavior(EPanel.PlayerProfileMenu,
					showPlayerProfileMenu,
					hidePlayerProfileMenu,
					null,
					Panels(basicPanels)
					);

				addPanelBehavior(EPanel.DailyMissions,
					(bool p, bool i, object o) => { showDailyMissionsPanel(p, i); },
					hideDailyMissionsPanel,
					null,
					Panels(basicPanels)
					);

				addPanelBehavior(EPanel.Achievements,
					(bool p, bool i, object o) => { showAchievementsPanel(p, i); },
					hideAchievementsPanel,
					null,
					Panels(basicPanels)
					);

				addPanelBehavior(EPanel.DeckSelect,
					(bool p, bool i, object o) => { showDeckSelect(p, i); },
					hideDeckSelect,
					null,
					Panels(basicPanels)
					);

				addPanelBehavior(EPanel.RegisterInGamePanel,
					(bool p, bool i, object o) => { showRegisterInGamePanel(p, i); },
					hideRegisterInGamePanel,
					null,
					Panels(basicPanels)
					);

				addPanelBehavior(EPanel.Community,
					showCommunity,
					hideCommunity,
					null,
					Panels(basicPanels)
					);

				// CollectionMenu is a prior, so opening PathsPowers moves CollectionMenu directly
				// below it in the stack.
				addPanelBehavior(EPanel.PathsPowers,
					(bool p, bool i, object o) => { showPathsPowers(p, i); },
					hidePathsPowers,
					null,
					Panels(basicPanels),
					Panels(EPanel.CollectionMenu)
					);

				addPanelBehavior(EPanel.LoginNotification,
					LoginNotificationPanel.PanelStackShow,
					LoginNotificationPanel.PanelStackHide,
					null,
					Panels(basicPanels, EPanel.Credits)
					);

				addPanelBehavior(EPanel.ClosedBetaAccessRequiredPanel,
					ClosedBetaAccessRequiredPanel.PanelStackShow,
					ClosedBetaAccessRequiredPanel.PanelStackHide,
					null,
					Panels(basicPanels, EPanel.Credits)
					);

				addPanelBehavior(EPanel.PlayMenu,
					(bool p, bool i, object o) => { showPlayMenu(p, i); },
					hidePlayMenu,
					null,
					Panels(basicPanels)
					);

				addPanelBehavior(EPanel.CollectionMenu,
					(bool p, bool i, object o) => { showCollectionMenu(p, i); },
					hideCollectionMenu,
					null,
					Panels(basicPanels)
					);

				addPanelBehavior(EPanel.Store,
					(bool p, bool i, object o) => { showStorePanel(p, i, o); },
					hideStorePanel,
					null,
					Panels(basicPanels)
					);

				// From here on each play mode lists PlayMenu as a prior, keeping the play menu
				// beneath it.
				addPanelBehavior(EPanel.Story,
					(bool p, bool i, object o) => { showStoryPanel(p, i); },
					hideStoryPanel,
					null,
					Panels(basicPanels),
					Panels(EPanel.PlayMenu)
					);

				addPanelBehavior(EPanel.Casual1v1,
					showCasual1v1Panel,
					hideCasual1v1Panel,
					null,
					Panels(basicPanels),
					Panels(EPanel.PlayMenu)
					);

				addPanelBehavior(EPanel.Casual2v2,
					showCasual2v2Panel,
					hideCasual2v2Panel,
					null,
					Panels(basicPanels),
					Panels(EPanel.PlayMenu)
					);

				addPanelBehavior(EPanel.Brawl,
					(bool p, bool i, object o) => { showBrawlPanel(p, i); },
					hideBrawlPanel,
					null,
					Panels(basicPanels),
					Panels(EPanel.PlayMenu)
					);

				addPanelBehavior(EPanel.Trials,
					(bool p, bool i, object o) => { showTrialsPanel(p, i); },
					hideTrialsPanel,
					null,
					Panels(basicPanels),
					Panels(EPanel.PlayMenu)
					);

				addPanelBehavior(EPanel.TourneySchedule,
					(bool p, bool i, object o) => { showTourneySchedulePanel(p, i); },
					hideTourneySchedulePanel,
					null,
					Panels(basicPanels),
					Panels(EPanel.PlayMenu)
					);

				addPanelBehavior(EPanel.Puzzle,
					(bool p, bool i, object o) => { showPuzzlePanel(p, i, o); },
					hidePuzzlePanel,
					null,
					Panels(basicPanels),
					Panels(EPanel.PlayMenu)
					);

				addPanelBehavior(EPanel.Gauntlet,
					(bool p, bool i, object o) => { showGauntletPanel(p, i); },
					hideGauntletPanel,
					null,
					Panels(basicPanels),
					Panels(EPanel.PlayMenu)
					);

				addPanelBehavior(EPanel.Arena,
					(bool p, bool i, object o) => { showArenaPanel(p, i); },
					hideArenaPanel,
					null,
					Panels(basicPanels),
					Panels(EPanel.PlayMenu)
					);

				addPanelBehavior(EPanel.Ranked,
					showRankedPanel,
					hideRankedPanel,
					null,
					Panels(basicPanels),
					Panels(EPanel.PlayMenu)
					);

				addPanelBehavior(EPanel.PlayerProfileDetails,
					showPlayerProfileDetails,
					hidePlayerProfileDetails,
					null,
					Panels(basicPanels),
					null
					);

				// The hide adapter drops the popped flag; hidePortraitSelect always hides as a
				// pop.
				addPanelBehavior(EPanel.PortraitSelect,
					(bool p, bool i, object o) => { showPortraitSelect(p, i); },
					(bool p, bool i) => { hidePortraitSelect(i); },
					null,
					Panels(basicPanels)
					);
			}
		}

		/// <param name="showFn">How to show the panel</param>
		/// <param name="hideFn">How to hide the panel</param>
		/// <param name="companionPanels">Companion panels are panels that should be immediately subordinate to this panel; if they're not, force-show this panel</param>
		/// <param name="cohabitablePanels">Cohabitable panels can be in any location</param>
		/// <param name="priorPanels">Prior panels should raise themselves to being directly below this panel if they're in the stack</param>
		private void addPanelBehavior(EPanel panel, Action<bool, bool, object> showFn, Action<bool, bool> hideFn,
			IEnumerable<EPanel> companionPanels = null, IEnumerable<EPanel> cohabitablePanels = null,
			IEnumerable<EPanel> priorPanels = null)
		{
			// A second registration for the same panel fails Verify and is ignored, keeping the
			// first.
			if (XDebug.Verify(!panelBehaviors.ContainsKey(panel)))
			{
				var thing = new PanelBehavior(panel);
				thing.Show = showFn;
				thing.Hide = hideFn;
				if (companionPanels != null)
				{
					foreach (var ii in companionPanels)
					{
						thing.Companions.Add(ii);
					}
				}
				if (cohabitablePanels != null)
				{
					foreach (var ii in cohabitablePanels)
					{
						thing.Cohabitable.Add(ii);
					}
				}
				if (priorPanels != null)
				{
					foreach (var ii in priorPanels)
					{
						thing.Priors.Add(ii);
					}
				}
				panelBehaviors.Add(panel, thing);
			}
		}

		/// <summary>
		/// Pop the panel from the panel stack, showing whatever is at the top of the panel stack afterwards
		/// </summary>
		public void PopPanel(EPanel panel, bool showCurrent = false, bool immediate = false)
		{
			// Only a panel actually in the stack gets its hide callback with popped true and a
			// band container refresh; showCurrent still reshows the top even when nothing was
			// removed.
			if (ClientController.Instance.PanelStack.Remove(panel))
			{
				PanelBehavior bhv;
				if (XDebug.Verify(panelBehaviors.TryGetValue(panel, out bhv)))
				{
					if(bhv.Hide != null)
						bhv.Hide(true, immediate);
				}
				refreshBandPanelContainer();
			}
			if (showCurrent)
			{
				showCurrentMenu();
			}
		}

		/// <summary>
		/// Show the the panel suppressed, not on the top of the stack, but below the top of the stack, or of the cohabitable panels
		/// </summary>
		public void ShowPanelSuppressed(EPanel panel, bool immediate = false, object param = null)
		{
			// Looks for the bottommost stack entry whose own behavior lists that entry as neither
			// companion nor cohabitable. TopBar, PlayerProfile and the floating panels list
			// themselves as cohabitable and never qualify; Main does. Example: with Main, TopBar
			// and QuickLaunch stacked, the new panel is placed before Main with param.
			var hoist = ClientController.Instance.PanelStack.GetBottommost((EPanel pp) => {
				PanelBehavior bb;
				if(!XDebug.Verify(panelBehaviors.TryGetValue(pp, out bb)))
					return false;
				return !bb.Companions.Contains(pp) && !bb.Cohabitable.Contains(pp);
			});
			// With no qualifying entry, for example on an empty stack, the panel is shown normally
			// instead.
			if(hoist != EPanel.None)
			{
				ClientController.Instance.PanelStack.InsertBefore(hoist, panel, param);
			}
			else
			{
				ShowPanel(panel, immediate, param);
			}
		}
		/// <summary>
		/// Sets the current view to the panel-specified place it should show. Exclusive panels will be moved to the top-level and others will be pushed to the end of the panel stack.
		/// </summary>
		/// <param name="immediate">If set to <c>true</c> no transition will play.</param>
		public void ShowPanel(EPanel panel, bool immediate = false, object param = null)
		{
			// Order matters: other panels are shown or hidden first, priors are moved up next,
			// then the requested panel is shown and moved to the top with param, so it is
			// CurrentPanel when the band container refresh runs.
			PanelBehavior bhv;
			if (!XDebug.Verify(panelBehaviors.TryGetValue(panel, out bhv), "Failed get panel behavior for: {0}", panel))
				return;
			
			// Every panel except the requested one is visited. Companions are pushed if missing
			// and then shown. Cohabitable panels that are already in the stack are re-shown with
			// their stored parameter. Everything else is hidden. The loop relies on TopBar being
			// the first enum value and Last the last.
			for (var ii = EPanel.TopBar; ii < EPanel.Last; ii++)
			{
				if(ii == panel)
					continue;
				PanelBehavior bbhv;
				if (XDebug.Verify(panelBehaviors.TryGetValue(ii, out bbhv)))
				{
					// A companion that was missing is pushed and shown with pushed true; one
					// already present is reshown with pushed false.
					if (bhv.Companions.Contains(ii))
					{
						if(!ClientController.Instance.PanelStack.Contains(ii))
						{
							ClientController.Instance.PanelStack.Add(ii);
							bbhv.Show(true, false, null);
						}
						else
							bbhv.Show(false, false, null);
					} else if (bhv.Cohabitable.Contains(ii) && ClientController.Instance.PanelStack.Contains(ii)) {
						bbhv.Show(false, false, ClientController.Instance.PanelStack.GetValue(ii));
					}
					else
					{
						// Hidden with popped false: the panel keeps its stack position and is
						// shown again when the panels above it pop.
						bbhv.Hide(false, false);
					}
				}
			}
			// Each prior is taken out and appended with its stored value; because the requested
			// panel is appended right after, every prior ends directly beneath it.
			foreach(var ii in bhv.Priors) {
				object value = ClientController.Instance.PanelStack.GetValue(ii);
				ClientController.Instance.PanelStack.Remove(ii);
				ClientController.Instance.PanelStack.Add(ii, value);
			}


			// pushed is true only when the panel was not in the stack yet, so show callbacks can
			// tell a fresh open from a return.
			bool wasPushed = ClientController.Instance.PanelStack.Contains(panel);
			bhv.Show(!wasPushed, immediate, param);

			// Remove then Add moves an existing entry to the top and replaces its parameter.
			ClientController.Instance.PanelStack.Remove(panel);
			ClientController.Instance.PanelStack.Add(panel, param);
			
			refreshBandPanelContainer();
		}

		/// <summary>
		/// Pops band panels from the top down until none remain, hiding each as popped. The counter
		/// caps this at 100 pops; if the cap is reached the whole stack is cleared and the current
		/// menu reshown.
		/// </summary>
		private void popAllBandPanels()
		{
			int safety = 100;
			while(safety-- > 0)
			{
				var panel = ClientController.Instance.PanelStack.GetTopmost(ii => {return BandPanels.Contains(ii);});
				if(panel == EPanel.None)
					break;
				PopPanel(panel);
			}
			XDebug.Verify(safety > 0);
			if(safety <= 0)
			{
				ClearPanelStack();
				showCurrentMenu();
			}
		}

		/// <summary>
		/// Skipped when this menu is no longer in the scene. Shows the band container exactly when
		/// the current panel is a band panel, then refreshes the profile's menu buttons.
		/// </summary>
		private void refreshBandPanelContainer() {
			if (this.ExistsInScene())
			{
				var present = BandPanels.Contains(ClientController.Instance.CurrentPanel);
				
				if (XDebug.Verify(BandPanelContainer != null))
				{
					// React to band transitions
					BandPanelContainer.IsOn = present;
				}
				if (PlayerProfile != null)
				{
					PlayerProfile.RefreshMenuButtons();
				}
			}
		}

		/// <summary>
		/// An empty stack becomes Main when logged in or stand-alone; otherwise a login panel is
		/// shown, which adds its own entry. The top entry is then reshown with its stored
		/// parameter, which reapplies every companion and cohabitation rule.
		/// </summary>
		private void showCurrentMenu()
		{
			// This refreshes whatever is currently being shown, if it exists
			if (ClientController.Instance.PanelStack.Empty)
			{
				if (ClientController.Instance.IsStandAlone || ClientController.Instance.IsLoggedIn)
				{
					ClientController.Instance.PanelStack.Add(EPanel.Main);
				}
				else
				{
					showPressToStartOrLoginPanel();
				}
			}

			if (this.ExistsInScene())
			{
				var panel = ClientController.Instance.CurrentPanel;
				var param = ClientController.Instance.PanelStack.GetValue(panel);
				ShowPanel(panel, false, param);
			}
		}

		/// <summary>
		/// Runs when match queue activity changes and after continuing a saved game; it only
		/// refreshes a panel that is already visible and never opens one.
		/// </summary>
		private void refreshQuickLaunchPanel()
		{
			if (QuickLaunchPanel.IsActive())
			{
				// Update text
				showQuickLaunchPanel(false);
			}
		}

		/// <summary>
		/// Show the panel that is set for the current subscene
		/// </summary>
		private void setCurrentMenuFromSubscene()
		{
			// Reshows the stack first, then, when the current scene carries a subscene name
			// matching an EPanel name, shows that panel with the scene's Value as its parameter.
			showCurrentMenu();
			var curScene = ClientController.Instance.CurrentScene;
			// Show panel for subscene, will be no-op if not transitioning to a subscene
			if (curScene != null && !string.IsNullOrEmpty(curScene.SubScene)
				&& panelLookup.TryGetValue(curScene.SubScene, out var panel))
			{
				ShowPanel(panel, false, curScene.Value);
			}
		}

		/// <summary>
		/// Scene entry point. ClientController setup and message handlers come first,
		/// initPanelBehaviors must run before any ShowPanel, every wrapper is initialized and
		/// hidden, and only then does startLogin or onLogin decide what the player sees.
		/// </summary>
		private void Start()
		{
			ClientController.ApplicationInitialize();
			ClientController.UpdateTimeScale();

			ClientController.Instance.PushScene(SceneName.MainMenu2);
			// Removing before adding keeps a single subscription if a new menu instance starts
			// while ClientController persists.
			ClientController.Instance.OnMatchQueueActvityFlagsChanged -= refreshQuickLaunchPanel;
			ClientController.Instance.OnMatchQueueActvityFlagsChanged += refreshQuickLaunchPanel;

			// Player data, inventory and deck replies all lead to onGetPlayerData, which waits
			// until both player data and inventory exist.
			ClientController.Instance.MessageHandler.Register(EMessage.GetPlayerData, onGetPlayerData);
			ClientController.Instance.MessageHandler.Register(EMessage.GetInventory, onGetPlayerData);
			ClientController.Instance.MessageHandler.Register(EMessage.GetDeck, onGetPlayerData);

			TopBar.Init(null, false, NavButtonType.Settings, OnBackButtonPressed, EscapeKeyHandler);

			// Includes inactive children, so panels hidden in the scene are normalized as well.
			var dropdowns = GetComponentsInChildren<Dropdown>(true);
			foreach (var dropdown in dropdowns)
			{
				dropdown.Normalize();
			}

			var scrollRects = GetComponentsInChildren<ScrollRect>(true);
			foreach (var scrollRect in scrollRects)
			{
				scrollRect.Normalize();
			}

			FullScreenOverlay.Instance.FadeInScene();

			initPanelBehaviors();

			LoginPanel.Start();
			LoginKnownUser.Start();
			ServerAnnouncements.Start();
			TFAPanel.Start();
			MessageBox.Start();
			StatusIcon.Start();
			CruciblePanel.Start();
			LoginOrContinueAsGuestPanel.Start();
			RegisterPanel.Start();
			AccountUnverifiedPanel.Start();
			ChangeEmailPanel.Start();
			WebGLLoginPanel.Start();
			TermsOfServicePrivacyPolicyDialog.Hide(true);

			if (XDebug.Verify(TopBar.IsInstantiated))
			{
				TopBar.Instance.Hide(true);
			}

			if (XDebug.Verify(PlayerProfile != null))
			{
				PlayerProfile.Hide(true);
				this.SocialNotification = PlayerProfile.gameObject.GetComponentInChildrenCreateProxies<SocialNotification>();
			}
			if (XDebug.Verify(this.QuickLaunchPanel != null))
			{
				this.QuickLaunchPanel.Hide(true);
			}
			// Hidden at once and then shown, so the credits fade in from a clean start.
			if (XDebug.Verify(this.CreditsPanel != null))
			{
				this.CreditsPanel.Hide(true);
				this.CreditsPanel.Show();
			}
			
			if (XDebug.Verify(VersionText != null))
			{
				// Display version string from ClientConfig.cs
				VersionText.text = string.Format("v.{0}", ClientConfig.VersionString);
			}

			AudioData.Instance.MusicController.PlayMenu();
			AudioData.Instance.UiHomeScreenAmbient.Play2D();

			// Entering the menu already logged in, or stand-alone, skips login; firstLoad is
			// passed on as the login flag.
			if (ClientController.Instance.IsStandAlone || ClientController.Instance.IsLoggedIn)
			{
				// Already logged in
				onLogin(firstLoad);
			}
			else
			{
				startLogin();
			}

			if (firstLoad)
			{
				firstLoad = false;
				AudioData.Instance.UiHomeScreenLoad?.Play2D();
			}
		}

		/// <summary>
		/// Ticks UI navigation and drives the status icon's pulse every frame.
		/// </summary>
		private void Update()
		{
			UiNavigation.StaticUpdate();
			StatusIcon.Update();
		}

		/// <summary>
		/// Chooses the first screen for a player who is not logged in. A player who logged in
		/// before with a usable token logs in automatically when auto-connect is allowed, or sees
		/// the known-user panel. Without a token, or with no earlier registered login, the trusted
		/// Google session is logged out first and then a login panel or the login-or-guest choice
		/// is shown.
		/// </summary>
		private void startLogin()
		{
			if (!XDebug.Verify(!ClientController.Instance.IsStandAlone && !ClientController.Instance.IsLoggedIn))
			{
				return;
			}

			if (ClientController.Instance.HasRegisteredLoggedIn)
			{
				if (ClientController.Instance.CanLoginWithToken)
				{
					if (ClientController.Instance.AllowAutoConnect)
					{
						loginWithToken();
					}
					else
					{
						ShowPanel(EPanel.LoginKnownUser);
					}
				}
				else
				{
					this.LoginWithGoogleClientTrusted.Logout(showPressToStartOrLoginPanel);
				}
			}
			else
			{
				this.LoginWithGoogleClientTrusted.Logout(() => { ShowPanel(EPanel.LoginOrContinueAsGuest); });
			}
		}

		/// <summary>
		/// Aborts the connection attempt and forces the login screens back at once.
		/// </summary>
		private void cancelConnectAndLogin()
		{
			ClientController.Instance.CancelConnectAndLogin();
			ResetConnectionDialogs();
		}

		private void showLoginPanel()
		{
			SceneSingleton<MainMenu2>.Instance.ShowPanel(EPanel.Login);
		}

		/// <summary>
		/// beginLogin clears the stack and shows the connecting modal before the attempt starts;
		/// phaseUpdate, onConnectSucces, onConnectFail and onTFARequest receive its progress.
		/// </summary>
		private void loginWithPassword(string email, byte[] password)
		{
			beginLogin();

			// Log into the account
			ClientController.Instance.ConnectAndLogin(ClientController.LoginParameters.LoginWithPassword(
				email, password, phaseUpdate, onConnectSucces, onConnectFail, onTFARequest));
		}

		/// <summary>
		/// Missing login info or no usable token is reported through onConnectFail with
		/// InternalError, which keeps the login screens as they are instead of scheduling a reset.
		/// </summary>
		public void loginWithToken()
		{
			beginLogin();

			var persistedLoginInfo = ClientController.Instance.LoginInfo;

			if (XDebug.Verify(persistedLoginInfo != null && ClientController.Instance.CanLoginWithToken))
			{
				var parameters = ClientController.LoginParameters.LoginWithToken(
					persistedLoginInfo.AccountId, persistedLoginInfo.Token,
					phaseUpdate, onConnectSucces, onConnectFail);
				ClientController.Instance.ConnectAndLogin(parameters);
			}
			else
			{
				onConnectFail(null, "InternalError");
			}
		}

		/// <summary>
		/// A stored guest id that parses and is valid logs in with the stored password. Otherwise a
		/// connecting modal shows while site config is fetched, and the terms dialog follows before
		/// any guest account is created.
		/// </summary>
		private void createOrLoginAsGuest()
		{
			if (DBID.TryParse(PlayerPrefs.GetString("GuestAccountId"), out var guestAccountId) && guestAccountId != DBID.Invalid)
			{
				var guestAccountPassword = PlayerPrefs.GetString("GuestAccountPassword");
				loginAsGuest(guestAccountId, guestAccountPassword);
			}
			else
			{
				ShowCancelModalPanelAndCancelConnectFailed(Localization.Get("MainMenu_Connecting"), true);
				ClientController.Instance.GetSiteConfigRetry(showTermsOfServicePrivacyPolicyAfterSiteConfig);
			}
		}

		/// <summary>
		/// Does nothing while the modal does not exist. appendDots starts the dot animation,
		/// replacing any running one.
		/// </summary>
		private void UpdateCancelModalText(string text, bool appendDots)
		{
			if (CancelModalPanel.IsInstantiated)
			{
				CancelModalPanel.Instance.Text = text;
				if (appendDots)
				{
					this.SafeStartSingleCoroutine(ref DoShowCancelModalPanelAppendDotsCoroutine,
						DoShowCancelModalPanelAppendDots());
				}
			}
		}

		public void ShowCancelModalPanel(string text, bool appendDots)
		{
			ShowPanel(EPanel.CancelModalPanel);
			UpdateCancelModalText(text, appendDots);
		}

		/// <summary>
		/// Adds a one-shot handler: it removes itself on the first Closed event and, if the user
		/// cancelled, aborts the connection and resets to the login screens.
		/// </summary>
		public void ShowCancelModalPanelAndCancelConnectFailed(string text, bool appendDots)
		{
			ShowCancelModalPanel(text, appendDots);

			// Declared as null first so the lambda can refer to itself when unsubscribing.
			EventHandler<CancelModalPanelClosedEventArgs> onCanceled = null;
			onCanceled = (object sender, CancelModalPanelClosedEventArgs args) =>
			{
				CancelModalPanel.Instance.Closed -= onCanceled;
				if (args.Canceled)
				{
					cancelConnectAndLogin();
				}
			};
			CancelModalPanel.Instance.Closed += onCanceled;
		}

		/// <summary>
		/// Cycles the dots every 0.25 s while the modal is on the stack: base, base., base..,
		/// base..., then base again. The dot count is the extra length beyond the text captured
		/// when the coroutine started.
		/// </summary>
		private IEnumerator DoShowCancelModalPanelAppendDots()
		{
			if (CancelModalPanel.IsInstantiated)
			{
				var baseString = CancelModalPanel.Instance.Text;
				while (ClientController.Instance.PanelStack.Contains(EPanel.CancelModalPanel))
				{
					if (CancelModalPanel.IsInstantiated)
					{
						var currentString = CancelModalPanel.Instance.Text;
						var dotsWritten = currentString.Length - baseString.Length;
						if (dotsWritten < 3)
						{
							currentString += ".";
						}
						else
						{
							currentString = baseString;
						}
						CancelModalPanel.Instance.Text = currentString;
					}

					yield return new WaitForSeconds(TextUpdateInterval);
				}
			}
			DoShowCancelModalPanelAppendDotsCoroutine = null;
		}

		/// <summary>
		/// Drops the connecting modal; a fetched config leads to the terms dialog, a failure to a
		/// connection error dialog.
		/// </summary>
		private void showTermsOfServicePrivacyPolicyAfterSiteConfig(SiteConfig siteConfig, string error)
		{
			PopPanel(EPanel.CancelModalPanel);
			if (error == null)
			{
				ShowPanel(EPanel.TermsOfServicePrivacyPolicy);
			}
			else
			{
				GameDialog.ShowOk("MainMenu_ConnectFailed", null);
			}
		}

		/// <summary>
		/// Creates a guest account on the server and logs into it, with the same phase and result
		/// callbacks as the other login paths.
		/// </summary>
		public void CreateAndLoginToGuestAccount()
		{
			XDebug.Log("Attempting to create guest account");
			beginLogin();
			ClientController.Instance.ConnectAndLogin(ClientController.LoginParameters.CreateGuestAccount(
				phaseUpdate, onConnectSucces, onConnectFail));
		}

		private void loginAsGuest(DBID accountId, string password)
		{
			XDebug.Log("Attempting to login as guest account id {0}", accountId);
			beginLogin();
			ClientController.Instance.ConnectAndLogin(ClientController.LoginParameters.LoginAsGuest(
				accountId, password, phaseUpdate, onConnectSucces, onConnectFail));
		}

		private void loginWithGoogle()
		{
			beginLogin();
			loginWithOAuthProvider(OAuthProvider.Google);
		}

		private void loginWithFacebook()
		{
			beginLogin();
			loginWithOAuthProvider(OAuthProvider.Facebook);
		}

		/// <summary>
		/// Fills length bytes from the cryptographic random generator and maps each to alphabet[b %
		/// alphabet.Length]. With the 64-character alphabet used below, 256 is a multiple of 64, so
		/// every character is equally likely, and 48 characters carry 48 × 6 = 288 bits.
		/// </summary>
		private static string generateAuthToken(string alphabet, int length)
		{
			var bytes = new byte[length];
			using (var rng = new System.Security.Cryptography.RNGCryptoServiceProvider())
			{
				rng.GetBytes(bytes);
			}
			var builder = new StringBuilder(length);
			foreach (var b in bytes)
			{
				builder.Append(alphabet[b % alphabet.Length]);
			}
			return builder.ToString();
		}

		/// <summary>
		/// Returns the URL for the caller to open: the OAuth buttons and loginWithOAuthProvideriOS
		/// open it. The cancellable dialog and the polling coroutine are started before the URL is
		/// returned, so the token is already being watched when the browser opens.
		/// </summary>
		private string loginWithOAuthProvider(OAuthProvider oauthProvider)
		{
			// Still waiting to find a possible facebook user with an associated email address.
			// Ensures there is no race condition for early escape from polling.
			// This will make the player wait until they have requested their personal information from Facebook.
			// If there is no response then they will wait until the timeout expires.
			// This is more to avoid confusion that anything.
			// A better process would be to show a popup alerting the suer that the will be redirected to their browser shortly.
			// Also they could select to give up, closing the connection before the timeout expires.
			PopPanel(EPanel.CancelModalPanel);
			// Filled from Show's return value; the cancel callback reads the captured variable,
			// which holds the real token by the time the user can click.
			int dialogToken = 0;
			// no update to cancel modal text after redirect
			dialogToken = GameDialog.Show(Localization.Get("OAuthLoginWithBrowser"),
				Localization.Get("Cancel"), (int _dialogToken) =>
				{
					SceneSingleton<MainMenu2>.Instance.SafeStopCoroutine(ref loginWithOAuthPollCoroutine);
					GameDialog.Hide(dialogToken);
					// Cancel logging in and return to beginning
					ClientController.Instance.CancelConnectAndLogin();
					ResetConnectionDialogs();
				});

			// Launch external web browser to complete login process
			// Expect rhinoAuthToken to exist in collection external login cache
			// Request AccountID based on unique token
			// AccountID not found (invalid login) once when token not found on server
			// AccountID will be retrieved once when client token finally exists on server
			// Client will then receive associated accountID

			// 48 character random pure ASCII string
			string rhinoAuthToken = generateAuthToken(
				"ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/", 48);

			// Start polling before opening external browser
			SceneSingleton<MainMenu2>.Instance.SafeStartSingleCoroutine(
				ref loginWithOAuthPollCoroutine, loginWithOAuthProvider(rhinoAuthToken, dialogToken));

			var siteConfig = SiteConfig.Instance;
			if (siteConfig == null)
			{
				// don't know we'll have siteconfig but at least we'll have an empty string we can dereference
				siteConfig = new SiteConfig();
			}

			StringBuilder urlBuilder = new StringBuilder();
			// The query carries the provider name and the generated token; the polling coroutine
			// later asks the server for the account linked to that same token.
			urlBuilder.AppendUrlKeyValue("OAuthProvider", oauthProvider.GetName());
			urlBuilder.AppendUrlKeyValue("RhinoAuthToken", rhinoAuthToken);
			return siteConfig.GetWebsiteUrl("/Account/ExternalLogin?").PrefixWithHttpOrHttpsIfMissing() + urlBuilder.ToString();
		}

		/// <summary>
		/// Opens the returned URL in SafariViewController instead of an external browser.
		/// </summary>
		private void loginWithOAuthProvideriOS(OAuthProvider oauthProvider)
		{
			string url = loginWithOAuthProvider(oauthProvider);
			if (url != null) {
				SafariViewController.Instance.LaunchUrl(url);
			}
		}

		/// <summary>
		/// Shape of the JSON body returned by the account id lookup.
		/// </summary>
		class ExternalLoginAccountIdResponse
		{
			public DBID AccountId;
		}
		
		/// <summary>
		/// Polls for up to one hour. Each round waits for a site config request to finish, then
		/// asks the website for the account id tied to the token. A 200 with a parseable body hides
		/// the dialog and logs in with that id and the token; a 404 means the browser sign-in has
		/// not finished and waits 3 s; other statuses are logged with headers and body and also
		/// wait 3 s.
		/// </summary>
		private IEnumerator loginWithOAuthProvider(string rhinoAuthToken, int dialogToken)
		{
			DateTime startTime = DateTime.UtcNow;
			TimeSpan timeout = TimeSpan.FromHours(1);
			bool hasAccountId = false;

			// Poll until get account or timeout
			while (!hasAccountId && DateTime.UtcNow < startTime + timeout)
			{
				// Ensure site config is loaded first.
				YieldInstructionBasic getSiteConfigYieldInstruction = new YieldInstructionBasic(true);
				// The callback only ends the wait; whether a config exists is checked afterwards
				// through SiteConfig.Instance.
				ClientController.Instance.GetSiteConfigRetry((SiteConfig siteConfig, string error) =>
				{
					getSiteConfigYieldInstruction.keepWaiting = false;
				});
				yield return getSiteConfigYieldInstruction;

				if (SiteConfig.Instance != null)
				{
					var urlBuilder = new StringBuilder();
					urlBuilder.AppendUrlKeyValue("rhinoAuthToken", rhinoAuthToken);
					string url = SiteConfig.Instance.GetWebsiteUrl("/Account/ExternalLoginAccountId?");
					url = url.PrefixWithHttpOrHttpsIfMissing();

					using (var webRequest = UnityWebRequest.Get(url + urlBuilder.ToString()))
					{
						yield return webRequest.SendWebRequest();
				
						// A network error skips the status handling and the next round starts
						// without the 3 s wait.
						if (!webRequest.isNetworkError)
						{
							switch ((HttpStatusCode)webRequest.responseCode)
							{
								case HttpStatusCode.OK:
									// A 200 whose body does not parse leaves hasAccountId false,
									// so polling continues on the next round.
									if (Json.Parse<ExternalLoginAccountIdResponse>(webRequest.downloadHandler.text,
										out var response, out var error))
									{
										GameDialog.Hide(dialogToken);
										
										// login with accountId and token
										var parameters = ClientController.LoginParameters.LoginWithAccountIdAndToken(
											response.AccountId, rhinoAuthToken, phaseUpdate, onConnectSucces, onConnectFail);
										ClientController.Instance.ConnectAndLogin(parameters);
										
										// Success, leave polling loop
										hasAccountId = true;
									}
									
									break;
								
								case HttpStatusCode.NotFound:
									// 404 This is a normal error condition. AccountID does not exist on server.
									// We have not received and confirmation that client token exists on server yet.
									// Loop until server confirms existence of client token.
									// Wait 3 seconds before each poll for accountID (after the external login!)			
									yield return new WaitForSeconds(3f);
									break;
								
								default:
									// Headers and body are gathered only to make the warning
									// useful when an unexpected status arrives.
									var headers = webRequest.GetResponseHeaders();
									var headersStringBuilder = new StringBuilder();
									if (headers != null)
									{
										foreach (var kvp in headers)
										{
											headersStringBuilder.AppendFormat("{0}: {1}\n", kvp.Key, kvp.Value);
										}
									}

									var output = webRequest.downloadHandler;
									var body = string.Empty;
									if (output != null)
									{
										body = output.text;
									}
									
									XDebug.LogWarning("Unhandled http status code: {0}, headers: {1}, body:\n{2}",
										webRequest.responseCode, headersStringBuilder, body);
									
									yield return new WaitForSeconds(3f);
									break;
							}
						}
					}
				}
			}

			// Don't attempt to stop if already complete.
			loginWithOAuthPollCoroutine = null;
		}

		/// <summary>
		/// Shared start of every login: empties the stack, shows the cancellable connecting modal,
		/// and passes online mode plus a flag for not yet connected to StatusIcon.Show.
		/// </summary>
		private void beginLogin()
		{
			ClearPanelStack();
			ShowCancelModalPanelAndCancelConnectFailed(Localization.Get("MainMenu_Connecting"), true);
			StatusIcon.Show(1, !ClientController.Instance.IsConnected);
		}

		/// <summary>
		/// Maps each login phase to the connecting modal's text; Connected is the only phase shown
		/// without animated dots, and VersionCheck leaves the text unchanged.
		/// </summary>
		private void phaseUpdate(ClientController.LoginParameters.ELoginPhase phase)
		{
			if (!SceneSingleton<MainMenu2>.Instance.ExistsInScene())
				return;
			switch (phase)
			{
				case ClientController.LoginParameters.ELoginPhase.FetchingSiteConfig:
					UpdateCancelModalText(Localization.Get("MainMenu_Connecting"), true);
					break;

				case ClientController.LoginParameters.ELoginPhase.Connecting:

					UpdateCancelModalText(Localization.Get("MainMenu_Connecting"), true);
					break;

				case ClientController.LoginParameters.ELoginPhase.Connected:
					UpdateCancelModalText(Localization.Get("MainMenu_Connected"), false);
					break;

				case ClientController.LoginParameters.ELoginPhase.Authenticating:
					UpdateCancelModalText(Localization.Get("MainMenu_Authenticating"), true);
					break;

				case ClientController.LoginParameters.ELoginPhase.AwaitingTFA:
					UpdateCancelModalText(Localization.Get("MainMenu_SendingTFA"), true);
					break;

				case ClientController.LoginParameters.ELoginPhase.VersionCheck:
					break;
			}
		}

		/// <summary>
		/// Ignored once this menu has left the scene; otherwise the menu proceeds as for any login.
		/// </summary>
		private void onConnectSucces()
		{
			if (!SceneSingleton<MainMenu2>.Instance.ExistsInScene())
			{
				return;
			}
			onLogin(true);
		}

		/// <summary>
		/// Server errors may arrive as the key or already localized, so each known case is matched
		/// in both forms. A bad version, bad login or internal error keeps the current screens so
		/// the user can retry; closed beta access shows its own panel and no dialog; any other
		/// error shows the dialog and schedules a reset to the login screens one second later.
		/// </summary>
		private void onConnectFail(ClientController.LoginParameters loginParams, string error)
		{
			if (!SceneSingleton<MainMenu2>.Instance.ExistsInScene())
				return;

			PopPanel(EPanel.CancelModalPanel);

			var errorText = error;
			bool resetDialogs = true;
			bool showErrorDialog = true;

			// Sometimes error is not localized.
			// Only English is valid, as the localize key is not what gets to the server
			// The client in normally localized either English or some other language, sending back the localized version
			if (error == "InvalidClientVersion" || error == Localization.TryLocalize("InvalidClientVersion"))
			{
				resetDialogs = false;
			}
			else if (error == "InvalidLogin" || error == Localization.TryLocalize("InvalidLogin"))
			{
				LoginPanel.PasswordField.Instance.text = string.Empty;
				// Forgets the saved token so later attempts do not reuse it.
				ClientController.Instance.LoginInfo.Token = null;
				resetDialogs = false;
			}
			else if (error == "InternalError" || error == Localization.TryLocalize("InternalError"))
			{
				resetDialogs = false;
			}
			else if (error == "ErrorClosedBetaAccessRequired")
			{
				resetDialogs = false;
				showErrorDialog = false;
				ShowPanel(EPanel.ClosedBetaAccessRequiredPanel);
			}

			if (showErrorDialog)
			{
				GameDialog.ShowOk(Localization.TryLocalize(errorText));
			}

			if (resetDialogs)
			{
				// Token in 1..100000 derived from the clock; for example 1234567 ms gives 34567 +
				// 1 = 34568. The delayed reset runs only if no newer failure or direct reset has
				// replaced the field in the meantime.
				int tok = resetConnectionDialogToken = unchecked((int)(XTime.Milliseconds) % 100000 + 1);
				this.DoAfterDelay(1, () =>
				{
					ResetConnectionDialogs(tok);
				});
			}
		}

		/// <summary>
		/// Ignored once this menu has left the scene; the passcode panel opens after a one-second
		/// delay.
		/// </summary>
		private void onTFARequest()
		{
			if (!SceneSingleton<MainMenu2>.Instance.ExistsInScene())
			{
				return;
			}
			// Wait 1s before opening TFA panel.
			// Hack to fix a bug where the black background panel of the TFAPanel would appear behind the TFA pane
			SceneSingleton<MainMenu2>.Instance.
				DoAfterDelay(1, () => { TFAPanel.Show(); });
		}

		/// <summary>
		/// tok 0 forces the reset and, by clearing the field, cancels any pending delayed one.
		/// After clearing the stack, a player who logged in before gets the known-user or login
		/// form; others get the login-or-guest choice.
		/// </summary>
		private void ResetConnectionDialogs(int tok=0)
		{
			if (tok == 0 || resetConnectionDialogToken == tok)
			{
				resetConnectionDialogToken = 0;
				PopPanel(EPanel.CancelModalPanel);
				ClearPanelStack();
				if (ClientController.Instance.HasRegisteredLoggedIn)
				{
					showPressToStartOrLoginPanel();
				}
				else
				{
					ShowPanel(EPanel.LoginOrContinueAsGuest);
				}
			}
		}

		/// <summary>
		/// Pops the top entry until the stack is empty so every panel's hide callback runs.
		/// </summary>
		private void ClearPanelStack()
		{
			while (!ClientController.Instance.PanelStack.Empty)
			{
				SceneSingleton<MainMenu2>.Instance.PopPanel(ClientController.Instance.PanelStack.Top);
			}
		}

		private void showPressToStartOrLoginPanel()
		{
			showLoginKnownUserOrLoginPanel();
		}

		/// <summary>
		/// A usable saved token offers one-click login; otherwise the full login form appears.
		/// </summary>
		private void showLoginKnownUserOrLoginPanel()
		{
			if (ClientController.Instance.CanLoginWithToken)
			{
				ShowPanel(EPanel.LoginKnownUser);
			}
			else
			{
				showLoginPanel();
			}
		}
		
		/// <summary>
		/// Detaches from ClientController, which outlives this scene; the IsInstantiated check
		/// skips that when it no longer exists.
		/// </summary>
		public override void OnDestroy()
		{
			UnregisterLoggedInMessageHandlers();
			if (ClientController.IsInstantiated)
			{
				ClientController.Instance.MessageHandler.Unregister(EMessage.GetPlayerData, onGetPlayerData);
				ClientController.Instance.MessageHandler.Unregister(EMessage.GetInventory, onGetPlayerData);
				ClientController.Instance.MessageHandler.Unregister(EMessage.GetDeck, onGetPlayerData);
				ClientController.Instance.GuestAccountRegistrationStatusChanged -=
					OnGuestAccountRegistrationStatusChanged;
				ClientController.Instance.OnMatchQueueActvityFlagsChanged -= refreshQuickLaunchPanel;
			}
			LoginAlertPanel.Dispose();
			base.OnDestroy();
		}

		/// <summary>
		/// True when the current panel's behavior does not list panel as cohabitable; if the
		/// current panel has no behavior, Verify fails and the result is false.
		/// </summary>
		public bool IsBlocked(EPanel panel)
		{
			EPanel top = ClientController.Instance.CurrentPanel;
			PanelBehavior bhv;
			return XDebug.Verify(panelBehaviors.TryGetValue(top, out bhv) && bhv.Cohabitable != null) && !bhv.Cohabitable.Contains(panel);
		}

		/// <summary>
		/// Keeps the email for the next login but clears the rest, turns remember-me off, and
		/// disconnects only after the trusted Google logout completes.
		/// </summary>
		private void LogOut()
		{
			ShowCancelModalPanel(Localization.Get("Menu_LoggingOut"), true);
			ClientController.Instance.ClearLoginInfoExceptEmail();
			ClientController.Instance.RememberMe = false;
			this.LoginWithGoogleClientTrusted.Logout(() => {Disconnect();});
		}
		
		/// <summary>
		/// Clears the logged-in callbacks and reloads the main menu scene so the menu starts over
		/// from a fresh instance.
		/// </summary>
		private void Disconnect()
		{
			ClientController.Instance.Disconnect();
			ClientController.Instance.AllowAutoConnect = false;
			UnregisterLoggedInMessageHandlers();
			// Intentionally loading a scene, instead of menu, to force UIEngine to destroy completely.
			// Should not have to do this, but doing it this way now since we are currently in Beta.
			ClientController.Instance.LoadMainMenu();
		}

		/// <summary>
		/// Callbacks are assigned rather than added, so the latest menu replaces any previous one;
		/// UnregisterLoggedInMessageHandlers sets them back to null.
		/// </summary>
		private void RegisterLoggedInMessageHandlers()
		{
			ClientController.Instance.OnDisconnect = onLoggedInDisconnect;
			ClientController.Instance.OnReconnectSuccess = onReconnectSuccess;
			ClientController.Instance.OnReconnectFailed = onReconnectFailed;
			ClientController.Instance.DefaultMessageHandler.Register(EMessage.Error, onErrorMessage);
		}

		private void UnregisterLoggedInMessageHandlers()
		{
			if (ClientController.IsInstantiated)
			{
				ClientController.Instance.OnDisconnect = null;
				ClientController.Instance.OnReconnectSuccess = null;
				ClientController.Instance.OnReconnectFailed = null;
				ClientController.Instance.DefaultMessageHandler.Unregister(EMessage.Error, onErrorMessage);
			}
		}

		/// <summary>
		/// Runs after a successful login or when entering the menu already logged in. It drops the
		/// modal and passcode panel, rebuilds the stack from the current scene's subscene, then
		/// requests player data and inventory, whose replies reach onGetPlayerData to pick the home
		/// screen. A reconnect already in progress schedules the connection-lost dialog at once.
		/// </summary>
		internal void onLogin(bool isLogin)
		{
			PopPanel(EPanel.CancelModalPanel);
			TFAPanel.Hide();
			ClearPanelStack();
			setCurrentMenuFromSubscene();

			if (ClientController.Instance.IsLoggedIn)
			{
				RegisterLoggedInMessageHandlers();
			}

			ClientController.Instance.SendTimeZone();
			ClientController.Instance.ClearLocalPlayerSave();
			ClientController.Instance.RetrievePlayerData(true);
			ClientController.Instance.GetInventory(false);
			updateStatusIcon();
			ServerAnnouncements.TryShow();

			if (ClientController.Instance.IsReconnecting)
			{
				onLoggedInDisconnect();
			}
		}

		/// <summary>
		/// Mode 0 in stand-alone and 1 online, blinking while reconnecting.
		/// </summary>
		private void updateStatusIcon()
		{
			if (XDebug.Verify(StatusIcon != null))
			{
				var mode = ClientController.Instance.IsStandAlone ? 0 : 1;
				var blinking = ClientController.Instance.IsReconnecting;
				StatusIcon.Show(mode, blinking);
			}
		}

		/// <summary>
		/// Queues the message and starts the display chain only when none is running, so messages
		/// appear one after another.
		/// </summary>
		private void EnqueueLoginError(string message)
		{
			loginErrorMessages.Enqueue(message);
			if (!displayingLogingErrors)
			{
				displayingLogingErrors = true;
				DisplayNextLoginErrorMessage();
			}
		}

		/// <summary>
		/// Each dismissal waits 0.25 s, the fade-out time, before the next message. With the queue
		/// empty, an active passcode panel is shown again; otherwise the login screens are reset.
		/// </summary>
		private void DisplayNextLoginErrorMessage()
		{
			if (loginErrorMessages.Count > 0)
			{
				var text = loginErrorMessages.Dequeue();
				MessageBox.Show(text, () =>
				{
					this.DoAfterDelay(0.25f, () => { DisplayNextLoginErrorMessage(); });
				});
			}
			else
			{
				if (TFAPanel.IsActive)
				{
					TFAPanel.Show();
				}
				else
				{
					ResetConnectionDialogs();
				}

				displayingLogingErrors = false;
			}
		}
		
		/// <summary>
		/// Sets MenuDialog so hideDisconnectDialog can tell this dialog apart; Cancel gives up and
		/// disconnects.
		/// </summary>
		private void showReconnectStatus()
		{
			ModalStates.Instance.Set(ModalState.MenuDialog);
			MessageBox.Show(Localization.Get("MainMenu_ConnectionLost"), Localization.Get("Cancel"),
				() =>
				{
					ModalStates.Instance.Clear(ModalState.MenuDialog);
					Disconnect();
				});
		}

		/// <summary>
		/// Cancels a pending connection-lost dialog and hides the message box only while the
		/// MenuDialog modal state, set by this class's own dialogs, is active.
		/// </summary>
		private void hideDisconnectDialog()
		{
			this.SafeStopCoroutine(ref disconnectDialogCoroutine);

			// Only hide our own dialog
			if (ModalStates.Instance.IsActive(ModalState.MenuDialog))
			{
				ModalStates.Instance.Clear(ModalState.MenuDialog);
				MessageBox.Hide();
			}
		}

		/// <summary>
		/// Seconds a disconnect must last before the connection-lost dialog appears; a reconnect
		/// within that time cancels it.
		/// </summary>
		private const float reconnectDialogDelay = 3f;
		private Coroutine disconnectDialogCoroutine;
		
		/// <summary>
		/// Restarts the countdown on each disconnect, so only one dialog is pending.
		/// </summary>
		private void onLoggedInDisconnect()
		{
			hideDisconnectDialog();
			disconnectDialogCoroutine = this.DoAfterDelay(reconnectDialogDelay, showReconnectStatus);
		}

		private void onReconnectSuccess(ReconnectResponseMessage message)
		{
			hideDisconnectDialog();
		}

		/// <summary>
		/// Clears the screens and shows a failure message whose OK disconnects and reloads the
		/// menu.
		/// </summary>
		private void onReconnectFailed(string error)
		{
			hideDisconnectDialog();
			ClearPanelStack();
			ModalStates.Instance.Set(ModalState.MenuDialog);
			MessageBox.Show(Localization.Get("MainMenu_FailedToReconnect"), () => {
				ModalStates.Instance.Clear(ModalState.MenuDialog);
				Disconnect();});
		}

		public void showTopBar()
		{
			if (TopBar.IsInstantiated)
			{
				TopBar.Instance.Show();
			}
		}
		public void hideTopBar()
		{
			if (TopBar.IsInstantiated)
			{
				TopBar.Instance.Hide();
			}
		}

		/// <summary>
		/// Places the account prompt for the player's state below the current panel: the unverified
		/// notice, the register prompt, or neither for a full account. The registration handler is
		/// attached only for guests. The quick launch content is refreshed and the current menu
		/// reshown, since the prompt changes may have moved stack entries.
		/// </summary>
		public void ShowPlayerProfileAndMainMenu()
		{
			// Valid for LoggedIn or StandAlone state
			if (XDebug.Verify(ClientController.Instance.HasPlayerData))
			{
				var playerData = ClientController.Instance.PlayerData;
				if (playerData.IsAccountPendingVerification)
				{
					// The account is created not yet verified, show unverified panel
					ShowPanelSuppressed(EPanel.AccountUnverifiedPanel);
				}
				else if (playerData.IsGuestAccount)
				{
					// The user still has a guest account, so show the register panel.
					ShowPanelSuppressed(EPanel.RegisterPanel);
				}
				else
				{
					PopPanel(EPanel.RegisterPanel);
					PopPanel(EPanel.AccountUnverifiedPanel);
				}
			}

			if (ClientController.Instance.PlayerData.IsGuestAccount)
			{
				ClientController.Instance.GuestAccountRegistrationStatusChanged +=
					OnGuestAccountRegistrationStatusChanged;
			}
			else
			{
				ClientController.Instance.GuestAccountRegistrationStatusChanged -=
					OnGuestAccountRegistrationStatusChanged;
			}

			if (GuestAccountRegisterPendingButton != null)
			{
				GuestAccountRegisterPendingButton.OnEmailUpdated();
			}

			refreshQuickLaunchPanel();

			// Changing the profile can bring away a panel
			showCurrentMenu();
		}

		/// <summary>
		/// Decides the home screen once player data and inventory are both present. Checks run in
		/// order: an active 2v2 challenge opens Casual2v2; a queued match opens its queue panel
		/// when Main is current; a pending mission opens Welcome; otherwise Story 001 may start at
		/// once for a new player, else the profile and main menu are shown along with any login
		/// notification.
		/// </summary>
		private void onGetPlayerData(NetMessage untypedMessage)
		{
			if (!this.ExistsInScene() || !isActiveAndEnabled)
			{
				// This test gets invoked when we blank-out when exiting to launcher.
				// To prevent a wall of errors, we exit here. Could alternately put an .ExistsInScene
				// check on this entire event chain, and just return false up the line if don't exist.
				return;
			}

			// Both PlayerData and Inventory update caused us to want to re-evaluate our state, as we're
			// often a little discomboobulated if we're still mid inventory request. For example, we don't
			// know if that last card dusted leaves us without a pack.

			if (!ClientController.Instance.HasPlayerData || !ClientController.Instance.HasInventory)
			{
				return;
			}

			TopBar.Instance.ShowCurrencyPanel(true);

			// Decide whether the Welcome panel should be shown
			bool hasMission = !ClientController.Instance.IsMob && ClientController.Instance.Difficulty == GameDifficulty.None;
			// A mission counts as pending when not on mobile and no difficulty is chosen; if
			// mission state exists without a combat mission, difficulty is set to Hard instead and
			// Welcome is not shown.
			if (hasMission && ClientController.Instance.HasMissionState && !ClientController.Instance.MissionState.HasCombatMission)
			{
				hasMission = false;
				ClientController.Instance.SetDifficulty(GameDifficulty.Hard);
			}

			// This is the only place we take the player directly to a challenge
			if (ClientController.GetActiveChallengeState(out var state, out var challenger, MatchType.TwoHG))
			{
				// We're in a challenge, skip main menu altogether
				ShowPanel(EPanel.Casual2v2);
			}
			else
			{
				if (ClientController.Instance.IsMatchOnDeck)
				{
					if (ClientController.Instance.CurrentPanel == EPanel.Main)
					{
						ShowMatchQueuePanel();
					}
				}
				else
				{
					if (hasMission)
					{
						ShowPanel(EPanel.Welcome);
					}
					else
					{
						if (!WelcomePanel.IsInstantiated || !WelcomePanel.Instance.IsActive())
						{
							// This should maybe be a modal state
							if (ShouldStartStory001Immediately)
							{
								BeginStory001();
								return;
							}
						}

						ShowPlayerProfileAndMainMenu();
						LoginNotificationPanel.TryShow();
					}
				}
			}
		}

		/// <summary>
		/// The first time a player logs in, they need to get through Story 001, as part of tutorialling.
		/// It needs to happen as early as possible, overruling QuickLaunch context stuff, and damn near being an ironman mission.
		/// This is the place to specify that we override all else to hard-force story 001, but only the very first time.
		/// </summary>
		public bool ShouldStartStory001Immediately
		{
			get
			{
				// This is the first place we'll know:
				// 1) That this is the player's first login, by fiat server evaluation for [User].FirstStoryComplete
				// 2) If they're in a game which they shouldn't interrupt, but there is no game right now
				var pd = ClientController.Instance.PlayerData;
				// HasStartedStory001ImmediatelyOnLogin, set by BeginStory001, stops this from
				// firing a second time; a story, brawl or puzzle game in progress also blocks it.
				if (pd != null && !ClientController.Instance.IsMob && !pd.Missions.IsComplete(MissionDatabase.Story001Guid))
				{
					if (!ClientController.Instance.HasStartedStory001ImmediatelyOnLogin
						&& !ClientController.Instance.StoryGameInProgress 
						&& !ClientController.Instance.BrawlGameInProgress
						&& !ClientController.Instance.PuzzleGameInProgress)
					{
						return true;
					}
				}

				return false;
			}
		}

		/// <summary>
		/// Clears the band panels, then opens the panel for the queued match type; any other type
		/// is only logged.
		/// </summary>
		public void ShowMatchQueuePanel()
		{
			if (!XDebug.Verify(ClientController.Instance.InMatchQueue))
			{
				return;
			}

			popAllBandPanels();

			switch (ClientController.Instance.MatchQueueMatchType)
			{
				case MatchType.Arena:
					ShowPanel(EPanel.Arena);
					break;

				case MatchType.TwoHG:
					ShowPanel(EPanel.Casual2v2);
					break;

				case MatchType.Ranked:
					ShowPanel(EPanel.Ranked);
					break;

				case MatchType.Versus:
					ShowPanel(EPanel.Casual1v1);
					break;

				default:
					XDebug.LogWarning(string.Format("Unhandled match type {0}.",
						ClientController.Instance.MatchQueueMatchType));
					break;
			}
		}

		/// <summary>
		/// Sets the started flag before launching so ShouldStartStory001Immediately turns false
		/// even if the mission does not begin.
		/// </summary>
		public void BeginStory001()
		{
			ClientController.Instance.HasStartedStory001ImmediatelyOnLogin = true;
			ClientController.Instance.BeginStoryMission(WorldDatabase.Instance.missiondb.Story001);
		}

		/// <summary>
		/// Swaps the account prompt to match the new state, then keeps the pending-register button
		/// for guests and destroys it otherwise.
		/// </summary>
		private void OnGuestAccountRegistrationStatusChanged(object sender, EventArgs args)
		{
			var playerData = ClientController.Instance.PlayerData;
			if (playerData != null)
			{
				if (playerData.IsAccountPendingVerification)
				{
					// switched to unverified account
					PopPanel(EPanel.RegisterPanel, true);
					ShowPanelSuppressed(EPanel.AccountUnverifiedPanel);
				}
				else if (playerData.IsGuestAccount)
				{
					// switched to guest account
					PopPanel(EPanel.AccountUnverifiedPanel, true);
					ShowPanelSuppressed(EPanel.RegisterPanel);
				}
				else
				{
					// switched to a full account
					PopPanel(EPanel.RegisterPanel);
					PopPanel(EPanel.AccountUnverifiedPanel, true);
				}
			}
			
			if (ClientController.Instance.PlayerData.IsGuestAccount)
			{
				// guest (pending, or not pending creation), refresh the button.
				if (GuestAccountRegisterPendingButton != null)
				{
					GuestAccountRegisterPendingButton.OnEmailUpdated();
				}
			}
			else
			{
				GameObjectUtil.SafeDestroy(ref GuestAccountRegisterPendingButton);
			}
		}

		public void OnBackButtonPressed()
		{
			EscapeMenu.ToggleEscapeMenu();
		}

		/// <summary>
		/// If you're in a band panel, e.g. one of the middle, pool-from-buffet panels pop it.
		/// </summary>
		/// <returns></returns>
		public bool TryPopBandPanel()
		{
			// Only band panels are popped here. A current Casual2v2 panel first gets a chance to
			// close its own popup; otherwise the current panel is popped and whatever lies beneath
			// is shown.
			if (BandPanels.Contains(ClientController.Instance.CurrentPanel))
			{
				// Many sub-panel popups e.g. plot nodes can escape their own dialog pop-ups
				// Try these first, leaving the mainmenu in tact
				if (ClientController.Instance.CurrentPanel == EPanel.Casual2v2 && Casual2v2Panel.IsInstantiated)
				{
					if (Casual2v2Panel.Instance.TryEscape())
					{
						return true;
					}
				}
				// All panels should be escapable
				PopPanel(ClientController.Instance.CurrentPanel, true);
				return true;
			}
			else
			{
				return false;
			}
		}

		public void EscapeKeyHandler()
		{
			// Escape is ignored while the application is not focused. Modal states get first
			// refusal, then band panels, and only then the escape menu toggles.
			if (Application.isFocused)
			{
				// If we are in the middle of a dialog, ignore escape altogether, or the operations of whatever the dialog is waiting for could queue up a period of "PopStack.Count" stack emptying dialogs
				if (ModalStates.TryEscape())
				{
					return;
				}

				// If we are in a band panel which is capable of popping itself to the next lowest band panel, just do that
				if (TryPopBandPanel())
				{
					return;
				}

				// Otherwise, use the Escape menu
				EscapeMenu.ToggleEscapeMenu();
			}
		}

		/// <summary>
		/// Server errors may be keys or plain text: known keys are localized and other text is
		/// shown as it is. Closing the dialog reshows the current menu.
		/// </summary>
		private void onErrorMessage(NetMessage untypedMessage)
		{
			var message = untypedMessage as ErrorMessage;
			if (!XDebug.Verify(message != null))
			{
				return;
			}

			var localizedErrorString = message.Error;
			if (Localization.ContainsKey(localizedErrorString))
			{
				localizedErrorString = Localization.Get(localizedErrorString);
			}

			GameDialog.Show(localizedErrorString, Localization.Get("OK"), (tok) =>
			{
				GameDialog.Hide(tok);
				showCurrentMenu();
			});
		}

		/// <summary>
		/// Asks for confirmation; only the confirm button goes on to LogOut.
		/// </summary>
		public void OnClickLogoutButton()
		{
			GameDialog.Show(Localization.Get("MainMenu_LogoutConfirmation"),
				Localization.Get("MainMenu_Logout"), LogoutConfirmClicked,
				Localization.Get("Cancel"), GameDialog.Hide);
		}

		private void LogoutConfirmClicked(int dialogToken)
		{
			GameDialog.Hide(dialogToken);
			LogOut();
		}

		/// <summary>
		/// Null tooltips become empty strings; the color applies only to the second line.
		/// </summary>
		private void setTooltip(string tooltip, string tooltip2, Color color)
		{
			if (XDebug.Verify(MainMenuTooltip != null))
			{
				MainMenuTooltip.text = tooltip == null ? "" : tooltip;
			}
			if (XDebug.Verify(MainMenuTooltip2 != null))
			{
				MainMenuTooltip2.text = tooltip2 == null ? "" : tooltip2;
				MainMenuTooltip2.color = color;
			}
		}

		private void showWelcomePanel(bool pushed, bool immediate, object param = null)
		{
			WelcomePanel.InstantiateAndShow(WelcomePanelPrefab, WelcomeLoadInPanelParent, pushed, immediate);
		}

		private void hideWelcomePanel(bool removed, bool immediate)
		{
			if (WelcomePanel.IsInstantiated && WelcomePanel.Instance.IsActive())
			{
				WelcomePanel.Instance.Hide(removed, immediate);
			}
		}
		
		// Band section predicates
		public bool ProfileHasCue()
		{
			// The profile entry is cued while level-up or Maat rewards wait to be collected.
			return ClientController.Instance.HasLevelUpRewardsToCollect()
				|| ClientController.Instance.HasMaatRewardsToCollect()
				;
		}
		public bool DecksHasCue()
		{
			return false;
		}
		public bool CollectionsHasCue()
		{
			return CardsHasCue() || PacksHasCue();
		}
		public bool CardsHasCue(){
			return ClientController.Instance.HasNewCards();
		}
		/// <summary>
		/// Cued when packs exist and DisplayCueValuePacks is 0. PacksMenuClick stores the current
		/// count, and the stored value follows the count downward. Example: opening the menu with 3
		/// packs stores 3, no cue; opening all 3 lowers the stored value to 0, so receiving 2 new
		/// packs cues again.
		/// </summary>
		public bool PacksHasCue(){
			if (!ClientController.Instance.HasInventory)
			{
				// Also covered by CouldListen.
				return false;
			}

			var packCount = GetPackCount();

			// Cannot decrement the value from the client.
			if (ClientController.Instance.DisplayCueValuePacks > packCount)
			{
				ClientController.Instance.DisplayCueValuePacks = packCount;
			}
			return ClientController.Instance.DisplayCueValuePacks == 0 && packCount > 0;
		}
		public bool PortraitsHasCue(){
			return false;
		}
		public bool PathsPowersHasCue(){
			return false;
		}
		public bool GalleryHasCue(){
			return false;
		}
		/// <summary>
		/// The play entry is cued by a story combat mission, a gauntlet in progress or an arena in
		/// progress.
		/// </summary>
		public bool PlayHasCue()
		{
			return StoryHasCue()
			|| GauntletHasCue()
			|| ArenaHasCue();
		}

		/// <summary>
		/// Requires the Story entry to be valid and a combat mission to exist in the mission state.
		/// </summary>
		public bool StoryHasCue()
		{
			return MenuValidate(EPanel.Story)
				&& ClientController.Instance.HasMissionState
				&& ClientController.Instance.MissionState.HasCombatMission;
		}

		public bool GauntletHasCue()
		{
			return ClientController.Instance.GauntletInProgress;
		}
		public bool ArenaHasCue()
		{
			return ClientController.Instance.ArenaInProgress;
		}
		public bool BrawlHasCue()
		{
			return ClientController.Instance.BrawlGameInProgress;
		}

		public bool PuzzleHasCue()
		{
			return Puzzle.PuzzleHasCue(ClientController.Instance.PuzzleProgress, ClientController.Instance.PlayerLevel);
		}

		public bool TrialsHasCue()
		{
			return false;
		}
		public bool TourneyHasCue(){
			return false;
		}
		public bool Casual1v1HasCue()
		{
			return false;
		}
		public bool Casual2v2HasCue()
		{
			return false;
		}
		public bool RankedHasCue()
		{
			return false;
		}
		/// <summary>
		/// Cued when gold has reached the core pack price since the store was last opened.
		/// StoreMenuClick stores the current gold, and the stored value follows gold downward.
		/// Example: price 100, stored 120, gold spent to 60 stores 60; gold back up to 110 gives 60
		/// &lt; 100 and 100 &lt;= 110, so the cue appears.
		/// </summary>
		public bool StoreHasCue(){
			if (ClientController.Instance.IsMob || !ClientController.Instance.HasPlayerData)
			{
				// Also covered by CouldListen.
				return false;
			}

			var corePackPrice = getCorePackPrice();

			// Cannot decrement the value from the client.
			if (ClientController.Instance.DisplayCueValueGold > ClientController.Instance.Gold)
			{
				ClientController.Instance.DisplayCueValueGold = ClientController.Instance.Gold;
			}
			return ClientController.Instance.DisplayCueValueGold < corePackPrice
				&& (corePackPrice <= ClientController.Instance.Gold);
		}
		/// <summary>
		/// A null result from the weekly chest's CanOpen is treated as the chest being available,
		/// which cues outside mobile regardless of missions.
		/// </summary>
		public bool QuestsHasCue(){
			// You can always play Story mode if you haven't completed every Cobra Tear mission.
			// Additionally, there may be mission cues that we can show. Or daily missions. Or weekly story chest.
			if (!ClientController.Instance.IsMob && ClientController.Instance.SStoreWeeklyChest.CanOpen() == null)
			{
				return true;
			}
			
			return DailyMissionsHasCue() || AchievementsHasCue();
		}
		public bool DailyMissionsHasCue()
		{
			// Performing a live check on the verification state is invalid, as it's only updated post-battle.
			return ClientController.IsInstantiated && ClientController.Instance.CueDailyMissions;
		}
		public bool AchievementsHasCue()
		{
		    return HasAchievementsToCollect();
		}
		public bool SocialHasCue()
		{
			return false;
		}

		/// <summary>
		/// True when any challenger entry is not yet accepted.
		/// </summary>
		public bool SocialHasChallengeCue()
		{
			if (ClientController.IsInstantiated)
			{
				var social = ClientController.Instance.Social;
				if(social != null && social.Challengers != null && social.Challengers.Count > 0)
				{
					foreach(var ii in social.Challengers.Values)
					{
						if(!ii.Accepted)
						{
							return true;
						}
					}
				}
			}
			return false;
		}

		/// <summary>
		/// In stand-alone mode any profile override is cleared before refreshing, so the local
		/// profile is shown.
		/// </summary>
		private void showPlayerProfile(bool pushed, bool immediate, object param = null)
		{
			// Not using shortcut overload so we can set the cue state of this panel
			if (XDebug.Verify(PlayerProfile != null))
			{
				if (ClientController.Instance.IsStandAlone)
					PlayerProfile.SetOverride(null, GUID.Invalid);
				// The Player Profile is on the MainMenu, from which most things are transitioned,
				// thus, we use the setCue of the profile to figure out if it's been cued.
				PlayerProfile.Refresh();
				PlayerProfile.Show(immediate);
			}
		}

		private void hidePlayerProfile(bool popped, bool immediate)
		{
			PlayerProfile.Hide(immediate);
		}

		/// <summary>
		/// Returns 0 when the store display or its item link is missing.
		/// </summary>
		private int getCorePackPrice()
		{
			var display = StoreDisplayDatabase.Instance.GetByName("CardPackCore");
			if (!XDebug.Verify(display != null && display.ItemLink != null))
			{
				return 0;
			}

			var price = display.ItemLink.GetPrice(Currency.Gold);
			return price;
		}

		/// <summary>
		/// Online the flag is taken as it is. Stand-alone it is checked against the saved game
		/// state and cleared when there is no save, no setup, or a setup of another match type, so
		/// the quick launch stops offering a resume.
		/// </summary>
		private bool hasBrawlGameInProgress()
		{
			if (!ClientController.Instance.BrawlGameInProgress)
			{
				return false;
			}

			if (ClientController.Instance.IsStandAlone)
			{
				// Always use SavedGameState for Story mode in stand alone.
				// HasSavedGameState will return false sometimes, so avoid that check.
				if (ClientController.Instance.SavedGameState == null)
				{
					ClientController.Instance.BrawlGameInProgress = false;
					return false;
				}

				var gameSetup = ClientController.Instance.SavedGameState.GameSetup;
				if (!XDebug.Verify(gameSetup != null))
				{
					ClientController.Instance.BrawlGameInProgress = false;
					return false;
				}
				if (!XDebug.Verify(gameSetup.MatchType == MatchType.Brawl))
				{
					ClientController.Instance.BrawlGameInProgress = false;
					return false;
				}
				return true;
			}

			return true;
		}

		/// <summary>
		/// Same checks as hasBrawlGameInProgress, applied to the saved puzzle state.
		/// </summary>
		private bool hasPuzzleGameInProgress()
		{
			if (!ClientController.Instance.PuzzleGameInProgress)
			{
				return false;
			}

			if (ClientController.Instance.IsStandAlone)
			{
				// Always use SavedGameState for Puzzle mode in stand alone.
				// HasSavedGameState will return false sometimes, so avoid that check.
				if (ClientController.Instance.SavedPuzzleState == null)
				{
					ClientController.Instance.PuzzleGameInProgress = false;
					return false;
				}

				var gameSetup = ClientController.Instance.SavedPuzzleState.GameSetup;
				if (!XDebug.Verify(gameSetup != null))
				{
					ClientController.Instance.PuzzleGameInProgress = false;
					return false;
				}
				if (!XDebug.Verify(gameSetup.MatchType == MatchType.Puzzle))
				{
					ClientController.Instance.PuzzleGameInProgress = false;
					return false;
				}
				return true;
			}

			return true;
		}

		/// <summary>
		/// Passes refreshQuickLaunchPanel so the card updates once the saved game has been
		/// continued.
		/// </summary>
		private void quicklaunchContinueGame()
		{
			ClientController.Instance.ContinueSavedGame(refreshQuickLaunchPanel);
		}

		private void quicklaunchContinuePuzzle()
		{
			ClientController.Instance.ContinueSavedPuzzle(refreshQuickLaunchPanel);
		}

		/// <summary>
		/// Picks one card by fixed priority and the first match wins: story in progress, level-up
		/// rewards, Maat rewards, daily missions to collect, achievements, weekly chest, live PvP
		/// queue activity, brawl or puzzle in progress, changed daily missions, gauntlet, trials,
		/// next story mission, puzzle cue, unusable deck, store, packs. Returns null on mobile,
		/// without player data, or when nothing applies.
		/// </summary>
		public QuickLaunchInfo GetQuickLaunchToDisplay()
		{
			if (ClientController.Instance.IsMob)
			{
				return null;
			}

			if (!ClientController.Instance.HasPlayerData)
			{
				return null;
			}

			// Check for story game in progress.
			var storyMission = ClientController.Instance.GetStoryGameInProgress();
			if (storyMission != null)
			{
				return new QuickLaunchInfo("ResumeStory", storyMission.Name, "Continue", 
					storyMission.QuicklaunchFraming, quicklaunchContinueGame);
			}

			if (ClientController.Instance.HasLevelUpRewardsToCollect())
			{
				return new QuickLaunchInfo("QuickLaunch_LevelRewardsTitle", "QuickLaunch_LevelRewards",
					"QuickLaunch_LevelRewardsButton", ArtDatabase.Instance.LevelRewardsBackgroundFraming,
					() =>
					{
						ShowPanel(EPanel.PlayerProfileDetails, false,
							new ShowPlayerProfileParams(ClientController.Instance.AccountId, true, "PlayerLevelPanel"));
					});
			}

			if (ClientController.Instance.HasMaatRewardsToCollect())
			{
				return new QuickLaunchInfo("QuickLaunch_MaatRewardsTitle", "QuickLaunch_MaatRewards",
					"QuickLaunch_LevelRewardsButton", ArtDatabase.Instance.LevelRewardsBackgroundFraming,
					() =>
					{
						ShowPanel(EPanel.PlayerProfileDetails, false,
							new ShowPlayerProfileParams(ClientController.Instance.AccountId, true, "MaatPanel"));
					});
			}

			if (ClientController.Instance.HasDailyMissionsToCollect())
			{
				return new QuickLaunchInfo("QuickLaunch_DailyMissionsTitle", "QuickLaunch_DailyMissions2",
					"QuickLaunch_DailyMissionsButton", ArtDatabase.Instance.DailyMissionsBackgroundFraming,
					() =>
					{
						ShowPanel(EPanel.DailyMissions);
					});
			}
			
			if (HasAchievementsToCollect())
			{
				return new QuickLaunchInfo("QuickLaunch_AchievementsTitle", "QuickLaunch_Achievements",
					"QuickLaunch_AchievementsButton", ArtDatabase.Instance.AchievementsBackgroundFraming,
					() =>
					{
						ShowPanel(EPanel.Achievements);
					});
			}

			if (ClientController.Instance.SStoreWeeklyChest.CanOpen() == null)
			{
				return new QuickLaunchInfo("QuickLaunch_ChestTitle", "QuickLaunch_Chest",
					"QuickLaunch_ChestButton", ArtDatabase.Instance.ChestBackgroundFraming,
					() =>
					{
						ShowPanel(EPanel.DailyMissions);
					});
			}

			// When an active matchqueue condition is true, prefer that over any other status
			var story = ClientController.Instance.GetCurrentStoryMission();
			// PvP activity counts only with mission state, no current story mission, and more than
			// 2 s since LookingForMatchTime; 2v2 activity wins over 1v1, which wins over arena.
			if (ClientController.Instance.HasMissionState
				&& story == null /* If you're in the middle of a mission, ignore uncommon PvP conditions */
				&& ClientController.Instance.MatchQueueActivityFlags > 0
			    && Time.time - ClientController.Instance.LookingForMatchTime > 2f)
			{
				string title = null;
				Action action = null;

				if (MatchQueueActivityUpdate_FeCl.HasFlag(ClientController.Instance.MatchQueueActivityFlags, MatchQueueType.TwoHG))
				{
					title = "QuickLaunch_PvpTitle2v2";
					action = () => { ShowPanel(EPanel.Casual2v2); };
				} 
				else if (MatchQueueActivityUpdate_FeCl.HasFlag(ClientController.Instance.MatchQueueActivityFlags, MatchQueueType.OneV1))
				{
					title = "QuickLaunch_PvpTitleVersus";
					action = () => { ShowPanel(EPanel.Casual1v1); };
				} 
				else if (MatchQueueActivityUpdate_FeCl.HasFlag(ClientController.Instance.MatchQueueActivityFlags, MatchQueueType.Arena))
				{
					title = "QuickLaunch_PvpTitleArena";
					action = () => { ShowPanel(EPanel.Arena); };
				}

				if (title != null)
				{
					return new QuickLaunchInfo(title, "QuickLaunch_Pvp", 
						"QuickLaunch_PvpButton", ArtDatabase.Instance.PvpBackgroundFraming, action);
				}
			}

			// Check for brawl game in progress.
			if (hasBrawlGameInProgress())
			{
				return new QuickLaunchInfo("ResumeBrawl", 
					"ResumeBrawl", "Continue", ArtDatabase.Instance.BrawlBackgroundFraming, quicklaunchContinueGame);
			}

			// Check for puzzle game in progress.
			if (hasPuzzleGameInProgress())
			{
				return new QuickLaunchInfo("ResumePuzzle",
					"ResumePuzzle", "Continue", ArtDatabase.Instance.PuzzleBackgroundFraming, quicklaunchContinuePuzzle);
			}

			// Daily missions in progress that have changed since last viewed
			if (ClientController.Instance.HasDailyMissionsInProgress() 
				&& ClientController.Instance.CurrentDailyMissionsChecksum != ClientController.Instance.LastViewedDailyMissions
				&& ClientController.Instance.PlayerData.PlayStats.Wins > 0)
			{
				// Reached only when daily missions are in progress, the player has at least one
				// win, and their checksum differs from the one stored when the daily missions
				// panel was last shown.
				return new QuickLaunchInfo("QuickLaunch_DailyMissionsTitle", "QuickLaunch_DailyMissions1", 
					"QuickLaunch_DailyMissionsButton", ArtDatabase.Instance.DailyMissionsBackgroundFraming, () =>
				{
					ShowPanel(EPanel.DailyMissions);
				});
			}

			// Check if in gauntlet.
			if (ClientController.Instance.GauntletInProgress)
			{
				return new QuickLaunchInfo("NextActivity", "Activity_Gauntlet",
					"NextMissionButton", ArtDatabase.Instance.GauntletBackgroundFraming, () =>
				{
					MenuClick(EPanel.Gauntlet);
				});
			}

			// Check if in NPC Day.
			if (ClientController.Instance.TrialsInProgress)
			{
				return new QuickLaunchInfo("NextActivity", "Activity_Trials",
					"NextMissionButton", ArtDatabase.Instance.TrialsBackgroundFraming, () =>
				{
					MenuClick(EPanel.Trials);
				});
			}

			// Check for next story mission.
			if (ClientController.Instance.HasMissionState)
			{
				// Check for Story Mission in progress or the next one to start
				storyMission = ClientController.Instance.GetCurrentStoryMission();
				if (storyMission != null)
				{
					// Index 0 is the first episode and gets a begin button; later ones get
					// next-episode wording.
					var buttonText = storyMission.Index == 0 ? "BeginStory" : "NextEpisode";
					var buttonImageName = storyMission.Index == 0 ? "BeginStoryButton" : "NextMissionButton";

					return new QuickLaunchInfo(buttonText, storyMission.Name,
						buttonImageName, storyMission.QuicklaunchFraming, quicklaunchNextMission);
				}
			}

			if (PuzzleHasCue())
			{
				return new QuickLaunchInfo("QuickLaunch_PuzzleTitle", "QuickLaunch_Puzzle",
					"NextMissionButton", ArtDatabase.Instance.PuzzleBackgroundFraming, () => { MenuClick(EPanel.Puzzle); });
			}
			
			if (!ClientController.Instance.IsEquippedDeckUsable)
			{
				// Make a persistent display indicate that the user mighr want to check their decks
				return new QuickLaunchInfo("QuickLaunchDeckManager", "Activity_DeckManager",
					"DeckManagerButton", ArtDatabase.Instance.DeckManagerBackgroundFraming, DeckClick);
			}
			
			if (StoreHasCue())
			{
				// Check if you have gold for the store
				return new QuickLaunchInfo("Quicklaunch_Store", "Quicklaunch_BuyPacks",
					"DeckManagerButton", ArtDatabase.Instance.StoreBackgroundFraming, StoreMenuClick);
			}
			
			if (PacksHasCue())
			{
				// Check if you have packs to open
				return new QuickLaunchInfo("QuickLaunch_OpenPacksTitle", "QuickLaunch_OpenPacks",
					"QuickLaunch_OpenPacksButton", ArtDatabase.Instance.PacksBackgroundFraming, PacksMenuClick);
			}

			return null;
		}

		// Display Panel based on next mission state.
		private void showQuickLaunchPanel(bool pushed, bool immediate = false)
		{
			var info = GetQuickLaunchToDisplay();
			if (info == null)
				return;

			QuickLaunchPanel.Show(info.Title, info.Name, info.Button,
				info.Background, info.ButtonAction, immediate);
		}

		private void quicklaunchNextMission()
		{
			ClientController.Instance.BeginStoryMission(0);
		}

		private void hideQuickLaunchPanel(bool popped, bool immediate = false)
		{
			QuickLaunchPanel.Hide(immediate);
		}

		/// <summary>
		/// immediate is ignored; TryShow applies the closed flag and the empty-text check.
		/// </summary>
		private void showAnnouncementsPanel(bool immediate = false)
		{
			ServerAnnouncements.TryShow();
		}

		private void hideAnnouncementsPanel(bool immediate)
		{
			ServerAnnouncements.Hide(immediate);
		}

		/// <summary>
		/// Sums quantities of booster items; returns 0 on mobile or without an inventory.
		/// </summary>
		public int GetPackCount()
		{
			var inventory = ClientController.Instance.Inventory;
			if (inventory == null || ClientController.Instance.IsMob)
			{
				// Also covered by CouldListen.
				return 0;
			}

			int packCount = 0;
			foreach (var item in inventory.Items)
			{
				if (Item.IsBooster(item.ItemTypeGuid))
				{
					packCount += item.Quantity;
				}
			}
			return packCount;
		}

		/// <summary>
		/// Story is available whenever not on mobile and mission state exists; the second tooltip
		/// line is left empty.
		/// </summary>
		public bool StoryMenuValidate(out string tooltip, out string tooltip2, out Color tooltip2Color)
		{
			tooltip = Localization.Get("MenuTooltip_Story");
			tooltip2 = String.Empty;
			tooltip2Color = Color.white;

			return !ClientController.Instance.IsMob && ClientController.Instance.HasMissionState;
		}

		/// <summary>
		/// Clicking the entry already current does nothing; otherwise every band panel is popped
		/// first so the new entry starts a fresh band. The other band entry clicks below follow the
		/// same pattern.
		/// </summary>
		public void PlayMenuClick()
		{
			if (ClientController.Instance.CurrentPanel != EPanel.PlayMenu)
			{
				popAllBandPanels();
				ShowPanel(EPanel.PlayMenu);
			}
		}

		private void showPlayMenu(bool pushed, bool immediate)
		{
			PlayBuffetPanel.InstantiateAndShow(EPanel.PlayMenu, PlayBuffetPanelPrefab, BandLoadInPanelParent, pushed, immediate);
		}

		// Note: This callback gets called slightly after its panel becomes inactive, so: Re-verify any conditions required to get here
		private void hidePlayMenu(bool popped, bool immediate)
		{
			PlayBuffetPanel.HideIfVisible(popped);
		}

		public void CollectionMenuClick()
		{
			if (ClientController.Instance.CurrentPanel != EPanel.CollectionMenu)
			{
				popAllBandPanels();
				ShowPanel(EPanel.CollectionMenu);
			}
		}

		private void showCollectionMenu(bool pushed, bool immediate)
		{
			CollectionBuffetPanel.InstantiateAndShow(EPanel.CollectionMenu, CollectionBuffetPanelPrefab, BandLoadInPanelParent, pushed, immediate);
		}

		// Note: This callback gets called slightly after its panel becomes inactive, so: Re-verify any conditions required to get here
		private void hideCollectionMenu(bool popped, bool immediate)
		{
			CollectionBuffetPanel.HideIfVisible(popped);
		}

		private void showStoryPanel(bool pushed, bool immediate)
		{
			// panelstack "pushing" a panel pushes all panels above it
			if (StoryPanel.IsInstantiated && StoryPanel.Instance.IsActive())
			{
				return;
			}

			if(!XDebug.Verify(ClientController.Instance.HasMissionState))
			{
				// This state is unreachable from the menu, reinforce it here
				return;
			}

			StoryPanel.InstantiateAndShow(EPanel.Story, StoryPanelPrefab, BandLoadInPanelParent, pushed, immediate);
		}

		private void hideStoryPanel(bool popped, bool immediate)
		{
			if (StoryPanel.IsInstantiated && StoryPanel.Instance.IsActive())
			{
				StoryPanel.Instance.Hide(popped, immediate);
			}
		}

		/// <summary>
		/// Checks run in order: level below 1, match type disabled by the server, unusable equipped
		/// deck; the first failing check sets tooltip2 and its color, and passing all three gives
		/// an empty line in the default color.
		/// </summary>
		private bool BrawlMenuValidate(out string tooltip, out string tooltip2, out Color tooltip2Color)
		{
			var validated = true;
			tooltip = Localization.Get("MenuTooltip_Brawl");

			if (ClientController.Instance.PlayerLevel < 1)
			{
				tooltip2 = Localization.GetFormatted("EnabledAt", 1);
				tooltip2Color = MainMenuTooltip2InvalidColor;
				validated = false;
			}
			else if (ClientController.Instance.DisabledMatchTypes != null && ClientController.Instance.DisabledMatchTypes.Contains(MatchType.Brawl))
			{
				tooltip2 = Localization.Get("ErrorDisabled");
				tooltip2Color = MainMenuTooltip2DisabledColor;
				validated = false;
			}
			else if (!ClientController.Instance.IsEquippedDeckUsable)
			{
				tooltip2 = Localization.GetFormatted("MenuTooltip_InvalidDeck");
				tooltip2Color = MainMenuTooltip2InvalidColor;
				validated = false;
			}
			else
			{
				tooltip2 = "";
				tooltip2Color = MainMenuTooltip2DefaultColor;
			}

			return validated;
		}

		private void showBrawlPanel(bool pushed, bool immediate)
		{
			BrawlPanel.InstantiateAndShow(EPanel.Brawl, BrawlPanelPrefab, BandLoadInPanelParent, pushed, immediate);
		}

		private void hideBrawlPanel(bool popped, bool immediate)
		{
			if (BrawlPanel.IsInstantiated && BrawlPanel.Instance.IsActive())
			{
				BrawlPanel.Instance.Hide(immediate);
			}
		}

		private bool TrialsMenuValidate(out string tooltip, out string tooltip2, out Color tooltip2Color)
		{
			var validated = true;
			tooltip = Localization.Get("MenuTooltip_Trials");

			if (ClientController.Instance.PlayerLevel < 7)
			{
				tooltip2 = Localization.GetFormatted("EnabledAt", 7);
				tooltip2Color = MainMenuTooltip2InvalidColor;
				validated = false;
			}
			else if (ClientController.Instance.DisabledMatchTypes != null && ClientController.Instance.DisabledMatchTypes.Contains(MatchType.Trials))
			{
				tooltip2 = Localization.Get("ErrorDisabled");
				tooltip2Color = MainMenuTooltip2DisabledColor;
				validated = false;
			}
			else if (!ClientController.Instance.IsEquippedDeckUsable)
			{
				tooltip2 = Localization.GetFormatted("MenuTooltip_InvalidDeck");
				tooltip2Color = MainMenuTooltip2InvalidColor;
				validated = false;
			}
			else
			{
				tooltip2 = "";
				tooltip2Color = MainMenuTooltip2DefaultColor;
			}

			return validated;
		}

		/// <summary>
		/// Trials reuses the brawl panel prefab under the Trials panel id.
		/// </summary>
		private void showTrialsPanel(bool pushed, bool immediate)
		{
			BrawlPanel.InstantiateAndShow(EPanel.Trials, BrawlPanelPrefab, BandLoadInPanelParent, pushed, immediate);
		}

		private void hideTrialsPanel(bool popped, bool immediate)
		{
			if (BrawlPanel.IsInstantiated && BrawlPanel.Instance.IsActive())
			{
				BrawlPanel.Instance.Hide(immediate);
			}
		}

		/// <summary>
		/// Starts invalid on mobile, and the level and disabled checks can only keep it invalid; on
		/// mobile at level 8 or above, tooltip2 stays empty in the default color while the result
		/// is still false.
		/// </summary>
		private bool TourneyScheduleMenuValidate(out string tooltip, out string tooltip2, out Color tooltip2Color)
		{
			var validated = !ClientController.Instance.IsMob;
			tooltip = Localization.Get("MenuTooltip_Tourney");

			if (ClientController.Instance.PlayerLevel < 8)
			{
				tooltip2 = Localization.GetFormatted("EnabledAt", 8);
				tooltip2Color = MainMenuTooltip2InvalidColor;
				validated = false;
			}
			else if (ClientController.Instance.DisabledMatchTypes != null && ClientController.Instance.DisabledMatchTypes.Contains(MatchType.Tourney))
			{
				tooltip2 = Localization.Get("ErrorDisabled");
				tooltip2Color = MainMenuTooltip2DisabledColor;
				validated = false;
			}
			else
			{
				tooltip2 = "";
				tooltip2Color = MainMenuTooltip2DefaultColor;
			}

			return validated;
		}
		
		private void showTourneySchedulePanel(bool pushed, bool immediate)
		{
			TournamentSchedulePanel.InstantiateAndShow(EPanel.TourneySchedule, TourneySchedulePanelPrefab, BandLoadInPanelParent, pushed, immediate);
		}

		private void hideTourneySchedulePanel(bool popped, bool immediate)
		{
			if (TournamentSchedulePanel.IsInstantiated && TournamentSchedulePanel.Instance.IsActive())
			{
				TournamentSchedulePanel.Instance.Hide(immediate);
			}
		}

		/// <summary>
		/// Level 3 gate plus the server-disabled check; the equipped deck is not checked.
		/// </summary>
		private bool PuzzleMenuValidate(out string tooltip, out string tooltip2, out Color tooltip2Color)
		{
			var validated = true;
			tooltip = Localization.Get("MenuTooltip_Puzzle");

			if (ClientController.Instance.PlayerLevel < 3)
			{
				tooltip2 = Localization.GetFormatted("EnabledAt", 3);
				tooltip2Color = MainMenuTooltip2InvalidColor;
				validated = false;
			}
			else if (ClientController.Instance.DisabledMatchTypes != null && ClientController.Instance.DisabledMatchTypes.Contains(MatchType.Puzzle))
			{
				tooltip2 = Localization.Get("ErrorDisabled");
				tooltip2Color = MainMenuTooltip2DisabledColor;
				validated = false;
			}
			else
			{
				tooltip2 = "";
				tooltip2Color = MainMenuTooltip2DefaultColor;
			}

			return validated;
		}
		private void showPuzzlePanel(bool pushed, bool immediate, object param)
		{
			PuzzlePanel.InstantiateAndShow(EPanel.Puzzle, PuzzlePanelPrefab, BandLoadInPanelParent, pushed, immediate, param);
		}

		private void hidePuzzlePanel(bool popped, bool immediate)
		{
			if (PuzzlePanel.IsInstantiated && PuzzlePanel.Instance.IsActive())
			{
				PuzzlePanel.Instance.Hide(immediate);
			}
		}

		/// <summary>
		/// Writes the tooltips straight onto the menu item, using 5 as the format argument, and
		/// hides its icon.
		/// </summary>
		public void CrucibleMenuValidate(XMenuItem menuItem)
		{
			menuItem.Tooltip = Localization.GetFormatted("MenuTooltip_Crucible", 5);

			var unlockedLevel = ClientController.Instance.PlayerLevel >= 5;
			menuItem.Tooltip2 = Localization.GetFormatted("MenuTooltip_NYI", 5);
			menuItem.Tooltip2Color = MainMenuTooltip2InvalidColor;

			var validated = unlockedLevel
							&& ClientController.Instance.IsEquippedDeckUsable
							&& false; // NYI

			menuItem.Enable(validated);
			menuItem.EnableIcon(false);
		}

		public void CrucibleMenuClick()
		{
		}

		/// <summary>
		/// Same shape as the tourney check: invalid on mobile, level 3 gate, server-disabled check.
		/// </summary>
		private bool GauntletMenuValidate(out string tooltip, out string tooltip2, out Color tooltip2Color)
		{
			var validated = !ClientController.Instance.IsMob;
			tooltip = Localization.Get("MenuTooltip_Gauntlet");

			if (ClientController.Instance.PlayerLevel < 3)
			{
				tooltip2 = Localization.GetFormatted("EnabledAt", 3);
				tooltip2Color = MainMenuTooltip2InvalidColor;
				validated = false;
			}
			else if (ClientController.Instance.DisabledMatchTypes != null && ClientController.Instance.DisabledMatchTypes.Contains(MatchType.Gauntlet))
			{
				tooltip2 = Localization.Get("ErrorDisabled");
				tooltip2Color = MainMenuTooltip2DisabledColor;
				validated = false;
			} else
			{
				tooltip2 = "";
				tooltip2Color = MainMenuTooltip2DefaultColor;
			}

			return validated;
		}

		private void showGauntletPanel(bool pushed, bool immediate)
		{
			GauntletPanel.InstantiateAndShow(EPanel.Gauntlet, GauntletPanelPrefab, BandLoadInPanelParent, pushed, immediate);
		}

		private void hideGauntletPanel(bool popped, bool immediate)
		{
			GauntletPanel.HideIfVisible(popped);
		}

		/// <summary>
		/// Invalid on mobile, level 6 gate, server-disabled check.
		/// </summary>
		private bool ArenaMenuValidate(out string tooltip, out string tooltip2, out Color tooltip2Color)
		{
			var validated = !ClientController.Instance.IsMob;
			tooltip = Localization.Get("MenuTooltip_Arena");

			if (ClientController.Instance.PlayerLevel < 6)
			{
				tooltip2 = Localization.GetFormatted("EnabledAt", 6);
				tooltip2Color = MainMenuTooltip2InvalidColor;
				validated = false;
			}
			else if (ClientController.Instance.DisabledMatchTypes != null && ClientController.Instance.DisabledMatchTypes.Contains(MatchType.Arena))
			{
				tooltip2 = Localization.Get("ErrorDisabled");
				tooltip2Color = MainMenuTooltip2DisabledColor;
				validated = false;
			}
			else
			{
				tooltip2 = "";
				tooltip2Color = MainMenuTooltip2DefaultColor;
			}

			return validated;
		}


		private void showArenaPanel(bool pushed, bool immediate)
		{
			ArenaPanel.InstantiateAndShow(EPanel.Arena, ArenaPanelPrefab, BandLoadInPanelParent, pushed, immediate);
		}

		private void hideArenaPanel(bool popped, bool immediate)
		{
			ArenaPanel.HideIfVisible(popped);
		}

		public void ProfileClick()
		{
			if (ClientController.Instance.CurrentPanel != EPanel.PlayerProfileMenu)
			{
				popAllBandPanels();
				ShowPanel(EPanel.PlayerProfileMenu);
			}
		}

		/// <summary>
		/// Without a parameter, opens the local player's profile with history cleared; a
		/// ShowPlayerProfileParams opens that account at its page, scroll position and data; any
		/// other parameter type is ignored.
		/// </summary>
		void showPlayerProfileMenu(bool pushed, bool immediate, object param)
		{
			if (param == null)
			{
				showPlayerProfile(EPanel.PlayerProfileMenu, ClientController.Instance.AccountId, true, pushed, immediate);
				return;
			}

			if (param is ShowPlayerProfileParams thisParam)
			{
				showPlayerProfile(EPanel.PlayerProfileMenu, thisParam.AccountId, thisParam.ClearHistory,
					pushed, immediate, thisParam.Page, thisParam.ScrollPos, thisParam.Profile);
			}
		}

		/// <summary>
		/// The details panel instance is shared by the profile menu and profile details entries, so
		/// it is hidden only while it belongs to this entry.
		/// </summary>
		private void hidePlayerProfileMenu(bool popped, bool immediate = false)
		{
			if (PlayerProfileDetailsPanel.IsInstantiated
				&& PlayerProfileDetailsPanel.Instance.Panel == EPanel.PlayerProfileMenu)
			{
				PlayerProfileDetailsPanel.HideIfVisible(popped);
			}
		}

		void showPlayerProfileDetails(bool pushed, bool immediate, object param)
		{
			if (param == null)
			{
				showPlayerProfile(EPanel.PlayerProfileDetails, ClientController.Instance.AccountId, true, pushed, immediate);
				return;
			}

			if (param is ShowPlayerProfileParams thisParam)
			{
				showPlayerProfile(EPanel.PlayerProfileDetails, thisParam.AccountId, thisParam.ClearHistory,
					pushed, immediate, thisParam.Page, thisParam.ScrollPos, thisParam.Profile);
			}
		}

		/// <summary>
		/// ClientController creates or reuses the details panel under the band parent and tags it
		/// with panel, which the hide callbacks compare against.
		/// </summary>
		void showPlayerProfile(EPanel panel, DBID accountId, bool clearHistory, bool pushed, bool immediate,
			string page = null, float scrollPos = 1f, PlayerProfileData profileData = null)
		{
			ClientController.Instance.ShowPlayerProfile(PlayerProfileDetailsPanelPrefab, this, BandLoadInPanelParent, accountId,
				panel, ModalState.MainMenuLoadInPanel, clearHistory, pushed, immediate, page, scrollPos, profileData);
		}

		private void hidePlayerProfileDetails(bool popped, bool immediate = false)
		{
			if (PlayerProfileDetailsPanel.IsInstantiated
				&& PlayerProfileDetailsPanel.Instance.Panel == EPanel.PlayerProfileDetails)
			{
				PlayerProfileDetailsPanel.HideIfVisible(popped);
			}
		}

		private void showPortraitSelect(bool pushed, bool immediate = false)
		{
			PortraitSelectionUi.InstantiateAndShow(EPanel.PortraitSelect, PortraitSelectionUiPrefab, BandLoadInPanelParent, pushed, immediate);
		}

		private void hidePortraitSelect(bool immediate = false)
		{
			// Always pop and hide
			PortraitSelectionUi.HideIfVisible(true);
		}

		/// <summary>
		/// Leaves the image unchanged when the texture cannot be loaded; otherwise the UV rect
		/// crops it to the requested aspect ratio.
		/// </summary>
		public static void InitializePortrait(RawImage portraitImage, GUID portraitGuid, float portraitAspectRatio)
		{
			if (XDebug.Verify(portraitImage != null))
			{
				var texture = CardUtil.LoadTexture(portraitGuid, ArtTextureQuality.Default);
				if (texture != null)
				{
					portraitImage.texture = texture;
					portraitImage.uvRect = ArtDatabase.Instance.GetUVRect(portraitGuid, texture, portraitAspectRatio);
				}
			}
		}

		public void DeckClick()
		{
			// Hack. Shouldn't really be an assert, more like an informative dialog box
			if (XDebug.Verify(ClientController.Instance.HasDecklist))
			{
				if (ClientController.Instance.CurrentPanel != EPanel.DeckSelect)
				{
					popAllBandPanels();
					ShowPanel(EPanel.DeckSelect);
				}
			}
		}

		private void showDeckSelect(bool pushed, bool immediate = false)
		{
			DeckManager.InstantiateAndShow(EPanel.DeckSelect, DeckManagerPrefab, BandLoadInPanelParent, pushed, immediate);
		}

		private void hideDeckSelect(bool popped, bool immediate = false)
		{
			DeckManager.HideIfVisible(popped);
		}
		
		public void CommunityMenuClick()
		{
			if (ClientController.Instance.CurrentPanel != EPanel.Community)
			{
				popAllBandPanels();
				ShowPanel(EPanel.Community);
			}
		}
		
		private void showCommunity(bool pushed, bool immediate, object panelParams)
		{
			CommunityBandPanel.InstantiateAndShow(CommunityPanelPrefab, BandLoadInPanelParent, panelParams, pushed, immediate);
		}

		private void hideCommunity(bool popped, bool immediate = false)
		{
			CommunityBandPanel.HideIfVisible(popped);
		}

		private void showRegisterInGamePanel(bool pushed, bool immediate = false)
		{
			RegisterInGamePanel.InstantiateAndShow(LoadInPanelParent, pushed, immediate);
		}

		private void hideRegisterInGamePanel(bool popped, bool immediate = false)
		{
			if (RegisterInGamePanel.IsInstantiated)
			{
				RegisterInGamePanel.Instance.HideIfVisible(popped);
			}
		}

		private void showResetPasswordPanel(bool pushed, bool immediate = false)
		{
			ResetPasswordPanel.InstantiateAndShow(LoadInPanelParent, pushed, immediate);
		}

		private void hideResetPasswordPanel(bool popped, bool immediate = false)
		{
			if (ResetPasswordPanel.IsInstantiated)
			{
				ResetPasswordPanel.Instance.HideIfVisible(popped);
			}
		}

		/// <summary>
		/// Unlike with click events, this does not actually perform any state
		/// change, it only determines whether the given panel can be switched to
		/// and spits the appropriate tooltips.
		/// </summary>
		public bool MenuValidate(EPanel panel, out string tooltip, out string tooltip2, out Color tooltip2Color)
		{
			switch (panel)
			{
				case EPanel.Story:
					return StoryMenuValidate(out tooltip, out tooltip2, out tooltip2Color);

				case EPanel.Gauntlet:
					return GauntletMenuValidate(out tooltip, out tooltip2, out tooltip2Color);

				case EPanel.Arena:
					return ArenaMenuValidate(out tooltip, out tooltip2, out tooltip2Color);

				case EPanel.Brawl:
					return BrawlMenuValidate(out tooltip, out tooltip2, out tooltip2Color);

				case EPanel.Trials:
					return TrialsMenuValidate(out tooltip, out tooltip2, out tooltip2Color);

				case EPanel.Puzzle:
					return PuzzleMenuValidate(out tooltip, out tooltip2, out tooltip2Color);

				case EPanel.Casual1v1:
					return Casual1v1MenuValidate(out tooltip, out tooltip2, out tooltip2Color);

				case EPanel.Casual2v2:
					return Casual2v2MenuValidate(out tooltip, out tooltip2, out tooltip2Color);

				case EPanel.Ranked:
					return RankedMenuValidate(out tooltip, out tooltip2, out tooltip2Color);

				case EPanel.TourneySchedule:
					return TourneyScheduleMenuValidate(out tooltip, out tooltip2, out tooltip2Color);

				default:
					tooltip = "";
					tooltip2 = "";
					tooltip2Color = Color.white;
					return false;
			}
		}

		/// <summary>
		/// Discards the tooltips when only the yes/no answer matters, as in MenuClick and
		/// StoryHasCue.
		/// </summary>
		public bool MenuValidate(EPanel panel)
		{
			return MenuValidate(panel, out string _, out string _, out Color _);
		}

		/// <summary>
		/// An entry that fails validation plays the gameplay error sound instead of opening.
		/// </summary>
		public void MenuClick(EPanel panel, bool immediate = false, object param = null)
		{
			if (MenuValidate(panel))
			{
				ShowPanel(panel, immediate, param);
			}
			else
			{
				AudioData.Instance.GameplayError?.Play2D();
			}
		}

		/// <summary>
		/// Adds a login check before the level, disabled and deck checks; at level below 1 the
		/// entry is blocked.
		/// </summary>
		public bool Casual1v1MenuValidate(out string tooltip, out string tooltip2, out Color tooltip2Color)
		{
			tooltip = Localization.Get("MenuTooltip_Casual");

			var validated = true;

			if (!ClientController.Instance.IsStandAlone && !ClientController.Instance.IsLoggedIn)
			{
				tooltip2 = Localization.Get("MenuTooltip_NotLoggedIn");
				tooltip2Color = MainMenuTooltip2InvalidColor;
				validated = false;
			}
			else if (ClientController.Instance.PlayerLevel < 1)
			{
				tooltip2 = Localization.GetFormatted("EnabledAt", 1);
				tooltip2Color = MainMenuTooltip2InvalidColor;
				validated = false;
			}
			else if (ClientController.Instance.DisabledMatchTypes != null && ClientController.Instance.DisabledMatchTypes.Contains(MatchType.Versus))
			{
				tooltip2 = Localization.Get("ErrorDisabled");
				tooltip2Color = MainMenuTooltip2DisabledColor;
				validated = false;
			}
			else if (!ClientController.Instance.IsEquippedDeckUsable)
			{
				tooltip2 = Localization.Get("MenuTooltip_InvalidDeck");
				tooltip2Color = MainMenuTooltip2InvalidColor;
				validated = false;
			}
			else
			{
				tooltip2 = "";
				tooltip2Color = MainMenuTooltip2DefaultColor;
			}

			return validated;
		}

		private void showCasual1v1Panel(bool pushed, bool immediate, object param)
		{
			Casual1v1Panel.InstantiateAndShow(EPanel.Casual1v1, Casual1v1PanelPrefab, BandLoadInPanelParent, pushed, immediate, param);
		}

		private void hideCasual1v1Panel(bool popped, bool immediate)
		{
			Casual1v1Panel.HideIfVisible(popped);
		}

		/// <summary>
		/// Same checks as the 1v1 entry, with a level 4 gate and the 2v2 match type.
		/// </summary>
		public bool Casual2v2MenuValidate(out string tooltip, out string tooltip2, out Color tooltip2Color)
		{
			tooltip = Localization.Get("MenuTooltip_Casual2v2");

			var validated = true;

			if (!ClientController.Instance.IsStandAlone && !ClientController.Instance.IsLoggedIn)
			{
				tooltip2 = Localization.Get("MenuTooltip_NotLoggedIn");
				tooltip2Color = MainMenuTooltip2InvalidColor;
				validated = false;
			}
			else if (ClientController.Instance.PlayerLevel < 4)
			{
				tooltip2 = Localization.GetFormatted("EnabledAt", 4);
				tooltip2Color = MainMenuTooltip2InvalidColor;
				validated = false;
			}
			else if (ClientController.Instance.DisabledMatchTypes != null && ClientController.Instance.DisabledMatchTypes.Contains(MatchType.TwoHG))
			{
				tooltip2 = Localization.Get("ErrorDisabled");
				tooltip2Color = MainMenuTooltip2DisabledColor;
				validated = false;
			}
			else if (!ClientController.Instance.IsEquippedDeckUsable)
			{
				tooltip2 = Localization.Get("MenuTooltip_InvalidDeck");
				tooltip2Color = MainMenuTooltip2InvalidColor;
				validated = false;
			}
			else
			{
				tooltip2 = "";
				tooltip2Color = MainMenuTooltip2DefaultColor;
			}

			return validated;
		}

		private void showCasual2v2Panel(bool pushed, bool immediate, object param)
		{
			Casual2v2Panel.InstantiateAndShow(EPanel.Casual2v2, Casual2v2PanelPrefab, BandLoadInPanelParent, pushed, immediate, param);
		}

		private void hideCasual2v2Panel(bool popped, bool immediate)
		{
			Casual2v2Panel.HideIfVisible(popped);
		}
		
		private void showRankedPanel(bool pushed, bool immediate, object rankedParams)
		{
			RankedPanel.InstantiateAndShow(RankedPanelPrefab, BandLoadInPanelParent, rankedParams, pushed, immediate);
		}

		private void hideRankedPanel(bool popped, bool immediate)
		{
			RankedPanel.HideIfVisible(popped);
		}

		/// <summary>
		/// Only the server-disabled check applies; there is no level or deck gate.
		/// </summary>
		public bool RankedMenuValidate(out string tooltip, out string tooltip2, out Color tooltip2Color)
		{
			tooltip = Localization.Get("MenuTooltip_Ranked");

			var validated = true;

			if (ClientController.Instance.DisabledMatchTypes != null && ClientController.Instance.DisabledMatchTypes.Contains(MatchType.Ranked))
			{
				tooltip2 = Localization.Get("ErrorDisabled");
				tooltip2Color = MainMenuTooltip2DisabledColor;
				validated = false;
			}
			else
			{
				tooltip2 = "";
				tooltip2Color = MainMenuTooltip2DefaultColor;
			}

			return validated;
		}

		/// <summary>
		/// Writes the tooltips onto the menu item with 8 as the format argument, and disables the
		/// item and its icon.
		/// </summary>
		public void TourneyMenuValidate(XMenuItem menuItem)
		{
			menuItem.Tooltip = Localization.GetFormatted("MenuTooltip_Tourney", 8);
			menuItem.Tooltip2 = Localization.GetFormatted("MenuTooltip_NYI", 8);
			menuItem.Tooltip2Color = MainMenuTooltip2InvalidColor;

			menuItem.Enable(false);
			menuItem.EnableIcon(false);
		}

		// Cards is not played via this. Cards is accessed via Mastery and Leveling and some New Player Xperience.
		public bool CollectionMenuValidateEnabled()
		{
			// Requires login or stand-alone mode and not mobile; the cards and packs checks below
			// use the same rule.
			return (ClientController.Instance.IsStandAlone || ClientController.Instance.IsLoggedIn)
				&& !ClientController.Instance.IsMob;
		}

		public static bool CardsMenuValidateEnabled()
		{
			return (ClientController.Instance.IsStandAlone || ClientController.Instance.IsLoggedIn)
				&& !ClientController.Instance.IsMob;
		}

		public void CardsMenuClick()
		{
			ClientController.Instance.ShowCardCollection();
		}

		/// <summary>
		/// Storing the current pack count first clears the packs cue until the count falls and
		/// rises again.
		/// </summary>
		public void PacksMenuClick()
		{
			ClientController.Instance.DisplayCueValuePacks = GetPackCount();
			ClientController.Instance.LoadScene(SceneName.PackOpening);
		}

		public static bool PacksMenuValidateEnabled()
		{
			return (ClientController.Instance.IsStandAlone || ClientController.Instance.IsLoggedIn)
				&& !ClientController.Instance.IsMob;
		}

		public void PathsPowersClick()
		{
			if (ClientController.Instance.CurrentPanel != EPanel.PathsPowers)
			{
				popAllBandPanels();
				ShowPanel(EPanel.PathsPowers);
			}
		}

		private void showPathsPowers(bool pushed, bool immediate = false)
		{
			PathsPowersBandPanel.InstantiateAndShow(EPanel.PathsPowers, PathsPowersPanelPrefab, BandLoadInPanelParent, pushed, immediate);
		}

		private void hidePathsPowers(bool popped, bool immediate = false)
		{
			PathsPowersBandPanel.HideIfVisible(popped);
		}

		public void GalleryMenuClick()
		{
			ArtCollectionUi.ShowArtCollection();
		}

		public static bool StoreMenuValidateEnabled()
		{
			return (ClientController.Instance.IsStandAlone || ClientController.Instance.IsLoggedIn)
				&& !ClientController.Instance.IsMob;
		}

		private void showStorePanel(bool pushed, bool immediate, object param)
		{
			StoreBandPanel.InstantiateAndShow(EPanel.Store, StoreBandPanelPrefab, BandLoadInPanelParent.transform, pushed, immediate, param);
		}

		private void hideStorePanel(bool popped, bool immediate)
		{
			StoreBandPanel.HideIfVisible(popped);
		}

		/// <summary>
		/// Storing the current gold clears the store cue. Clicking Store while it is already
		/// current sends a background click to the store panel instead of reopening it.
		/// </summary>
		public void StoreMenuClick()
		{
			ClientController.Instance.DisplayCueValueGold = ClientController.Instance.Gold;
			if (ClientController.Instance.CurrentPanel != EPanel.Store)
			{
				popAllBandPanels();
				ShowPanel(EPanel.Store);
			}
			else if (StorePanel.IsInstantiated)
			{
				// Hack, calling this function so that we get the subscene opened state correct
				StorePanel.Instance.OnPointerClickBackground();
			}
		}

		/// <summary>
		/// Stand-alone needs not mobile; online needs a login.
		/// </summary>
		public bool QuestsMenuValidateEnabled()
		{
			return (ClientController.Instance.IsStandAlone && !ClientController.Instance.IsMob)
				|| (!ClientController.Instance.IsStandAlone && ClientController.Instance.IsLoggedIn);
		}

		public void QuestsMenuClick()
		{
			if (ClientController.Instance.CurrentPanel != EPanel.DailyMissions)
			{
				popAllBandPanels();
				ShowPanel(EPanel.DailyMissions);
			}
		}

		private void hideQuickLaunchUnlessDocked()
		{
			if (XDebug.Verify(this.QuickLaunchPanel != null))
			{
				// displayQuickLaunchPanels is justified only if it's docked at the center
				if (this.QuickLaunchPanel.IsCentered)
				{
					hideQuickLaunchPanel(false); // It will be hidden
				}
			}
		}

		/// <summary>
		/// Records the current checksum so the changed-daily-missions quick launch card stops
		/// appearing until the missions change.
		/// </summary>
		private void showDailyMissionsPanel(bool pushed, bool immediate = false)
		{
			ClientController.Instance.LastViewedDailyMissions = ClientController.Instance.CurrentDailyMissionsChecksum;

			DailyMissionsBandPanel.InstantiateAndShow(EPanel.DailyMissions, DailyMissionsBandPanelPrefab, BandLoadInPanelParent, pushed,
				immediate);

			hideQuickLaunchUnlessDocked();
		}

		private void hideDailyMissionsPanel(bool popped, bool immediate = false)
		{
			DailyMissionsBandPanel.HideIfVisible(popped);
		}

		/// <summary>
		/// True for any unclaimed achievement whose definition exists and is enabled; always false
		/// when not logged in or without an achievement collection.
		/// </summary>
		public bool HasAchievementsToCollect()
		{
			if (ClientController.Instance.IsLoggedIn && ClientController.Instance.AchievementCollection != null)
			{
				// We have not, and should not, trust earning achievements via clock events to be a timely client operation, thus, use the server state
				foreach (var ss in ClientController.Instance.AchievementCollection.Achievements)
				{
					if (!ss.Claimed)
					{
						var achievement = AchievementDatabase.Instance.Get(ss.Guid);
						if (achievement != null && achievement.Enabled)
						{
							return true;
						}
					}
				}
			}
			return false;
		}

		private void showAchievementsPanel(bool pushed, bool immediate = false)
		{
			AchievementBandPanel.InstantiateAndShow(
				EPanel.Achievements, AchievementBandPanelPrefab, BandLoadInPanelParent, pushed,
				immediate);
			hideQuickLaunchUnlessDocked();
		}

		private void hideAchievementsPanel(bool popped, bool immediate = false)
		{
			AchievementBandPanel.HideIfVisible(popped);
		}

		/// <summary>
		/// Without remember-me, the saved login info except the email is cleared before
		/// disconnecting and quitting.
		/// </summary>
		public void QuitMenuClick()
		{
			if (!ClientController.Instance.RememberMe)
			{
				ClientController.Instance.ClearLoginInfoExceptEmail();
			}
			ClientController.Instance.Disconnect();
			Application.Quit();
		}
	}
}
