/*
 * Tracks a single selected object for one player. Select unselects the previous object, calls the
 * new object's OnSelected and raises one change event, while Unselect raises an event only when
 * the object was selected. Each change event first runs a scenario script event when this is the
 * front player's controller, then notifies SelectionChanged subscribers. Zoom calls are forwarded
 * to the selection, and clicks are counted for double-click detection.
 */
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// Controls the selection for a player in networked and local games
	/// </summary>
	[System.Serializable]
	public class SelectionController
	{
		public event System.EventHandler<SelectionChangedArgs> SelectionChanged;

		public ISelectableObject SelectedObject
		{
			get
			{
				// Objects no longer in the scene read as no selection. The field still holds them,
				// so IsSelected can stay true for such objects.
				if (selectedObject == null || !selectedObject.ExistsInScene())
					return null;
				return selectedObject;
			}
		}
		private ISelectableObject selectedObject;

		/// <summary>
		/// Non-null only while Select runs, so callbacks during the switch can see the incoming
		/// object.
		/// </summary>
		public ISelectableObject PendingSelectObject { get; private set; }

		[System.NonSerialized]
		public readonly Player Player;

		[System.NonSerialized]
		private float lastButtonDown0 = 0.0f;

		[System.NonSerialized]
		private ISelectableObject lastClickedObject;

		public SelectionController(Player player)
		{
			this.Player = player;
		}
		public ISelectableObject GetZoomedObject()
		{
			if (ModalStates.Instance.IsActive(ModalState.CardZoom))
				return (ISelectableObject)ModalStates.Instance.GetActorForState(ModalState.CardZoom);
			return null;
		}

		public bool CanBeZoomed()
		{
			var selected = SelectedObject;
			return selected != null && selected.CanBeZoomed();
		}

		public bool CanBeUnzoomed()
		{
			var selected = SelectedObject;
			return selected != null && selected.CanBeUnzoomed();
		}

		public void Zoom()
		{
			var selected = SelectedObject;
			if (selected != null)
				selected.Zoom();
		}

		public void Unzoom()
		{
			var selected = SelectedObject;
			if (selected != null)
				selected.Unzoom();
		}

		public void Clear()
		{
			Unselect(SelectedObject);
		}

		public bool TrySelect(ISelectableObject obj)
		{
			if (IsSelectable(obj))
			{
				Select(obj);
				return true;
			}
			return false;
		}

		bool IsSelectable(ISelectableObject obj, bool ignoreSelectionDisabled = false)
		{
			// Objects that are already selected fail this check, so TrySelect returns false when
			// asked to select the same object again.
			return    (ignoreSelectionDisabled || !ModalStates.Instance.IsSelectionDisabled())
				   && obj != null
				   && !IsSelected(obj)
				   && obj.IsSelectable(this);
		}

		public bool IsSelected(ISelectableObject obj)
		{
			return obj != null && selectedObject == obj;
		}

		/// <summary>
		/// Does no selectability check of its own. obj must not be null, since its OnSelected is
		/// called.
		/// </summary>
		public void Select(ISelectableObject obj, bool ignoreSelectionDisabled = false)
		{
			PendingSelectObject = obj;
			ISelectableObject oldSelectedObject = selectedObject;
			// The old object is unselected without a change event of its own; the single event
			// below carries both the old and the new selection.
			if (selectedObject != null)
				InternalUnselect(selectedObject);
			selectedObject = obj;
			obj.OnSelected(this);
			OnSelectionChanged(new SelectionChangedArgs(oldSelectedObject, obj));
            PendingSelectObject = null;
        }

        public void Unselect(ISelectableObject obj)
		{
			if (InternalUnselect(obj))
				OnSelectionChanged(new SelectionChangedArgs(obj, null));
		}

		private bool InternalUnselect(ISelectableObject obj)
		{
			if (IsSelected(obj))
			{
				selectedObject = null;
				var monoBehaviour = obj as MonoBehaviour;
				// Unity's overloaded comparison makes a destroyed MonoBehaviour compare equal to
				// null. Destroyed objects, and objects that are not MonoBehaviours, therefore get
				// no OnUnselected call, though the selection is still cleared.
				if (monoBehaviour != null && monoBehaviour.gameObject != null)
					obj.OnUnselected(this);
				return true;
			}
			return false;
		}

		public static void AllPlayersUnselect(ISelectableObject obj)
		{
			foreach (var p in SceneSingleton<GameController>.Instance.Players)
				p.SelectionController.Unselect(obj);
		}
		
		public void ClearDoubleClick()
		{
			lastClickedObject = null;
			lastButtonDown0 = 0.0f;
		}

		public int CheckDoubleClick(ISelectableObject selectableObject, float doubleClickTime)
		{
			var selectedObject = SelectedObject;
			// Returns 1 and starts a new window unless the clicked object is the current
			// selection, matches the last click and arrives within doubleClickTime. For example,
			// clicks at 0 s and 0.2 s with a 0.3 s window return 1 and then 2, and the second
			// click resets the window.
			if (selectableObject != selectedObject || lastClickedObject == null || lastClickedObject != selectableObject || Time.time - lastButtonDown0 > doubleClickTime)
			{
				lastClickedObject = selectedObject;
				lastButtonDown0 = Time.time;
				return 1;
			}

			ClearDoubleClick();
			return 2;
		}

		protected void OnSelectionChanged(SelectionChangedArgs args)
		{
			// Only the front player's controller feeds the scenario script. An entity selection is
			// mapped to its game entity by Iid; anything else is passed as null.
			if (ReferenceEquals(this, FrontPlayer))
			{
				var sgame = SceneSingleton<GameController>.Instance.SGame;
				using (var presentation = Presentation.Build(sgame, "FrontPlayerSelectionChanged"))
				{
					var entity = args.NewSelection as IEntity;
					ISEntity sentity = null;
					if (entity != null)
					    sentity = sgame.GetEntity(entity.Iid);
					ScenarioScript.FireEvent(GameScriptContext.SelectionChanged(sgame, sgame.GetPlayer(Player.Index), sentity, presentation));
				}
			}

			SelectionChanged?.Invoke(this, args);
		}

		public override string ToString()
		{
			return $"{nameof(SelectionController)}({Player}, {selectedObject})";
		}

		public static SelectionController FrontPlayer
		{
			get
			{
				// Null when no GameController exists or it has no front player.
				return SceneSingleton<GameController>.IsInstantiated && SceneSingleton<GameController>.Instance.FrontPlayer != null
					? SceneSingleton<GameController>.Instance.FrontPlayer.SelectionController
					: null;
			}
		}
	}

	[System.Serializable]
	public class SelectionChangedArgs : System.EventArgs
	{
		public readonly ISelectableObject OldSelection;
		public readonly ISelectableObject NewSelection;
		
		public SelectionChangedArgs(ISelectableObject oldSelection, ISelectableObject newSelection)
		{
			this.OldSelection = oldSelection;
			this.NewSelection = newSelection;
		}
	}
}
