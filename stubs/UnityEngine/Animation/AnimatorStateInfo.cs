// Engine stand-in: the state an Animator is in and how far it has played.
namespace UnityEngine
{
    public struct AnimatorStateInfo
    {
        internal readonly int m_ShortNameHash;
        internal readonly int m_FullPathHash;
        readonly float m_NormalizedTime;

        internal AnimatorStateInfo(int shortNameHash, int fullPathHash, float normalizedTime)
        {
            m_ShortNameHash = shortNameHash;
            m_FullPathHash = fullPathHash;
            m_NormalizedTime = normalizedTime;
        }

        public float normalizedTime => m_NormalizedTime;

        public bool IsName(string name)
        {
            int hash = Animator.StringToHash(name);
            return hash == m_ShortNameHash || hash == m_FullPathHash;
        }
    }
}
