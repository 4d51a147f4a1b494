using UnityEngine;


namespace BrisaTec.Ccg
{
	// These animators are different from AnimateMaterialPropertyFloat and ShaderPropertyFloat since they create
	// a new material that is unique to a renderer at runtime
	/// <summary>
	/// Currently only works for a single material
	/// </summary>
	public class AnimateRendererShaderFloat : AnimateShaderFloat
	{
		/// <summary>
		/// Animates a float on the renderer's material. When FinalMaterial is set, the animation
		/// runs on a private copy, and OnDisable puts FinalMaterial on the renderer.
		/// </summary>
		public Renderer	Renderer;
        public Material FinalMaterial;
        private Material finalMaterial;
        private Material animatingMaterial;

        protected override Material AnimatingMaterial { get { return animatingMaterial; } }
        
        protected override void OnEnable()
		{
			// Fail fast
			if (XDebug.Verify((Renderer != null)))
			{
				base.OnEnable();

                finalMaterial = FinalMaterial;
                if(finalMaterial != null)
                {
                    // Renderer.material already gives a per-renderer instance. This copies it
                    // again so the copy can be destroyed on disable.
                    animatingMaterial = new Material(Renderer.material);
                    Renderer.material = animatingMaterial;
                }
                else
                {
                    animatingMaterial = Renderer.material;
                }
			}
			else
			{
				this.enabled = false;
			}
		}

		public void OnDisable()
		{
            // The copy is destroyed only when one was made. Without FinalMaterial,
            // animatingMaterial is the renderer's own material and is left in place.
            if (finalMaterial != null)
            {
                Renderer.material = finalMaterial;
                Destroy(animatingMaterial);
            }

            animatingMaterial = null;
            finalMaterial = null;
		}
	}
}
