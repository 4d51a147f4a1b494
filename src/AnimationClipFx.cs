using UnityEngine;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// Fx node that controls animation clips <br/>
	/// The AnimationClip is played.
	/// The animation is stopped when the Fx is stopped or the specified duration is met.
	/// </summary>
	public class AnimationClipFx : FxNode
	{
		public enum AnimationTargetType
		{
			FxSource,
			FxTarget,
			AnimationInPrefab,
			AnimationInThisObject
		}

		public AnimationTargetType AnimationTarget = AnimationTargetType.AnimationInThisObject;

		public AnimationClip AnimationClip;

		/// <summary> the speed multiplier of the animation </summary>
		public float AnimationSpeed = 1.0f;

		/// <summary> Null to stop the animation clip at end </summary>
		public AnimationClip IdleClip;
		public float IdleSpeed = 1.0f;
		public float CrossFadeToIdleOnStopTime;

		/// <summary>
		/// Use this when manually assigning the animation component. This is typically the animation in a prefab.
		/// </summary>
		public Animation AnimationInPrefab;

		/// <summary> the layer of the animation </summary>
		public int AnimationLayer;

		private Animation referenceAnimation;

		/// <summary>
		/// The clip length becomes the intrinsic duration, e.g. a 2.5 s clip gives 2.5; with no
		/// clip the value is left untouched.
		/// </summary>
		protected override bool OnInitializeNode()
		{
			if (AnimationClip != null)
				IntrinsicDuration = AnimationClip.length;
			return true;
		}

		protected override void OnStartFx()
		{
			// Get target animation
			if (AnimationTarget == AnimationTargetType.FxSource && FxRoot.FxParams.Source.GameObject != null)
			{
				referenceAnimation = FxRoot.FxParams.Source.GameObject.GetComponentInChildren<Animation>();
			}
			else if (AnimationTarget == AnimationTargetType.FxTarget && FxRoot.FxParams.Target.GameObject != null)
			{
				referenceAnimation = FxRoot.FxParams.Target.GameObject.GetComponentInChildren<Animation>();
			}
			else if (AnimationTarget == AnimationTargetType.AnimationInPrefab)
			{
				referenceAnimation = AnimationInPrefab;
				if (referenceAnimation == null)
				{
					XDebug.LogWarning("Fx {0} - {1}: Animation component in prefab is missing!", FxRoot.name, name);
				}
			}
			else if (AnimationTarget == AnimationTargetType.AnimationInThisObject)
			{
				referenceAnimation = GetComponent<Animation>();
				if (referenceAnimation == null)
				{
					XDebug.LogWarning("Fx {0} - {1}: Animation component in this object is missing!", FxRoot.name, name);
				}
			}

			if (referenceAnimation != null)
			{
				// Set up the clip and play it
				referenceAnimation.AddClip(AnimationClip, AnimationClip.name);
				AnimationState state = referenceAnimation[AnimationClip.name];
				state.layer = AnimationLayer;
				// Zero or negative speeds fall back to 1 so the clip always advances forward.
				state.speed = AnimationSpeed>0.0f ? AnimationSpeed : 1.0f;

				referenceAnimation.Play(AnimationClip.name);
			}
		}

		/// <summary>
		/// With an idle clip the animation cross-fades to idle instead of stopping; without one
		/// only this clip is stopped, so other clips on the component keep playing.
		/// </summary>
		protected override bool OnStopFx(bool hardStop)
		{
			if (referenceAnimation != null)
			{
				if (IdleClip != null)
				{
					// Set up the clip and play it
					referenceAnimation.AddClip(IdleClip, IdleClip.name);
					AnimationState state = referenceAnimation[IdleClip.name];
					state.layer = AnimationLayer;
					// Same speed rule as the main clip: a value of 0 or less plays the idle clip
					// at 1.
					state.speed = IdleSpeed>0.0f ? IdleSpeed : 1.0f;

					referenceAnimation.CrossFade(IdleClip.name, CrossFadeToIdleOnStopTime);
				}
				else if (AnimationClip != null)
				{
					referenceAnimation.Stop(AnimationClip.name);
				}
			}
			return true;
		}
	}
}
