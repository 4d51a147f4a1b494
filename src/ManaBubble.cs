/*
 * Shows a player's current and maximum mana in a bubble with a hover tooltip. Init zeroes both
 * labels and sets up the touch area and the max ring. SetCount then updates the stored counts and
 * labels, plays an up or down effect when the count changes, and widens the max ring for two-digit
 * maximums. The tooltip formats the last stored counts, and UpdateCanBurn drives an animator flag
 * from the owner's turn and CanBurn state.
 */
using BrisaTec.Ccg;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
	public class ManaBubble : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
	{
		public Text Text;
		public Animator Animator;
		public TouchableGraphic touchable;
		public RectTransform MaxRing;
		public Text MaxText;
		public Vector3 Bias;

		private ManaBarBase manaBar;
		private int current;
		private int maximum;

		static readonly int AnimatorParamCanBurn = Animator.StringToHash ("CanBurn");
		/// <summary>
		/// The ring width is 30 for a maximum of 0 to 9 and 45 for 10 or more.
		/// </summary>
		private const float SingleDigitWidth = 30f;
		private const float DoubleDigitWidth = 45f;

		public void Init(ManaBarBase manaBar)
		{
			this.manaBar = manaBar;

			current = 0;

			if (XDebug.Verify((Text != null),"D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\GameUi\\ManaBubble.cs",40))
			{
				Text.text = "0";
			}

			if (XDebug.Verify((touchable != null),"D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\GameUi\\ManaBubble.cs",44))
			{
				touchable.SetVisible(false);
				touchable.raycastTarget = manaBar.Owner.IsFrontPlayer;
			}

			if (XDebug.Verify((MaxRing != null),"D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\GameUi\\ManaBubble.cs",49))
			{
				// In a two-player game, the back player's ring has its y offset made non-negative,
				// which flips a negative offset.
				if (!GameController.Instance.IsFourPlayer && this.manaBar.Controller.IsBackPlayer)
				{
					MaxRing.anchoredPosition = new Vector2(MaxRing.anchoredPosition.x, Mathf.Abs(MaxRing.anchoredPosition.y));
				}
				MaxRing.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, SingleDigitWidth);
			}

			if (XDebug.Verify((MaxText != null),"D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\GameUi\\ManaBubble.cs",57))
			{
				MaxText.text = "0";
			}
		}

		public void EnableRaycast(bool value)
		{
			if (XDebug.Verify((touchable != null),"D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\GameUi\\ManaBubble.cs",66))
			{
				touchable.raycastTarget = value;
			}
		}

		public void OnPointerEnter(PointerEventData data)
		{
			if(!XDebug.Verify(manaBar!=null,"D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\GameUi\\ManaBubble.cs",75)
			   || ModalStates.Instance.Mode==ModalState.CardDragging)
				return;
			
			// The counts are read inside the callback, so the tooltip shows the values stored by
			// the latest SetCount.
			TooltipManager<UITooltip>.ShowTooltip(gameObject, Bias, tooltip =>
			{
				string s=Localization.GetFormatted("ManaBubbleTooltipFmt", current,maximum);
				return tooltip.SetValues(s, TextAnchor.MiddleCenter);
			});
		}
	
		public void OnPointerExit(PointerEventData data)
		{
			if (!GameController.IsGameValid)
				return;
		
			TooltipManager<UITooltip>.HideTooltip(gameObject);
		}

		public void SetCount(ManaBarBase.RefreshCause refreshCause, int curmana, int maxmana)
		{
			// The effect plays only when the count actually changes and the cause is not None. For
			// example, going from 3 to 5 plays the up effect, while a None refresh updates the
			// labels silently.
			if (curmana != current && refreshCause!=ManaBarBase.RefreshCause.None)
			{
				playManaChangeFx(curmana> current);
			}
			current = curmana;
			maximum = maxmana;

			if (XDebug.Verify((Text != null),"D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\GameUi\\ManaBubble.cs",106))
			{
				Text.text = curmana.ToString();
			}

			if (XDebug.Verify((MaxRing != null),"D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\GameUi\\ManaBubble.cs",110))
			{
				if (!GameController.Instance.IsFourPlayer && manaBar.Controller.IsBackPlayer)
				{
					MaxRing.anchoredPosition = new Vector2(MaxRing.anchoredPosition.x, Mathf.Abs(MaxRing.anchoredPosition.y));
				}
				// For example, maxmana 10 gives the width 45 and maxmana 9 gives 30.
				MaxRing.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, maxmana>9?DoubleDigitWidth:SingleDigitWidth);
			}

			if (XDebug.Verify((MaxText != null),"D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\GameUi\\ManaBubble.cs",118))
			{
				MaxText.text = maxmana.ToString();
			}

		}

		public void UpdateCanBurn()
		{
			if (XDebug.Verify((Animator != null),"D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\GameUi\\ManaBubble.cs",127))
			{
				// The flag is true only on the owner's turn while the owner can still burn.
				Animator.SetBool (AnimatorParamCanBurn, manaBar.Owner.IsCurrentTurn && manaBar.Owner.CanBurn);
			}
		}

		private void playManaChangeFx(bool upOrDown)
		{
			// True selects the up effect and false the down effect.
			var prefab = upOrDown ? GameDatabase.Instance.prefabs.ManaUpFx : GameDatabase.Instance.prefabs.ManaDownFx;
			var fxParams = new FxParams(manaBar.Owner);
			FxRoot.PlayFromPrefab(prefab, fxParams);
		}
	}
}
