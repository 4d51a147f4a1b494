// Engine stand-in: the life cycle of behaviours, coroutines, delayed calls, pending destroys and async operations,
// run one frame at a time by EngineHost.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    internal static class PlayerLoop
    {
        static readonly List<Behaviour> s_Behaviours = new List<Behaviour>();
        static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
        static readonly List<(Object target, float time)> s_PendingDestroy = new List<(Object, float)>();
        static readonly List<AsyncOperation> s_Operations = new List<AsyncOperation>();
        static readonly List<(MonoBehaviour target, string method, float time)> s_Invokes = new List<(MonoBehaviour, string, float)>();

        // A component was added to a GameObject.
        internal static void Added(Component component)
        {
            if (component is Behaviour b)
            {
                s_Behaviours.Add(b);
                Refresh(b);
            }
        }

        // Brings a behaviour's state in line with its object: Awake once its object is active, then OnEnable/OnDisable.
        internal static void Refresh(Behaviour b)
        {
            if (b.m_Destroyed || b.m_GameObject == null) return;
            bool active = b.m_GameObject.activeInHierarchy;
            if (active && !b.m_Awoken)
            {
                b.m_Awoken = true;
                Messages.Call(b, "Awake");
                if (b.m_Destroyed) return;
                active = b.m_GameObject.activeInHierarchy;
            }
            bool live = active && b.m_Enabled;
            if (live != b.m_Live)
            {
                b.m_Live = live;
                Messages.Call(b, live ? "OnEnable" : "OnDisable");
            }
            // The engine stops the coroutines of an object that is deactivated.
            if (!active && b is MonoBehaviour mb) StopCoroutines(mb, null);
        }

        internal static void RefreshHierarchy(GameObject go)
        {
            foreach (Component c in go.m_Components.ToArray())
                if (c is Behaviour b) Refresh(b);
            foreach (Transform child in go.transform.m_Children.ToArray())
                RefreshHierarchy(child.m_GameObject);
        }

        internal static void ParentChanged(Transform t, Transform oldParent)
        {
            RefreshHierarchy(t.m_GameObject);
            SendToHierarchy(t.m_GameObject, "OnTransformParentChanged");
            if (oldParent != null) SendToBehaviours(oldParent.m_GameObject, "OnTransformChildrenChanged");
            if (t.m_Parent != null) SendToBehaviours(t.m_Parent.m_GameObject, "OnTransformChildrenChanged");
        }

        static void SendToHierarchy(GameObject go, string message)
        {
            SendToBehaviours(go, message);
            foreach (Transform child in go.transform.m_Children.ToArray())
                SendToHierarchy(child.m_GameObject, message);
        }

        static void SendToBehaviours(GameObject go, string message)
        {
            foreach (Component c in go.m_Components.ToArray())
                if (c is Behaviour b && !b.m_Destroyed) Messages.Call(b, message);
        }

        internal static void QueueDestroy(Object target, float delay) => s_PendingDestroy.Add((target, Time.time + delay));

        internal static void DestroyNow(Object target)
        {
            if (target.m_Destroyed) return;
            switch (target)
            {
                case GameObject go:
                    DestroyGameObject(go);
                    break;
                case Transform t:
                    Debug.LogError("Can't destroy Transform component of '" + t.name + "'. Destroy the GameObject instead.");
                    break;
                case Component c:
                    DestroyComponent(c);
                    c.m_GameObject.m_Components.Remove(c);
                    break;
                case ScriptableObject so:
                    Messages.Call(so, "OnDisable");
                    Messages.Call(so, "OnDestroy");
                    so.m_Destroyed = true;
                    ScriptableObject.s_All.Remove(so);
                    break;
                default:
                    target.m_Destroyed = true;
                    break;
            }
        }

        // OnDisable/OnDestroy run while the object is still in place, then it leaves its parent.
        static void DestroyGameObject(GameObject go)
        {
            DestroyContents(go);
            Transform t = go.transform, parent = t.m_Parent;
            if (parent == null) return;
            parent.m_Children.Remove(t);
            t.m_Parent = null;
            if (!parent.m_Destroyed) SendToBehaviours(parent.m_GameObject, "OnTransformChildrenChanged");
        }

        static void DestroyContents(GameObject go)
        {
            foreach (Component c in go.m_Components.ToArray())
                if (c is Behaviour b && b.m_Live && !b.m_Destroyed) { b.m_Live = false; Messages.Call(b, "OnDisable"); }
            foreach (Transform child in go.transform.m_Children.ToArray())
                DestroyContents(child.m_GameObject);
            foreach (Component c in go.m_Components.ToArray())
                DestroyComponent(c);
            go.m_Destroyed = true;
            GameObject.s_All.Remove(go);
        }

        static void DestroyComponent(Component c)
        {
            if (c.m_Destroyed) return;
            if (c is Behaviour b)
            {
                if (b.m_Live) { b.m_Live = false; Messages.Call(b, "OnDisable"); }
                if (b.m_Awoken) Messages.Call(b, "OnDestroy");
                if (b is MonoBehaviour mb) StopCoroutines(mb, null);
                s_Behaviours.Remove(b);
            }
            c.m_Destroyed = true;
        }

        // Coroutines
        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var coroutine = new Coroutine(owner, routine);
            s_Coroutines.Add(coroutine);
            coroutine.Step();
            return coroutine;
        }

        internal static void StopCoroutines(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (Coroutine c in s_Coroutines)
                if (c.m_Owner == owner && (routine == null || c.m_Routine == routine)) c.Stop();
        }

        static void RunCoroutines(bool endOfFrame)
        {
            foreach (Coroutine c in s_Coroutines.ToArray())
            {
                if (c.m_Done) continue;
                if (c.m_Owner.m_Destroyed || !c.m_Owner.m_GameObject.activeInHierarchy) { c.Stop(); continue; }
                if (c.Ready(endOfFrame)) c.Step();
            }
        }

        // Invoke / CancelInvoke
        internal static void Invoke(MonoBehaviour target, string method, float delay) => s_Invokes.Add((target, method, Time.time + delay));

        internal static void CancelInvoke(MonoBehaviour target, string method) =>
            s_Invokes.RemoveAll(i => i.target == (object)target && (method == null || i.method == method));

        internal static void AddOperation(AsyncOperation operation) => s_Operations.Add(operation);

        // One frame: Start for new behaviours, Update, delayed calls, async operations, coroutines, LateUpdate,
        // end of frame, pending destroys; then time advances.
        internal static void Frame(float deltaTime)
        {
            // This frame never sends FixedUpdate or OnGUI, unlike Unity, which calls FixedUpdate
            // on its fixed timestep and OnGUI for GUI events besides Update and LateUpdate.
            foreach (Behaviour b in s_Behaviours.ToArray())
            {
                if (b.m_Started || !b.m_Live || b.m_Destroyed) continue;
                b.m_Started = true;
                if (Messages.Call(b, "Start") is IEnumerator routine && b is MonoBehaviour mb && !mb.m_Destroyed)
                    mb.StartCoroutine(routine);
            }

            foreach (Behaviour b in s_Behaviours.ToArray())
                if (b.m_Started && b.m_Live && !b.m_Destroyed) Messages.Call(b, "Update");

            foreach (var call in s_Invokes.ToArray())
            {
                if (call.time > Time.time) continue;
                s_Invokes.Remove(call);
                if (call.target.m_Destroyed) continue;
                if (Messages.Find(call.target.GetType(), call.method, 0) != null) Messages.Call(call.target, call.method);
                else Debug.LogError($"Trying to Invoke method: {call.target.GetType().Name}.{call.method} couldn't be called.");
            }

            foreach (AsyncOperation operation in s_Operations.ToArray())
            {
                try
                {
                    if (operation.m_Poll != null && !operation.m_Poll(operation)) continue;
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
                s_Operations.Remove(operation);
                try
                {
                    operation.Finish();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }

            RunCoroutines(false);

            foreach (Behaviour b in s_Behaviours.ToArray())
                if (b.m_Started && b.m_Live && !b.m_Destroyed) Messages.Call(b, "LateUpdate");

            RunCoroutines(true);

            foreach (var pending in s_PendingDestroy.ToArray())
            {
                if (pending.time > Time.time) continue;
                s_PendingDestroy.Remove(pending);
                DestroyNow(pending.target);
            }

            s_Coroutines.RemoveAll(c => c.m_Done);
            Time.Advance(deltaTime);
        }

        // Application.Quit: OnApplicationQuit for every behaviour, then everything is destroyed.
        internal static void Shutdown()
        {
            foreach (Behaviour b in s_Behaviours.ToArray())
                if (!b.m_Destroyed) Messages.Call(b, "OnApplicationQuit");
            foreach (GameObject go in GameObject.s_All.ToArray())
                if (!go.m_Destroyed && go.transform.m_Parent == null) DestroyNow(go);
        }

        internal static void SendToAll(string message, bool argument)
        {
            foreach (Behaviour b in s_Behaviours.ToArray())
                if (!b.m_Destroyed) Messages.Call(b, message, argument);
        }
    }
}
