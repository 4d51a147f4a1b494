/*
 * Finds the animator that derived fx drive. On start it picks the source or target entity from the
 * root's FxParams, follows a PathObject to its PathTargetTransform object if one is present, then
 * takes the first Animator on that object or its children; Awake caches the parameter's hash once.
 */
using UnityEngine;
using BrisaTec;

namespace BrisaTec.Ccg
{
	/// <summary> Base class for fx that affect a parameter on the animators of game entities </summary>
	public abstract class AnimatorParamBaseFx : FxNode
	{
		public enum AnimatorEntity
		{
			Source,
			Target
		}

		public string AnimatorParam;
		public AnimatorEntity Entity;

		protected Animator animator;
		protected int animatorParamHash;

		protected override void OnStartFx()
		{
			FxEntity fxEntity = null;
			
			// Values outside the two named members fall to default, leaving fxEntity null so the
			// last warning also logs.
			switch (Entity)
			{
				default:
					XDebug.LogWarning("Unhandled entity: {0}", Entity);
					break;

				case AnimatorEntity.Source:
					fxEntity = FxRoot.FxParams.Source;
					break;

				case AnimatorEntity.Target:
					fxEntity = FxRoot.FxParams.Target;
					break;
			}

			if (fxEntity != null)
			{
				GameObject gameObject = fxEntity.GameObject;
				if (gameObject != null)
				{
					PathObject pathObject = gameObject.GetComponent<PathObject>();
					if (pathObject != null)
					{
						gameObject = pathObject.PathTargetTransform.gameObject;
					}

					animator = gameObject.GetComponentInChildren<Animator>();

					if (animator == null)
					{
						XDebug.LogWarning("FxEntity: {0} failed to find animator", fxEntity);
					}
				}
				else
				{
					XDebug.LogWarning("FxEntity {0} has no gameObject", fxEntity);
				}
			}
			else
			{
				XDebug.LogWarning("Failed to find fx entity from {0}", Entity);
			}
		}

		public void Awake()
		{
			animatorParamHash = Animator.StringToHash(AnimatorParam);
		}
	}
}
