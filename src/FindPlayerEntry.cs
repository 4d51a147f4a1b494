/*
 * Shows one player row in the find-player dialog: name, status and hover and selection highlights.
 * The dialog fills the row through SetData and reuses it for other players, and clicks go back to
 * the owning dialog's SelectPlayer with the row's account id.
 */
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Moona;

namespace BrisaTec.Ccg
{
	public class FindPlayerEntry : XPanel, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
	{
		public FindPlayerDialog Owner { get; private set; }
		
		public string Name { get; private set; }
		
		public DBID AccountId { get; private set; }
		
		public Text NameText;
		
		public Text StatusText;
		
		public Color NameColorValid = Color.white;
		
		public Color NameColorInvalid = Color.gray;
		
		
		public LerpToggleCanvasGroup HighlightLerpToggle;
		
		public LerpToggleCanvasGroup SelectedLerpToggle;
		
		public MObject HoverSound;
		
		public MObject PressSound;

		
		
		#region XPanel Implementation
		
		protected override void Awake()
		{
			// Both highlight states snap to off so a new row does not fade in from its prefab
			// state.
			if (XDebug.Verify(HighlightLerpToggle != null))
				HighlightLerpToggle.SnapTo(0);
			
			if (XDebug.Verify(SelectedLerpToggle != null))
				SelectedLerpToggle.SnapTo(0);
		}

		#endregion XPanel Implementation
		
		/// <summary>
		/// Called again on reuse, so every shown field is overwritten, and the name turns gray when
		/// the player cannot be picked.
		/// </summary>
		public void SetData(FindPlayerDialog owner, DBID accountId, string name, bool interactable, string status)
		{
			Owner = owner;
			Name = name;
			AccountId = accountId;
			Interactable = interactable;

			if (XDebug.Verify(NameText != null))
			{
				NameText.text = name;
				NameText.color = interactable ? NameColorValid : NameColorInvalid;
			}
			
			if (XDebug.Verify(StatusText != null))
			{
				StatusText.text = status;
			}
		}
		
		public void SetSelected(bool selected)
		{
			if (XDebug.Verify(SelectedLerpToggle != null))
				SelectedLerpToggle.IsOn = selected;
		}
		
		public void OnPointerClick(PointerEventData eventData)
		{
			// Selection is decided by the dialog, which also updates the Select button.
			if (XDebug.Verify(Owner != null))
				Owner.SelectPlayer(AccountId);
			
			if (PressSound != null)
				PressSound.Play2D();
		}
		
		public void OnPointerEnter(PointerEventData eventData)
		{
			if (XDebug.Verify(HighlightLerpToggle != null))
				HighlightLerpToggle.IsOn = true;
			
			if (HoverSound != null)
				HoverSound.Play2D();
		}
		
		public void OnPointerExit(PointerEventData eventData)
		{
			if (XDebug.Verify(HighlightLerpToggle != null))
				HighlightLerpToggle.IsOn = false;
			
			if (HoverSound != null)
				HoverSound.Play2D();
		}
	}
}
