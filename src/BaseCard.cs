using BrisaTec.Ccg;
using BrisaTec.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using System.Collections;
using System.Text;
using TMPro;
using BrisaTec;

namespace BrisaTec.Ccg
{
	public abstract class BaseCard : Entity, IEntity, IZoomableObject, ISelectableObject, IRefreshText, IRefreshFraming
	{
		public static readonly string ShaderKeywordEnableTextBoxBlend = "ENABLE_TEXTBOXBLEND";
		public static readonly int ShaderParamTextBoxBlend = Shader.PropertyToID("_TextBoxBlend");
		public static readonly int ShaderParamTextBoxTexture = Shader.PropertyToID("_TextBox");

		private static float flavorTextSize = 18f;
		public static Color textcolor = new Color32(0, 0, 0, 255);
		public static Color keywordcolor = new Color32(177, 70, 0, 255);
		public static Color textgray = new Color32(0, 0, 0, 100);
		public static Color linkgray = new Color32(88, 88, 88, 100);
		public static Color glyphsgray = new Color32(192, 192, 192, 100);
		public static Color fullarttextcolor = new Color32(232, 232, 232, 255);
		public static Color fullartkeywordcolor = new Color32(238, 142, 0, 255);
		public static Color fullarttextgray = new Color32(192, 192, 192, 221);
		public static Color fullartlinkgray = new Color32(238, 120, 0, 221);
		public static Color fullartglyphsgray = new Color32(192, 192, 192, 221);
		private static Color[] cardTextColors = new Color[] { textcolor, keywordcolor, Color.white, textgray, linkgray, glyphsgray };
		private static Color[] fullartTextColors = new Color[] { fullarttextcolor, fullartkeywordcolor, Color.white, fullarttextgray, fullartlinkgray, fullartglyphsgray };

		public enum ImposterRenderMode
		{
			WorldSpace = 0,
			ScreenSpace
		}

		public enum PrestigeShowTextOption
		{
			Default,
			Hide,
			Show
		}

		public Transform AnimationRoot;
		public BoxCollider Collider;
		public MeshRenderer backMesh;
		public GameObject Face;
		public MeshRenderer Blank;
		public MeshRenderer artMesh;
		public LerpToggleCard LerpToggleCard;
		public MeshRenderer FaceImposter;
		public TextMeshPro nameText;
		public TypogenicText textText;
		public TypogenicText flavorText;
		public TextMeshPro cardText;
		public TypogenicText typeText;
		public ButtonSprite GalleryButton;
		public SpriteRenderer overflowEllipses;

		protected IID iid;
		protected CardData data;
		protected int ownerIdx;
		SAbilities abilities;
		protected int energy;
		public IBuildCardTextData CardTextData;
		protected ICardContainer logicalContainer;
		protected ICardContainer visualContainer;
		protected CardState state;
		protected CardFlags cardFlags;
		GUID _currentFraming;
		int tooltipsComputedForAbilityChangeIndex;
		bool computedHasTooltips;
		bool awakeCalled;
		Vector3 defaultNameTextLocalScale;
		Material artMaterialInstance;
		PrestigeShowTextOption prestigeShowTextOption;
		bool showingTextBox;
		float lastTextBoxAlpha;
		Coroutine textBoxFader;

		#region Abstract
		public abstract bool IsOwned { get; }
		public abstract bool IsSelectable(SelectionController controller);
		public abstract Vector3 CardSize { get; }
		public abstract float ArtInverseAspectRatio { get; }
		protected abstract void updateType();
		public abstract IBuildCardTextData GetBuildCardTextData();
		#endregion

		public GUID CurrentFraming
		{
			get
			{
				if(_currentFraming.IsValid)
				{
					return _currentFraming;
				}
				else if(data != null)
				{
					return data.art;
				}
				else
				{
					return GUID.Invalid;
				}
			}
		}

		public IID KnownIid { get; set; }

		public bool IsDestroyed { get; set; }

		public static bool IsValid(BaseCard card)
		{
			return card != null && card.CardData != null && card.CardGuid != GUID.Invalid;
		}

		public override IEntity IEntity
		{
			get { return this; }
		}

		public IID Iid
		{
			get { return iid; }
		}

		public string Desc
		{
			get{ return string.Format("{0}[{1}]", Name, iid); }
		}

		public int PlayerIdx
		{
			get { return ownerIdx; }
		}

		public bool HasCard
		{
			get { return true; }
		}

		public BaseCard Card
		{
			get { return this; }
		}

		public GUID CardGuid
		{
			get { return (data == null) ? GUID.Invalid : data.guid; }
		}

		public CardData CardData
		{
			get { return data; }
		}

		public int Lane
		{
			get { return -1; }
		}

		public SAbilities Abilities { get { return abilities; } }

		public ActionTarget.Type ActionTargetType
		{
			get { return ActionTarget.Type.Card; }
		}

		public ActionTarget BuildActionTarget()
		{
			return ActionTarget.BuildCard(this);
		}

		public MonoBehaviour ToMonoBehaviour() { return this; }

		public Transform Transform { get { return transform; } }

		public Placeholder Placeholder { get; private set; }

		public CardFlags CardFlags { get => cardFlags; set => cardFlags = value; }

		public MeshRenderer ArtMesh { get { return artMesh; } }

		public MeshRenderer BackMesh { get { return backMesh; } }

		public MeshRenderer Imposter { get { return FaceImposter; } }

		public LerpToggleCard LerpToggle { get { return LerpToggleCard; } }

		public string Name
		{
			get { return (CardData == null) ? "" : CardData.name; }
		}

		public CardType CardType { get { return CardData.type; } }

		public int Energy
		{
			get { return energy; }
			set { energy = value; }
		}

		public HighlightSelector HighlightSelector { get; private set; }

		public Player Owner
		{
			get { return (ownerIdx < 0) ? null : GameController.GetPlayer(ownerIdx); }
		}

		public int OwnerIndex
		{
			get { return ownerIdx; }
		}

		public ICardContainer LogicalContainer
		{
			get { return logicalContainer; }
		}

		public ICardContainer VisualContainer
		{
			get { return visualContainer; }
		}

		public bool InPlay
		{
			get { return state == CardState.InPlay; }
		}

		public bool Targeting
		{
			get { return state == CardState.Targeting; }
		}

		public bool Zooming
		{
			get { return state == CardState.Zooming; }
		}

		public bool Zoomed
		{
			get { return state == CardState.Zoomed; }
		}

		public bool Unzooming
		{
			get { return state == CardState.Unzooming; }
		}

		public bool AltZoomed
		{
			get { return state == CardState.AltZoomed; }
		}

		public bool IsZoomed
		{
			get { return Zooming || Zoomed || Unzooming; }
		}

		public bool ZoomLocked
		{
			get { return state == CardState.Zooming || state == CardState.Zoomed || state == CardState.AltZoomed; }
		}

		public CardEffectFlagSet CardEffectFlags { get { return Abilities.GetEffectFlags(CardData); } }
		public bool HasEffectFlag(CardEffectFlagSet flag) { return (CardEffectFlags & flag) == flag; }

		public int GetCachedValue(CardEffect.EffectCache cacheIndex) { return Abilities.GetCachedValue(CardData, cacheIndex); }

		public HashSet<string> Tags { get { return Abilities.GetTags(CardData); } }

		public bool HasTags(IEnumerable<string> tags) { return TagCollection.HasTags(Tags, tags); }

		public bool HasTooltipCollection
		{
			get
			{
				return gameObject != null && CardTooltipCollection.HasTooltips(gameObject, CardData, Abilities, energy, false, HasOrAddCustomTooltips);
			}
		}

		public bool IsTooltipCollectionShown
		{
			get { return gameObject != null && CardTooltipCollection.IsTooltipVisible(gameObject); }
		}

		public bool TriedToShowTooltipsButHadNone
		{
			get { return tooltipsComputedForAbilityChangeIndex == abilityChangedIndex && !computedHasTooltips; }
		}

		public bool IsCardShown
		{
			get { return gameObject.activeSelf && LerpToggle.IsOn; }
		}

		public bool IsPhantom
		{
			get { return (cardFlags & Ccg.CardFlags.Phantom) != 0; }
		}

		public bool HasStealth
		{
			get { return HasEffectFlag(CardEffectFlag.Stealth); }
		}

		public virtual bool HasStealthAndIdentityHidden { get { return false; } }

		public virtual bool IsVisible { get { return true; } }

		public CardState State { get { return state; } }

		public CardTooltipPosition TooltipPosition { get; set; }

		public string OverflowCardText { get; set; }

		protected virtual ushort StandardActions { get { return 0; } }
		protected virtual ushort MoveActions { get { return 0; } }
		public virtual bool IsFullArt
		{
			get
			{
				if (data == null)
					return false;
				return data.IsFullArt;
			}
		}

		public CardData CardDataOrStealthCardData
		{
			get
			{
				return (CardDatabase.IsInstantiated && HasStealthAndIdentityHidden) ? (!CardData.IsVanity ? CardDatabase.Instance.StealthCreatureCardData : CardDatabase.Instance.StealthCreatureCardDataVanity) : CardData;
			}
		}

		public Material ArtMaterial
		{
			get
			{
				if(artMaterialInstance == null)
				{
					artMaterialInstance = artMesh.material;
				}
				return artMaterialInstance;
			}
			set
			{
				artMesh.sharedMaterial = value;
				GameObjectUtil.SafeDestroyMaterial(ref artMaterialInstance);
			}
		}

		protected void awake()
		{
			if(!awakeCalled)
			{
				awakeCalled = true;
				HighlightSelector = GetComponent<HighlightSelector>();
			}
		}

		protected virtual void OnEnable()
		{
			updatePrestigeTextEnabled();
		}

		protected virtual void OnDisable()
		{
			updatePrestigeTextEnabled();
		}

		protected void onDestroy()
		{
			IsDestroyed = true;
			LerpToggle.OnLerpComplete -= onCardLerpComplete;
			GameObjectUtil.SafeDestroyMaterial(ref artMaterialInstance);
			if(Imposter != null && Imposter.material != null)
			{
				Destroy(Imposter.material.mainTexture);
				Imposter.material.mainTexture = null;
				Destroy(Imposter.material);
				Imposter.material = null;
			}

			// cards can get destroyed before the GameController instance exists
			if(SceneSingleton<GameController>.IsInstantiated)
			{
				Unzoom();
				GameController.RemoveEntity(Iid);
			}
		}

		public void SetOwnerIndex(int ownerIndex)
		{
			ownerIdx = ownerIndex;
		}

		public void Init(IID iid, CardData cardData, int ownerIndex, CardFlags flags, bool addToGame = true)
		{
			awake();
			this.iid = iid;
			this.data = cardData;
			ownerIdx = ownerIndex;
			cardFlags = flags;

			if(addToGame)
			{
				GameController.AddEntity(this);
			}

			SetState(CardState.None);
			initLerpToggle();
			refreshObjectName();

			IsFaceDisabled = false;

			//Reset to false in case this IID previously belonged to a moved card
			IsDestroyed = false;
		}

		void refreshObjectName()
		{
#if UNITY_EDITOR
			name = string.Format("Card [{0}]", iid);
#endif
		}

		public void SetIid(IID iid)
		{
			this.iid = iid;
			refreshObjectName();
			}

		public void ClearIid()
		{
			KnownIid = iid;
			iid = IID.Invalid;
			refreshObjectName();
		}

		public virtual void Clear()
		{
			iid = IID.Invalid;
			data = null;
			ownerIdx = -1;
			abilities = default(SAbilities);
			energy = 0;
			CardTextData = null;
			logicalContainer = null;
			visualContainer = null;
			state = CardState.None;
			cardFlags = CardFlags.None;
			_currentFraming = GUID.Invalid;
			abilityChangedIndex = 1;
			tooltipsComputedForAbilityChangeIndex = 0;
			computedHasTooltips = false;
			highlightedAbilityIndex = -1;
			KnownIid = IID.Invalid;
		}

		public void SetData(CardData cardData)
		{
			if(data != cardData)
			{
				data = cardData;
				Setup();

				if(cardData != null)
				{
					gameObject.name = ToString();
				}
			}
		}

		public void SetData(SCard scard)
		{
			if(scard != null && scard.HasCard && data != scard.CardData)
			{
				data = scard.CardData;
				Setup(scard);

				if(data != null)
				{
					gameObject.name = ToString();
				}
			}
		}

		#region ToString

		public override string ToString()
		{
			return string.Format("Card ({0})", Desc);
	}

		#endregion

		public void OnSelected(SelectionController controller)
		{
			if(!SceneSingleton<GameController>.IsInstantiated || SelectionController.FrontPlayer == null)
			{
				return;
			}

			if(controller == SelectionController.FrontPlayer)
			{
				HighlightSelector.EnableFlags(HighlightStyleFlags.Selected, true);
			}

			if(LogicalContainer != null)
			{
				LogicalContainer.Select(this, controller);
			}

			if(VisualContainer != null && VisualContainer != LogicalContainer)
			{
				VisualContainer.Select(this, controller);
			}
			updatePrestigeTextEnabled();
		}

		public void OnUnselected(SelectionController controller)
		{
			HighlightSelector.EnableFlags(HighlightStyleFlags.Selected, false);
			updatePrestigeTextEnabled();

			if (AltZoomed)
			{
				return;
			}

			if(IsZoomed)
			{
				ModalStates.Instance.Clear(ModalState.CardZoom);
			}

			if(LogicalContainer != null)
			{
				LogicalContainer.Unselect(this, controller);
			}

			if(VisualContainer != null && VisualContainer != LogicalContainer)
			{
				VisualContainer.Unselect(this, controller);
			}
		}

		public bool IsPointerInside()
		{
			return GetRaycastResult().isValid;
		}

		public RaycastResult GetRaycastResult()
		{
			return FramePointerData.Current.GetRaycastResults().Find((raycastResult) =>
			{
				return raycastResult.gameObject == Collider.gameObject;
			});
		}

		// virtuals to allow overrides for various card types
		public virtual bool CanBeZoomed()
		{
			return !ModalStates.Instance.IsActive(ModalState.CardZoom);
		}

		public virtual bool CanBeUnzoomed()
		{
			return (Zoomed || Zooming || AltZoomed) && !ModalStates.Instance.IsActive(ModalState.Gallery);
		}

		public void Zoom()
		{
			var allowZoomHint = SceneSingleton<GameController>.IsInstantiated &&
					GameController.Instance.Hints != null &&
					ZoomHint.AllowZoomHint() &&
					GameController.Instance.Hints.ZoomHintAvailable(this);
			Zoom(allowZoomHint, true);
		}

		public void Zoom(bool hintZoom, bool allowTooltips = true)
		{
			if(!SceneSingleton<GameController>.IsInstantiated || SelectionController.FrontPlayer == null)
			{
				return; //This is no longer being animated, but the mouse is still over it. Can sometimes result in an exception.
			}

			if(!XDebug.Verify(gameObject != null)) return;

			SelectionController.FrontPlayer.TrySelect(this);

			AnimPath.Cancel(gameObject);

			HideTooltipCollection(false);

			ShowCard(1.0f, true);

			ICardContainer oldContainer = (VisualContainer != null) ? VisualContainer : LogicalContainer;
			int oldIndex = transform.GetSiblingIndex();

			Vector3 targetPoint, scale;
			Quaternion targetRotation;
			if(hintZoom)
			{
				var zoomHint = GameController.Instance.Hints.LoadZoomHint();
				SetVisualContainer(zoomHint, 0);
				zoomHint.GetCardPosition(this, out targetPoint, out targetRotation, out scale);
			}
			else
			{
				GameController.ZoomTarget.SetMain(this);
				GameController.ZoomTarget.GetMainCardPosition(out targetPoint, out targetRotation, out scale);
			}

			AnimPath.Node[] nodes = new AnimPath.Node[]
			{
				new AnimPath.Node(targetPoint, targetRotation, scale, GameDatabase.UiData.ZoomTime)
			};

			Action finishFn = () => goZoom(hintZoom, !hintZoom && allowTooltips);

			AnimPath.Animate(gameObject, nodes, finishFn,
				AnimPath.PathFlags.CallFinishOnDestroy |
				AnimPath.PathFlags.CallFinishOnDisable |
				AnimPath.PathFlags.CallFinishOnCancel |
				AnimPath.PathFlags.CallFinishOnAppend |
				AnimPath.PathFlags.DisallowAppend |
				AnimPath.PathFlags.DestroyOnDisable |
				AnimPath.PathFlags.EaseIn |
				AnimPath.PathFlags.EaseOut);

			if(oldContainer is BaseHand)
			{
				CreatePlaceholder(oldContainer, oldIndex);
			}

			ModalStates.Instance.Set(ModalState.CardZoom, this, () =>
			{
				if(LogicalContainer != null)
				{
					LogicalContainer.Unzoom(this);
				}
			});

			SetState(CardState.Zooming);
			SetLayer(Layers.AboveOverlay);
			GlobalSingleton<AudioData>.Instance.GameplayCardZoom?.Play2D();
		}

		protected virtual void goZoom(bool hintZoom, bool allowTooltips)
		{
			if(!GameController.IsActive)
			{
				return;
			}

			SetState(CardState.Zoomed);
			SetCastsShadows(false);
			zoomEnableDetail(allowTooltips);

			if(hintZoom && SceneSingleton<GameController>.IsInstantiated)
			{
				GameController.Instance.Hints.OnZoom();
			}
		}

		public virtual void Unzoom()
		{
			if(CanBeUnzoomed())
			{
				ModalStates.Instance.Clear(ModalState.CardZoom);
			}
		}

		public void Unzoom(CardState state, int layer, bool hideCardDuringUnzoom, Action endFn = null)
		{
			Unzoom(layer, hideCardDuringUnzoom, () =>
			{
				SetState(state);
				SetCastsShadows(false);
				DestroyPlaceholder();

				if(endFn != null)
				{
					endFn();
				}
			});

			GlobalSingleton<AudioData>.Instance.GameplayCardUnzoom?.Play2D();
		}

		public virtual void Unzoom(int layer, bool hideCardDuringUnzoom, Action endFn)
		{
			if(!XDebug.Verify(gameObject != null)) return;

			AnimPath.Cancel(gameObject);

			SetState(CardState.Unzooming);
			GameController.ZoomTarget.OnUnzoom(this);

			zoomDisableDetail();
			SetLayer(layer);

			DestroyPlaceholder();
			if (!handleUnzoomSpecialCases(false, ref hideCardDuringUnzoom))
			{
				return;
			}


			Vector3 targetPoint, scale;
			Quaternion targetRotation;
			VisualContainer.GetCardPosition(this, out targetPoint, out targetRotation, out scale);

			AnimPath.Animate(gameObject, targetPoint, targetRotation, GameDatabase.UiData.UnzoomTime, endFn);

			if(hideCardDuringUnzoom)
			{
				ShowCard(0f, true);
			}

			GameController.ZoomTarget.Unzoom();
			GlobalSingleton<AudioData>.Instance.GameplayCardUnzoom?.Play2D();
		}

		public void AltZoom()
		{
			SetActive(true);
			SetCastsShadows(false);
			GameController.ZoomTarget.SetAlt(this);
			GameController.ZoomTarget.EnableClick(true);
			setupAltZoom();
		}

		protected virtual bool handleUnzoomSpecialCases(bool altUnzoom, ref bool hideCardDuringUnzoom)
		{
			XDebug.Log("handleUnzoomSpecialCases: {0}", this);
			if (!altUnzoom)
			{
				SetVisualContainer(LogicalContainer, LogicalContainer.LogicalIndex(this));
			}
			return true;
		}

		public void MainUnzoom()
		{
			GameController.ZoomTarget.OnUnzoom(this);
			if(LogicalContainer != null)
			{
				SetVisualContainer(LogicalContainer, LogicalContainer.LogicalIndex(this));
				LogicalContainer.Unzoom(this);
			}
		}

		public void AltUnzoom()
		{
			GameController.ZoomTarget.OnUnzoom(this);
			SetLayer(Layers.AboveOverlay);
			HideTooltipCollection(true);

			var hideCardDuringUnzoom = false;
			if (!handleUnzoomSpecialCases(true, ref hideCardDuringUnzoom))
			{
				return;
			}

			Vector3 targetPoint;
			Quaternion targetRotation;
			Vector3 scale;
			LogicalContainer.GetCardPosition(this, out targetPoint, out targetRotation, out scale);
			SetPosition(targetPoint);
			transform.rotation = targetRotation;
			GoIdleInPlay();
		}
		
		public void SwapToMainZoom()
		{
			SetState(CardState.Zoomed);
			CreatePlaceholder(LogicalContainer, 0);
			setPositionToVisualContainer();
			zoomEnableDetail();
		}
		
		public void SwapToAltZoom()
		{
			DestroyPlaceholder();
			setupAltZoom();
		}

		void setupAltZoom()
		{
			if(!XDebug.Verify(gameObject != null)) return;

			SetState(CardState.AltZoomed);
			SetLayer(Layers.AboveOverlay);
			zoomDisableDetail();
			setPositionToVisualContainer();
			ShowCard(1f, true);
		}

		protected virtual void zoomEnableDetail(bool showTooltips = true)
		{
			if(GalleryButton != null)
			{
				bool show = !CardData.UsePathCard;
				GalleryButton.SetGameObjectActive(show);
			}

			if(showTooltips)
			{
				ShowTooltipCollection(true);
			}
			else
			{
				HideTooltipCollection(true);
			}
		}

		protected virtual void zoomDisableDetail()
		{
			if(GalleryButton != null)
			{
				GalleryButton.SetGameObjectActive(false);
			}
			HideTooltipCollection(true);
		}

		public void SetCastsShadows(bool castShadows)
		{
			backMesh.shadowCastingMode = castShadows ? ShadowCastingMode.TwoSided : ShadowCastingMode.Off;
		}

		public virtual void SetState(CardState newState)
		{
			if(state != newState && XDebug.Verify(gameObject != null))
			{
				state = newState;
				updateColliderActive();
				UpdateFaceActive();
				updatePrestigeTextEnabled();
			}
		}

		public virtual void GoIdleInPlay()
		{
			SetState(CardState.InPlay);
			SetCastsShadows(false);
			ShowCard(0f, true);
			DestroyPlaceholder();
		}

		public void SetActive(bool active)
		{
			gameObject.SetActive(active);
		}

		public void SetActive(bool active, bool cancelAnimation)
		{
			if(!active && cancelAnimation)
			{
				AnimPath.Cancel(gameObject);
			}
			SetActive(active);
		}

		public void SetPosition(Vector3 newPosition)
		{
			transform.position = newPosition;
		}

		protected void setPositionToVisualContainer()
		{
			if(VisualContainer != null)
			{
				Vector3 targetPoint;
				Quaternion targetRotation;
				Vector3 targetScale;
				VisualContainer.GetCardPosition(this, out targetPoint, out targetRotation, out targetScale);
				SetPosition(targetPoint);
				transform.rotation = targetRotation;
				transform.localScale = targetScale;
			}
		}

		public void SetPrestigeShowText(PrestigeShowTextOption value, bool immediate = true)
		{
			prestigeShowTextOption = value;
			updatePrestigeTextEnabled(immediate);
		}

		public virtual void SetDisplayOnly(ISEntity entity = null)
		{
			SetLayer(Layers.AboveOverlay);
			SetCastsShadows(false);
			SetState(CardState.DisplayOnly);
		}

		public void SetLayer(int layer)
		{
			gameObject.SetLayerRecursively(layer, (obj, newLayer) =>
			{
				MeshRenderer meshRenderer = BackMesh;
				if(meshRenderer != null && obj.GetComponent<MeshRenderer>() == meshRenderer)
				{
					// never change the shadow caster backing's layer
					return false;
				}
				else
				{
					obj.layer = newLayer;
					return true;
				}
			});
		}

		public void SetContainer(ICardContainer container, int index = 0)
		{
			SetVisualContainer(null, 0);
			SetLogicalContainer(null);

			SetLogicalContainer(container);
			SetVisualContainer(container, index);
		}

		public bool SetContainerZoomAware(ICardContainer container, int index = 0)
		{
			if(ZoomLocked)
			{
				SetLogicalContainer(container);
				return true;
			}
			else
			{
				SetContainer(container, index);
			}
			return false;
		}

		public void SetLogicalContainer(ICardContainer container)
		{
			if(LogicalContainer != null)
			{
				LogicalContainer.RemoveLogical(this);
			}

			logicalContainer = container;

			if(LogicalContainer != null)
			{
				LogicalContainer.AddLogical(this);
			}
		}

		public void SetVisualContainer(ICardContainer container, int index = 0)
		{
			if(VisualContainer == container)
			{
				// already there or just the index changed
				if(container == null || container.VisualIndex(this) == index)
				{
					// no change
					return;
				}
			}

			if(VisualContainer != null)
			{
				VisualContainer.RemoveVisual(this);
			}

			visualContainer = container;

			if(VisualContainer != null)
			{
				VisualContainer.AddVisual(this, index);
			}
		}

		public virtual void Setup(ISEntity entity = null)
		{
			CardData activeCardData = CardDataOrStealthCardData;
			if(activeCardData != null)
			{
				SetupArt(activeCardData, entity);
				UpdateText(entity);
				if(activeCardData.IsVanity)
				{
					updatePrestigeTextEnabled(true);
				}
				else
				{
					if(activeCardData != null)
					{
						if (activeCardData.type == CardType.Wild || activeCardData.type == CardType.Event)
						{
							ShowCardText(false, true);
						}
						else { 
							ShowCardText(true, true);
						} 
						
					}
				}
				RebuildFaceImposter();
			}

			HighlightSelector.ClearFlags();

			if(GalleryButton != null)
			{
				GalleryButton.SetGameObjectActive(false);
			}
		}

		protected virtual void SetupArt(CardData carddata, ISEntity entity = null, bool force = false)
		{
			if(XDebug.Verify(ArtMesh != null))
			{
				GUID framingGuid = carddata.art;
				if(carddata.artOverride != null && GameController.IsGameValid)
				{
					SActivationContext activationContext = getActivationContext(entity);
					GUID overrideGuid = carddata.artOverride.Evaluate(ref activationContext);
					overrideGuid = CardDatabase.Instance.GetOptionalCardVariantFraming(carddata.guid, overrideGuid);
					if(overrideGuid.IsValid)
					{
						framingGuid = overrideGuid;
					}
				}

				if(framingGuid == _currentFraming && !force)
				{
					return;
				}
				else
				{
					_currentFraming = framingGuid;
					RefreshArtMaterial(false);
				}
			}
		}

		public void RefreshArtMaterial(bool gray)
		{
			Texture2D texture = CardUtil.LoadTexture(CurrentFraming, ArtTextureQuality.Default);
			Material materialForGamePhase = CardUtil.GetMeshArtMaterial(gray, CardData.IsVanity);
			ArtMaterial = materialForGamePhase;
			if(ArtMaterial != null)
			{
				CardUtil.SetupMeshArt(ArtMaterial, CurrentFraming, texture, ArtInverseAspectRatio);
				refreshTextBoxMaterial();
			}
		}

		public void RefreshFraming()
		{
		}

		#region UpdateText

		public static void SetupText(CardData cardData, SActivationContext activationContext, ushort standardActions, ushort moveActions, int energy, SAbilities abilities, TypogenicText text, TypogenicText flavor, TextMeshPro cardText, IBuildCardTextData cardTextData, BaseCard card = null)
		{
			if(cardText != null)
			{
				if(text != null)
				{
					text.SetGameObjectActive(false);
					text = null;
				}

				if(flavor != null)
				{
					flavor.SetGameObjectActive(false);
					flavor = null;
				}
			}

			if(card != null)
				card.OverflowCardText = null;

			CardTextMaterials cardTextMaterials = new CardTextMaterials();
			if(cardTextData.HighlightedAbilityIndex >= 0)
			{
				cardTextMaterials.NormalTextMaterial = "\\3";
				cardTextMaterials.LinkTextMaterial = "\\4";
				cardTextMaterials.GlyphTextMaterial = "\\5";
			}

			StringBuilder sb = new StringBuilder();

			List<string> textList = new List<string>();

			CardAbilities.BuildCardText(sb, textList, cardData, activationContext, abilities, standardActions, moveActions, energy, cardTextMaterials, cardTextData);

			if(!string.IsNullOrEmpty(cardData.text))
			{
				sb.Clear();
				string line = Localization.Get(cardData.text);
				if(!string.IsNullOrEmpty(line))
				{
					if(cardTextData.HighlightedAbilityIndex >= 0)
					{
						CardTextMaterials.ReplaceWithGrayMaterials(line);
					}
					textList.Add(line);
				}
			}

			int numAbilAndFlavorLinesShown = 0;
			float textMinLineHeight = 0.0f;
			float textHeight = 0.0f;

			if(text != null)
			{
				MeshRenderer meshRenderer = text.gameObject.GetComponent<MeshRenderer>();
				if(XDebug.Verify(meshRenderer != null && meshRenderer.sharedMaterials != null && meshRenderer.sharedMaterials.Length > 0))
				{
					Material[] sharedMaterials = meshRenderer.sharedMaterials;
					if(cardData.type == CardType.Wild)
					{
						if(XDebug.Verify(GameDatabase.UiData.CardTextMaterialInverse != null))
						{
							sharedMaterials[0] = GameDatabase.UiData.CardTextMaterialInverse;
						}
					}
					else
					{
						if(XDebug.Verify(GameDatabase.UiData.CardTextMaterialDefault != null))
						{
							sharedMaterials[0] = GameDatabase.UiData.CardTextMaterialDefault;
						}
					}
					meshRenderer.sharedMaterials = sharedMaterials;
				}

				float areaHeight = cardTextData.CardTextAreaHeight;

				numAbilAndFlavorLinesShown = text.ComputeTypogenicTextSizeBestFit(textList, cardTextData.CardTextMinFontSize, cardTextData.CardTextFontSize, areaHeight, out textHeight, out textMinLineHeight);
			}

			if(cardText != null)
			{
				Color[] textColors = cardData.IsVanity ? fullartTextColors : cardTextColors;
				string materialName = cardData.IsVanity ? "Roboto-Regular SDF CardFlavorTextPrestige" : "Roboto-Regular SDF CardFlavorText";
				sb.Length = 0;
				for(int i = 0; i < textList.Count; ++i)
				{
					if(i > 0)
					{
						sb.Append('\n');
					}
					sb.Append(textList[i]);
				}

				string typographicTextText = Localization.ConvertTypogenicMarkupToTextMeshProMarkup(sb.ToString(), textColors, cardData.IsVanity);
				string typographicFlavorText = string.Empty;
				if(!string.IsNullOrEmpty(cardData.flavor))
				{
					if(textList.Count > 0)
					{
						typographicFlavorText += "\n";
					}
					typographicFlavorText += $"<font=\"Roboto-Regular SDF\" material=\"{materialName}\"><size={flavorTextSize}><i>{ Localization.Get(cardData.flavor) }</size></i></font>";
				}

				string result = typographicTextText + typographicFlavorText;

				float maxWidth = cardText.rectTransform.rect.width;
				float lineHeight = cardText.rectTransform.rect.height;

				numAbilAndFlavorLinesShown = textList.Count;

				if (cardText.GetPreferredValues(result, maxWidth, lineHeight).y <= lineHeight)
				{
					cardText.text = result;
					cardText.ForceMeshUpdate(true);
				}
				else
				{
					result = typographicTextText;

					if (cardText.GetPreferredValues(result, maxWidth, lineHeight).y <= lineHeight)
					{
						cardText.text = result;
						cardText.ForceMeshUpdate(true);
					}
					else
					{
						// clip whole lines (abilities) until we fit
						for (int i = textList.Count; i >= 0; --i)
						{
							sb.Clear();
							for (int j = 0; j < i; ++j)
							{
								if (j > 0)
								{
									sb.Append('\n');
								}
								sb.Append(textList[j]);
							}

							result = Localization.ConvertTypogenicMarkupToTextMeshProMarkup(sb.ToString(), textColors, cardData.IsVanity);
							cardText.text = result;
							cardText.ForceMeshUpdate(true);

							if (cardText.renderedHeight <= lineHeight)
							{
								numAbilAndFlavorLinesShown = i;
								break;
							}
						}
					}
				}
			}

			// take the unshown abilities/flavortext and keep them as overflow text
			if(numAbilAndFlavorLinesShown < textList.Count && card != null)
			{
				StringBuilder sb2 = new StringBuilder();
				for(int i = numAbilAndFlavorLinesShown; i < textList.Count; ++i)
				{
					if(i > numAbilAndFlavorLinesShown)
					{
						sb2.Append('\n');
					}
					sb2.Append(textList[i]);
				}

				card.OverflowCardText = sb2.ToString();
			}

			if(card != null && card.overflowEllipses != null)
			{
				card.overflowEllipses.SetGameObjectActive(numAbilAndFlavorLinesShown < textList.Count);
			}

			// reposition flavor text below the card text if it fits
			if (text != null && flavor != null)
			{
				float areaHeight = cardTextData.CardTextAreaHeight;

				bool flavorFlourishAddedFallback = false;
				if (textHeight < areaHeight && !string.IsNullOrEmpty(cardData.flavor))
				{
					flavor.Text = Localization.Get(cardData.flavor);
					float height, compareHeight;
					flavor.ComputeTypogenicTextSize(out compareHeight, out height);
					if (textHeight + compareHeight < areaHeight)
					{
						flavor.gameObject.SetActive(true);
						flavor.transform.localPosition = text.transform.localPosition + new Vector3 { x = 0, y = -(textHeight * flavor.transform.localScale.y), z = 0 };
						flavorFlourishAddedFallback = true;
						var flavorMeshRenderer = flavor.GetComponent<MeshRenderer>();
						if (XDebug.Verify(flavorMeshRenderer != null))
						{
							if (cardTextData.HighlightedAbilityIndex >= 0)
							{
								flavorMeshRenderer.sharedMaterial = cardTextData.HighlightedAbilityFlavorMaterial;
							}
							else
							{
								flavorMeshRenderer.sharedMaterial = cardTextData.FlavorMaterial;
							}
						}
					}
				}

				if (!flavorFlourishAddedFallback)
				{
					flavor.gameObject.SetActive(false);
				}
			}
		}

		public void RefreshText()
		{
		}

		public void HighlightAbility(int abilityIndex)
		{
			highlightedAbilityIndex = abilityIndex;
			UpdateText();
		}

		SActivationContext getActivationContext(ISEntity entity = null)
		{
			if(CardTextData == null)
			{
				CardTextData = GetBuildCardTextData();
			}

			if(!CardTextData.IsEditor)
			{
				SGame sgame = null;
				SCard scard = null;

				if(entity != null)
				{
					scard = entity as SCard;
					if(scard != null)
					{
						sgame = scard.SGame;
					}
				}

				if(sgame == null)
				{
					sgame = GameController.IsGameValid ? GameController.Instance.SGame : null;
				}

				if(sgame != null)
				{
					SPlayer splayer = sgame.GetPlayer(PlayerIdx);
					if(splayer != null)
					{
						sgame.ActingPlayer = splayer.Index;

						if(scard == null)
						{
							scard = sgame.GetEntity<SCard>(Iid);
						}

						IEntity containerEntity = LogicalContainer as IEntity;
						SEntity logicalEntity = (containerEntity != null && containerEntity.HasCard && containerEntity.Card == this) ? sgame.GetEntity<SEntity>(containerEntity.Iid) : null;
						SEntity target = logicalEntity ?? scard;

						if(target != null)
						{
							return new SActivationContext(sgame, target.ISEntity);
						}
					}
				}
			}

			return CardData.CreateDummyActivationContext(CardData);
		}

		public void UpdateText(ISEntity entity = null)
		{
			CardData activeCardData = CardDataOrStealthCardData;
			if (XDebug.Verify(nameText != null))
			{
				nameText.SetGameObjectActive(activeCardData.type != CardType.Wild);
				nameText.text = Localization.Get(activeCardData.name).ToUpper();

				if(defaultNameTextLocalScale == Vector3.zero)
				{
					defaultNameTextLocalScale = nameText.transform.localScale;
				}

				nameText.transform.localScale = defaultNameTextLocalScale;
				if (nameText.preferredWidth > 0)
				{
					if (nameText.preferredWidth > nameText.rectTransform.rect.width)
					{
						float scalar = nameText.rectTransform.rect.width / nameText.preferredWidth;
						Vector3 scale = nameText.transform.localScale;
						scale.x *= scalar;
						nameText.transform.localScale = scale;
					}
				}

				Color defaultColor = GameDatabase.UiData.DefaultCardNameColor;
				Color phantomColor = GameDatabase.UiData.CardNameColorPhantom;
				nameText.color = IsPhantom ? phantomColor : defaultColor;
			}

			if(CardTextData == null)
			{
				CardTextData = GetBuildCardTextData();
			}

			SActivationContext activationContext = getActivationContext(entity);
			SetupText(activeCardData, activationContext, StandardActions, MoveActions, Energy, Abilities, textText, flavorText, cardText, CardTextData, this);
			refreshTextBoxMaterial();
			updateType();
		}

#endregion

		/// <summary>
		/// Shows the card at the given alpha, either snapping to it or lerping to it.
		/// While lerping or partially shown the face imposter is used; when the lerp completes at 0 the card is deactivated.
		/// </summary>
		public virtual void ShowCard(float alpha = 1f, bool lerp = true)
		{
			if(!XDebug.Verify(gameObject != null)) return;

			if(!gameObject.activeSelf)
			{
				// like elsewhere, just ditching LerpToggle to snap it to 0
				LerpToggle.SnapTo(0);
			}

			alpha = Mathf.Clamp01(alpha);

			if(alpha > 0)
			{
				SetActive(true);
			}

			if(!LerpToggle.IsLerping && Mathf.Approximately(alpha, LerpToggle.TargetConversion))
			{
				return;
			}

			if(lerp || (alpha > 0 && alpha < 1))
			{
				// lerping or just showing the card at less than 100%
				EnableFaceImposter(true);
				updateColliderActive();
			}

			if(!lerp)
			{
				// not lerping, so go directly to the show
				LerpToggle.SnapTo(alpha);
			}
			else
			{
				LerpToggle.LerpTo(alpha);
			}

			if(!LerpToggle.IsLerping)
			{
				onCardLerpComplete(); // hack in case the toggle decided not to animate (it will for 1.0 targets.)
			}
		}

		void initLerpToggle()
		{
			if(!XDebug.Verify(gameObject != null)) return;

			LerpToggle.Card = this;
			ShowCard(1.0f, false);

			LerpToggle.OnLerpComplete += onCardLerpComplete;
		}

		void onCardLerpComplete(object sender, LerpCompleteArgs args)
		{
			onCardLerpComplete();
		}

		void onCardLerpComplete()
		{
			if(!XDebug.Verify(gameObject != null)) return;

			if(LerpToggle.TargetConversion == 0)
			{
				AnimPath.Cancel(gameObject);
				EnableFaceImposter(false);
				SetActive(false);
			}
			else if(LerpToggle.TargetConversion == 1)
			{
				HighlightSelector.EnableHighlights = true;
				EnableFaceImposter(false);
			}

			updateColliderActive();
		}
		/// <summary>
		/// We disable the collider during most states so mouse hover events don't interfere with other animations.
		/// </summary>
		protected void updateColliderActive()
		{
			bool colliderActive = true;

			switch(state)
			{
				case CardState.Drawing:
				case CardState.Dragging:
				case CardState.Zooming:
				case CardState.Zoomed:
				case CardState.Unzooming:
				case CardState.Burning:
				case CardState.Casting:
				case CardState.InPlay:
				case CardState.Animating:
				case CardState.DisplayOnly:
					colliderActive = false;
					break;
			}

			if(colliderActive)
			{
				//FaceImposterEnabled checks for null, and gets disabled when the card has faded out to invisibility, which is why it 
				//is a better exclusion than LerpToggle.ConversionProportion == 0.0.
				if(IsFaceImposterEnabled || LerpToggle.ConversionProportion < 1.0f)
				{
					colliderActive = false;
				}
			}

			if(colliderActive != Collider.enabled)
			{
				Collider.enabled = colliderActive;
			}
		}

		protected virtual bool getDesiredFaceActive()
		{
			return !IsFaceImposterEnabled && !IsFaceDisabled && !isHidden;
		}

		public void UpdateFaceActive()
		{
			bool desiredActive = getDesiredFaceActive();
			if(desiredActive != Face.gameObject.activeSelf)
			{
				Face.SetActive(desiredActive);
			}
		}

		public bool IsFaceImposterEnabled
		{
			get { return FaceImposter != null && FaceImposter.gameObject != null && FaceImposter.gameObject.activeSelf; }
		}
		
		public bool IsFaceDisabled { get; set; }

		protected bool isHidden { get; set; }

		public void RebuildFaceImposter()
		{
			if(IsFaceImposterEnabled)
			{
				EnableFaceImposter(false);
				EnableFaceImposter(true);
			}
		}

		public void EnableFaceImposter(bool enable, ImposterRenderMode mode = ImposterRenderMode.WorldSpace)
		{
			if (enable == IsFaceImposterEnabled)
			{
				return;
			}

			if(enable && SceneSingleton<ImposterRenderer>.IsInstantiated)
			{
				Vector3 size = Vector3.Scale(CardSize, transform.lossyScale);
				int textureSize;
				if(mode == ImposterRenderMode.ScreenSpace)
				{
					textureSize = Mathf.NextPowerOfTwo(Screen.height / 2);
				}
				else
				{
					textureSize = computeFaceImposterTextureSize();
					if(textureSize == 0)
						return;
				}

				Face.SetActive(true);
				updatePrestigeTextEnabled(true);
				cardText?.ForceMeshUpdate();

				int layer = -1;
				switch(mode)
				{
					case ImposterRenderMode.WorldSpace:
						layer = 128;
						break;

					case ImposterRenderMode.ScreenSpace:
						layer = 512;
						break;
				}
				FaceImposter.material.mainTexture = SceneSingleton<ImposterRenderer>.Instance.Render(Face, transform.forward, transform.up, size, textureSize, textureSize, layer);
				FaceImposter.gameObject.SetActive(true);
			}
			else
			{
				FaceImposter.gameObject.SetActive(false);
				Destroy(FaceImposter.material.mainTexture);
				FaceImposter.material.mainTexture = null;
			}

			UpdateFaceActive();
		}

		int computeFaceImposterTextureSize()
		{
			if(Camera.main == null)
			{
				// no camera to measure against
				return 0;
			}

			// render the face imposter at the pixel resolution needed to display it 1:1 on screen, measured by
			// projecting the imposter's height at the card's depth into screen space.
			float depth = Vector3.Distance(transform.position, Camera.main.transform.position);
			Vector3 viewportCenter = new Vector3(0.5f, 0.5f, depth);
			Vector3 screenCenterWorld = Camera.main.ViewportToWorldPoint(viewportCenter);
			float mySize = FaceImposter.transform.lossyScale.y;
			Vector3 screenUpWorld = screenCenterWorld + (Camera.main.transform.up * (mySize / 2));
			Vector3 screenCenter = Camera.main.WorldToScreenPoint(screenCenterWorld);
			int textureSize = Mathf.RoundToInt(Camera.main.WorldToScreenPoint(screenUpWorld).y - screenCenter.y) * 2;

			if(!Mathf.IsPowerOfTwo(textureSize))
			{
				textureSize = Mathf.NextPowerOfTwo(textureSize);
			}

			return textureSize;
		}

		public Placeholder CreatePlaceholder(ICardContainer container, int position)
		{
			if(Placeholder == null)
			{
				GameObject go = GameObject.Instantiate(GlobalSingleton<GameDatabase>.Instance.prefabs.placeholder);
				go.name = "Placeholder (" + Desc + ")";
				Placeholder = go.GetComponent<Placeholder>();
				Placeholder.card = this;
			}

			if(XDebug.Verify(container != null) && container.LogicalIndex(this) != -1)
			{
				Placeholder.transform.SetParent(container.PlaceholderParent);
				Placeholder.transform.SetSiblingIndex(position);

				Vector3 targetPoint, scale;
				Quaternion targetRotation;
				container.GetCardPosition(Placeholder, out targetPoint, out targetRotation, out scale);

				Placeholder.transform.position = targetPoint;
				Placeholder.transform.rotation = targetRotation;
				Placeholder.transform.localScale = scale;

				if(container is BaseHand)
				{
					var hand = (BaseHand)container;
					hand.FrontCardIdx = position;
					hand.AdjustCardPositions();
				}
			}
			else
			{
				Placeholder.transform.localPosition = transform.localPosition;
				Placeholder.transform.localRotation = transform.localRotation;
			}

			return Placeholder;
		}

		public void DestroyPlaceholder()
		{
			if(Placeholder != null)
			{
				Placeholder.transform.SetParent(null);
				GameObject.Destroy(Placeholder.gameObject);
				Placeholder = null;
			}
		}

		public void BeginAnimating()
		{
			HideTooltipCollection();
			AnimPath.Cancel(gameObject);
			SetState(CardState.Animating);
			gameObject.SetActive(true);
		}

		public void RemoveInPlayAbilities(ref AddOrRemoveAbilityContext context)
		{
			abilities.RemoveInPlayAbilities(CardData, ref context);
			OnAddOrRemoveAbilities();
		}

		public void OverwriteAbilities(SAbilities source)
		{
			abilities.Overwrite(source);
			TooltipPosition = null;
			OnAddOrRemoveAbilities();
		}

		public void OverwriteAbilities(ISEntity entity)
		{
			if(!XDebug.Verify(entity != null && entity.HasCard))
				return;

			abilities.Overwrite(entity.Abilities.Clone());
			OnAddOrRemoveAbilities(entity);
		}

		public void AddAbilities(SCardAbility[] abilities)
		{
			if(abilities != null)
			{
				var context = new AddOrRemoveAbilityContext();
				foreach (var ability in abilities)
				{
					AddAbility(ability, ref context);
				}
				OnAddOrRemoveAbilities();
			}
		}

		public bool AddAbility(SCardAbility ability, ref AddOrRemoveAbilityContext context)
		{
			if(this.abilities.AddAbility(CardData, ability, ref context))
				return true;

			return false;
		}

		int abilityChangedIndex = 1;
		int highlightedAbilityIndex = -1;

		public virtual void OnAddOrRemoveAbilities(ISEntity entity = null)
		{
			++abilityChangedIndex;
			UpdateText(entity);
		}

		public CardTargetingStyle GetTargetingStyle(Trigger trigger, out Player targetPlayer)
		{
			targetPlayer = null;
			if(CardData.type == CardType.Power || CardData.type == CardType.LaneEnchantment)
			{
				return CardTargetingStyle.TargetingController;
			}
			SGame sgame = GameController.Instance.SGame;
			foreach (SCardAbility ability in Abilities.GetAbilities(CardData))
			{
				if (ability.IsAlive && ability.Data.IsTriggered(trigger))
				{
					targetPlayer = null;
					TargetFlagSet allRelationTargets = ability.Data.targetFlags & TargetFlagPreset.AnyRelation;
					if (ability.Data.targetFlags.TargetsEffectController || ability.Data.targetFlags.TargetsActivator ||
						allRelationTargets == TargetFlagPreset.Owner)
					{
						targetPlayer = Owner;
					}
					if (sgame.SinglularEnemy)
					{
						if (ability.Data.targetFlags.TargetsOpposingPlayer || (allRelationTargets & TargetFlagPreset.Enemy).HasAnyFlags() && !(allRelationTargets & TargetFlagPreset.Friendly).HasAnyFlags())
						{
							int oppositeIndex = sgame.GetOppositePlayerIndex(Owner.Index);
							targetPlayer = GameController.GetPlayer(oppositeIndex);
						}
					}

					if (!ability.Data.targetFlags.TargetsActivator)
					{
						if (ability.Data.targetFlags.HasAnyFlags(TargetFlagPreset.CardsInHand))
						{
							return CardTargetingStyle.CardInHand;
						}
						else if (ability.Data.targetFlags.HasAnyFlags(TargetFlagPreset.CardsInGraveyard))
						{
							return CardTargetingStyle.CardInGraveyard;
						}
						var targetsController = new TargetFlagSet(
							TargetFlag.Creature,
							TargetFlag.Lane,
							TargetFlag.LaneEnchantment,
							TargetFlag.PlayerModifier,
							TargetFlag.PlayerModifierSlot,
							TargetFlag.Library,
							TargetFlag.Graveyard
						);
						if ((ability.Data.targetFlags & targetsController).HasAnyFlags())
						{
							return CardTargetingStyle.TargetingController;
						}
						else if ((ability.Data.targetFlags & TargetFlag.Player).HasAnyFlags())
						{
							if (targetPlayer == null)
							{
								return CardTargetingStyle.TargetingController;
							}
							else
							{
								return CardTargetingStyle.None;
							}
						}
					}
				}
			}

			return CardTargetingStyle.None;
		}

		public bool RequiresTargetSelection(Trigger trigger)
		{
			Player targetPlayer = null;
			return GetTargetingStyle(trigger, out targetPlayer) != CardTargetingStyle.None;
		}

		public void OnGalleryButtonClicked()
		{
			var g = GalleryController.Instance;
			
			// if the Gallery is already active don't bother with any of this
			if(!g.IsActive)
			{
				g.Enable(this);
			}
		}
		
		public void ShowTooltipCollection(bool fullZoom = false)
		{
			tooltipsComputedForAbilityChangeIndex = abilityChangedIndex;
			
			if(fullZoom)
				TooltipPosition = null;
			
			computedHasTooltips = CardTooltipCollection.Show(gameObject, CardData, Abilities, Energy, false, fullZoom, TooltipPosition, HasOrAddCustomTooltips);
			updatePrestigeTextEnabled();
		}

		// derived classes should override, but call this base implementation first!
		public virtual bool HasOrAddCustomTooltips(CardTooltipCollection tooltips)
		{
			if(tooltips == null)
			{
				return false;
			}

			return true;
		}

		public void UpdateTooltipCollection(bool fullZoom = false)
		{
			CardTooltipCollection.Update(this.gameObject, CardData, Abilities, Energy, false, fullZoom);
		}

		public void HideTooltipCollection(bool hideVanityCardText = true)
		{
			CardTooltipCollection.Hide(gameObject);
			updatePrestigeTextEnabled();
		}
		
		public static void SetTextBoxAlpha(Material artMaterial, TextMeshPro cardText, float alpha)
		{
			bool show = alpha > 0f;
			if(artMaterial != null)
			{
				bool keywordEnabled = artMaterial.IsKeywordEnabled(ShaderKeywordEnableTextBoxBlend);
				if(show && !keywordEnabled)
				{
					artMaterial.EnableKeyword(ShaderKeywordEnableTextBoxBlend);
				}
				else if(!show && keywordEnabled)
				{
					artMaterial.DisableKeyword(ShaderKeywordEnableTextBoxBlend);
				}

				artMaterial.SetFloat(ShaderParamTextBoxBlend, alpha);
			}
			if(cardText != null)
			{
				cardText.SetGameObjectActive(show);
				cardText.SetAlpha(alpha);
				
				//shift texturing if more than one line
				if (artMaterial != null)
				{
					float textHeight = cardText.renderedHeight > 0 ? cardText.renderedHeight : cardText.preferredHeight;
					float rectHeight = cardText.rectTransform.rect.height;
					artMaterial.SetTextureOffset(ShaderParamTextBoxTexture, new Vector2(0, BrisaTec.Util.XMath.LerpRef(0.38f, 0, textHeight, 0F, rectHeight)));
				}
			}
		}

		IEnumerator updateTextBoxFade()
		{
			float targetAlpha = showingTextBox ? 1f : 0f;
			float alpha = lastTextBoxAlpha;
			do
			{
				alpha = (alpha + Time.deltaTime / GameDatabase.UiDataCardTextBoxDelay * (showingTextBox ? 1f : -1f)).Clamp(0f, 1f);
				setTextBoxAlpha(alpha);
				yield return null;
			} while(alpha != targetAlpha);
			setTextBoxAlpha(targetAlpha);
		}

		void setTextBoxAlpha(float alpha)
		{
			SetTextBoxAlpha(CardData != null && CardData.IsVanity ? ArtMaterial : null, cardText, alpha);
			lastTextBoxAlpha = alpha;
		}

		public void ShowCardText(bool show, bool immediate = false)
		{
			if(immediate || GameDatabase.UiDataCardTextBoxDelay == 0)
			{
				this.SafeStopCoroutine(ref textBoxFader);
				setTextBoxAlpha(show ? 1f : 0f);
				showingTextBox = show;
				return;
			}

			if(!isActiveAndEnabled || showingTextBox == show)
			{
				return;
			}
			showingTextBox = show;
			setTextBoxAlpha(lastTextBoxAlpha);
			this.SafeStartSingleCoroutine(ref textBoxFader, updateTextBoxFade());
		}

		void updatePrestigeTextEnabled(bool immediate = false)
		{
			if(CardData != null && CardData.IsVanity)
			{
				if(isActiveAndEnabled)
				{
					if(state == CardState.AltZoomed)
					{
						ShowCardText(false, true);
					}
					else
					{
						if(prestigeShowTextOption != PrestigeShowTextOption.Default)
						{
							ShowCardText(prestigeShowTextOption == PrestigeShowTextOption.Show, immediate);
						}
						else
						{
							bool alwaysShowPrestigeText = ClientController.IsInstantiated && ClientController.Instance.AlwaysShowPrestigeText;
							bool isSelected = SelectionController.FrontPlayer != null && SelectionController.FrontPlayer.IsSelected(this);
							bool isTooltipCardText = CardTooltipController.Instance?.IsCurrentCard(this) ?? false;

							bool show = alwaysShowPrestigeText || isSelected || isTooltipCardText || IsTooltipCollectionShown || IsZoomed;
							ShowCardText(show, immediate);
						}
					}
				}
				else
				{
					ShowCardText(false, true);
				}
			}
		}

		void refreshTextBoxMaterial()
		{
			setTextBoxAlpha(showingTextBox ? lastTextBoxAlpha : 0f);
		}
		
		public bool Validate(SCard scard)
		{
			if(!XDebug.Verify(Iid == scard.Iid, "IID mismatch in card (Presentation:{0}  SGame:{1})", Desc, scard.Desc)) return false;
			if(!XDebug.Verify(CardData == scard.CardData, "Data mismatch in card (Presentation:{0}  SGame:{1})", Desc, scard.Desc)) return false;
			if(!XDebug.Verify(ownerIdx == scard.owner, "Controller mismatch in card {0} (Presentation:{1}  SGame:{2})", scard.Desc, ownerIdx, scard.owner)) return false;

			Abilities.Validate(scard.Abilities, this, scard);

			return true;
		}

		protected class BuildCardTextDataBaseCard : BuildCardTextDataBase
		{
			readonly BaseCard Card;
			public override int HighlightedAbilityIndex { get { return Card.highlightedAbilityIndex; } }
			public BuildCardTextDataBaseCard(BaseCard card)
			{
				Card = card;
			}
		}
	}
}
