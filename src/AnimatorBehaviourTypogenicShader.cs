/*
 * Animator state behaviour that lerps the Thickness float on a TypogenicText's MeshRenderer
 * material across the state's normalized time. On enter, it clones the renderer's material when
 * FinalMaterial is set, or animates the existing material otherwise. On exit, it swaps in
 * FinalMaterial and destroys the clone.
 */
using UnityEngine;

namespace BrisaTec.Ccg
{
    public class AnimatorBehaviourTypogenicShader : StateMachineBehaviour
    {
        public TypogenicText Text;
        [Range(0, 1)] public float ThicknessInitial;
        [Range(0, 1)] public float ThicknessFinal;
        public Material FinalMaterial;

        private Material finalMaterial;
        private Material animatingMaterial;

        private static int ParamThickness;

        void OnEnable()
        {
            // The field is static, so every instance shares the one resolved id.
            ParamThickness = Shader.PropertyToID("Thickness");
        }

        override public void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
        {

            MeshRenderer renderer = Text.gameObject.GetComponent<MeshRenderer>();
            finalMaterial = FinalMaterial;
                
            if(finalMaterial != null)
            {
                animatingMaterial = new Material(renderer.material);
                renderer.material = animatingMaterial;
            }
            else
            {
                animatingMaterial = renderer.material;
            }
        }

        override public void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
        {
            // normalizedTime passes 1 on looping states, and Mathf.Lerp clamps its input, so
            // thickness then stays at ThicknessFinal.
            float thickness = Mathf.Lerp(ThicknessInitial, ThicknessFinal, stateInfo.normalizedTime);
            animatingMaterial.SetFloat(ParamThickness, thickness);
        }

        override public void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
        {
            
            MeshRenderer renderer = Text.gameObject.GetComponent<MeshRenderer>();

            // Without FinalMaterial nothing is swapped back, and the material keeps its last
            // thickness.
            if (finalMaterial != null)
            {
                renderer.material = finalMaterial;
                GameObject.Destroy(animatingMaterial);
            }
        }
    }
}
