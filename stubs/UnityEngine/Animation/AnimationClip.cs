// Engine stand-in: an animation clip; made in code it has no curves and a length of 0.
namespace UnityEngine
{
    public sealed class AnimationClip : Object
    {
        public float length { get; set; }
    }
}
