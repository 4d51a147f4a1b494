// Engine stand-in: a parameter of an Animator.
namespace UnityEngine
{
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public class AnimatorControllerParameter
    {
        public string name { get; set; } = "";
        /// <summary>
        /// Here it is set on its own and does not follow name; in Unity it is the hash of name.
        /// </summary>
        public int nameHash { get; set; }
        public AnimatorControllerParameterType type { get; set; }
        internal float m_Value;
    }
}
