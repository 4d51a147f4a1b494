/*
 * An abstract Unity component that shows one card in a collection or editor view. It draws the
 * art, name and rule text from the database entry for its info's card GUID, and passes pointer and
 * drag events to an owning container when one is set. Setup rebuilds art and text only when the
 * GUID changes or force is passed, while selection, zoom and tooltip changes each recheck whether
 * the stats text box shows or fades. Art loads in two tiers: a low-resolution texture is applied
 * at once, and the Default tier follows from a coroutine spaced at least 100 ms after the last
 * texture load recorded in TextureManager. Zoom and Unzoom animate the card through the
 * Zooming→Zoomed and Unzooming→Idle states, then fire a one-shot OnZoom callback.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Moona;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using BrisaTec;
using BrisaTec.Ccg;
using BrisaTec.Util;

namespace BrisaTec.Ccg {
	public abstract class BaseEditorCard : MonoBehaviour,
		IPointerEnterHandler, IPointerExitHandler,
		IPointerClickHandler,
		IPointerDownHandler, IPointerUpHandler,
		IInitializePotentialDragHandler, IDragHandler, IBeginDragHandler, IEndDragHandler,
		IRefreshText, IRefreshFraming {
		/// <summary>
		/// Subclasses supply this ratio, which is passed to CardUtil.SetupMeshArt each time art is
		/// applied.
		/// </summary>
		public abstract float						ArtInverseAspectRatio						{ get; }
		//
		#region Variables
		public Renderer								InteractableHighlight;
		public MeshRenderer							Blank;
		public MeshRenderer							artMesh;
		public MeshRenderer							backMesh;
		public TextMeshPro							nameText;
		public TypogenicText						typeText;			// Type of the card, "Troll", "Creature", "Spell", etc. I wish we would stop including three types in this line of text.
		public TypogenicText						textText;			// The text describing what the card does
		public TypogenicText						flavorText;			// Italic quote that sometimes appears on cards
		public TextMeshPro							cardText;			// Contains the other text on the card, basically the colored card stats box down at the bottom of the card
		public ButtonSprite							GalleryButton;
		public SpriteRenderer						lockSprite;
		public GameObject							Face;
		public BoxCollider							Collider;
		/// <summary>
		/// When null, pointer events go nowhere and OnBeginDrag cancels the drag by clearing
		/// pointerDrag.
		/// </summary>
		public IEditorCardContainer					container;
		public EditorCardInfo						info;
		/// <summary>
		/// The GUID that art and text were last built for; Setup compares it with info.cardguid to
		/// skip needless rebuilds.
		/// </summary>
		public GUID									setupAsGuid;
		/// <summary>
		/// Particle instance spawned from container.NewCardVfx while the card is marked new;
		/// removed on pointer exit, or at Setup once IsNew is false.
		/// </summary>
		private ParticleSystem						newVfx;
		/// <summary>
		/// Captured the first time setupText runs (zero means not yet captured), so each name-width
		/// shrink starts again from the original scale.
		/// </summary>
		private Vector3								defaultNameTextLocalScale;
		public State								state								= State.Idle;
		protected float								alpha;
		
		public IEditorCardContainer					SourceContainer						{ get; set; }
		/// <summary>
		/// Set by Zoom and Unzoom; called once with true when zoom finishes or false when the card
		/// returns to idle, then cleared.
		/// </summary>
		public Action<bool>							OnZoom								{ get; set; }
		public Action<BaseEditorCard, bool>			OnGalleryFn							{ get; set; }
		public CardTooltipPosition					TooltipPosition						{ get; set; }

		/// <summary>
		/// Per-renderer material copy created lazily by the ArtMaterial getter; destroyed whenever
		/// a shared material is assigned and in OnDestroy.
		/// </summary>
		private Material							artMaterialInstance;
		/// <summary>
		/// Texture cache indexed by (int)ArtTextureQuality, one slot per tier; emptied whenever the
		/// card's art GUID changes.
		/// </summary>
		private Texture2D[]							texturesArtQualityLevels			= new Texture2D[2];
		private bool								forceGrayed							= false;
		/// <summary>
		/// Art GUID that the texture cache currently belongs to.
		/// </summary>
		private GUID								lastSetFraming;
		private Coroutine							refreshArtQualityLevelCoroutine		= null;
		/// <summary>
		/// Target visibility of the stats text box; lastTextBoxAlpha holds the last applied alpha
		/// and is where a fade starts.
		/// </summary>
		private bool								showingTextBox;
		private float								lastTextBoxAlpha;
		private Coroutine							textBoxFader;
		#endregion
		//
		public void SetState(State state) {
			this.state = state;
		}

		#region Interface Implementations
		public virtual bool							IsFullArt								{ get { return info.IsFullArt; } }
		protected abstract IBuildCardTextData		getBuildCardTextData					();
		//
		public	CardData	CardData {
			// Looked up from the database on every read rather than cached here; null when the
			// GUID is invalid.
			get {
				if (!Guid.IsValid) {
					return null;
				}
				return MTSingleton<CardDatabase>.Instance.GetCardData(Guid, "EditorCard");
			}
		}
		public int			Index						{ get { return info.index; } set { info.index = value; } }
		public bool			IsNew						{ get { return info.isNew; } set { info.isNew = value; } }
		public	GUID		Guid						{ get { return info.cardguid; } }
		public bool			IsOwned						{ get { return info.isOwned; } set { info.isOwned = value; } }
		public bool			Phantom						{ get { return info.phantom; } set { info.phantom = value; } }
		public virtual bool	AllowGallery {
			get {
				CardData carddata = this.CardData;
				// Needs card data that is neither Wild nor Event plus the info flag, so setting
				// true can still read back false.
				return carddata != null && carddata.type != CardType.Wild && carddata.type != CardType.Event && info != null && info.allowGallery;
			}
			set {
				info.allowGallery = value;
			}
		}
		/// <summary>
		/// Falls back to an empty name, and Rarity to Common, when there is no card data.
		/// </summary>
		public string		Name						{ get { CardData d = this.CardData;  return (d == null ? "" : d.name); } }
		public CardRarity	Rarity						{ get { CardData d = this.CardData;  return (d == null ? CardRarity.Common : d.rarity); } }
		//
		public bool			HasTooltipCollection {
			get {
				SAbilities def = default(SAbilities);
				// Checks with default abilities and the card's own energy, matching what
				// ShowTooltipCollection displays.
				return CardTooltipCollection.HasTooltips(gameObject, CardData, def, CardData.Energy, true);
			}
		}
		public bool IsPathCard {
			get {
				CardData cardData = CardData;
				return cardData != null && cardData.UsePathCard;
			}
		}
		public bool IsValidInDeck {
			get {
				return CardData != null && CardData.IsValidInDeck(GlobalSingleton<ClientController>.Instance.GameSettings);
			}
		}
		//
		public bool IsIdle {
			get { return state == State.Idle; }
		}
		/// <summary>
		/// IsZoomed and Zoomed both test for State.Zoomed.
		/// </summary>
		public bool IsZoomed {
			get { return state == State.Zoomed; }
		}
		public bool Zooming {
			get { return state == State.Zooming; }
		}
		public bool Zoomed {
			get { return state == State.Zoomed; }
		}
		public bool Unzooming {
			get { return state == State.Unzooming; }
		}
		//
		public virtual float Alpha {
			get {
				return alpha;
			}
			set {
				if (alpha != value) {
					alpha = value;
				}
			}
		}
		//
		#endregion

		#region Art Interface
		protected Material ArtMaterial {
			// Reading artMesh.material makes Unity create a per-renderer copy; it is cached so
			// later reads edit the same copy.
			get {
				if (artMaterialInstance == null) {
					artMaterialInstance = artMesh.material;
				}
				return artMaterialInstance;
			}
			set {
				// Assigning a shared material and destroying the old copy means the next get makes
				// a fresh copy from the new material.
				artMesh.sharedMaterial = value;
				GameObjectUtil.SafeDestroyMaterial(ref artMaterialInstance);
			}
		}
		/// <summary>
		/// Only the back mesh's shadow mode changes; art and face renderers are untouched.
		/// </summary>
		public void SetCastsShadows(bool castShadows) {
			if (castShadows) {
				backMesh.shadowCastingMode = ShadowCastingMode.TwoSided;
			}
			else {
				backMesh.shadowCastingMode = ShadowCastingMode.Off;
			}
		}
		/// <summary>
		/// Rebuilds only the three TypogenicText fields; nameText and cardText are not included.
		/// </summary>
		public void RebuildTextMesh() {
			typeText.RebuildMesh();
			textText.RebuildMesh();
			flavorText.RebuildMesh();
		}
		#endregion

		#region Mono Methods
		protected void awake() {
			// Need to ensure that the card controllers start in the idle state
			SetState(State.Idle);
		}
		/// <summary>
		/// Releases the art material copy so it does not outlive the card.
		/// </summary>
		protected virtual void OnDestroy() {
			GameObjectUtil.SafeDestroyMaterial(ref artMaterialInstance);
		}
	
		//
		public virtual bool Setup(bool force = false,bool unselect = true) {
			if(!XDebug.Verify(info != null && info.cardguid.IsValid)) {
				return false;
			}
			bool	ret				= false;
			CardData	carddata	= CardData;
			// Example: calling twice with the same GUID and force false skips the rebuild the
			// second time and returns false.
			if(force || setupAsGuid != info.cardguid) {
				setupAsGuid			= info.cardguid;
				if(carddata != null) {
					// If the object is inactive, setupArt returns at once; OnEnable's RefreshArt
					// then loads the art when the card becomes active.
					setupArt(carddata);
					setupText(carddata);
				}
				ret					= true;
			}
			SetupNewVfx();
			if(unselect) {
				Unselect();
			}
			GalleryButton		.gameObject	.SetActive(false);			// default to being disabled
			updateTextBoxEnabled();
			MonoBehaviourUtil.SetGameObjectActive(this, true);
			return ret;
		}
		public void RefreshText() {
			setupText(CardData);
		}
		//
		public bool	IsGray {
			// Drives the choice of gray art material in refreshArtMaterial and setupArt.
			get { return ForceGrayed || !IsOwned || Phantom; }
		}
		public bool ForceGrayed {
			get { return forceGrayed; }
			// Reapplies the art right away so the gray material switches.
			set { forceGrayed = value; RefreshArt(); }
		}
		//
		protected virtual void OnDisable() {
			MonoBehaviourUtil.SafeStopCoroutine(this, ref refreshArtQualityLevelCoroutine);
			// Low here unless the card is in a zoom state and isActiveAndEnabled reads false.
			ArtTextureQuality desiredQuality = getDesiredTextureQuality();
			if(desiredQuality == ArtTextureQuality.Low) {
				//clear the high res if the actual desired quality is low res again
				Texture2D lowResTex = texturesArtQualityLevels[(int)desiredQuality];
				// If no low-res texture is cached, nothing is cleared and the current material
				// stays.
				if(lowResTex != null) {
					for(int q = 0 ; q < texturesArtQualityLevels.Length ; ++q) {
						if(q != (int)desiredQuality) {
							texturesArtQualityLevels[q] = null;
						}
					}
					refreshArtMaterial(lowResTex);
				}
			}
			ShowTextBox(false, true);
		}

		/// <summary>
		/// For non-vanity cards the text box is still set at once, because updateTextBoxEnabled
		/// forces immediate for them.
		/// </summary>
		protected virtual void OnEnable() {
			updateTextBoxEnabled(false);
			RefreshArt();
		}
		//We retry when the next low resolution texture request is being cooled down.
		//(this way we ensure we don't exceed the cool down period)
		private IEnumerator onRefreshArtQualityLevel(ArtTextureQuality desiredQuality, GUID framing, Material sharedMaterial) {
			while(true) {
				// Time left until 100 ms after the last load from any card. Example: last load
				// 5000, now 5040 gives 60, so wait 0.06 s real time and retry; at 5101 it is -1
				// and the load runs.
				long timeMs				= GlobalSingleton<TextureManager>.Instance.LastTextureLoadTime + 100 - XTime.Milliseconds;
				if(timeMs < 0) {
					// The result is cached even when null; a null texture leaves the material as
					// is but still stamps the load time and ends the loop.
					Texture2D	arttex	= texturesArtQualityLevels[(int)desiredQuality] = CardUtil.LoadTexture(framing, desiredQuality);
					if(arttex != null) {
						// The material captured when the coroutine started replaces the current
						// one; the getter then makes a fresh copy for SetupMeshArt.
						ArtMaterial	= sharedMaterial;
						CardUtil.SetupMeshArt(ArtMaterial, framing, arttex, ArtInverseAspectRatio, info.Data.name);
						refreshTextBoxMaterial();
					}
					// Stamping the shared time makes every other card's pending coroutine wait a
					// further 100 ms.
					GlobalSingleton<TextureManager>.Instance.LastTextureLoadTime = XTime.Milliseconds;
					break;
				}
				yield return new WaitForSecondsRealtime(timeMs / 1000.0f);
			}
		}

		/// <summary>
		/// Default while zooming, zoomed, unzooming or active and enabled; Low otherwise, for
		/// example a disabled card at rest.
		/// </summary>
		protected ArtTextureQuality getDesiredTextureQuality() {
			if (Zoomed || Zooming || Unzooming || isActiveAndEnabled) {
				return ArtTextureQuality.Default;
			}
			return ArtTextureQuality.Low;
		}
		//
		protected virtual void setupArt(CardData carddata) {
			// An inactive card loads nothing; past this guard the card is active and enabled, so
			// the desired quality is Default.
			if (!isActiveAndEnabled) {
				return;
			}
			GUID framing = carddata.art;
			//complete restart?
			if(lastSetFraming != framing) {
				lastSetFraming = framing;
				//clear all cached textures
				for(int q = 0 ; q < texturesArtQualityLevels.Length ; ++q) {
					texturesArtQualityLevels[q] = null;
				}
			}
			ArtTextureQuality desiredQuality = getDesiredTextureQuality();
			Texture2D desiredTexture = texturesArtQualityLevels[(int)desiredQuality];
			// A cached texture for the wanted tier is applied directly, and any pending background
			// load is stopped.
			if(desiredTexture != null) {
				refreshArtMaterial(desiredTexture);
				MonoBehaviourUtil.SafeStopCoroutine(this, ref refreshArtQualityLevelCoroutine);
				return;
			}
			//show the low resolution texture first
			if(texturesArtQualityLevels[(int)ArtTextureQuality.Low] == null) {
				// The low-res texture loads synchronously so the card never shows empty while the
				// higher tier is fetched.
				texturesArtQualityLevels[(int)ArtTextureQuality.Low] = CardUtil.LoadTexture(framing, ArtTextureQuality.Low);
			}
			Texture2D lowResTexture = texturesArtQualityLevels[(int)ArtTextureQuality.Low];
			refreshArtMaterial(lowResTexture);
			//then load the desired quality in the background
			if(desiredQuality != ArtTextureQuality.Low) {
				// The gray and vanity state is captured now, so the background load uses the
				// material chosen when it started.
				Material sharedMaterial = CardUtil.GetMeshArtMaterial(IsGray, CardData.IsVanity);
				MonoBehaviourUtil.SafeStartSingleCoroutine(this, ref refreshArtQualityLevelCoroutine, onRefreshArtQualityLevel(desiredQuality, framing, sharedMaterial));
				return;
			}
			MonoBehaviourUtil.SafeStopCoroutine(this, ref refreshArtQualityLevelCoroutine);
		}

		//Synchronously enqueues and sets up the final texture.
		//Does NOT guarantee anything if the lower resolution texture is not already available.
		public void FlushLoadArtQualityLevel() {
			GUID framing = CardData.art;
			ArtTextureQuality desiredQuality = getDesiredTextureQuality();
			// Loads the wanted tier at once, without the 100 ms spacing used by the coroutine.
			if(texturesArtQualityLevels[(int)desiredQuality] == null) {
				texturesArtQualityLevels[(int)desiredQuality] = CardUtil.LoadTexture(framing, desiredQuality);
			}
			Texture2D desiredTexture = texturesArtQualityLevels[(int)desiredQuality];
			// If the load returns null, the coroutine is left running.
			if(desiredTexture != null) {
				refreshArtMaterial(desiredTexture);
				MonoBehaviourUtil.SafeStopCoroutine(this, ref refreshArtQualityLevelCoroutine);
			}
		}

		public void RefreshArt() {
			// Does nothing for an invalid GUID or missing card data.
			if(Guid.IsValid) {
				CardData data = CardData;
				if(data != null) {
					setupArt(data);
				}
			}
		}
		/// <summary>
		/// Satisfies IRefreshFraming; nothing is done here.
		/// </summary>
		public void RefreshFraming() {}
		/// <summary>
		/// Hook called by setupText before the rule text is built; empty unless a subclass
		/// overrides it.
		/// </summary>
		protected virtual void setupType(CardData carddata) {}

		private void setupText(CardData carddata) {
			// Renames the GameObject to "BaseEditorCard(<name>)".
			name										= ToString();

			//type
			if(nameText != null) {
				MonoBehaviourUtil.SetGameObjectActive(nameText, carddata.type != CardType.Wild);
				nameText.text							= Localization.Get(CardData.name).ToUpper();
				// A zero default marks the scale as not yet captured.
				if(defaultNameTextLocalScale == Vector3.zero) { //won't happen usually, since Vector3.zero as localScale is clearly no valid scale
					defaultNameTextLocalScale			= nameText.transform.localScale;
				}
				// Resetting first keeps repeated calls from shrinking the name again and again.
				nameText.transform.localScale			= defaultNameTextLocalScale;
				//prestige header needs reduction in some cases, because prestigeText is too long
				if (nameText.preferredWidth > 0) {
					if (nameText.preferredWidth > nameText.rectTransform.rect.width) {
						// Example: rect width 2 and preferred width 2.5 give scale 0.8, so only
						// the x scale is multiplied by 0.8 to fit.
						float scale						= nameText.rectTransform.rect.width / nameText.preferredWidth;
						var scalevect					= nameText.transform.localScale;
						scalevect.x						= scalevect.x * scale;
						nameText.transform.localScale	= scalevect;
					}
				}
			}

			setupType(carddata);
			SActivationContext context					= CardData.CreateDummyActivationContext(CardData);

			if(textText != null) {
				MonoBehaviourUtil.SetGameObjectActive(textText, carddata.type != CardType.Wild);
			}
			//
			BaseCard.SetupText(carddata, context,0,0, carddata.Energy, default(SAbilities), textText, flavorText, cardText, getBuildCardTextData());
			refreshTextBoxMaterial();
		}
		public void SetupGalleryButton() {
			// The button shows only when the gallery is allowed and the card is fully zoomed, so
			// it stays hidden while zooming or unzooming.
			MonoBehaviourUtil.SetGameObjectActive(GalleryButton, AllowGallery && IsZoomed);
		}
		public void SetupNewVfx() {
			if(IsNew) {
				// Spawns the effect at most once, as a child at the card's origin, and only when
				// the container provides a prefab.
				if(newVfx == null && container != null && container.NewCardVfx != null) {
					newVfx						= UnityEngine.Object.Instantiate<ParticleSystem>(container.NewCardVfx, transform);
					newVfx.transform.localPosition= Vector3.zero;
					newVfx.gameObject				.SetActive(true);
				}
			}
			else if(newVfx != null) {
				UnityEngine.Object.Destroy(newVfx.gameObject);
			}
		}

		public void SetActive(bool active) {
			MonoBehaviourUtil.SetGameObjectActive(this, active);
		}

		// get rid of the glow around this card
		public void DisableInteractableHighlight() {
			InteractableHighlight.enabled = false;
		}
		// put a glow of the given color around this card
		public void EnableInteractableHighlight(Color highlightColor) {
			InteractableHighlight.enabled = true;
			// Writing through .material tints a per-renderer copy, so only this card's glow
			// changes.
			InteractableHighlight.material.color = highlightColor;
		}

		public void OnPointerDown(PointerEventData eventData) {
			if (container != null) {
				container.OnPointerDown(eventData, this);
			}
		}
		public void OnPointerUp(PointerEventData eventData) {
			if (container != null) {
				container.OnPointerUp(eventData, this);
			}
		}
		public void OnPointerClick(PointerEventData eventData) {
			if (container != null) {
				container.OnPointerClick(eventData, this);
			}
		}
		public void OnPointerEnter(PointerEventData eventData) {
			if (container != null) {
				container.OnPointerEnter(eventData, this);
			}
		}
		public void OnPointerExit(PointerEventData eventData) {
			// The first pointer exit after a card is new removes the effect and clears isNew, so
			// the next Setup will not respawn it.
			if (newVfx != null) {
				UnityEngine.Object.Destroy(newVfx.gameObject);
				newVfx = null;
				info.isNew = false;
			}
			// "container" can be null
			if (container != null) {
				container.OnPointerExit(eventData, this);
			}
		}
		public void OnInitializePotentialDrag(PointerEventData eventData) {
			if (container != null) {
				container.OnInitializePotentialDrag(eventData, this);
			}
		}
		public void OnBeginDrag(PointerEventData eventData) {
			if (container != null) {
				container.OnBeginDrag(eventData, this);
			}
			else {
				// Clearing pointerDrag makes the EventSystem send no further drag events for this
				// press.
				eventData.pointerDrag = null;
			}
		}
		public void OnDrag(PointerEventData eventData) {
			if (container != null) {
				container.OnDrag(eventData, this);
			}
		}
		public void OnEndDrag(PointerEventData eventData) {
			if (container != null) {
				container.OnEndDrag(eventData, this);
			}
		}

		public void Select() {
			// The text box is rechecked because selection in the container is one reason a vanity
			// card shows its text.
			EnableInteractableHighlight(GlobalSingleton<GameDatabase>.Instance.uiData.SelectedHighlightColor);
			updateTextBoxEnabled();
		}
		
		public void Unselect() {
			DisableInteractableHighlight();
			updateTextBoxEnabled();
		}
		
		public void Select(bool value) {
			if (value) {
				Select();
			}
			else {
				Unselect();
			}
		}

		/// <summary>
		/// Completion callback for Zoom's animation. The callback is cleared before it runs, so one
		/// that sets a new OnZoom is not wiped.
		/// </summary>
		private void goZoom() {
			SetState(State.Zoomed);
			SetupGalleryButton();
			ShowTooltipCollection(true, true);
			if (OnZoom != null) {
				Action<bool> onZoom = OnZoom;
				OnZoom = null;
				onZoom(true);
			}
		}

		protected void enableCollider(bool value) {
			transform.GetComponent<Collider>().enabled = value;
		}
		protected bool isColliderEnabled {
			get {
				Collider collider = transform.GetComponent<Collider>();
				return collider != null && collider.enabled;
			}
		}

		public bool IsPointerInside() {
			// True when this frame's raycast results include the collider's GameObject.
			return FramePointerData.Current.GetRaycastResults().ContainsGameObject(Collider.gameObject);
		}
		
		public virtual bool CanBeZoomed() {
			// Refused while another card zoom modal is active.
			return !ModalStates.Instance.IsActive(ModalState.CardZoom);
		}
		public virtual bool CanBeUnzoomed() {
			// Refused unless fully zoomed and while the gallery modal is active.
			return Zoomed && !ModalStates.Instance.IsActive(ModalState.Gallery);
		}

		public void Zoom(Transform zoomTarget, CardInfoPanel cardInfoPanel, float zoomTime, Action<bool> onZoom = null) {
			Zoom(zoomTarget.position, zoomTarget.rotation, zoomTarget.lossyScale, cardInfoPanel, zoomTime, onZoom);
		}

		public void Zoom(Vector3 position, Quaternion rotation, Vector3 scale, CardInfoPanel cardInfoPanel, float zoomTime, Action<bool> onZoom = null) {
			ShowTooltipCollection(false);

			if (cardInfoPanel != null) {
				// The info panel may shift the target position before the animation starts.
				cardInfoPanel.RepositionCardZoom(ref position, rotation, scale);
			}

			// Converts the world target scale to a local scale: a parent at 2 and a target of 1
			// give 0.5. Each axis becomes 0 when the parent's z scale is about zero.
			Vector3 parentScale = transform.parent != null ? transform.parent.lossyScale : Vector3.one;
			Vector3 relativeScale = new Vector3(
				Mathf.Approximately(0f, parentScale.z) ? 0f : scale.x / parentScale.x, 
				Mathf.Approximately(0f, parentScale.z) ? 0f : scale.y / parentScale.y,
				Mathf.Approximately(0f, parentScale.z) ? 0f : scale.z / parentScale.z);

			EnableInteractableHighlight(GlobalSingleton<GameDatabase>.Instance.uiData.SelectedHighlightColor);
			SetState(State.Zooming);
			// State is already Zooming, so RefreshArt asks for Default-quality art.
			RefreshArt();
			OnZoom = onZoom;
			// goZoom runs when the animation ends; the layer change draws the card above the
			// overlay meanwhile.
			AnimPath.Animate(gameObject, position, rotation, relativeScale, zoomTime, goZoom, AnimPath.PathFlags.Default);
			CcgUtil.SetLayerRecursively(gameObject, Layers.AboveOverlay);
			GlobalSingleton<AudioData>.Instance.GameplayCardZoom?.Play2D();
		}

		/// <summary>
		/// Completion callback for Unzoom's animation. It restores the default layer, hides the
		/// gallery button, notifies the container, then fires OnZoom(false).
		/// </summary>
		protected void goIdle() {
			SetState(State.Idle);
			RefreshArt();
			CcgUtil.SetLayerRecursively(gameObject, Layers.Default);
			GalleryButton.gameObject.SetActive(false);
			if (container != null) {
				container.OnUnzoomed(this);
			}
			if (OnZoom != null) {
				Action<bool> onZoom = OnZoom;
				OnZoom = null;
				onZoom(false);
			}
		}

		public void Unzoom(Vector3 pos, Quaternion rot, Vector3 sca, float zoomTime, Action<bool> onZoom = null) {
			Vector3 parentScale = transform.parent != null ? transform.parent.lossyScale : Vector3.one;
			// Example: target scale 1 under a parent at 0.5 gives a local scale of 2.
			Vector3 relativeScale = new Vector3(sca.x / parentScale.x, sca.y / parentScale.y, sca.z / parentScale.z);

			SetState(State.Unzooming);
			// State is now Unzooming, so this hides the gallery button.
			SetupGalleryButton();
			OnZoom = onZoom;
			AnimPath.Animate(gameObject, pos, rot, relativeScale, zoomTime, goIdle, AnimPath.PathFlags.Default);
			ShowTooltipCollection(false);
			GlobalSingleton<AudioData>.Instance.GameplayCardUnzoom?.Play2D();
		}

		public bool IsTooltipVisible {
			get {
				return CardTooltipCollection.IsTooltipVisible(gameObject);
			}
		}

		public void ShowTooltipCollection(bool value, bool fullZoom = false) {
			if (value) {
				if (fullZoom) {
					// A full zoom clears any stored tooltip position, so null is passed to
					// CardTooltipCollection.Show.
					TooltipPosition		= null;
				}
				CardTooltipCollection.Show(gameObject, CardData, default(SAbilities), CardData.Energy,true, fullZoom, TooltipPosition);
			}
			else {
				CardTooltipCollection.Hide(gameObject);
			}
			// Tooltip visibility is one reason a vanity card shows its text box, so the box is
			// rechecked.
			updateTextBoxEnabled();
		}
		#endregion

		private void refreshArtMaterial(Texture2D arttex) {
			// Skipped entirely until the GameDatabase singleton exists.
			if(!GlobalSingleton<GameDatabase>.IsInstantiated) {
				return;
			}
			Material artmat			= CardUtil.GetMeshArtMaterial(IsGray, CardData.IsVanity);
			ArtMaterial				= artmat;
			if(ArtMaterial != null) {
				// The getter here returns a fresh copy of the material just assigned, which is
				// then textured.
				CardUtil.SetupMeshArt(ArtMaterial, CardData.art, arttex, ArtInverseAspectRatio, info.Data.name);
				refreshTextBoxMaterial();
			}
		}

		/// <summary>
		/// Moves alpha toward the target by deltaTime / delay each frame. Example: delay 0.25 and a
		/// 0.05 s frame step 0.2, so 0 to 1 takes five frames. Clamp01 lands exactly on 0 or 1,
		/// which ends the loop.
		/// </summary>
		private IEnumerator updateTextBoxFade() {
			float			targetAlpha	= showingTextBox ? 1 : 0;
			float			alpha		= lastTextBoxAlpha;
			do {
				alpha				= Mathf.Clamp01(alpha + Time.deltaTime / GameDatabase.UiDataCardTextBoxDelay * (showingTextBox ? 1 : -1));
				setTextBoxAlpha(alpha);
				yield return null;
			} while(alpha != targetAlpha);
			setTextBoxAlpha(targetAlpha);
		}

		private void setTextBoxAlpha(float alpha) {
			// The art material takes the alpha only for vanity cards; others pass null.
			BaseCard.SetTextBoxAlpha(CardData != null && CardData.IsVanity ? ArtMaterial : null, cardText, alpha);
			lastTextBoxAlpha	= alpha;
		}

		public void ShowTextBox(bool show, bool immediate = false) {
			// An immediate request, or zero delay, stops any fade and jumps straight to 0 or 1.
			if(immediate || GameDatabase.UiDataCardTextBoxDelay == 0) {
				MonoBehaviourUtil.SafeStopCoroutine(this, ref textBoxFader);
				setTextBoxAlpha(show ? 1 : 0);
				showingTextBox		= show;
			}
			else {
				// A fade starts only when the card is active and the target changes; otherwise an
				// inactive card keeps its old state.
				if(isActiveAndEnabled && showingTextBox != show) {
					showingTextBox	= show;
					setTextBoxAlpha(lastTextBoxAlpha);
					MonoBehaviourUtil.SafeStartSingleCoroutine(this, ref textBoxFader, updateTextBoxFade());
				}
			}
		}

		/// <summary>
		/// Vanity cards show the box for the always-show setting, selection, a visible tooltip or
		/// zoom, and may fade. Wild and Event cards hide it at once. All others, including cards
		/// with no data, show it at once.
		/// </summary>
		private void updateTextBoxEnabled(bool immediate = false) {
			if(CardData != null && CardData.IsVanity) {
				bool vanityTextVisible			= GlobalSingleton<ClientController>.IsInstantiated && GlobalSingleton<ClientController>.Instance.AlwaysShowPrestigeText;
				bool cardselected				= container != null && container.SelectedCard == this;
				bool			anyText				= vanityTextVisible || cardselected || IsTooltipVisible || IsZoomed;
				ShowTextBox(anyText, immediate);
			} else if(CardData != null && (CardData.type == CardType.Wild || CardData.type == CardType.Event)) {
				ShowTextBox(false, true);
			} else {
				ShowTextBox(true, true);
			}
		}

		private void refreshTextBoxMaterial() {
			// A hidden box is forced to 0; a shown one keeps its last alpha, so a fade already in
			// progress is not reset.
			setTextBoxAlpha(showingTextBox ? lastTextBoxAlpha : 0);
		}

		#region Lock Functionality
		// lock down this card so that the player cannot pick it up
		public void ShowLockPlate(bool value = true) {
			// Only toggles the lock sprite; the collider, and so interactability, is unchanged.
			lockSprite.gameObject.SetActive(value);
		}
		#endregion

		#region Interactable Functionality
		public bool Interactable {
			get {
				// Interactability is just whether the card's collider is enabled.
				return isColliderEnabled;
			}
		}
		public void SetInteractable(bool value) {
			 if (value) {
				enableCollider(true);
			}
			else {
				// Unselects before disabling so a non-interactable card keeps no selection glow.
				Unselect();
				enableCollider(false);
			}
		}
		#endregion

		#region Gallery
		public void OnGalleryButtonClicked() {
			// Opens the gallery for this card unless it is already active.
			if (!SceneSingleton<GalleryController>.Instance.IsActive) {
				SceneSingleton<GalleryController>.Instance.Enable(this);
			}
		}
		#endregion

		#region CCardController Interface
		public void SetLayer(int layer) {
			// The layer setter lambda always returns true.
			CcgUtil.SetLayerRecursively(gameObject, layer, (go, newLayer) => { go.layer = newLayer; return true; });
		}
		public void Focus() {
			ShowTooltipCollection(true);
		}
		public void Unfocus() {
			ShowTooltipCollection(false);
		}
		public BaseEditorCard Clone() {
			// The clone is parented under this card and keeps its world position; RefreshArt makes
			// it load art for itself.
			BaseEditorCard newCard		= UnityEngine.Object.Instantiate(gameObject, transform, true).GetComponent<BaseEditorCard>();
			if(XDebug.Verify(newCard != null)) {
				newCard.RefreshArt();
			}
			return newCard;
		}
		#endregion
	
		public	override string ToString() {
			return $"BaseEditorCard({Name})";
		}


		/// <summary>
		/// This class itself sets only Idle, Zooming, Zoomed and Unzooming; other states come
		/// through the public SetState.
		/// </summary>
		public enum State {
			// Idle implies in collection or returned to collection view state, non-zoomed
			Idle,
			// Transitioning into the large view
			Zooming,
			// Large view
			Zoomed,
			// Becoming flat again
			Unzooming,
			// Held by the cursor!
			Dragging,
			// becoming visible (faded in)
			Appear,
			// fading out
			Disappear
		}
	}
}
