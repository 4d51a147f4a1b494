// Engine stand-in: the state-machine animator. There is no controller asset, so it keeps the parameters set on it
// (bools, triggers, ints, floats) and the state last played, whose normalized time runs at `speed` per second.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Animator : Behaviour
    {
        readonly Dictionary<int, AnimatorControllerParameter> m_Parameters = new Dictionary<int, AnimatorControllerParameter>();
        readonly List<AnimatorControllerParameter> m_Order = new List<AnimatorControllerParameter>();
        AnimatorStateInfo m_State;

        public float speed { get; set; } = 1f;
        public bool applyRootMotion { get; set; }
        public RuntimeAnimatorController runtimeAnimatorController { get; set; } = new RuntimeAnimatorController();
        public bool isInitialized => isActiveAndEnabled && runtimeAnimatorController != null;
        public int layerCount => 1;

        public AnimatorControllerParameter[] parameters => m_Order.ToArray();
        public int parameterCount => m_Order.Count;

        // A stable hash of the name (the same name always gives the same id).
        public static int StringToHash(string name)
        {
            unchecked
            {
                uint hash = 2166136261;
                foreach (char c in name ?? "") hash = (hash ^ c) * 16777619;
                return (int)hash;
            }
        }

        AnimatorControllerParameter Parameter(int id, string name, AnimatorControllerParameterType type)
        {
            if (!m_Parameters.TryGetValue(id, out AnimatorControllerParameter p))
            {
                p = new AnimatorControllerParameter { name = name ?? "", nameHash = id, type = type };
                m_Parameters[id] = p;
                m_Order.Add(p);
            }
            return p;
        }

        public void SetBool(string name, bool value) => Parameter(StringToHash(name), name, AnimatorControllerParameterType.Bool).defaultBool = value;
        public void SetBool(int id, bool value) => Parameter(id, null, AnimatorControllerParameterType.Bool).defaultBool = value;
        public bool GetBool(string name) => GetBool(StringToHash(name));
        public bool GetBool(int id) => m_Parameters.TryGetValue(id, out AnimatorControllerParameter p) && p.defaultBool;

        public void SetTrigger(string name) => Parameter(StringToHash(name), name, AnimatorControllerParameterType.Trigger).defaultBool = true;
        public void SetTrigger(int id) => Parameter(id, null, AnimatorControllerParameterType.Trigger).defaultBool = true;
        public void ResetTrigger(string name) => Parameter(StringToHash(name), name, AnimatorControllerParameterType.Trigger).defaultBool = false;
        public void ResetTrigger(int id) => Parameter(id, null, AnimatorControllerParameterType.Trigger).defaultBool = false;

        public void SetInteger(string name, int value) => Parameter(StringToHash(name), name, AnimatorControllerParameterType.Int).defaultInt = value;
        public void SetInteger(int id, int value) => Parameter(id, null, AnimatorControllerParameterType.Int).defaultInt = value;
        public int GetInteger(string name) => GetInteger(StringToHash(name));
        public int GetInteger(int id) => m_Parameters.TryGetValue(id, out AnimatorControllerParameter p) ? p.defaultInt : 0;

        public void SetFloat(string name, float value) => Parameter(StringToHash(name), name, AnimatorControllerParameterType.Float).defaultFloat = value;
        public void SetFloat(int id, float value) => Parameter(id, null, AnimatorControllerParameterType.Float).defaultFloat = value;
        public float GetFloat(string name) => GetFloat(StringToHash(name));
        public float GetFloat(int id) => m_Parameters.TryGetValue(id, out AnimatorControllerParameter p) ? p.defaultFloat : 0f;

        // A state named "Layer.State" is a full path; a plain name is taken to be on the base layer.
        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            string shortName = stateName.Substring(stateName.LastIndexOf('.') + 1);
            string fullPath = stateName.Contains(".") ? stateName : "Base Layer." + stateName;
            PlayState(StringToHash(shortName), StringToHash(fullPath), normalizedTime);
        }

        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity) =>
            PlayState(stateNameHash, stateNameHash, normalizedTime);

        public void CrossFade(string stateName, float normalizedTransitionDuration, int layer = -1, float normalizedTimeOffset = float.NegativeInfinity) =>
            Play(stateName, layer, normalizedTimeOffset);

        public void CrossFade(int stateHashName, float normalizedTransitionDuration, int layer = -1, float normalizedTimeOffset = float.NegativeInfinity) =>
            Play(stateHashName, layer, normalizedTimeOffset);

        void PlayState(int shortNameHash, int fullPathHash, float normalizedTime)
        {
            float time = float.IsNegativeInfinity(normalizedTime) ? (m_State.shortNameHash == shortNameHash ? m_State.normalizedTime : 0f) : normalizedTime;
            m_State = new AnimatorStateInfo(shortNameHash, fullPathHash, time, 1f);
        }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => m_State;

        public bool IsInTransition(int layerIndex) => false;

        public void Rebind()
        {
            m_Parameters.Clear();
            m_Order.Clear();
            m_State = default;
        }

        void Update() => Update(Time.deltaTime);

        public void Update(float deltaTime) =>
            m_State = new AnimatorStateInfo(m_State.shortNameHash, m_State.fullPathHash, m_State.normalizedTime + deltaTime * speed / m_State.length, m_State.length);
    }

    // The controller asset; none is available, so each Animator has a blank one without clips.
    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips { get; set; } = new AnimationClip[0];
    }
}
