// Engine stand-in: the legacy animation player. Keeps its clips and their states; a playing clip's time advances
// each frame and the clip stops at its end (a clip of length 0 on the next frame).
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Animation : Behaviour, IEnumerable
    {
        readonly List<AnimationState> m_States = new List<AnimationState>();

        public AnimationState this[string name] => Find(name);

        AnimationState Find(string name)
        {
            foreach (AnimationState s in m_States)
                if (s.name == name) return s;
            return null;
        }

        public IEnumerator GetEnumerator() => m_States.ToArray().GetEnumerator();

        public void AddClip(AnimationClip clip, string newName)
        {
            RemoveClip(newName);
            m_States.Add(new AnimationState(clip, newName));
        }

        public void RemoveClip(string clipName) => m_States.RemoveAll(s => s.name == clipName);

        public void RemoveClip(AnimationClip clip) => m_States.RemoveAll(s => s.clip == clip);

        public AnimationClip GetClip(string name) => Find(name)?.clip;

        public bool IsPlaying(string name)
        {
            AnimationState s = Find(name);
            return s != null && s.enabled;
        }

        // Plays the clip from its start, stopping the others on the same layer.
        public bool Play(string animation)
        {
            AnimationState state = Find(animation);
            if (state == null) return false;
            foreach (AnimationState s in m_States)
                if (s != state && s.layer == state.layer) { s.enabled = false; s.weight = 0f; }
            state.enabled = true;
            state.weight = 1f;
            state.time = 0f;
            return true;
        }

        // The fade itself is not simulated: the clip plays at full weight at once.
        public void CrossFade(string animation, float fadeLength) => Play(animation);

        public void Blend(string animation, float targetWeight = 1f, float fadeLength = 0.3f)
        {
            AnimationState state = Find(animation);
            if (state == null) return;
            state.enabled = true;
            state.weight = targetWeight;
        }

        public void Stop(string name)
        {
            AnimationState state = Find(name);
            if (state != null) { state.enabled = false; state.time = 0f; }
        }

        void Update()
        {
            foreach (AnimationState s in m_States.ToArray())
            {
                if (!s.enabled) continue;
                s.time += Time.deltaTime * s.speed;
                if (s.time >= s.length) { s.enabled = false; s.time = 0f; }
            }
        }
    }
}
