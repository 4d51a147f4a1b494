/*
 * Shows one puzzle entry in a scrolling list. Init binds the entry to its panel and data, loads
 * the art, picks the status icon and sets the animation state from the lock flag. State is pushed
 * to the Animator as an integer. OnEnable replays that state because updates made while the object
 * is inactive are skipped. Pointer enter and exit are passed on to the owning panel.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using EventSystems = UnityEngine.EventSystems;
using BrisaTec.Util;

namespace BrisaTec.Ccg {

public class PuzzleSlug : XScrollListItem {
    public Image Status;
    public Text TitleText;
	public RawImage ArtImage;
    public Animator Animator;

    public PuzzlePanel Panel { get; private set; }
    public bool IsComplete { get; set; }
    public bool IsLocked { get; set; }
    public PuzzleData Data { get; private set; }
    /// <summary>
    /// Guid, Art and Title read Data, so they are usable only after Init. Title looks up its
    /// localized string on every read.
    /// </summary>
    public BrisaTec.GUID Guid { get { return Data.guid; } }
    public BrisaTec.GUID Art { get { return Data.art; } }
    public string Title { get { return Localization.Get(Data.name); } }

    /// <summary>
    /// The parameter name is hashed once for all slugs, so SetInteger does not hash it on every
    /// state change.
    /// </summary>
    private static int AnimatorParamState = Animator.StringToHash("State");
    private SlugState _State = SlugState.Normal;

    public void Init(PuzzlePanel panel, PuzzleData data, bool unlocked, bool complete)
    {
        Panel = panel;
        Data = data;
        IsLocked = !unlocked;
        IsComplete = complete;

        // Locked entries get the panel's InvalidArtMaterial, and unlocked ones its ArtMaterial.
        var invalidArtMat = IsLocked ? panel.InvalidArtMaterial : panel.ArtMaterial;

        // The slug takes its parent's layer, so Init expects it to be parented already.
        CcgUtil.SetLayerRecursively(
            this.gameObject, this.transform.parent.gameObject.layer);
        
        var texture = CardUtil.LoadTexture(Art, ArtTextureQuality.Default);

		if (XDebug.Verify(this.ArtImage != null, default(ParamGuard))) {
			this.ArtImage.texture = texture;
	        this.ArtImage.uvRect = ArtDatabase.Instance.GetUVRect(this.Art, texture);
	        this.ArtImage.color = Color.white;
            // A null material leaves the image's current material in place.
            if (invalidArtMat != null) this.ArtImage.material = invalidArtMat;
		}

        if (XDebug.Verify(this.TitleText != null, default(ParamGuard))) {
            this.TitleText.text = this.Title;
        }

        if (XDebug.Verify(this.Status != null, default(ParamGuard))) {
            // The lock takes precedence, so a locked entry shows the lock even if it is complete.
            // An unlocked, incomplete entry hides the icon.
            if (IsLocked) {
                this.Status.gameObject.SetActive(true);
                this.Status.sprite = Panel.LockImage;
            }
            else if (IsComplete) {
                this.Status.gameObject.SetActive(true);
                this.Status.sprite = Panel.CheckImage;
            }
            else {
                this.Status.gameObject.SetActive(false);
            }
        }

        // Locked entries start in the Disabled state and unlocked ones in Normal.
        this.State = unlocked ? SlugState.Normal : SlugState.Disabled;
    }

    public SlugState State {
        get => _State;
        set {
            _State = value;
            onUpdateState();
        }
    }

    protected virtual void onUpdateState()
    {
        // The update is skipped while the object is inactive. OnEnable calls this again so the
        // Animator catches up.
        if (Animator != null && this.gameObject.activeSelf) {
            Animator.SetInteger(AnimatorParamState, (int)State);
        }
    }

    protected override void OnEnable()
    {
        onUpdateState();
    }

    public override void OnPointerEnter(EventSystems.PointerEventData eventData)
    {
        if (!XDebug.Verify(this.Panel != null, default(ParamGuard))) return;
        this.Panel.OnPointerEnter(this);
    }
    
    public override void OnPointerExit(EventSystems.PointerEventData eventData)
    {
        if (!XDebug.Verify(this.Panel != null, default(ParamGuard))) return;
        this.Panel.OnPointerExit(this);
    }
}

}
