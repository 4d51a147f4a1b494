/*
 * Draws a card as a compact slug in a list. Init, given an editor card, fills in the cost text,
 * mana gems, rarity bar, burn colour, type emblem and the background and border sprites from the
 * card's data and the shared UI data. initManaGems keeps the one ManaGem image as the first gem
 * and clones it under the Canvas for each further gem, placing them from an offset table.
 * UpdateCount later swaps the count label, art mask, grayscale and name and border colours, and
 * does nothing when neither the count nor the phantom flag has changed.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using BrisaTec.Util;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
	public class CardSlug : BaseCardSlug
	{
		/// <summary>
		/// Offsets from the template gem's anchored position, indexed by total gem cost; each inner
		/// list must hold exactly that many points, so cost 2 puts gems 0.14 above and below, and
		/// costs of 5 or more fail the check and leave the template gem as it is.
		/// </summary>
		static List<List<Vector2>> GemPositions = new List<List<Vector2>>
		{
			new List<Vector2>(), // No mana cost
			new List<Vector2>() { Vector2.zero }, // 1 cost
			new List<Vector2>() { new Vector2(0,0.14f), new Vector2(0, -0.14f) }, // 2 cost
			new List<Vector2>() { new Vector2(0, 0.2f), Vector2.zero, new Vector2(0,-0.2f) }, // 3 cost
			new List<Vector2>() { new Vector2(0,0.28f), new Vector2(0, 280f/3000f), new Vector2(0, -280f/3000f), new Vector2(0, -0.28f) } // 4 cost
		};

		public TextMeshProUGUI CostText = null;
		public TextMeshProUGUI CountText = null;
		public Image ManaGem = null;
		public Image BurnColor = null;
		public Image CardType = null;
		public Image Rarity = null;
		public Image Border = null;

		/// <summary>
		/// Starts at -1 so the first UpdateCount with any non-negative count passes the change
		/// check.
		/// </summary>
		int count = -1;
		public int Count
		{
			get { return count; }
		}

		public bool Phantom { get; set; }
		
		public EditorCard EditorCard
		{
			// Null whenever the held card is not an EditorCard, which OnUnzoomed checks for.
			get { return Card as EditorCard; }
		}

		public override float ArtInverseAspectRatio => GameDatabase.Instance.uiData.SlugArtInverseAspectRatio;

		public override BaseEditorCard InstantiateCard( CardData cardData )
		{
			return EditorCard.InstantiateEditorCard( cardData.IsFullArt, transform );
		}

		public override void Init(BaseEditorCard baseCard)
		{
			base.Init(baseCard);

			if (CostText != null)
			{
				// A variable cost shows a star glyph instead of the converted number.
				CostText.text = CardData.VariableCost ? "\u2606" : CardData.ConvertedManaCost.ToString();
			}

			initManaGems();

			if (XDebug.Verify( Rarity != null ))
			{
				Rarity.sprite = GameDatabase.Instance.uiData.SlugRarityBar[(int)CardData.rarity];
			}

			if (XDebug.Verify( BurnColor != null ))
			{
				BurnColor.color = GameDatabase.Instance.uiData.BurnCircleColor[(int)CardData.burn];
			}

			if (XDebug.Verify( CardType != null ))
			{
				Sprite cardSprite = null;
				// Types past the end of the emblem array get no sprite and hide the emblem instead
				// of throwing.
				if ((int) CardData.type < GameDatabase.Instance.uiData.CardEmblems.Length)
				{
					cardSprite = GameDatabase.Instance.uiData.CardEmblems[(int) CardData.type];
				}
				if (cardSprite != null)
				{
					CardType.gameObject.SetActive(true);
					CardType.sprite = GameDatabase.Instance.uiData.CardEmblems[(int)CardData.type];
				}
				else
				{
					CardType.gameObject.SetActive(false);
				}
			}

			// Set the prestige background if the card is one of a set of prestige cards.
			if (XDebug.Verify( Background != null ))
			{
				Background.sprite = CardData.IsVanity
					? GameDatabase.UiData.CardSlugPrestigeBackground
					: GameDatabase.UiData.CardSlugBackground;
			}

			// Set prestige border
			if (XDebug.Verify( Border != null ))
			{
				Border.sprite = CardData.IsVanity
					? GameDatabase.UiData.CardSlugPrestigeBorder
					: GameDatabase.UiData.CardSlugBorder;
			}
		}

		void initManaGems()
		{
			if (XDebug.Verify( ManaGem != null && Canvas != null ))
			{
				int totalCost = CardData.TotalGemCost;
				// A zero or negative total hides the template gem entirely.
				if (totalCost <= 0)
				{
					ManaGem.gameObject.SetActive(false);
					return;
				}

				if (XDebug.Verify( totalCost < GemPositions.Count ))
				{
					List<Vector2> gemPositions = GemPositions[totalCost];
					if (XDebug.Verify( gemPositions != null && gemPositions.Count == totalCost ))
					{
						Vector2 origin = Vector2.zero;
						RectTransform gemTransform = ManaGem.GetComponent<RectTransform>();
						if (XDebug.Verify( gemTransform != null ))
						{
							origin = gemTransform.anchoredPosition;
						}

						int gemIndex = 0;
						// Walks six cost channels in order while gemIndex runs across all of them;
						// with 1 in channel 0 and 2 in channel 3, gems 0, 1 and 2 take the
						// three-gem offsets, and the first gets channel 0's symbol.
						for (int ci = 0; ci < 6; ++ci)
						{
							for (int gi = 0; gi < CardData.GetCost( ci ); ++gi, ++gemIndex )
							{
								Image gem = ManaGem;
								// Only the first gem reuses the template; each later one is a
								// clone parented to the Canvas without keeping its world position.
								if (gemIndex > 0)
								{
									gem = Instantiate( ManaGem, Canvas.transform, false );
								}
								RectTransform transform = gem.GetComponent<RectTransform>();
								if (XDebug.Verify( transform != null ))
								{
									transform.anchoredPosition = origin + gemPositions[gemIndex];
								}
								
								gem.sprite = GameDatabase.Instance.uiData.manaSymbols[ci];
							}
						}
					}
				}
			}
		}

		void OnDestroy()
		{
			onDestroy();
		}

		public override void OnUnzoomed()
		{
			base.OnUnzoomed();
			if (EditorCard != null)
			{
				EditorCard.HideCount();
			}
		}

		public void UpdateCount( int newCount, bool phantom = false )
		{
			if (count != newCount || Phantom != phantom)
			{
				count = newCount;
				Phantom = phantom;
				CountText.text = count.ToString();
				// A count of 1 hides the number and uses the single mask; any other count shows it
				// with the number mask.
				if (count == 1)
				{
					CountText.gameObject.SetActive( false );
					if (artMaterialInstance != null)
					{
						artMaterialInstance.SetTexture( "_AlphaTex", GameDatabase.Instance.uiData.SlugArtMaskSingle );
					}
				}
				else
				{
					CountText.gameObject.SetActive( true );
					if (artMaterialInstance != null)
					{
						artMaterialInstance.SetTexture( "_AlphaTex", GameDatabase.Instance.uiData.SlugArtMaskNumber );
					}
				}
				if (artMaterialInstance != null)
				{
					artMaterialInstance.SetFloat( "_Grayscale", phantom ? 1 : 0 );
				}
				// Turning the Image off and back on, keeping its prior state, makes it re-render
				// with the changed material values.
				bool wasEnabled = Art.enabled;
				Art.enabled = false;
				Art.enabled = wasEnabled;

				if (XDebug.Verify( Name != null ))
				{
					Name.color = phantom ? GameDatabase.UiData.SlugNameColorPhantom : GameDatabase.UiData.SlugNameColor;
				}

				if (XDebug.Verify( Border != null ))
				{
					Border.color = phantom ? GameDatabase.UiData.SlugBorderColorPhantom : GameDatabase.UiData.SlugBorderColor;
				}
			}
		}

		/// <summary>
		/// Left empty so the slug makes no size adjustment to the card.
		/// </summary>
		protected override void adjustCardSize(ref Vector3 cardSize) {}
	}
}
