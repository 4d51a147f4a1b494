/*
 * Shows a localized tooltip while the pointer is over the mana bar and hides it when the pointer
 * leaves. Init must run first: it stores the bar, makes the touch area invisible and lets it take
 * raycasts only for the front player, which EnableRaycast can later override.
 */
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
	public class ManaBarTooltip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
	{
		public TouchableGraphic touchable;
		public Vector3 Bias;

		ManaBarBase ManaBar;
	
		public void Init(ManaBarBase manaBar)
		{
			ManaBar = manaBar;
			if (XDebug.Verify((touchable != null),"D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\GameUi\\ManaBarTooltip.cs",28))
			{
				touchable.SetVisible(false);
				touchable.raycastTarget = manaBar.Owner.IsFrontPlayer;
			}
		}

		public void EnableRaycast(bool value)
		{
			if (XDebug.Verify((touchable != null),"D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\GameUi\\ManaBarTooltip.cs",38))
			{
				touchable.raycastTarget = value;
			}
		}

		public void OnPointerEnter(PointerEventData data)
		{
			// No tooltip is shown while a card is being dragged.
			if(!XDebug.Verify(ManaBar!=null,"D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\GameUi\\ManaBarTooltip.cs",47)
			   || ModalStates.Instance.Mode==ModalState.CardDragging)
				return;
			
			TooltipManager<UITooltip>.ShowTooltip(gameObject, Bias, tooltip =>
			{
				string localKeyString = "ManaBarTooltip_CanBurn";
				// The key is chosen when the tooltip is built, from the owner's CanBurn value at
				// that moment.
				if (!ManaBar.Owner.CanBurn)
					localKeyString = "ManaBarTooltip_AlreadyBurned";
				
				return tooltip.SetValues(Localization.Get(localKeyString), TextAnchor.MiddleCenter);
			});
		}
	
		public void OnPointerExit(PointerEventData data)
		{
			// Leaving the area is ignored once the game is no longer valid.
			if (!GameController.IsGameValid)
				return;
		
			TooltipManager<UITooltip>.HideTooltip(gameObject);
		}
	}
}
