// Engine stand-in: the play state of one clip in a legacy Animation component.
namespace UnityEngine
{
    public sealed class AnimationState
    {
        internal AnimationState(AnimationClip clip, string name)
        {
            this.clip = clip;
            this.name = name;
        }

        /// <summary>
        /// Unity makes clip and name public; here only this assembly can read them.
        /// </summary>
        internal AnimationClip clip { get; }
        internal string name { get; }
        public bool enabled { get; set; }
        public float weight { get; set; }
        public float time { get; set; }
        public float speed { get; set; } = 1f;
        public int layer { get; set; }
        public float length => clip != null ? clip.length : 0f;

        public float normalizedTime
        {
            get => length > 0f ? time / length : 1f;
            set => time = value * length;
        }
    }
}
