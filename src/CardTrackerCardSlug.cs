/*
 * Displays one card as a compact row in a card tracker list, showing art, name, mana cost, gem
 * icons, rarity bar and burn color, plus pips or a number for how many copies are available,
 * burned or missing. The owner calls Init once with the tracker, then calls UpdateData whenever
 * counts change. Card-specific visuals are rebuilt only when the card reference changes, while the
 * gray state, count text and pips are refreshed on every call. Pointer enter, exit and click are
 * forwarded to the tracker with this slug as the argument.
 */
using System.Collections.Generic;
using EventSystems = UnityEngine.EventSystems;
using BrisaTec;
using BrisaTec.Util;
using UI = UnityEngine.UI;

namespace BrisaTec.Ccg
{
	public class CardTrackerCardSlug : UnityEngine.MonoBehaviour, EventSystems.IPointerEnterHandler, EventSystems.IPointerExitHandler, EventSystems.IPointerClickHandler
	{
		public UI.RawImage	Art;
		public UI.Image		BurnColor;
		public UI.Image		ManaGem;
		public UI.Image		Border;
		public UI.Image		Rarity;
		public UI.Text		ManaCost;
		public UI.Text		Name;
		public UI.Text		CardCount;

		public UnityEngine.Color	PipColorAvailable		= UnityEngine.Color.white;
		public UnityEngine.Color	PipColorBurnt			= UnityEngine.Color.white;
		public UnityEngine.Color	PipColorUnavailable		= UnityEngine.Color.white;
		public UnityEngine.Color	PipColorHidden			= UnityEngine.Color.white;
		public UnityEngine.Color	TextColorAvailable		= UnityEngine.Color.white;
		public UnityEngine.Color	TextColorUnavailable	= UnityEngine.Color.white;
		public List<UI.Graphic>		StatusPips				= new List<UI.Graphic>();

		public CardData CardData { get; private set; }

		public float ArtInverseAspectRatio
		{
			get {return GlobalSingleton<GameDatabase>.Instance.uiData.SlugArtInverseAspectRatio;}
		}

		CardTracker			cardTracker;
		/// <summary>
		/// Pool of gem images: the ManaGem template itself is slot 0, and clones are added under
		/// the same parent as needed. The pool never shrinks; unused entries are hidden instead.
		/// </summary>
		List<UI.Image>		manaGems;
		/// <summary>
		/// Copy of Art's material, made the first time a card is assigned, so texture offset, scale
		/// and _Grayscale set here apply to this slug alone; OnDestroy releases it.
		/// </summary>
		UnityEngine.Material	artMaterialInstance;

		void OnDestroy()
		{
			GameObjectUtil.SafeDestroyMaterial(ref artMaterialInstance);
		}

		public void Init(CardTracker cardTracker)
		{
			this.cardTracker = cardTracker;
		}

		public void UpdateData(CardData data, bool gray, uint count, uint burnedCount, uint totalCount)
		{
			// Reference comparison: passing the same card again skips the whole rebuild and only
			// refreshes gray state, count and pips below.
			if (CardData != data)
			{
				CardData = data;

				if (XDebug.Verify(Name != null))
				{
					Name.text = Localization.Get(CardData.name).ToUpper();
				}

				if (XDebug.Verify(ManaCost != null))
				{
					ManaCost.text = CardData.ConvertedManaCost.ToString();
				}

				if (XDebug.Verify(ManaGem != null))
				{
					if (manaGems == null)
					{
						manaGems = new List<UI.Image>();
						manaGems.Add(ManaGem);
					}

					// A total of zero or less hides every pooled gem instead of filling slots.
					int totalManaGems = CardData.TotalGemCost;
		
					if (totalManaGems <= 0)
					{
						foreach (UI.Image manaGem in manaGems)
						{
							manaGem.gameObject.SetActive(false);
						}
					}
					else
					{
						//	Create enough mana gems to satisfy the cost
						while (manaGems.Count < totalManaGems)
						{
							manaGems.Add(Instantiate(ManaGem, ManaGem.transform.parent, false));
						}

						// Slot walks across the six cost types in order, e.g. cost 2 of type 0 and
						// 1 of type 3 fills slots 0 and 1 with symbol 0 and slot 2 with symbol 3,
						// then hides slot 3 onward.
						int slot = 0;
						for (int type = 0; type < 6; ++type)
						{
							for (int gemIndex = 0; gemIndex < CardData.GetCost(type); ++gemIndex)
							{
								UI.Image manaGem = manaGems[slot++];
								manaGem.sprite = GlobalSingleton<GameDatabase>.Instance.uiData.manaSymbols[type];
								manaGem.gameObject.SetActive(true);
							}
						}

						//	Turn off remaining unused mana gems
						for (int gem = slot; gem < manaGems.Count; ++gem)
						{
							manaGems[gem].gameObject.SetActive(false);
						}
					}
				}

				if (XDebug.Verify(Rarity != null))
				{
					// Rarity and burn enums are used directly as indexes into the ui data arrays.
					Rarity.sprite = GlobalSingleton<GameDatabase>.Instance.uiData.SlugRarityBar[(int)CardData.rarity];
				}

				BurnColor.color = GlobalSingleton<GameDatabase>.Instance.uiData.BurnCircleColor[(int)CardData.burn];

				if (artMaterialInstance == null)
				{
					artMaterialInstance = Instantiate(Art.material);
					Art.material = artMaterialInstance;
				}

				// Texture, UV offset and scale come from CardUtil using the shared inverse aspect
				// ratio, and are applied only when the card's slug is valid.
				if (CardData.slug.IsValid)
				{
					CardUtil.GetSlugTexture(CardData, ArtInverseAspectRatio, out UnityEngine.Texture2D texture, out UnityEngine.Vector2 offset, out UnityEngine.Vector2 scale);

					Art.texture = texture;
					Art.material.mainTextureOffset = offset;
					Art.material.mainTextureScale = scale;
				}
			}

			if (XDebug.Verify(Name != null))
			{
				Name.color = gray ? TextColorUnavailable : TextColorAvailable;
			}

			// The number of pip graphics is the most copies shown as pips; a larger count switches
			// to the numeric text and hides every pip.
			int maxVisible = (StatusPips != null) ? StatusPips.Count : 0;

			if (XDebug.Verify(CardCount != null))
			{
				CardCount.gameObject.SetActive(count > maxVisible);
				CardCount.text = count.ToString();
			}

			if (artMaterialInstance != null)
			{
				artMaterialInstance.SetFloat("_Grayscale", gray ? 1f : 0f);
			}

			//	Bug where image doesn't get grayscale properly unless its enabled-state
			//	changes (and it hasn't rendered since then maybe?)
			bool enabled = Art.enabled;
			Art.enabled = false;
			Art.enabled = enabled;

			if (XDebug.Verify(Border != null))
			{
				Border.color = gray ? UnityEngine.Color.gray : UnityEngine.Color.white;
			}

			// Example with 3 pips, count 2, burned 1, total 3: pip 0 is available (0 < 1), pip 1
			// is burnt (1 < 2), pip 2 is unavailable (2 < 3). With count 4, all pips hide and "4"
			// is shown.
			for (int pipIndex = 0; pipIndex < StatusPips.Count; pipIndex += 1)
			{
				UI.Graphic pip = StatusPips[pipIndex];

				if (XDebug.Verify(pip != null))
				{
					if (count > maxVisible)
					{
						//	If we have more than we can show, then don't show any pips
						pip.gameObject.SetActive(false);
					}
					else if (pipIndex < (count - burnedCount))
					{
						//	We still have at least this gem
						pip.gameObject.SetActive(true);
						pip.color = PipColorAvailable;
					}
					else if (pipIndex < count)
					{
						//	We have burned this gem
						pip.gameObject.SetActive(true);
						pip.color = PipColorBurnt;
					}
					else if (pipIndex < totalCount)
					{
						//	We don't own this gem
						pip.gameObject.SetActive(true);
						pip.color = PipColorUnavailable;
					}
					else
					{
						//	The gem doesn't apply at all
						pip.gameObject.SetActive(false);
					}
				}
			}
		}

		//	Event Triggers
		public void OnPointerEnter(EventSystems.PointerEventData eventData)
		{
			if (XDebug.Verify(cardTracker != null))
			{
				cardTracker.OnPointerEnter(this);
			}
		}

		public void OnPointerExit(EventSystems.PointerEventData eventData)
		{
			// Exit events are dropped while no valid game exists, so the tracker is not notified
			// then.
			if (!GameController.IsGameValid)
			{
				return;
			}

			if (XDebug.Verify(cardTracker != null))
			{
				cardTracker.OnPointerExit(this);
			}
		}

		public void OnPointerClick(EventSystems.PointerEventData eventData)
		{
			if (XDebug.Verify(cardTracker != null))
			{
				cardTracker.OnPointerClick(this);
			}
		}
	}
}
