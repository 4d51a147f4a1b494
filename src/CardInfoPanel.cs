/*
 * Shows a zoomed card's set and rarity, lore and illustrator text and a favorite button beside the
 * card, and carries an optional crafting panel through the same clear, show, hide, fade and
 * placement steps. Init first runs Clear, then stores the card data, fills the text and places the
 * panel. SetPositionsRelativeToCard sets Enabled and OverlapsTooltips, and Show and FadeInOut read
 * them later to decide whether the panel may appear. Hiding goes through the lerp toggle and
 * deactivates the object once the fade ends. RepositionCardZoom moves the zoomed card itself when
 * the canvas is too narrow for a panel on both sides.
 */
using UnityEngine;
using UnityEngine.UI;
using BrisaTec;
using System;
using BrisaTec.Util;
using System.Text;
using Object = UnityEngine.Object;

namespace BrisaTec.Ccg
{
	public class CardInfoPanel : XPanel, IRefreshText
	{
		public Text SetAndRarityText;
		public Image SetAndRarityIcon;
		public Text LoreText;
		public Text IllustratorText;
		public LerpToggleBase LerpToggle;
		public CanvasGroup CanvasGroup;
		public Canvas Canvas;
		public float Margin = 0;
		public int DefaultLoreParagraphSpacing = 10;
		public int DefaultLoreFontSize = 20;
		public TouchableBorder Glow;
		public Button FavoriteButton;
		public Sprite FavoriteOn;
		public Sprite FavoriteOff;

		private CraftingPanel craftingPanel;
		private CardData cardData;

		public CraftingPanel CraftingPanel { get { return craftingPanel; } }

		public bool OverlapsTooltips { get; set; }
		/// <summary>
		/// Set by SetPositionsRelativeToCard; while false, Show fades the panel out and FadeInOut
		/// ignores fade-in requests.
		/// </summary>
		public bool Enabled { get; set; }

		protected override void Start()
		{
			base.Start();

			// Overwrites any inspector value with the component on this object; Interactable
			// dereferences it without a check.
			XDebug.Verify((CanvasGroup = GetComponent<CanvasGroup>()) != null);
		}

		private string getRarityString(CardRarity rarity)
		{
			return Localization.Get(RarityData.GetStringKey(rarity));
		}

		public void Clear()
		{
			if (Glow != null)
			{
				Glow.gameObject.SetActive(false);
			}

			if (XDebug.Verify(LerpToggle != null))
			{
				// Dropping the pending completion callback stops an earlier fade-out from
				// deactivating the panel after it has been reinitialised.
				LerpToggle.ClearOnLerpComplete();
				LerpToggle.SnapTo(0);
			}
			gameObject.SetActive(false);

			if (CraftingPanel != null)
			{
				CraftingPanel.Clear();
			}
		}


		public void Init(EditorCard card, bool craftingMode, CraftingPanel craftingPanel, Action<EditorCard, bool> updateFn)
		{
			if(!XDebug.Verify(card != null && card.CardData != null))
			{
				return;
			}

			// Clear runs before craftingPanel is reassigned, so it clears the previous card's
			// crafting panel.
			Clear();
			
			cardData = card.CardData;
			this.craftingPanel = craftingPanel;

			// The rarity enum value is used directly as an index, so raritySymbols needs an entry
			// for every rarity value.
			Sprite raritySprite = GameDatabase.Instance.uiData.raritySymbols[(int)cardData.rarity];
			if (XDebug.Verify(SetAndRarityIcon != null && raritySprite != null))
			{
				SetAndRarityIcon.sprite = raritySprite;
			}

			// favorite icon
			if (XDebug.Verify(FavoriteButton != null))
			{
				FavoriteButton.gameObject.SetActive(card.IsOwned);
				if (card.IsOwned)
				{
					bool isFavorite = (ClientController.Instance.FavoriteCard == card.Guid);
					setFavoriteIcon(isFavorite);

					// Listeners are removed first so repeated Init calls do not stack click
					// handlers.
					FavoriteButton.onClick.RemoveAllListeners();
					FavoriteButton.interactable = !isFavorite;		// don't allow setting to same value
					if (!isFavorite)
					{
						FavoriteButton.onClick.AddListener(() => { onClickFavorite(); });
					}
				}
			}

			RefreshText();

			if (craftingPanel != null)
			{
				craftingPanel.Init(this, card, updateFn);
			}
			SetPositionsRelativeToCard(card, craftingMode, craftingPanel);
		}

		private void setFavoriteIcon(bool isFavorite)
		{
			Image buttonimage = FavoriteButton.image;
			if (buttonimage != null)
			{
				buttonimage.sprite = (isFavorite ? FavoriteOn : FavoriteOff);
			}
		}

		private void onClickFavorite()
		{
			// The button is disabled and unhooked at once, so repeated clicks send one request.
			// The icon turns on only when the reply echoes "favcard" with this card's guid. In
			// standalone mode nothing is sent, so the icon stays off and the button stays
			// disabled.
			if (!XDebug.Verify(cardData != null && ClientController.Instance.FavoriteCard != cardData.guid))
			{
				return;
			}
			FavoriteButton.interactable = false;
			FavoriteButton.onClick.RemoveAllListeners();

			ulong opttok = ClientController.Instance.RegisterMessageHandler(this, (NetMessage umsg, ResponseTable.CallbackContext tok)=> {
				SetOptionMessage optionMsg = umsg as SetOptionMessage;

				if (XDebug.Verify(optionMsg != null && !string.IsNullOrEmpty(optionMsg.Option) && String.Compare(optionMsg.Option, "favcard") == 0))
				{
					GUID guid = new GUID((ulong)optionMsg.Value);
					if (XDebug.Verify(cardData != null) && cardData.guid == guid)
					{
						setFavoriteIcon(true);
					}
				}
			});

			if (!ClientController.Instance.IsStandAlone)
			{
				ClientController.Instance.Send(new SetOptionMessage(opttok, "favcard", (long)cardData.guid.value));
			}
		}
		
		public void RefreshText()
		{
			// Does nothing until Init has stored card data. A text field is updated only when
			// every localized piece is non-empty; otherwise it keeps its previous text.
			if (cardData != null)
			{
				string setAndRarityFormat = Localization.Get("CardSetAndRarityFormat");
				string setString = CardSetData.GetSetString(cardData.set);
				string rarityString = getRarityString(cardData.rarity);
				if (XDebug.Verify(SetAndRarityText != null && !string.IsNullOrEmpty(setAndRarityFormat) && !string.IsNullOrEmpty(setString) && !string.IsNullOrEmpty(rarityString)))
				{
					SetAndRarityText.text = string.Format(setAndRarityFormat, setString, rarityString);
				}

				if (XDebug.Verify(LoreText != null))
				{
					LoreText.text = formatLoreText(cardData.lore);
				}
				
				ArtData artData = ArtDatabase.Instance.GetArtDataFromFraming(cardData.art, cardData.name);
				string localizedIllustratedByString = Localization.Get("IllustratedBy");
				if (XDebug.Verify(IllustratorText != null && artData != null && !string.IsNullOrEmpty(localizedIllustratedByString)))
				{
					string localizedArtistName = Localization.Get(artData.artist);
					if (!string.IsNullOrEmpty(localizedArtistName))
					{
						IllustratorText.text = string.Format(localizedIllustratedByString, localizedArtistName);
					}
				}
			}
		}

		/// <summary>
		/// Splits the localized lore on "\n". Each non-empty line is wrapped at DefaultLoreFontSize
		/// and followed by a spacer line at DefaultLoreParagraphSpacing. An empty line adds only a
		/// spacer. Example, with sizes 20 and 10, "A\n\nB" gives
		/// "&lt;size=20&gt;A&lt;/size&gt;\n&lt;size=10&gt; &lt;/size&gt;\n&lt;size=10&gt;
		/// &lt;/size&gt;\n&lt;size=20&gt;B&lt;/size&gt;".
		/// </summary>
		private string formatLoreText(string key)
		{
			if (string.IsNullOrEmpty(key))
			{
				return "";
			}

			string str = Localization.Get(key);
			if (string.IsNullOrEmpty(str))
			{
				return "";
			}

			StringBuilder tempLoreFormattedString = new StringBuilder();

			int startIndex = 0;
			while (startIndex < str.Length)
			{
				int endIndex = str.IndexOf("\n", startIndex);
				if (endIndex < 0)
				{
					break;		// we're done, no more carriage returns
				}
				if (endIndex > startIndex)
				{
					tempLoreFormattedString.AppendFormat("<size={0}>", DefaultLoreFontSize);
					tempLoreFormattedString.Append(str.Substring(startIndex, endIndex - startIndex));
					tempLoreFormattedString.AppendFormat("</size>\n<size={0}> </size>\n", DefaultLoreParagraphSpacing);
				}
				else
				{
					tempLoreFormattedString.AppendFormat("<size={0}> </size>\n", DefaultLoreParagraphSpacing);
				}
				
				startIndex = endIndex + 1;
			}

			// Text after the last newline gets no trailing spacer. A string that ends in "\n"
			// leaves startIndex equal to its length, so nothing is added here.
			if (startIndex < str.Length)
			{
				tempLoreFormattedString.AppendFormat("<size={0}>", DefaultLoreFontSize);
				tempLoreFormattedString.Append(str.Substring(startIndex, str.Length - startIndex));
				tempLoreFormattedString.Append("</size>");
			}

			return tempLoreFormattedString.ToString();
		}


		public override void Show(bool immediate = false)
		{
			if (Enabled)
			{
				gameObject.SetActive(true);
				LerpToggle.ClearOnLerpComplete();
				LerpToggle.IsOn = true;

				if (Glow != null)
				{
					Glow.gameObject.SetActive(true);
				}
			}
			else
			{
				// Show on a disabled panel acts like an animated Hide, except that the crafting
				// panel is still told to Show.
				LerpToggle.ClearOnLerpComplete();
				LerpToggle.SetIsOnWithComplete(false, (object s, LerpCompleteArgs a) =>
				{
					this.gameObject.SetActive(false);
				});
				if (Glow != null)
				{
					Glow.gameObject.SetActive(false);
				}
			}

			if (CraftingPanel != null)
			{
				CraftingPanel.Show(immediate);
			}
		}

		public void FadeInOut(bool fadeIn)
		{
			// Fading out always applies, but fading in needs Enabled. Unlike Hide, the game object
			// is left active.
			if (Enabled || !fadeIn)
			{
				if (Glow != null)
				{
					Glow.gameObject.SetActive(fadeIn);
				}
				if (XDebug.Verify(LerpToggle != null))
				{
					LerpToggle.IsOn = fadeIn;
				}
			}

			if (CraftingPanel != null)
			{
				CraftingPanel.FadeInOut(fadeIn);
			}
		}

		public override void Hide(bool immediate = false)
		{
			if (Glow != null)
			{
				Glow.gameObject.SetActive(false);
			}

			if (XDebug.Verify(LerpToggle != null))
			{
				LerpToggle.ClearOnLerpComplete();
				if (immediate)
				{
					LerpToggle.SnapTo(0);
					gameObject.SetActive(false);
				}
				else
				{
					LerpToggle.SetIsOnWithComplete(false, (object s, LerpCompleteArgs a) =>
					{
						this.gameObject.SetActive(false);
					});
				}
			}
			if (CraftingPanel != null)
			{
				CraftingPanel.Hide(immediate);
			}
		}

		public override bool Interactable
		{
			get
			{
				return CanvasGroup.interactable;
			}
			set
			{
				CanvasGroup.interactable = value;
			}
		}

		/// <summary>
		/// Mirrors TooltipCardCorner's x to find the card's left corner in canvas space, scaled by
		/// the card's lossyScale and rotated with it. The panel centre is set half a width left of
		/// that point and half a height below it, so the panel's top lines up with the corner.
		/// </summary>
		public void SetPositionsRelativeToCard(EditorCard card, bool craftingMode, CraftingPanel craftingPanel)
		{
			if (!XDebug.Verify(card != null))
			{
				return;
			}

			if (!XDebug.Verify(Canvas != null))
			{
				return;
			}

			RectTransform canvasRect = Canvas.GetComponent<RectTransform>();
			if (!XDebug.Verify(canvasRect != null))
			{
				return;
			}

			Vector3 cornerPos = GameDatabase.Instance.uiData.TooltipCardCorner;
			float defaultSpacing = GameDatabase.Instance.uiData.CardTooltipSpacingFullZoom;

			cornerPos.Scale(card.transform.lossyScale);
			Vector2 cardPos = WorldToCanvasPosition(card.transform.position + card.transform.rotation * new Vector3(-cornerPos.x, cornerPos.y, cornerPos.z), Canvas) + new Vector2(-defaultSpacing, 0);

			float x = cardPos.x - Width;
			float minx = -canvasRect.rect.width / 2 + Margin;

			OverlapsTooltips = false;		// default - the card is not overlapping the tooltips
			Enabled = true;					// and it is enabled

			// minx is the canvas's left edge plus Margin. Example: canvas width 1920, Margin 0,
			// Width 300 and cardPos.x -700 give x = -1000, below minx = -960, so the panel flips
			// to the card's right side.
			if (x >= minx)
			{
				cardPos += new Vector2(-Width / 2f, -Height / 2f);
				AnchoredPosition = cardPos;
			}
			else
			{
				cardPos = WorldToCanvasPosition(card.transform.position + card.transform.rotation * cornerPos, Canvas) + new Vector2(defaultSpacing, 0);
				cardPos += new Vector2(Width / 2, -Height / 2);
				AnchoredPosition = cardPos;

				// On the right side the panel may cover the card's own tooltips, so it stays
				// enabled only in crafting mode.
				OverlapsTooltips = card.HasTooltipCollection;
				Enabled = !OverlapsTooltips || craftingMode;
			}

			if (craftingPanel != null)
			{
				craftingPanel.OverlapsTooltips = OverlapsTooltips;
				craftingPanel.Enabled = Enabled;
				// Centres the crafting panel directly below this panel, separated by its Spacing.
				craftingPanel.AnchoredPosition = cardPos + new Vector2(0, -Height / 2f - craftingPanel.Spacing - craftingPanel.Height / 2f);
			}
		}

		/// <summary>
		/// Returns false and leaves position unchanged when the card fits with a panel, spacing and
		/// margin on both sides; example: cardWidth 600, spacing 20, Width 300, Margin 0 needs 1240
		/// or less. Otherwise moves the card sideways so that card, gap and one panel on its right
		/// are centred. With those numbers newWidth is 920 and the card centre x is -160, so the
		/// card spans -460..140 and the panel 160..460.
		/// </summary>
		public bool RepositionCardZoom(ref Vector3 position, Quaternion rotation, Vector3 lossyScale)
		{
			if (!XDebug.Verify(Canvas != null))
			{
				return false;
			}

			RectTransform canvasRect = Canvas.GetComponent<RectTransform>();
			if (!XDebug.Verify(canvasRect != null))
			{
				return false;
			}

			Camera camera = Canvas.worldCamera;
			if (!XDebug.Verify(camera != null))
			{
				return false;
			}

			// find left extreme of object
			float defaultSpacing = GameDatabase.Instance.uiData.CardTooltipSpacingFullZoom;

			Vector3 cardRight = GameDatabase.Instance.uiData.TooltipCardCorner;
			cardRight.Scale(lossyScale);

			Vector3 rightWorld = position + rotation * cardRight;
			Vector3 leftWorld = position + rotation * new Vector3(-cardRight.x, cardRight.y, cardRight.z);

			Vector2 rightPosition = WorldToCanvasPosition(rightWorld, Canvas);
			Vector2 leftPosition = WorldToCanvasPosition(leftWorld, Canvas);

			float cardWidth = rightPosition.x - leftPosition.x;

			if (cardWidth + (defaultSpacing + Width + Margin) * 2 <= canvasRect.rect.width)
			{
				return false;		// no need to reposition - no significant overlap
			}

			float newWidth = cardWidth + defaultSpacing + Width;

			Vector2 tableCenter = WorldToCanvasPosition(position, Canvas);
			tableCenter.x = -1f * newWidth / 2f + cardWidth / 2f;
			// The canvas point is converted back to world space at the card's current camera
			// distance, keeping its depth and canvas y.
			float distance = (camera.transform.position - position).magnitude;
			position = CanvasToWorldPoint(tableCenter, Canvas, distance);

			return true;
		}
	}
}
