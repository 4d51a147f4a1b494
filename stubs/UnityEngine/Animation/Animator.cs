// Engine stand-in: the state-machine animator. There is no controller asset, so it keeps the parameters set on it
// (bools, triggers, ints, floats) and the state last played, whose normalized time runs at `speed` per second.
// As in the engine, disabling it resets the parameter values and the state.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Animator : Behaviour
    {
        List<AnimatorControllerParameter> m_Parameters = new List<AnimatorControllerParameter>();
        AnimatorStateInfo m_State;

        public float speed { get; set; } = 1f;
        public RuntimeAnimatorController runtimeAnimatorController { get; set; } = new RuntimeAnimatorController();
        public bool isInitialized => isActiveAndEnabled && runtimeAnimatorController != null;

        public AnimatorControllerParameter[] parameters => m_Parameters.ToArray();
        public int parameterCount => m_Parameters.Count;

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

        AnimatorControllerParameter Find(int id) => m_Parameters.Find(p => p.nameHash == id);

        // The value is kept in the parameter; a parameter is known from the first time it is set.
        void SetValue(int id, string name, AnimatorControllerParameterType type, float value)
        {
            AnimatorControllerParameter p = Find(id);
            if (p == null) m_Parameters.Add(p = new AnimatorControllerParameter { name = name ?? "", nameHash = id, type = type });
            p.m_Value = value;
        }

        float GetValue(int id) => Find(id)?.m_Value ?? 0f;

        public void SetBool(string name, bool value) => SetValue(StringToHash(name), name, AnimatorControllerParameterType.Bool, value ? 1f : 0f);
        public void SetBool(int id, bool value) => SetValue(id, null, AnimatorControllerParameterType.Bool, value ? 1f : 0f);
        public bool GetBool(string name) => GetBool(StringToHash(name));
        public bool GetBool(int id) => GetValue(id) != 0f;

        public void SetTrigger(string name) => SetValue(StringToHash(name), name, AnimatorControllerParameterType.Trigger, 1f);
        public void SetTrigger(int id) => SetValue(id, null, AnimatorControllerParameterType.Trigger, 1f);
        public void ResetTrigger(string name) => SetValue(StringToHash(name), name, AnimatorControllerParameterType.Trigger, 0f);
        public void ResetTrigger(int id) => SetValue(id, null, AnimatorControllerParameterType.Trigger, 0f);

        public void SetInteger(string name, int value) => SetValue(StringToHash(name), name, AnimatorControllerParameterType.Int, value);
        public void SetInteger(int id, int value) => SetValue(id, null, AnimatorControllerParameterType.Int, value);
        public int GetInteger(string name) => GetInteger(StringToHash(name));
        public int GetInteger(int id) => (int)GetValue(id);

        public void SetFloat(string name, float value) => SetValue(StringToHash(name), name, AnimatorControllerParameterType.Float, value);
        public void SetFloat(int id, float value) => SetValue(id, null, AnimatorControllerParameterType.Float, value);
        public float GetFloat(string name) => GetFloat(StringToHash(name));
        public float GetFloat(int id) => GetValue(id);

        // A state named "Layer.State" is a full path; a plain name is taken to be on the base layer.
        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            string shortName = stateName.Substring(stateName.LastIndexOf('.') + 1);
            string fullPath = stateName.Contains(".") ? stateName : "Base Layer." + stateName;
            PlayState(StringToHash(shortName), StringToHash(fullPath), normalizedTime);
        }

        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity) =>
            PlayState(stateNameHash, stateNameHash, normalizedTime);

        void PlayState(int shortNameHash, int fullPathHash, float normalizedTime)
        {
            float time = float.IsNegativeInfinity(normalizedTime) ? (m_State.m_ShortNameHash == shortNameHash ? m_State.normalizedTime : 0f) : normalizedTime;
            m_State = new AnimatorStateInfo(shortNameHash, fullPathHash, time);
        }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => m_State;

        void OnDisable()
        {
            foreach (AnimatorControllerParameter p in m_Parameters) p.m_Value = 0f;
            m_State = default;
        }

        // A state without a clip lasts one second.
        void Update() =>
            m_State = new AnimatorStateInfo(m_State.m_ShortNameHash, m_State.m_FullPathHash, m_State.normalizedTime + Time.deltaTime * speed);
    }

    // The controller asset; none is available, so each Animator has a blank one without clips.
    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips { get; set; } = new AnimationClip[0];
    }
}
