/*
 * A menu button wrapper that finds named graphics under its proxy instance's "Anchor" (or
 * "Anchor/Mask") and keeps their look in step with its state. Art is drawn from a texture, or from
 * an art GUID that overrides the texture, through per-graphic material clones. The clones are
 * rebuilt on every change and destroyed when the button is destroyed. The force-selected, cue and
 * locked flags are stored and written to the instance's animator while it is active. Nothing is
 * applied to graphics until Start has run; after RefreshProxyInstance, the graphics are looked up
 * again and the art reapplied.
 */
using UnityEngine;
using UnityEngine.UI;
using BrisaTec;
using BrisaTec.Util;
using BrisaTec.Ccg;

namespace BrisaTec.Ccg {
public class MainMenuProxyButton : ProxyButton {

	[SerializeField]
	public Color InactiveGlowColor = Color.white;
	[SerializeField]
	public Color ActiveGlowColor = Color.white;

	[SerializeField]
	public Color InactiveBorderColor = Color.white;
	[SerializeField]
	public Color ActiveBorderColor = Color.white;

	[SerializeField]
	public Material ArtMaterial;

	[SerializeField]
	public Texture2D ArtTexture;

	[SerializeField]
	public Texture2D HighlightArtTexture;

	/// <summary>
	/// The first material seen on each graphic is cached, so every rebuild clones from that
	/// material and not from an earlier clone.
	/// </summary>
	private Material ArtMaterialOriginal;
	private Material DisabledArtMaterialOriginal;
	private Material HighlightArtMaterialOriginal;

	/// <summary>
	/// Clones owned by this button; each is destroyed before it is replaced and again in OnDestroy.
	/// </summary>
	private Material ArtMaterialInstance;
	private Material DisabledArtMaterialInstance;
	private Material HighlightArtMaterialInstance;

	/// <summary>
	/// Searches Anchor first, then Anchor/Mask. It returns null when the anchor or the child is
	/// missing, and XDebug.Verify flags the miss.
	/// </summary>
	public T FindAnchorChild<T>(string childName) where T : MonoBehaviour {
		Transform anchor = Instance.transform.Find("Anchor");
		if (!XDebug.Verify(anchor != null)) {
			return default(T);
		}

		Transform child = anchor.Find(childName);
		if (child == null) {
			anchor = anchor.Find("Mask");
			if (anchor != null) {
				child = anchor.Find(childName);
			}
		}

		if (XDebug.Verify(child != null)) {
			return child.GetComponent<T>();
		}

		return default(T);
	}

	private void setup() {
		if (!IsInstantiated) {
			return;
		}

		if (!XDebug.Verify(Instance.transform.Find("Anchor") != null)) {
			return;
		}

		// Art, ArtDisabled and the three border graphics are checked with Verify in updateArt,
		// while ArtHighlight may be absent without complaint.
		ArtDisabled     = FindAnchorChild<Graphic>("ArtDisabled");
		Art             = FindAnchorChild<Graphic>("Art");
		ArtHighlight    = FindAnchorChild<Graphic>("ArtHighlight");
		BorderGlow      = FindAnchorChild<Graphic>("BorderGlow");
		BorderGlowHover = FindAnchorChild<Graphic>("BorderGlowHover");
		Border          = FindAnchorChild<Graphic>("Border");
	}

	private void Start() {
		// Until this flag is set, updateArt returns early, so setters called before Start only
		// store values and this call applies them all.
		initialized = true;
		setup();
		updateArt();
	}

	protected override void OnEnable() {
		base.OnEnable();
		if (Instance != null) {
			// The setters skip the animator while the instance is inactive or disabled, so the
			// stored flags are written here once it is enabled.
			Instance.animator.SetBool(AnimatorBoolActive,       forceSelected);
			Instance.animator.SetBool(AnimatorBoolEnableCue,    enableCue);
			Instance.animator.SetBool(AnimatorBoolLocked,       locked);
		}
	}

	/// <summary>
	/// Only the clones are destroyed; the cached originals belong to the graphics.
	/// </summary>
	private void OnDestroy() {
		MonoBehaviourUtil.SafeDestroyObject(ref ArtMaterialInstance);
		MonoBehaviourUtil.SafeDestroyObject(ref DisabledArtMaterialInstance);
		MonoBehaviourUtil.SafeDestroyObject(ref HighlightArtMaterialInstance);
	}

	public override void RefreshProxyInstance() {
		base.RefreshProxyInstance();
		setup();
		updateArt();
	}

	//----------------------------------------------------------------------------------------------
	public bool IsForceSelected { get { return forceSelected; } }
	public void SetButtonForceSelected(bool value) {
		if (IsInstantiated && Instance.isActiveAndEnabled) {
			Instance.animator.SetBool(AnimatorBoolActive, value);
		}
		// The flag is stored even when the animator is skipped, and updateArt recolors the glow
		// and border to match.
		forceSelected = value;
		updateArt();
	}

	public void SetCueEnabled(bool value) {
		if (IsInstantiated && Instance.isActiveAndEnabled) {
			Instance.animator.SetBool(AnimatorBoolEnableCue, value);
		}
		enableCue = value;
	}

	public void SetLocked(bool value) {
		if (IsInstantiated && Instance.isActiveAndEnabled) {
			Instance.animator.SetBool(AnimatorBoolLocked, value);
		}
		locked = value;
	}

	//----------------------------------------------------------------------------------------------
	public void SetArtTexture(Texture2D artTexture) {
		ArtTexture = artTexture;
		updateArt();
	}
	public void SetHighlightArtTexture(Texture2D highlightTexture) {
		HighlightArtTexture = highlightTexture;
		updateArt();
	}
	/// <summary>
	/// A valid GUID makes updateArt load the texture through CardUtil.LoadTexture, ignoring
	/// ArtTexture, and fit it with the given aspect ratio.
	/// </summary>
	public void SetArtTexture(GUID artGuid, float aspectRatio) {
		ArtGuid = artGuid;
		ArtAspectRatio = aspectRatio;
		updateArt();
	}
	public void SetHighlightArtTexture(GUID artGuid, float aspectRatio) {
		HighlightArtGuid = artGuid;
		HighlightArtAspectRatio = aspectRatio;
		updateArt();
	}

	public void UpdateItem(string label, Texture2D artTexture, Texture2D highlightTexture, string tooltip2 = "", Color tooltip2Color = default (Color), int tooltipFontSize = 14) {
		if (string.IsNullOrEmpty(tooltip2))
		{
			Text = Localization.Get(label);
		}
		else
		{
			// Localized label L, tooltip T, size 18 and red give
			// "L\n<size=18><color=#FF0000>T</color></size>". ToHtmlStringRGB drops alpha, so the
			// tooltip color is always opaque.
			Text = string.Format("{0}\n<size={1}><color=#{2}>{3}</color></size>", Localization.Get(label), tooltipFontSize, ColorUtility.ToHtmlStringRGB(tooltip2Color), tooltip2);
		}
		// Null textures leave the current art unchanged rather than clearing it.
		if (artTexture != null) {
			SetArtTexture(artTexture);
		}
		if (highlightTexture != null) {
			SetHighlightArtTexture(highlightTexture);
		}
	}

	//----------------------------------------------------------------------------------------------
	public void SetArtMaterial(Material artMaterial, GUID artGuid, float aspectRatio) {
		ArtMaterial = artMaterial;
		ArtGuid = artGuid;
		ArtAspectRatio = aspectRatio;
		updateArt();
	}

	private static int sliceMaskedImage_BackTexID = Shader.PropertyToID("_BackTex");

	/// <summary>
	/// Applies the texture only to SliceMaskedImage, through its _BackTex property, or to RawImage,
	/// through the main texture and rawImage.texture. Other graphic types are left untouched. Each
	/// call discards the previous clone and clones the override material, or the cached original
	/// when there is no override.
	/// </summary>
	private static void updateArt(Graphic graphic, Material materialOverride, ref Material materialOriginal, ref Material materialInstance, Texture2D texture, GUID guid, float aspectRatio) {
		if (graphic is SliceMaskedImage) {
			SliceMaskedImage sliceMaskedImage = graphic as SliceMaskedImage;
			if (materialOriginal == null) {
				materialOriginal = sliceMaskedImage.material;
			}
			MonoBehaviourUtil.SafeDestroyObject(ref materialInstance);
			materialInstance = Instantiate(materialOverride != null ? materialOverride : materialOriginal);
			// With a GUID, ArtDatabase sets the texture together with an offset and scale derived
			// from the aspect ratio. Without one, only the texture is set.
			if (guid != GUID.Invalid) {
				ArtDatabase.Instance.SetMaterialTextureOffsetScale(sliceMaskedImage_BackTexID, materialInstance, texture, guid, aspectRatio);
			} else {
				materialInstance.SetTexture(sliceMaskedImage_BackTexID, texture);
			}
			sliceMaskedImage.material = materialInstance;
		} else if (graphic is RawImage) {
			RawImage rawImage = graphic as RawImage;
			if (materialOriginal == null) {
				materialOriginal = rawImage.material;
			}
			MonoBehaviourUtil.SafeDestroyObject(ref materialInstance);
			materialInstance = Instantiate(materialOverride != null ? materialOverride : materialOriginal);
			if (guid != GUID.Invalid) {
				ArtDatabase.Instance.SetMaterialOffsetScale(materialInstance, texture, guid, aspectRatio);
			}
			// The main texture is set in both cases, after any offset or scale from ArtDatabase.
			materialInstance.mainTexture = texture;
			rawImage.texture = texture;
			rawImage.material = materialInstance;
		}
	}

	private void updateArt() {
		if (!IsInstantiated || !initialized) {
			return;
		}
		if (XDebug.Verify(Art != null)) {
			Texture2D texture = ArtTexture;
			if (ArtGuid != GUID.Invalid) {
				texture = CardUtil.LoadTexture(ArtGuid);
			}
			// The disabled art uses the same texture and material override but keeps its own
			// original/clone pair.
			updateArt(Art, ArtMaterial, ref ArtMaterialOriginal, ref ArtMaterialInstance, texture, ArtGuid, ArtAspectRatio);
			if (XDebug.Verify(ArtDisabled != null)) {
				updateArt(ArtDisabled, ArtMaterial, ref DisabledArtMaterialOriginal, ref DisabledArtMaterialInstance, texture, ArtGuid, ArtAspectRatio);
			}
		}
		if (ArtHighlight != null) {
			Texture2D texture = HighlightArtTexture;
			if (HighlightArtGuid != GUID.Invalid) {
				texture = CardUtil.LoadTexture(HighlightArtGuid);
			}
			// The highlight also uses ArtMaterial as its override, with its own texture, GUID and
			// aspect ratio.
			updateArt(ArtHighlight, ArtMaterial, ref HighlightArtMaterialOriginal, ref HighlightArtMaterialInstance, texture, HighlightArtGuid, HighlightArtAspectRatio);
		}
		if (XDebug.Verify(BorderGlow != null)) {
			// Both glow graphics use the glow colors, and the border uses its own pair. All three
			// follow forceSelected.
			BorderGlow.color = forceSelected ? ActiveGlowColor : InactiveGlowColor;
		}
		if (XDebug.Verify(BorderGlowHover != null)) {
			BorderGlowHover.color = forceSelected ? ActiveGlowColor : InactiveGlowColor;
		}
		if (XDebug.Verify(Border != null)) {
			Border.color = forceSelected ? ActiveBorderColor : InactiveBorderColor;
		}
	}

	//----------------------------------------------------------------------------------------------
	private static readonly int AnimatorBoolActive = Animator.StringToHash("Active");
	/// <summary>
	/// Hashes are computed once and shared by every button.
	/// </summary>
	private static readonly int AnimatorBoolEnableCue = Animator.StringToHash("EnableCue");
	private static readonly int AnimatorBoolLocked = Animator.StringToHash("Locked");

	//----------------------------------------------------------------------------------------------
	private GUID ArtGuid = GUID.Invalid; // if set, overrides ArtTexture
	private float ArtAspectRatio = 1.0f;
	private GUID HighlightArtGuid = GUID.Invalid; // if set, override HighlightArtTexture
	private float HighlightArtAspectRatio = 1.0f;

	private Graphic ArtDisabled;
	private Graphic Art;
	private Graphic ArtHighlight;
	private Graphic BorderGlow;
	private Graphic BorderGlowHover;
	private Graphic Border;

	private bool initialized = false;
	private bool forceSelected = false;
	private bool locked = false;
	private bool enableCue = false;
}
}
