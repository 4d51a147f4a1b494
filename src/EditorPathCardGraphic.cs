/*
 * Shows a path card as a flat UI image and forwards pointer input to that card's container.
 * SetEditorPathCard hides the 3D card; at the end of the frame it re-enables the card, rebuilds
 * its text, renders it into a 512 by 512 texture for the RawImage and hides it again, so the card
 * is active only for that render. Hover and selection are shown through highlight images and
 * through arrows picked by direction flags. Container and ownership are read through SourceCard,
 * so they give null and false until a card is set.
 */
using UnityEngine;
using System;
using UnityEngine.UI;
using BrisaTec.Util;
using UnityEngine.EventSystems;

namespace BrisaTec.Ccg
{
	public class EditorPathCardGraphic : MonoBehaviour, IPointerClickHandler, IEventSystemHandler, IPointerEnterHandler, IPointerExitHandler, IPointerUpHandler, IPointerDownHandler
	{
		/// <summary>
		/// Flags combine. For example, Left|Right (4+8=12) makes Select show only the left and
		/// right arrows.
		/// </summary>
		[Flags]
		public enum SelectionArrowDirectionFlags
		{
			Up=1,
			Down=2,
			Left=4,
			Right=8
		}

		public Image InteractingHighlight;

		public Image SelectedHighlight;

		public GameObject SelectedHighlightArrowLeft;

		public GameObject SelectedHighlightArrowRight;

		public GameObject SelectedHighlightArrowUp;

		public GameObject SelectedHighlightArrowDown;

		public RawImage cardImage;

		public SelectionArrowDirectionFlags selectionArrowDirectionFlags;

		[NonSerialized]
		public EditorPathCard SourceCard;

		[NonSerialized]
		public int index;

		public IEditorCardContainer Container
		{
			get
			{
				// Unity's overloaded != treats a destroyed card as null, so this returns null in
				// that case too.
				if (!(SourceCard!=null))
				{
					return null;
				}
				return SourceCard.container;
			}
		}

		public bool IsOwned
		{
			get
			{
				if (!(SourceCard!=null))
				{
					return false;
				}
				return SourceCard.info.isOwned;
			}
		}

		public void SetEditorPathCard(EditorPathCard pathCard)
		{
			SourceCard=pathCard;
			// The card stays inactive until the deferred callback, which activates it only around
			// the render and deactivates it afterwards.
			SourceCard.SetActive(false);
			MonoBehaviourUtil.DoAtEndOfFrame(this, delegate
			{
				SourceCard.SetActive(true);
				SourceCard.RebuildTextMesh();
				if (XDebug.Verify(cardImage!=null))
				{
					int textureWidth=512;
					int textureHeight=512;
					// Each axis of the configured path card size is multiplied by the card's world
					// scale. For example, a size of (2,3,0) at lossy scale 0.5 gives (1,1.5,0).
					Vector3 scaledWorldSize=Vector3.Scale(GameDatabase.UiData.PathCardSize, SourceCard.transform.lossyScale);
					// The card is rendered along this graphic's forward and up directions, so the
					// image matches how the graphic is oriented.
					Texture2D texture2D=SceneSingleton<global::ImposterRenderer>.Instance.Render(SourceCard.gameObject, base.transform.forward, base.transform.up, scaledWorldSize, textureWidth, textureHeight);
					cardImage.texture=(texture2D);
				}
				SourceCard.SetActive(false);
			});
		}

		public void SetFocus(bool value)
		{
			if (XDebug.Verify(InteractingHighlight!=null))
			{
				InteractingHighlight.gameObject.SetActive(value);
			}
		}

		/// <summary>
		/// An arrow shows only when value is true and its flag is set, so deselecting hides every
		/// arrow. Arrow objects are optional, while a missing main highlight is reported through
		/// XDebug.Verify.
		/// </summary>
		public void Select(bool value)
		{
			if (XDebug.Verify(SelectedHighlight!=null))
			{
				SelectedHighlight.gameObject.SetActive(value);
			}
			if (SelectedHighlightArrowLeft!=null)
			{
				SelectedHighlightArrowLeft.SetActive((selectionArrowDirectionFlags & SelectionArrowDirectionFlags.Left)!=0 && value);
			}
			if (SelectedHighlightArrowRight!=null)
			{
				SelectedHighlightArrowRight.SetActive((selectionArrowDirectionFlags & SelectionArrowDirectionFlags.Right)!=0 && value);
			}
			if (SelectedHighlightArrowUp!=null)
			{
				SelectedHighlightArrowUp.SetActive((selectionArrowDirectionFlags & SelectionArrowDirectionFlags.Up)!=0 && value);
			}
			if (SelectedHighlightArrowDown!=null)
			{
				SelectedHighlightArrowDown.SetActive((selectionArrowDirectionFlags & SelectionArrowDirectionFlags.Down)!=0 && value);
			}
		}

		/// <summary>
		/// Each pointer event is passed on with SourceCard, so the container acts on the real card
		/// rather than on this image. With no card or no container, the event is dropped.
		/// </summary>
		public void OnPointerClick(PointerEventData eventData)
		{
			if (Container!=null)
			{
				Container.OnPointerClick(eventData, SourceCard);
			}
		}

		public void OnPointerEnter(PointerEventData eventData)
		{
			if (Container!=null)
			{
				Container.OnPointerEnter(eventData, SourceCard);
			}
		}

		public void OnPointerExit(PointerEventData eventData)
		{
			if (Container!=null)
			{
				Container.OnPointerExit(eventData, SourceCard);
			}
		}

		public void OnPointerUp(PointerEventData eventData)
		{
			if (Container!=null)
			{
				Container.OnPointerUp(eventData, SourceCard);
			}
		}

		public void OnPointerDown(PointerEventData eventData)
		{
			if (Container!=null)
			{
				Container.OnPointerDown(eventData, SourceCard);
			}
		}
	}
}
