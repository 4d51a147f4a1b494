/*
 * Shows a card in the deck editor. Setup adds rarity, power and life, mana cost and burn coloring
 * on top of the base card setup. A count plate shows copies either as a number or as a row of
 * pips. ShowCount and ShowPipCount choose the mode, while SetupCount and SetupPipCount only change
 * the values. All of these go through SetupCountPlate, which does nothing while the card is
 * inactive, so OnEnable runs it again. BeginDrag and EndDrag switch the dragging state and the
 * collider.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;
using System.Linq;
using System.Text;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public class EditorCard : BaseEditorCard
	{
		/// <summary>
		/// Full-art cards use a different art ratio from the shared UI data.
		/// </summary>
		public override float ArtInverseAspectRatio => (IsFullArt ? GameDatabase.UiData.CardFullArtInverseAspectRatio : GameDatabase.UiData.CardArtInverseAspectRatio);
		protected override IBuildCardTextData getBuildCardTextData()
		{
			return new BuildCardTextDataEditorCard(this);
		}

		public SpriteRenderer manaGemBackground;
		public SpriteRenderer manaCostSprite;
		public SpriteRenderer raritySprite;
		public TextMeshPro manaText;
		public SpriteRenderer powerEmblem;
		public SpriteRenderer lifeEmblem;
		public TypogenicText powerText;
		public TypogenicText lifeText;
		public SpriteRenderer factionStripe;
		public SpriteRenderer burnButton;
		public SpriteRenderer burnRing;

		public GameObject countPanel;
		public SpriteRenderer countPlate;
		public SpriteRenderer[] countPips;
		public SpriteRenderer[] countPipsGlow;
		public SpriteRenderer countPipPlus;
		public TextMeshPro countText;
		private SpriteRenderer[] manaCostSprites;
		/// <summary>
		/// Stored in info, so info must be set before Count is read or written.
		/// </summary>
		public uint Count
		{
			get { return info.Count; }
			set { info.Count = value; }
		}

		/// <summary>
		/// The number of leading pips that glow as being in the deck; the last
		/// CountPhantomHighlighted of these use the phantom pip instead.
		/// </summary>
		private uint _CountHighlighted = 0;
		public uint CountHighlighted
		{
			get { return _CountHighlighted; }
			private set { _CountHighlighted = value; }
		}
		public Color countPipGlowInDeck = Color.green;

		private uint _CountPhantomHighlighted = 0;
		public uint CountPhantomHighlighted
		{
			get { return _CountPhantomHighlighted; }
			private set { _CountPhantomHighlighted = value; }
		}
		public Color countPipGlowPhantomInDeck = Color.red;

		/// <summary>
		/// Wild cards always show a number, whatever the flag says: the getter reads (data is Wild)
		/// || flag.
		/// </summary>
		public bool ShowNumericCount
		{
			get
			{
				var cardData = CardData;
				return cardData != null && cardData.type == CardType.Wild || _ShowNumericCount;
			}
			set
			{
				_ShowNumericCount = value;
				SetupCountPlate();
			}
		}
		private bool _ShowNumericCount = false;
		public bool ShowCountPlate { get; private set; }
		/// <summary>
		/// The base setter runs only when the value differs from the current alpha field.
		/// </summary>
		public override float Alpha
		{
			get { return base.Alpha; }
			set
			{
				if (alpha != value)
					base.Alpha = value;
			}
		}

		/// <summary>
		/// The count panel stays hidden until a Show call sets ShowCountPlate and SetupCountPlate
		/// runs while the card is active.
		/// </summary>
		public void Awake()
		{
			awake();
			
			if (XDebug.Verify(countPanel != null))
				countPanel.SetActive(false);
		}

		/// <summary>
		/// Changes made while the card was inactive were skipped by SetupCountPlate, so they are
		/// applied here.
		/// </summary>
		protected override void OnEnable()
		{
			base.OnEnable();
			SetupCountPlate();
		}
		/// <summary>
		/// Fails before the base setup if info is missing or Guid is invalid. The gallery button
		/// and count plate are still refreshed when the base Setup returns false.
		/// </summary>
		public override bool Setup(bool force = false, bool unselect = true)
		{
            if (!XDebug.Verify(info != null && Guid.IsValid))
                return false;

			bool result = base.Setup(force, unselect);

			if (result)
			{
				var cardData = CardData;
				if (cardData != null)
				{
					setupRarity(cardData);
					setupAttackDefense(cardData);
					setupManaCost(cardData);
					CardUtil.SetupBurnColor(CardData, factionStripe, burnRing, Blank, nameText, manaText, CardData.IsBurnable, BurnState.Available, IsFullArt, false, false);
				}
			}
			SetupGalleryButton();
			SetupCountPlate();
			return result;
		}

		public void ShowCount(uint count)
		{
			// The ShowNumericCount setter refreshes too early, before ShowCountPlate is set; the
			// refresh in SetupCount then reflects both.
			ShowNumericCount = true;
			ShowCountPlate = true;
			SetupCount(count);
		}

		public void SetupCount(uint count)
		{
			Count = count;
			SetupCountPlate();
		}

		public void ShowPipCount(uint count, uint countHighlighted, uint countPhantomHighlighted)
		{
			ShowCountPlate = true;
			ShowNumericCount = false;
			SetupPipCount(count, countHighlighted, countPhantomHighlighted);
		}

		public void SetupPipCount(uint count, uint countHighlighted, uint countPhantomHighlighted)
		{
			Count = count;
			CountHighlighted = countHighlighted;
			CountPhantomHighlighted = countPhantomHighlighted;
			SetupCountPlate();
		}

		public void SetupCardback(DeckCardback cardback)
		{
			CardUtil.SetupCardback(cardback, backMesh);
		}

		private void setupRarity(CardData carddata)
		{
			// The rarity enum value is used directly as an index into raritySymbols.
			Sprite raritySprite = GlobalSingleton<GameDatabase>.Instance.uiData.raritySymbols[(int)carddata.rarity];
			this.raritySprite.sprite = raritySprite;
		}

		/// <summary>
		/// The tags are copied so that reordering them does not change the card data. Tags that are
		/// empty, or whose localized text is empty, are skipped, and the rest are joined with
		/// single spaces.
		/// </summary>
		protected override void setupType(CardData carddata)
		{
			if (!XDebug.Verify(carddata != null && typeText != null))
				return;

			//setup the card type
			StringBuilder sb = new StringBuilder();
			if (carddata.tags != null)
			{
				List<string> tags = new List<string>(carddata.tags);
				WorldDatabase.ReorderDisplayTags(tags);
				
				for (int tag = 0; tag < tags.Count; ++tag)
				{
					if (tags[tag] != null && tags[tag] != "")
					{
						string localizedTag = Localization.Get(tags[tag]);
						if (localizedTag != null && localizedTag != "")
						{
							if (sb.Length > 0)
								sb.Append(" ");
							sb.Append(localizedTag);
						}
					}
				}
			}
			typeText.Text = sb.ToString();
		}

		private void setupAttackDefense(CardData carddata)
		{
			//setup the attack and defense
			Sprite typeEmblem = null;
			// An emblem is used only when the type index fits CardEmblems; vanity cards take the
			// same index from PrestigeCardEmblems.
			if ((int)carddata.type < GlobalSingleton<GameDatabase>.Instance.uiData.CardEmblems.Length)
			{
				typeEmblem = carddata.IsVanity ? 
					GlobalSingleton<GameDatabase>.Instance.uiData.PrestigeCardEmblems[(int)carddata.type] : 
					GlobalSingleton<GameDatabase>.Instance.uiData.CardEmblems[(int)carddata.type];
			}

			if (XDebug.Verify(powerEmblem != null))
			{
				if (typeEmblem != null)
				{
					MonoBehaviourUtil.SetGameObjectActive(powerEmblem, true);
					powerEmblem.sprite = typeEmblem;
				}
				else
				{
					MonoBehaviourUtil.SetGameObjectActive(powerEmblem, false);
				}
			}

			// Creatures show attack and health. Cards with durability show their health in the
			// power slot. A variable value is shown as "*".
			if (carddata.type == CardType.Creature)
			{
				MonoBehaviourUtil.SetGameObjectActive(lifeEmblem, true);
				MonoBehaviourUtil.SetGameObjectActive(powerText, true);
				MonoBehaviourUtil.SetGameObjectActive(lifeText, true);
				powerText.Text = carddata.VariableAttack ? "*" : carddata.attack.ToString();
				lifeText.Text = carddata.VariableHealth ? "*" : carddata.health.ToString();
			}
			else if (carddata.HasDurability)
			{
				MonoBehaviourUtil.SetGameObjectActive(powerText, true);
				powerText.Text = carddata.VariableHealth ? "*" : carddata.health.ToString();
				MonoBehaviourUtil.SetGameObjectActive(lifeEmblem, false);
				MonoBehaviourUtil.SetGameObjectActive(lifeText, false);
			}
			else
			{
				MonoBehaviourUtil.SetGameObjectActive(lifeEmblem, false);
				MonoBehaviourUtil.SetGameObjectActive(powerText, false);
				MonoBehaviourUtil.SetGameObjectActive(lifeText, false);
			}
		}

		private void setupManaCost(CardData carddata)
		{

			if (manaText != null)
			{
				// Wild and Event cards hide the mana text; a variable cost is shown as a star.
				if (carddata.type != CardType.Wild && carddata.type != CardType.Event)
				{
					MonoBehaviourUtil.SetGameObjectActive(manaText, true);
					manaText.text = carddata.VariableCost ? "☆" : carddata.ClearCost.ToString();
				}
				else
				{
					MonoBehaviourUtil.SetGameObjectActive(manaText, false);
				}
			}

			CardUtil.SetupColoredCostGems(carddata, default, manaCostSprite, manaGemBackground, GalleryButton?.transform);

			//build a list of all the things we're going to desaturate when disabled
			var spriteList = new List<SpriteRenderer>();
			foreach (Transform child in manaCostSprite.transform.parent)
			{
				SpriteRenderer sr = child.gameObject.GetComponent<SpriteRenderer>();
				if (sr != null)
					spriteList.Add(sr);
			}
			manaCostSprites = spriteList.ToArray();
		}

		public void SetupCountPlate()
		{
			if (!isActiveAndEnabled)
				return;

			MonoBehaviourUtil.SetGameObjectActive(lockSprite, !IsOwned);

			if (nameText != null)
			{
				nameText.color = Phantom ? GameDatabase.UiData.CardNameColorPhantom : GameDatabase.UiData.CardNameColor;
			}


			// Without a valid card the panel is hidden; otherwise the art is refreshed on every
			// call.
			if (!Guid.IsValid || CardData == null)
			{
				countPanel.SetActive(false);
				return;
			}
			else if (CardData != null)
				setupArt(CardData);

			uint maxCardinDeck = GameDatabase.GetMaxCountInDeckByRarity(CardData.rarity);
			bool showNumericCount = ShowNumericCount;
			countPanel.SetActive(ShowCountPlate);
			// countPipsGlow must be at least as long as countPips, since both arrays are read with
			// the same index.
			for (int n = 0; n < countPips.Length; ++n)
			{
				SpriteRenderer pip = countPips[n];
				SpriteRenderer pipGlow = countPipsGlow[n];
				if(XDebug.Verify(pip != null && pipGlow != null))
				{
					if (!showNumericCount && n < maxCardinDeck)
					{
						MonoBehaviourUtil.SetGameObjectActive(pip, true);
						// Example: max 3, Count 2, CountHighlighted 2, CountPhantomHighlighted 1.
						// Pip 0 is full with the in-deck glow, pip 1 is phantom with the red glow,
						// and pip 2 is empty.
						if(n < CountHighlighted &&  n >= CountHighlighted - CountPhantomHighlighted)
						{
							pip.sprite = GlobalSingleton<GameDatabase>.Instance.uiData.cardCountPhantomInDeckPip;
							MonoBehaviourUtil.SetGameObjectActive(pipGlow, true);
							pipGlow.color = countPipGlowPhantomInDeck;
						}
						else if (n < CountHighlighted)
						{
							pip.sprite = GlobalSingleton<GameDatabase>.Instance.uiData.rarityCountFullPip[(int)CardData.rarity];
							MonoBehaviourUtil.SetGameObjectActive(pipGlow, true);
							pipGlow.color = countPipGlowInDeck;
						}
						else if (n < Count)
						{
							pip.sprite = GlobalSingleton<GameDatabase>.Instance.uiData.rarityCountFullPip[(int)CardData.rarity];
							MonoBehaviourUtil.SetGameObjectActive(pipGlow, false);
						}
						else
						{
							pip.sprite = GlobalSingleton<GameDatabase>.Instance.uiData.rarityCountEmptyPip[(int)CardData.rarity];
							MonoBehaviourUtil.SetGameObjectActive(pipGlow, false);
						}
					}
					else
						MonoBehaviourUtil.SetGameObjectActive(pip, false);
				}
			}

			// The plus mark shows in pip mode when Count is over the rarity maximum, for example 4
			// copies with a maximum of 3.
			if (XDebug.Verify(countPipPlus != null))
				MonoBehaviourUtil.SetGameObjectActive(countPipPlus, !showNumericCount && Count > maxCardinDeck);

			if (XDebug.Verify(countText != null))
			{
				MonoBehaviourUtil.SetGameObjectActive(countText, showNumericCount);
				// The text is updated even in pip mode, where it stays hidden.
				countText.text = Count.ToString();
			}

			if (XDebug.Verify(countPlate != null))
			{
				Sprite plate;
				// Numeric mode uses the small plate for the card's rarity.
				if (showNumericCount)
					plate = GlobalSingleton<GameDatabase>.Instance.uiData.rarityCountPlatesSmall[(int)CardData.rarity];
				else
					plate = GlobalSingleton<GameDatabase>.Instance.uiData.rarityCountPlates[(int)CardData.rarity];
				countPlate.sprite = plate;
			}
		}

		/// <summary>
		/// Refreshes only when the plate was showing, so repeated calls do nothing.
		/// </summary>
		public void HideCount()
		{
            if (ShowCountPlate)
            {
				ShowCountPlate = false;
				SetupCountPlate();
			}
		}

		/// <summary>
		/// The highlight added here is not removed by EndDrag. The collider stays off until EndDrag
		/// turns it back on.
		/// </summary>
		public void BeginDrag()
		{
			SetState(State.Dragging);
			Unselect();
			EnableInteractableHighlight(GlobalSingleton<GameDatabase>.Instance.uiData.SelectedHighlightColor);
			enableCollider(false);
		}

		public void EndDrag()
		{
			SetState(State.Idle);
			enableCollider(true);
		}

		public override string ToString()
		{
			return $"EditorCard({Name})";
		}

		/// <summary>
		/// Picks the full-art or normal prefab and returns null if that prefab is not assigned.
		/// </summary>
		public static EditorCard InstantiateEditorCard(bool fullArt, Transform parent)
		{
			if (fullArt)
			{
				if (!XDebug.Verify(GlobalSingleton<GameDatabase>.Instance.prefabs.EditorCardEx != null))
					return null;

				return Instantiate(GlobalSingleton<GameDatabase>.Instance.prefabs.EditorCardEx, parent);
			}
            else
            {
				if (!XDebug.Verify(GlobalSingleton<GameDatabase>.Instance.prefabs.EditorCard != null))
					return null;

				return Instantiate(GlobalSingleton<GameDatabase>.Instance.prefabs.EditorCard, parent);
			}
		}

		/// <summary>
		/// Holds a reference to its card and adds no other members of its own.
		/// </summary>
		private class BuildCardTextDataEditorCard : BuildCardTextDataBaseEditorCard
		{
			private readonly EditorCard Card;

			public BuildCardTextDataEditorCard(EditorCard card)
			{
				Card = card;
			}
		}
	}
}
