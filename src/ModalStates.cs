using System;
using System.Collections.Generic;
using System.Text;
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg {
	public class ModalStateChangedArgs : EventArgs {
		public ModalState State { get; private set; }
		// true when the state was set, false when it was cleared
		public bool Set { get; private set; }

		public ModalStateChangedArgs(ModalState state, bool set) {
			State = state;
			Set = set;
		}
	}

	/// <summary>
	/// The stack of modal states that are active at once. The newest entry is on top: it gives Mode
	/// and Actor, gets the clicks and is the one Escape clears. Clearing an entry runs its end
	/// function, then raises Changed. The states also drive the full screen overlay: it darkens
	/// (and for dialogs blurs) behind them and catches the clicks that go to the top state.
	/// </summary>
	public class ModalStates : GlobalSingleton<ModalStates> {
		class Entry {
			public ModalState State;
			public object Actor;
			public Action OnEnd;
			public Func<bool> ClickAction;
			public bool ClickToClear;
			// Set by DisableClickToClear: the state may then not be left by Escape either
			public bool MustStay;
			public bool ConsumesClicks = true;
			public bool Suppressed;
		}

		// States that a click on the overlay clears unless told otherwise
		static readonly HashSet<ModalState> clickToClearByDefault = new HashSet<ModalState> {
			ModalState.CardZoom,
			ModalState.CardWheel,
			ModalState.TwoStageCast,
			ModalState.CastingChoice,
			ModalState.CreatureActionMenu,
			ModalState.Targeting,
			ModalState.VisualHistoryZoom,
			ModalState.CardTrackerZoom,
			ModalState.CrucibleNodeZoom,
			ModalState.ContextMenu,
		};

		// States shown over a lightly darkened screen
		static readonly HashSet<ModalState> darkened = new HashSet<ModalState> {
			ModalState.TutorialDarken,
			ModalState.TargetingDarken,
			ModalState.CardZoom,
			ModalState.CardWheelModal,
			ModalState.CastingChoice,
			ModalState.VisualHistoryZoom,
			ModalState.CardTrackerZoom,
			ModalState.CrucibleNodeZoom,
			ModalState.DailyMissionFocused,
			ModalState.RelicSelection,
			ModalState.Crafting,
		};

		// Dialogs: the screen behind them is darkened further and blurred
		static readonly HashSet<ModalState> dialogs = new HashSet<ModalState> {
			ModalState.SettingsMenu,
			ModalState.GameDialog,
			ModalState.MenuDialog,
			ModalState.DailyMissionRerollConfirmation,
			ModalState.Achievements,
			ModalState.Options,
			ModalState.StoreConfirmation,
			ModalState.StoreConfirmationProcessing,
			ModalState.DisplayReward,
			ModalState.CancelModalPanel,
			ModalState.RegisterInGamePanel,
			ModalState.ResetPasswordPanel,
			ModalState.AccountUnverifiedWarning,
			ModalState.ChangeEmail,
			ModalState.DeckStatsDialog,
			ModalState.WelcomePanel,
			ModalState.LinkRegisterRhinoAccountPanel,
			ModalState.LoginNotification,
			ModalState.FindPlayerDialog,
			ModalState.CointLimitWarning,
		};

		// States under which cards, creatures and the UI stay selectable (targeting and dragging
		// pick their targets through selection).
		static readonly HashSet<ModalState> selectionAllowed = new HashSet<ModalState> {
			ModalState.None,
			ModalState.BetweenTurns,
			ModalState.CardDragging,
			ModalState.OneStageCast,
			ModalState.TwoStageCast,
			ModalState.TargetingPlayerCard,
			ModalState.CreatureDragging,
			ModalState.Targeting,
			ModalState.TargetingDarken,
			ModalState.BattleHint,
			ModalState.CardPackDragging,
			ModalState.MainMenu,
			ModalState.DeckEditorFilters,
			ModalState.TriggeredActivateTargeting,
			ModalState.CreatureActivateAbilityTargeting,
			ModalState.PlayerModifierActivateTargeting,
			ModalState.PowerActivateTargeting,
		};

		// States that Escape passes over, to what lies below them or to the screen itself
		static readonly HashSet<ModalState> escapePassesOver = new HashSet<ModalState> {
			ModalState.None,
			ModalState.Tutorial,
			ModalState.TutorialDarken,
			ModalState.TargetingDarken,
			ModalState.BattleHint,
			ModalState.BetweenTurns,
			ModalState.LostFocus,
			ModalState.MainMenu,
			ModalState.MainMenuLoadInPanel,
			ModalState.CombatLoadInPanel,
		};

		// States that Escape may not close; it is used up on them
		static readonly HashSet<ModalState> escapeBlocked = new HashSet<ModalState> {
			ModalState.Intro,
			ModalState.StorySequence,
			ModalState.StoreConfirmationProcessing,
			ModalState.WinLoseBlackout,
		};

		readonly List<Entry> stack = new List<Entry>();
		FullScreenOverlay overlay;
		bool overlayBlur;
		float overlayDarken;
		bool overlayClick;

		public event EventHandler<ModalStateChangedArgs> Changed;

		public static CreationParams GetCreationParams() {
			return new CreationParams() { AutoInstantiate = true };
		}

		// The top state that is not suppressed
		public ModalState Mode {
			get {
				Entry entry = top();
				return entry != null ? entry.State : ModalState.None;
			}
		}

		public object Actor {
			get {
				Entry entry = top();
				return entry != null ? entry.Actor : null;
			}
		}

		/// <summary>
		/// A state may be set by several actors at once. Setting it again for the same actor
		/// replaces that entry, moving it to the top without ending it.
		/// </summary>
		public void Set(ModalState state, object actor = null, Action onEnd = null) {
			if (state == ModalState.None)
				return;
			stack.RemoveAll(entry => entry.State == state && Equals(entry.Actor, actor));
			stack.Add(new Entry { State = state, Actor = actor, OnEnd = onEnd, ClickToClear = clickToClearByDefault.Contains(state) });
			updateOverlay();
			Changed?.Invoke(this, new ModalStateChangedArgs(state, true));
		}

		/// <summary>
		/// A null actor clears the state whoever set it; otherwise only the actor's own entry.
		/// </summary>
		public void Clear(ModalState state, object actor = null) {
			for (int i = stack.Count - 1; i >= 0; --i) {
				if (i >= stack.Count)
					continue;
				Entry entry = stack[i];
				if (entry.State != state || (actor != null && !Equals(entry.Actor, actor)))
					continue;
				stack.RemoveAt(i);
				updateOverlay();
				entry.OnEnd?.Invoke();
				Changed?.Invoke(this, new ModalStateChangedArgs(state, false));
			}
		}

		/// <summary>
		/// Drops every state without running the end functions.
		/// </summary>
		public void HardReset() {
			var old = stack.ToArray();
			stack.Clear();
			updateOverlay();
			for (int i = old.Length - 1; i >= 0; --i)
				Changed?.Invoke(this, new ModalStateChangedArgs(old[i].State, false));
		}

		public bool IsActive() {
			return stack.Count > 0;
		}

		public bool IsActive(ModalState state, object actor = null) {
			return find(state, actor) != null;
		}

		public bool IsActiveAndUnsuppressed(ModalState state, object actor = null) {
			Entry entry = find(state, actor);
			return entry != null && !entry.Suppressed;
		}

		public void Suppress(ModalState state, object actor = null) {
			setSuppressed(state, actor, true);
		}

		public void Unsuppress(ModalState state, object actor = null) {
			setSuppressed(state, actor, false);
		}

		void setSuppressed(ModalState state, object actor, bool suppressed) {
			foreach (Entry entry in stack) {
				if (entry.State == state && (actor == null || Equals(entry.Actor, actor)))
					entry.Suppressed = suppressed;
			}
			updateOverlay();
		}

		/// <summary>
		/// Selection is disabled while any unsuppressed state other than the targeting and
		/// dragging ones is active.
		/// </summary>
		public bool IsSelectionDisabled() {
			foreach (Entry entry in stack) {
				if (!entry.Suppressed && !selectionAllowed.Contains(entry.State))
					return true;
			}
			return false;
		}

		public object GetActorForState(ModalState state) {
			Entry entry = find(state, null);
			return entry != null ? entry.Actor : null;
		}

		public T GetActorForState<T>(ModalState state) where T : class {
			return GetActorForState(state) as T;
		}

		public void SetEndFunction(ModalState state, Action onEnd) {
			Entry entry = find(state, null);
			if (XDebug.Verify(entry != null))
				entry.OnEnd = onEnd;
		}

		/// <summary>
		/// The click action returns true when it used the click.
		/// </summary>
		public void SetClickAction(ModalState state, Func<bool> clickAction) {
			Entry entry = find(state, null);
			if (XDebug.Verify(entry != null)) {
				entry.ClickAction = clickAction;
				updateOverlay();
			}
		}

		public void SetConsumesClicks(ModalState state, bool consumesClicks) {
			Entry entry = find(state, null);
			if (XDebug.Verify(entry != null)) {
				entry.ConsumesClicks = consumesClicks;
				updateOverlay();
			}
		}

		public void EnableClickToClear(ModalState state) {
			setClickToClear(state, true);
		}

		public void DisableClickToClear(ModalState state) {
			setClickToClear(state, false);
		}

		void setClickToClear(ModalState state, bool value) {
			Entry entry = find(state, null);
			if (XDebug.Verify(entry != null)) {
				entry.ClickToClear = value;
				entry.MustStay = !value;
				updateOverlay();
			}
		}

		/// <summary>
		/// Escape closes the top state that it does not pass over, and is used up by it; a state
		/// that must stay keeps it all the same. Returns false when Escape is left to the screen.
		/// </summary>
		public static bool TryEscape() {
			if (!IsInstantiated)
				return false;
			var stack = Instance.stack;
			for (int i = stack.Count - 1; i >= 0; --i) {
				Entry entry = stack[i];
				if (entry.Suppressed || escapePassesOver.Contains(entry.State))
					continue;
				if (!escapeBlocked.Contains(entry.State) && !entry.MustStay)
					Instance.Clear(entry.State, entry.Actor);
				return true;
			}
			return false;
		}

		public string DebugPrintStack() {
			var sb = new StringBuilder();
			for (int i = stack.Count - 1; i >= 0; --i) {
				Entry entry = stack[i];
				if (sb.Length > 0)
					sb.Append(", ");
				sb.Append(entry.State);
				if (entry.Actor != null)
					sb.Append('(').Append(entry.Actor).Append(')');
				if (entry.Suppressed)
					sb.Append(" suppressed");
			}
			return sb.ToString();
		}

		/// <summary>
		/// A click goes to the top state: its click action may use it, and otherwise a
		/// click-to-clear state is cleared by it.
		/// </summary>
		void handleClick() {
			Entry entry = top();
			if (entry == null)
				return;
			if (entry.ClickAction != null && entry.ClickAction())
				return;
			if (entry.ClickToClear)
				Clear(entry.State, entry.Actor);
		}

		void onOverlayClick(object sender, EventArgs args) {
			handleClick();
		}

		// A new scene's overlay is taken up; a top state that lets clicks through to the screen
		// hears them from the mouse itself.
		void Update() {
			if (FullScreenOverlay.IsInstantiated && GameDatabase.IsInstantiated && overlay != FullScreenOverlay.Instance)
				updateOverlay();
			Entry entry = top();
			if (entry != null && !entry.ConsumesClicks && (entry.ClickToClear || entry.ClickAction != null) && Input.GetMouseButtonUp(0))
				handleClick();
		}

		/// <summary>
		/// The overlay darkens and blurs for the darkest state shown and catches clicks while a
		/// darkened state is up or the top state takes the clicks.
		/// </summary>
		void updateOverlay() {
			if (!FullScreenOverlay.IsInstantiated || !GameDatabase.IsInstantiated)
				return;
			FullScreenOverlay current = FullScreenOverlay.Instance;
			if (overlay != current) {
				if (overlay != null)
					overlay.OnPointerClickEvent -= onOverlayClick;
				// A new scene's overlay starts clear and not clickable.
				overlay = current;
				overlay.Init();
				overlay.OnPointerClickEvent += onOverlayClick;
				overlayClick = false;
				overlayBlur = false;
				overlayDarken = 0f;
			}
			bool blur = false;
			float darken = 0f;
			foreach (Entry entry in stack) {
				if (entry.Suppressed)
					continue;
				if (dialogs.Contains(entry.State)) {
					blur = true;
					darken = Mathf.Max(darken, GameDatabase.UiData.DarkAlphaLvl2);
				} else if (darkened.Contains(entry.State))
					darken = Mathf.Max(darken, GameDatabase.UiData.DarkAlphaLvl1);
			}
			Entry t = top();
			bool click = darken > 0f || (t != null && t.ConsumesClicks && (t.ClickToClear || t.ClickAction != null));
			if (click != overlayClick) {
				overlayClick = click;
				FullScreenOverlay.SetClickEnabled(click);
			}
			if (blur != overlayBlur || darken != overlayDarken) {
				overlayBlur = blur;
				overlayDarken = darken;
				overlay.SetBlurAndDarken(0f, GameDatabase.UiData.DarkenTime, blur, darken > 0f, darken);
			}
		}

		Entry top() {
			for (int i = stack.Count - 1; i >= 0; --i) {
				if (!stack[i].Suppressed)
					return stack[i];
			}
			return null;
		}

		Entry find(ModalState state, object actor) {
			for (int i = stack.Count - 1; i >= 0; --i) {
				Entry entry = stack[i];
				if (entry.State == state && (actor == null || Equals(entry.Actor, actor)))
					return entry;
			}
			return null;
		}
	}
}
