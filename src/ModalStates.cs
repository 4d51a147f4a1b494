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
	/// and Actor, gets the clicks first and is the one Escape clears. Clearing an entry runs its end
	/// function, then raises Changed.
	/// </summary>
	public class ModalStates : GlobalSingleton<ModalStates> {
		class Entry {
			public ModalState State;
			public object Actor;
			public Action OnEnd;
			public Func<bool> ClickAction;
			public bool ClickToClear;
			public bool ConsumesClicks;
			public bool Suppressed;
		}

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

		// States that Escape does not close.
		static readonly HashSet<ModalState> notEscapable = new HashSet<ModalState> {
			ModalState.None,
			ModalState.Intro,
			ModalState.StorySequence,
			ModalState.BetweenTurns,
			ModalState.LostFocus,
			ModalState.MainMenu,
			ModalState.MainMenuLoadInPanel,
			ModalState.CombatLoadInPanel,
			ModalState.StoreConfirmationProcessing,
			ModalState.WinLoseBlackout,
		};

		readonly List<Entry> stack = new List<Entry>();

		public event EventHandler<ModalStateChangedArgs> Changed;

		public static CreationParams GetCreationParams() {
			return new CreationParams() { AutoInstantiate = true };
		}

		public ModalState Mode {
			get { return stack.Count > 0 ? stack[stack.Count - 1].State : ModalState.None; }
		}

		public object Actor {
			get { return stack.Count > 0 ? stack[stack.Count - 1].Actor : null; }
		}

		/// <summary>
		/// Setting a state that is already on the stack ends the old entry first.
		/// </summary>
		public void Set(ModalState state, object actor = null, Action onEnd = null) {
			if (state == ModalState.None)
				return;
			Clear(state);
			stack.Add(new Entry { State = state, Actor = actor, OnEnd = onEnd });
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
			if (XDebug.Verify(entry != null))
				entry.ClickAction = clickAction;
		}

		public void SetConsumesClicks(ModalState state, bool consumesClicks) {
			Entry entry = find(state, null);
			if (XDebug.Verify(entry != null))
				entry.ConsumesClicks = consumesClicks;
		}

		public void EnableClickToClear(ModalState state) {
			setClickToClear(state, true);
		}

		public void DisableClickToClear(ModalState state) {
			setClickToClear(state, false);
		}

		void setClickToClear(ModalState state, bool value) {
			Entry entry = find(state, null);
			if (XDebug.Verify(entry != null))
				entry.ClickToClear = value;
		}

		/// <summary>
		/// Clears the top state if Escape may close it; returns true when it did.
		/// </summary>
		public static bool TryEscape() {
			if (!IsInstantiated)
				return false;
			var stack = Instance.stack;
			for (int i = stack.Count - 1; i >= 0; --i) {
				Entry entry = stack[i];
				if (entry.Suppressed)
					continue;
				if (notEscapable.Contains(entry.State))
					return false;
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
		/// A click goes down the stack from the top: a click action may use it, a click-to-clear
		/// state is cleared by it, and a state that consumes clicks stops it.
		/// </summary>
		void Update() {
			if (!Input.GetMouseButtonDown(0))
				return;
			for (int i = stack.Count - 1; i >= 0; --i) {
				if (i >= stack.Count)
					continue;
				Entry entry = stack[i];
				if (entry.Suppressed)
					continue;
				if (entry.ClickAction != null && entry.ClickAction())
					return;
				if (entry.ClickToClear) {
					Clear(entry.State, entry.Actor);
					return;
				}
				if (entry.ConsumesClicks)
					return;
			}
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
