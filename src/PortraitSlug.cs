/*
 * Displays one selectable portrait in a portrait picker, with art, a lock overlay, border colours
 * and animator triggers that follow its state. Init sets the lock status and art and builds a
 * private material copy. Setting State, Selected or Invalid refreshes the visuals every time, as
 * does OnEnable. The slug owns the material copy and destroys it when replacing it and in
 * OnDestroy.
 */
using BrisaTec;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
	public class PortraitSlug : MonoBehaviour, IPointerClickHandler, IEventSystemHandler, ISlug
	{
		/// <summary>
		/// Trigger ids are hashed once and shared by all slugs.
		/// </summary>
		private static readonly int AnimatorTriggerSelected = Animator.StringToHash("Selected");

		private static readonly int AnimatorTriggerInvalid = Animator.StringToHash("Invalid");

		private static readonly int AnimatorTriggerHighlighted = Animator.StringToHash("Highlighted");

		private static readonly int AnimatorTriggerNormal = Animator.StringToHash("Normal");

		private static readonly int AnimatorTriggerDisabled = Animator.StringToHash("Disabled");

		public Animator animator;

		public SliceMaskedImage ArtImage;

		public Graphic Border;

		public Graphic BorderGlow;

		public Graphic BorderGlowInner;

		public Material ArtMaterial;

		public Material InvalidArtMaterial;

		public GameObject Lock;

		public bool IsLocked;

		public Color BorderColorSelected = new Color(0f, 0f, 0f, 0f);

		public Color BorderColorHighlight = new Color(0f, 0f, 0f, 0f);

		public Color BorderColorNormal = new Color(0f, 0f, 0f, 0f);

		public Color BorderColorInvalid = new Color(0f, 0f, 0f, 0f);

		public Color BorderColorLocked = new Color(0f, 0f, 0f, 0f);

		private static int sliceMaskedImage_BackTexID = Shader.PropertyToID("_BackTex");

		private GUID portraitArt;

		/// <summary>
		/// A per-slug copy of ArtMaterial or InvalidArtMaterial, so that setting its texture leaves
		/// the shared asset unchanged.
		/// </summary>
		private Material ArtMaterialInstance;

		private SlugState _State = SlugState.Normal;

		private bool _Selected;

		private bool _Invalid;

		public GameObject GameObject => base.gameObject;

		public Transform Transform => base.transform;

		public GUID Art => portraitArt;

		public PlayerPortraitData Data => WorldDatabase.Instance.GetPlayerPortrait(portraitArt);

		private void OnDestroy()
		{
			MonoBehaviourUtil.SafeDestroyObject(ref ArtMaterialInstance);
		}

		/// <summary>
		/// Locked slugs start in the Disabled state with InvalidArtMaterial; unlocked ones start in
		/// Normal with ArtMaterial.
		/// </summary>
		public void Init(PortraitSelectionUi container, GUID art, bool unlocked)
		{
			IsLocked = !unlocked;
			State = ((!unlocked) ? SlugState.Disabled : SlugState.Normal);
			portraitArt = art;
			if (XDebug.Verify(ArtImage != null, default(ParamGuard), "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\GameUi\\PortraitSlug.cs", 67))
			{
				Texture2D texture = CardUtil.LoadTexture(portraitArt, ArtTextureQuality.Default);
				// Destroys any earlier copy before creating a new one, so repeated Init calls do
				// not pile up materials.
				MonoBehaviourUtil.SafeDestroyObject(ref ArtMaterialInstance);
				ArtMaterialInstance = UnityEngine.Object.Instantiate(IsLocked ? InvalidArtMaterial : ArtMaterial);
				// A valid GUID gets the art database's offset and scale for its texture;
				// GUID.Invalid only sets the texture, with default placement.
				if (portraitArt != GUID.Invalid)
				{
					ArtDatabase.Instance.SetMaterialTextureOffsetScale(sliceMaskedImage_BackTexID, ArtMaterialInstance, texture, portraitArt, 1f);
				}
				else
				{
					ArtMaterialInstance.SetTexture(sliceMaskedImage_BackTexID, texture);
				}
				((Graphic)ArtImage).material = ArtMaterialInstance;
			}
			if (XDebug.Verify(Lock != null, default(ParamGuard), "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\GameUi\\PortraitSlug.cs", 85))
			{
				Lock.SetActive(IsLocked);
			}
		}

		/// <summary>
		/// Highlighted comes from State alone and has no separate flag.
		/// </summary>
		private bool Highlighted => _State == SlugState.Highlighted;

		public SlugState State
		{
			get
			{
				return _State;
			}
			set
			{
				_State = value;
				onUpdateState();
			}
		}

		public bool Selected
		{
			get
			{
				return _Selected;
			}
			set
			{
				_Selected = value;
				onUpdateState();
			}
		}

		public bool Invalid
		{
			get
			{
				return _Invalid;
			}
			set
			{
				_Invalid = value;
				onUpdateState();
			}
		}

		/// <summary>
		/// Resets all five triggers first, so only the one chosen below stays pending. Precedence
		/// is Selected, then Highlighted, then Invalid, then State Disabled or Normal; for example,
		/// a selected invalid slug plays Selected. Nothing happens while the animator is missing or
		/// inactive, and OnEnable re-runs this.
		/// </summary>
		private void updateAnimationState()
		{
			if (!((UnityEngine.Object)animator == (UnityEngine.Object)null) && ((Behaviour)animator).isActiveAndEnabled)
			{
				animator.ResetTrigger(AnimatorTriggerSelected);
				animator.ResetTrigger(AnimatorTriggerInvalid);
				animator.ResetTrigger(AnimatorTriggerDisabled);
				animator.ResetTrigger(AnimatorTriggerNormal);
				animator.ResetTrigger(AnimatorTriggerHighlighted);
				if (Selected)
				{
					animator.SetTrigger(AnimatorTriggerSelected);
				}
				else if (Highlighted)
				{
					animator.SetTrigger(AnimatorTriggerHighlighted);
				}
				else if (Invalid)
				{
					animator.SetTrigger(AnimatorTriggerInvalid);
				}
				else
				{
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

		protected virtual void onUpdateState()
		{
			updateAnimationState();
			// Border colour precedence differs from the animator: Invalid, then Locked, then
			// Selected, Highlighted, Normal. For example, a selected invalid slug plays the
			// Selected animation but takes the invalid border colour. Each graphic keeps its own
			// alpha; only RGB changes.
			Color color = (Invalid ? BorderColorInvalid : (IsLocked ? BorderColorLocked : (Selected ? BorderColorSelected : (Highlighted ? BorderColorHighlight : BorderColorNormal))));
			if (XDebug.Verify(Border != null, default(ParamGuard), "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\GameUi\\PortraitSlug.cs", 192))
			{
				Border.color = new Color(color.r, color.g, color.b, Border.color.a);
			}
			if (XDebug.Verify(BorderGlow != null, default(ParamGuard), "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\GameUi\\PortraitSlug.cs", 196))
			{
				BorderGlow.color = new Color(color.r, color.g, color.b, BorderGlow.color.a);
			}
			if (XDebug.Verify(BorderGlowInner != null, default(ParamGuard), "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\GameUi\\PortraitSlug.cs", 200))
			{
				BorderGlowInner.color = new Color(color.r, color.g, color.b, BorderGlowInner.color.a);
			}
		}

		private void OnEnable()
		{
			onUpdateState();
		}

		public void OnPointerClick(PointerEventData eventData)
		{
		}
	}
}
