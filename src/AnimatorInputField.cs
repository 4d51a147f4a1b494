/*
 * Copies Glow and GlowAdd onto Art every frame, and once on enable, then calls ForceUpdate.
 * Nothing happens while Art is null.
 */
using UnityEngine;

namespace BrisaTec.Ccg
{
    public class AnimatorInputField : MonoBehaviour
    {
        public ButtonImage Art;

        public float Glow;

        public float GlowAdd;

        void OnEnable()
        {
            Update();
        }

        void Update()
        {
            if(Art != null)
            {
                Art.Glow = Glow;
                Art.GlowAdd = GlowAdd;

                Art.ForceUpdate();
            }
        }
    }
}
