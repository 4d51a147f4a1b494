/*
 * Plays an AnimationClip on the legacy Animation component of a scene object found by name, on a
 * chosen layer, as one node of an fx sequence. Its duration comes from the clip length. Stopping
 * fades the clip out over 0.01 seconds and reports Stopped after that delay.
 */
using BrisaTec.Util;
using UnityEngine;
using BrisaTec;

namespace BrisaTec.Ccg
{
    public class LightAnimationFx : FxNode
    {
        public string LightName = "MainLight";
        public AnimationClip AnimationClip;
        public int AnimationLayer;

        private Animation referenceAnimation;

        protected override bool OnInitializeNode()
        {
            if( AnimationClip != null )
                IntrinsicDuration = AnimationClip.length;

            return true;
        }

        protected override void OnStartFx()
        {
            GameObject mainLight = GameObject.Find( LightName );

            if (mainLight == null)
            {
                XDebug.LogWarning("LightAnimationFx.StartFx: failed to find light named {0}", LightName);
                return;
            }

            referenceAnimation = mainLight.GetComponent<Animation>();

            if(referenceAnimation == null)
            {
                XDebug.LogWarning("LightAnimationFx.StartFx: failed to animation component on {0}", LightName);
                return;
            }
            
            if (AnimationClip == null)
            {
                XDebug.LogWarning("LightAnimationFx.StartFx: AnimationClip is null");
                return;
            }

            // The clip is added under its own name on each start, and that name is then used to
            // set the layer and play it.
            referenceAnimation.AddClip(AnimationClip, AnimationClip.name);
            referenceAnimation[AnimationClip.name].layer = AnimationLayer;

            referenceAnimation.Play(AnimationClip.name);
        }

        protected override bool OnStopFx( bool hardStop )
        {
            if ( referenceAnimation == null || AnimationClip == null )
                return true;

            AnimationState mainLightAnimationState = referenceAnimation[AnimationClip.name];
            // When there is no playing state with weight left, the node can stop at once.
            if ( mainLightAnimationState == null || !mainLightAnimationState.enabled || mainLightAnimationState.weight <= 0.0f )
                return true;

            referenceAnimation.Blend( AnimationClip.name, 0.0f, 0.01f );

            // Returning false marks the stop as still pending; the status becomes Stopped once the
            // 0.01-second fade has run.
            MonoBehaviourUtil.DoAfterDelay( this, 0.01f, () => this.Status = FxRoot.StatusT.Stopped );
            return false;
        }
    }
}
