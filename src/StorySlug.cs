/*
 * Each instance is a story-panel tile for one mission. Init stores the mission data and its
 * completion flags, loads the framing art into ArtImage, shows the check mark for completed
 * missions and marks the tile Invalid unless it is available. Setting State, Selected or Invalid
 * reruns onUpdateState, which picks one look by priority (Invalid, then Selected, then
 * Highlighted, then State) and applies it to the animator triggers, the border colors and the art
 * material. OnEnable applies the look again, because animator triggers are skipped while the
 * animator is inactive.
 */
namespace BrisaTec.Ccg
{
	using BrisaTec.Util;
	using UnityEngine;
	using UnityEngine.UI;
	using UnityEngine.EventSystems;

	public class StorySlug : MonoBehaviour, ISlug
	{
		/// <summary>
		/// Optional; with no animator, or an inactive one, only the colors and material change.
		/// </summary>
		public Animator animator;

		public XRawImage ArtImage;
		public Image Check;
		public Graphic Border;
		public Graphic BorderGlow;
		public Graphic BorderGlowInner;
		public Material SelectedMaterial;
		public Material AvailableMaterial;
		public Material UnavailableMaterial;

		// ISlug
		public GameObject GameObject { get { return gameObject; } }
		public Transform Transform { get { return transform; } }
		/// <summary>
		/// Highlighted comes only from _State; there is no separate field for it.
		/// </summary>
		private bool Highlighted { get { return _State == SlugState.Highlighted; } }
		public SlugState State
		{
			// Each assignment reruns onUpdateState, even when the value is unchanged.
			set
			{
				_State = value;
				onUpdateState();
			}
			get { return _State; }
		}
		public bool Selected
		{
			set
			{
				_Selected = value;
				onUpdateState();
			}
			get { return _Selected; }
		}
		public bool Invalid
		{
			set
			{
				_Invalid = value;
				onUpdateState();
			}
			get { return _Invalid; }
		}

		// This method sets the animation state. 
		private void updateAnimationState()
		{
			if (animator != null && animator.isActiveAndEnabled)
			{
				// Reset all triggers. This is necessary because a trigger started from one state will
				// stay up until that state is entered, even if we end up jumping to some other state.
				animator.ResetTrigger(AnimatorTriggerSelected);
				animator.ResetTrigger(AnimatorTriggerInvalid);
				animator.ResetTrigger(AnimatorTriggerDisabled);
				animator.ResetTrigger(AnimatorTriggerNormal);
				animator.ResetTrigger(AnimatorTriggerHighlighted);

				// Update the animator state.
				if (Invalid)
				{
					animator.SetTrigger(AnimatorTriggerInvalid);
				}
				else if (Selected)
				{
					animator.SetTrigger(AnimatorTriggerSelected);
				}
				else if (Highlighted)
				{
					animator.SetTrigger(AnimatorTriggerHighlighted);
				}
				else
				{
					// Only Disabled and Normal set a trigger here; any other SlugState leaves
					// every trigger reset.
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
		/// Hashed once and shared by all instances; the strings must match the animator's trigger
		/// parameter names.
		/// </summary>
		private static readonly int AnimatorTriggerSelected = Animator.StringToHash("Selected");
		private static readonly int AnimatorTriggerInvalid = Animator.StringToHash("Invalid");
		private static readonly int AnimatorTriggerHighlighted = Animator.StringToHash("Highlighted");
		private static readonly int AnimatorTriggerNormal = Animator.StringToHash("Normal");
		private static readonly int AnimatorTriggerDisabled = Animator.StringToHash("Disabled");

		/// <summary>
		/// All defaults are transparent black; only their RGB parts are used.
		/// </summary>
		public Color BorderColorSelected = new Color(0, 0, 0, 0);
		public Color BorderColorHighlight = new Color(0, 0, 0, 0);
		public Color BorderColorNormal = new Color(0, 0, 0, 0);
		public Color BorderColorInvalid = new Color(0, 0, 0, 0);

		private SlugState _State = SlugState.Normal;

		// This method updates the border colors and the art material of the slug. 
		protected virtual void onUpdateState()
		{
			updateAnimationState();

			Color borderColor;
			if (Invalid)
			{
				borderColor = BorderColorInvalid;
			}
			else if (Selected)
			{
				borderColor = BorderColorSelected;
			}
			else if (Highlighted)
			{
				borderColor = BorderColorHighlight;
			}
			else
			{
				borderColor = BorderColorNormal;
			}

			if (XDebug.Verify(Border != null))
			{
				// Only the hue changes; each graphic keeps its current alpha.
				Border.color = new Color(borderColor.r, borderColor.g, borderColor.b, Border.color.a);
			}

			if (XDebug.Verify(BorderGlow != null))
			{
				BorderGlow.color = new Color(borderColor.r, borderColor.g, borderColor.b, BorderGlow.color.a);
			}

			if (XDebug.Verify(BorderGlowInner != null))
			{
				BorderGlowInner.color = new Color(borderColor.r, borderColor.g, borderColor.b, BorderGlowInner.color.a);
			}

			// Material ignores Highlighted, so highlighted and normal tiles both use
			// AvailableMaterial.
			if (Invalid)
			{
				ArtImage.material = UnavailableMaterial;
			}
			else if (Selected)
			{
				ArtImage.material = SelectedMaterial;
			}
			else
			{
				ArtImage.material = AvailableMaterial;
			}
		}

		private StoryPanel storyPanel;
		private int index;
		private MissionData missionData;
		private bool complete;
		private bool inprogress;
		private bool _Selected;
		private bool _Invalid;

		public int Index { get { return index; } }
		public MissionData MissionData { get { return missionData; } }
		public bool Complete { get { return complete; } }
		public bool InProgress { get { return inprogress; } }
		/// <summary>
		/// Complete or in progress counts as available, e.g. complete=false, inprogress=true gives
		/// Available=true and Invalid=false.
		/// </summary>
		public bool Available { get { return complete || inprogress; } }

		public void Init(StoryPanel container, int index, MissionData missionData, bool complete, bool inprogress)
		{
			this.storyPanel = container;
			this.index = index;
			this.missionData = missionData;
			this.complete = complete;
			this.inprogress = inprogress;

			var artTexture = CardUtil.LoadTexture(missionData.StoryPanelFraming);
			if (XDebug.Verify(this.ArtImage != null))
			{
				var rect = this.ArtImage.GetComponent<RectTransform>();
				this.ArtImage.texture = artTexture;
				// The UV rect is chosen for the image's aspect ratio, e.g. a 300x150 rect passes
				// 2.
				this.ArtImage.uvRect = ArtDatabase.Instance.GetUVRect(missionData.StoryPanelFraming, artTexture, rect.rect.width / rect.rect.height);
			}

			if (XDebug.Verify(this.Check != null))
			{
				this.Check.gameObject.SetActive(this.complete);
			}

			// Assigning Invalid runs onUpdateState, so the tile's look is refreshed last, after
			// the art and check mark are set.
			this.Invalid = !this.Available;
		}

		// Called when object enabled.
		private void OnEnable()
		{
			// State changes made while the animator was inactive set no trigger, so they are
			// applied again here.
			onUpdateState();
		}

		public void OnPointerClick(PointerEventData eventData)
		{
		}
	}
}
