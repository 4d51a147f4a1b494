// Engine stand-in: the state an Animator is in and how far it has played.
namespace UnityEngine
{
    public struct AnimatorStateInfo
    {
        readonly int m_ShortNameHash;
        readonly int m_FullPathHash;
        readonly float m_NormalizedTime;
        readonly float m_Length;

        internal AnimatorStateInfo(int shortNameHash, int fullPathHash, float normalizedTime, float length)
        {
            m_ShortNameHash = shortNameHash;
            m_FullPathHash = fullPathHash;
            m_NormalizedTime = normalizedTime;
            m_Length = length;
        }

        public int shortNameHash => m_ShortNameHash;
        public int fullPathHash => m_FullPathHash;
        public float normalizedTime => m_NormalizedTime;
        public float length => m_Length > 0f ? m_Length : 1f;
        public float speed => 1f;
        public bool loop => false;

        public bool IsName(string name)
        {
            int hash = Animator.StringToHash(name);
            return hash == m_ShortNameHash || hash == m_FullPathHash;
        }
    }
}
