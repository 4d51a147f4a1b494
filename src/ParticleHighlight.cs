/*
 * Shows or hides a particle highlight by activating its GameObject, and can swap the particle
 * texture. Applying a texture writes it into a per-renderer copy of the material and into a fresh
 * copy of the trail material. The two flags record which copies exist so that OnDestroy can
 * destroy them. With no texture, the shared materials are never touched.
 */
using UnityEngine;

namespace BrisaTec.Ccg
{
    public class ParticleHighlight : Highlight
    {
        public override void SetVisibleStyleFlag( HighlightStyleFlags highlightStyleFlags )
        {
            gameObject.SetActive( highlightStyleFlags != HighlightStyleFlags.None );
        }

        override public Texture Texture { get { return texture; } }

        override public void SetTexture( Texture texture )
        {
            this.texture = texture;
            updateParticleTexture();
        }

        public void OnValidate()
        {
            if ( !isActiveAndEnabled )
                return;

            updateParticleTexture();
        }

        void OnDestroy()
        {
            // When no texture was ever applied, nothing was copied, so the shared materials are
            // left alone.
            if ( !instanced )
                return;

            var particleSystemRenderer = GetComponent<ParticleSystemRenderer>();
            if ( null != particleSystemRenderer )
            {
                if ( null != particleSystemRenderer.material )
                {
                    Destroy( particleSystemRenderer.material );
                    particleSystemRenderer.material = null;
                }

                if ( instancedTrail && ( null != particleSystemRenderer.trailMaterial ) )
                {
                    Destroy( particleSystemRenderer.trailMaterial );
                    particleSystemRenderer.trailMaterial = null;
                }
            }
        }

        void updateParticleTexture()
        {
            if ( null != texture )
            {
                var particleSystemRenderer = GetComponent<ParticleSystemRenderer>();
                if ( null != particleSystemRenderer )
                {
                    instanced = true;
                    // Reading ParticleSystemRenderer.material in Unity creates a per-renderer
                    // copy, which is why instanced is set and OnDestroy destroys it.
                    particleSystemRenderer.material.mainTexture = texture;

                    if ( null != particleSystemRenderer.trailMaterial )
                    {
                        // The trail material is copied explicitly before it is retextured, and
                        // each call makes a new copy.
                        particleSystemRenderer.trailMaterial = Instantiate( particleSystemRenderer.trailMaterial );
                        instancedTrail = true;
                        particleSystemRenderer.trailMaterial.mainTexture = texture;
                    }
                }
            }
        }

        Texture texture;
        bool instanced = false;
        /// <summary>
        /// Set only when a trail material copy was made; OnDestroy checks it so that a shared trail
        /// material is not destroyed.
        /// </summary>
        bool instancedTrail = false;
    }
}
