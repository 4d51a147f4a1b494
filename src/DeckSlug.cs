/*
 * Drives one deck entry in the deck list. Init stores the deck's identity and fills in its name,
 * path icon, power icon, mana gems and art. The State, Selected, Invalid and DeckFlags setters all
 * call onUpdateState. It chooses an animator trigger and border and glow colors with the priority
 * Selected, then Highlighted, then Invalid, then the plain state. OnEnable reapplies these
 * visuals, and clicks are passed on to the owning DeckManager.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	// Represents the contents of a deck inside a slug on the scrollview
	public class DeckSlug : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerClickHandler, ISlug
	{
		public GameObject GameObject
		{
			get { return gameObject; }
		}

		public Transform Transform
		{
			get { return transform; }
		}

		public Animator animator;
		/// <summary>
		/// Trigger names are hashed once per type, so each animator call skips a string lookup.
		/// </summary>
		private static readonly int AnimatorTriggerSelected = Animator.StringToHash("Selected");
		private static readonly int AnimatorTriggerInvalid = Animator.StringToHash("Invalid");
		private static readonly int AnimatorTriggerHighlighted = Animator.StringToHash("Highlighted");
		private static readonly int AnimatorTriggerNormal = Animator.StringToHash("Normal");
		private static readonly int AnimatorTriggerDisabled = Animator.StringToHash("Disabled");
		/// <summary>
		/// This is true only while State is SlugState.Highlighted; it is not a separate flag.
		/// </summary>
		private bool Highlighted { get { return _State == SlugState.Highlighted; } }
		/// <summary>
		/// Every assignment reruns onUpdateState, so setting State, Selected and Invalid in a row
		/// rebuilds the visuals three times.
		/// </summary>
		public SlugState State
		{
			get { return _State; }
			set
			{
				_State = value;
				onUpdateState();
			}
		}
		public bool Selected
		{
			get {return _Selected;}
			set
			{
				_Selected = value;
				onUpdateState();
			}
		}
		public bool Invalid
		{
			get {return _Invalid;}
			set
			{
				_Invalid = value;
				onUpdateState();
			}
		}

		/// <summary>
		/// Every trigger is reset before one is set, so a trigger queued by an earlier change
		/// cannot fire after the new one. Example: with Selected true and State Highlighted, only
		/// the Selected trigger is set. The whole update is skipped while the animator is missing
		/// or inactive; OnEnable runs it again later.
		/// </summary>
		private void updateAnimationState()
		{
			if (animator != null && animator.isActiveAndEnabled)
			{
				animator.ResetTrigger(AnimatorTriggerSelected);
				animator.ResetTrigger(AnimatorTriggerInvalid);
				animator.ResetTrigger(AnimatorTriggerDisabled);
				animator.ResetTrigger(AnimatorTriggerNormal);
				animator.ResetTrigger(AnimatorTriggerHighlighted);
				if (Selected)
					animator.SetTrigger(AnimatorTriggerSelected);
				else if (Highlighted)
					animator.SetTrigger(AnimatorTriggerHighlighted);
				else if (Invalid)
					animator.SetTrigger(AnimatorTriggerInvalid);
				else
				{
					// Only Disabled and Normal set a trigger here, because Highlighted was handled
					// above; any other state value leaves every trigger reset.
					switch (_State)
					{
						case SlugState.Disabled:
							animator.SetTrigger(AnimatorTriggerDisabled);
							break;
						case SlugState.Normal:
							animator.SetTrigger(AnimatorTriggerNormal);
							break;
					}
				}
			}
		}
		/// <summary>
		/// Colors follow the same priority as the animation, except that a Disabled slug that is
		/// not selected, highlighted or invalid gets the normal colors.
		/// </summary>
		protected virtual void onUpdateState()
		{
			updateAnimationState();

			Color borderColor, glowColor;
			if (Selected)
			{
				borderColor = BorderColorSelected;
				glowColor = GlowColorSelected;
			}
			else if (Highlighted)
			{
				borderColor = BorderColorHighlight;
				glowColor = GlowColorHighlight;
			}
			else if (Invalid)
			{
				borderColor = BorderColorInvalid;
				glowColor = GlowColorInvalid;
			}
			else
			{
				borderColor = BorderColorNormal;
				glowColor = GlowColorNormal;
			}

			// Only RGB is replaced; each graphic keeps its current alpha, so the alpha of these
			// colors has no effect. A missing graphic is reported by Verify and skipped.
			if (XDebug.Verify(Border != null))
				Border.color = new Color(borderColor.r, borderColor.g, borderColor.b, Border.color.a);
			if (XDebug.Verify(BorderGlow != null))
				BorderGlow.color = new Color(glowColor.r, glowColor.g, glowColor.b, BorderGlow.color.a);
			if (XDebug.Verify(BorderGlowInner != null))
				BorderGlowInner.color = new Color(glowColor.r, glowColor.g, glowColor.b, BorderGlowInner.color.a);

			// The tag icon is optional and shows only for featured decks; its sprite switches when
			// the slug is selected.
			if (TagIcon != null)
			{
				MonoBehaviourUtil.SetGameObjectActive(TagIcon, IsFeatured);
				TagIcon.sprite = (Selected ? FeaturedTagSelected : FeaturedTag);
			}
		}
		
		public Image TagIcon;
		public Image PathIcon;
		public RawImage ArtImage;
		public Text Name;
		public RawImage PowerIcon;
		public Image ManaGem;
		/// <summary>
		/// These colors default to transparent black and are hidden from the inspector, so they
		/// must be assigned in code before the border shows meaningful colors.
		/// </summary>
		[HideInInspector]
		public Color BorderColorSelected = new Color(0f,0f,0f,0f);
		[HideInInspector]
		public Color BorderColorHighlight = new Color(0f,0f,0f,0f);
		[HideInInspector]
		public Color BorderColorNormal = new Color(0f,0f,0f,0f);
		[HideInInspector]
		public Color BorderColorInvalid = new Color(0f, 0f, 0f, 0f);
		[HideInInspector]
		public Color GlowColorSelected = new Color(0f,0f,0f,0f);
		[HideInInspector]
		public Color GlowColorHighlight = new Color(0f,0f,0f,0f);
		[HideInInspector]
		public Color GlowColorNormal = new Color(0f,0f,0f,0f);
		[HideInInspector]
		public Color GlowColorInvalid = new Color(0f, 0f, 0f, 0f);
		public Graphic Border;
		public Graphic BorderGlow;
		public Graphic BorderGlowInner;

		public Sprite FeaturedTagSelected;
		public Sprite FeaturedTag;

		[HideInInspector]
		public string DeckName                      { get { return deckName; } }
		[HideInInspector]
		public DBID Dbid                            { get { return dbid; } }
		[HideInInspector]
		public GUID DeckArt                         { get { return deckArt; } }
		[HideInInspector]
		public GUID PathCard                        { get; private set; }
		[HideInInspector]
		public GUID PowerCard                       { get; private set; }
		[HideInInspector]
		public uint CardColorFlags                  { get; private set; }
		[HideInInspector]
		public Color NameColor                      { get { return nameColor; } }
		[HideInInspector]
		public Material ArtMaterial                 { get { return artMaterial; } }
		/// <summary>
		/// Null until Init runs; clicks before then are not forwarded.
		/// </summary>
		private DeckManager container;
		[HideInInspector]
		public long LastUsed { get; set; }
		[HideInInspector]
		public long LastModified { get; set; }
		private DBID dbid;
		private string deckName;
		private GUID deckArt;
		private Color nameColor;
		private Material artMaterial;
		/// <summary>
		/// Created on first use, with the ManaGem template at index 0. Clones are kept and reused
		/// when Init runs again on the same slug.
		/// </summary>
		private List<Image> manaGems;
		private SlugState _State = SlugState.Normal;
		private bool _Selected = false;
		private bool _Invalid = false;
		/// <summary>
		/// The setter refreshes the visuals, so the featured tag appears or disappears as soon as
		/// the flags change.
		/// </summary>
		private DeckFlags _DeckFlags = 0;
		public DeckFlags DeckFlags
		{
			get => _DeckFlags;
			set
			{
				_DeckFlags = value;
				onUpdateState();
			}
		}
		public bool IsFeatured => (DeckFlags & DeckFlags.Featured) != 0;
		
		/// <summary>
		/// Can be called again on a reused slug. The slug must already have a parent, because its
		/// layer is copied from that parent.
		/// </summary>
		public void Init(DeckManager container, DBID dbid, string name, Color nameColor, GUID deckArt, Material artMaterial, GUID pathCard, GUID powerCard, uint cardColorFlags)
		{
			CcgUtil.SetLayerRecursively(gameObject, transform.parent.gameObject.layer);

			this.container = container;
			this.dbid = dbid;
			deckName = name;
			this.nameColor = nameColor;
			this.artMaterial = artMaterial;
			this.PathCard = pathCard;
			this.PowerCard = powerCard;
			this.CardColorFlags = cardColorFlags;

			if (Name != null)
			{
				Name.text = deckName;
				Name.color = nameColor;
			}
			
			if (PathIcon != null)
			{
				Sprite icon = null;
				// The path icon shows only for a valid, non-default relic. If the icon fails to
				// load, Verify reports it and the icon stays hidden.
				if (pathCard != GUID.Invalid && !MTSingleton<CardDatabase>.Instance.Relics.IsDefaultRelic(pathCard))
				{
					icon = BrisaTec.Ccg.PathIcon.LoadIcon(pathCard, "_normal");
					XDebug.Verify(icon != null);
				}
                
				if (icon != null)
				{
					PathIcon.gameObject.SetActive(true);
					PathIcon.sprite = icon;
				}
				else
				{
					PathIcon.gameObject.SetActive(false);
				}
			}

			if (PowerIcon != null)
			{
				// The icon is hidden first, so any failed lookup or texture load below leaves it
				// off.
				PowerIcon.gameObject.SetActive(false);
				if (powerCard != GUID.Invalid && !MTSingleton<CardDatabase>.Instance.Relics.IsDefaultRelic(powerCard))
				{
					CardData card = MTSingleton<CardDatabase>.Instance.GetCardData(powerCard);
					if (XDebug.Verify(card != null))
					{
						Texture2D powerTex = CardUtil.LoadTexture(card.slug, ArtTextureQuality.Default);
						if (XDebug.Verify(powerTex != null))
						{
							PowerIcon.texture = powerTex;
							PowerIcon.uvRect = ArtDatabase.Instance.GetUVRect(card.slug, powerTex);
							PowerIcon.gameObject.SetActive(true);
						}
					}
				}
			}

			//clone the extra gems as needed from the first one in the list
			if (ManaGem != null)
			{
				//set it up so that the first element of manaGems is our gameobject
				if (manaGems == null)
				{
					manaGems = new List<Image>();
					manaGems.Add(ManaGem);
				}

				if (cardColorFlags == 0)
				{
					//otherwise we hide all the elements
					foreach (Image gem in manaGems)
						gem.gameObject.SetActive(false);
				}
				else
				{
					// Each set bit among the low six of cardColorFlags takes the next gem in
					// order. Example: flags 0b000101 give manaGems[0] manaSymbols[0] and
					// manaGems[1] manaSymbols[2]. Higher bits are ignored.
					int numClones = 0;
					for (int i = 0; i < 6; ++i)
					{
						if ((cardColorFlags & (1 << i)) != 0)
						{
							if (manaGems.Count <= numClones)
							{
								// Clones are created under the template's parent and stay in the
								// list for later calls.
								manaGems.Add(Instantiate(ManaGem, ManaGem.transform.parent, false));
							}

							Image gem = manaGems[numClones++];
							gem.sprite = GlobalSingleton<GameDatabase>.Instance.uiData.manaSymbols[i];
							gem.gameObject.SetActive(true);
						}
					}

					//deactivate the left over gems
					for (int i = numClones; i < manaGems.Count; ++i)
						manaGems[i].gameObject.SetActive(false);
				}
			}

			// An invalid art id falls back to Globals.NewDeckArt before it is compared with the
			// stored art.
			if (deckArt == GUID.Invalid)
				deckArt = Globals.NewDeckArt;

			//don't rebuild if nothing changed
			if (this.deckArt != deckArt)
			{
				// The material and texture are applied only when the art id differs from the
				// stored one, so a call that changes just artMaterial leaves the old material in
				// place.
				this.deckArt = deckArt;
				Texture2D tex = CardUtil.LoadTexture(deckArt, ArtTextureQuality.Default);
				if (ArtImage != null)
				{
					if (artMaterial != null)
						ArtImage.material = artMaterial;
					ArtImage.texture = tex;
					ArtImage.uvRect = ArtDatabase.Instance.GetUVRect(deckArt, tex);
				}
			}
		}
		/// <summary>
		/// Triggers are not set while the animator is inactive, so the current state is applied
		/// again when the slug becomes enabled.
		/// </summary>
		private void OnEnable()
		{
			onUpdateState();
		}
		public virtual void SetColor(Color color)
		{
		}
		public void OnPointerDown(PointerEventData eventData)
		{
		}
		public void OnPointerUp(PointerEventData eventData)
		{
		}
		/// <summary>
		/// The slug passes itself along, so the container can tell which deck was clicked.
		/// </summary>
		public void OnPointerClick(PointerEventData eventData)
		{
			//deck editor requires that we do this for it to capture our clicks
			if (container != null)
				container.OnPointerClick(eventData, this);
		}
	}
}
