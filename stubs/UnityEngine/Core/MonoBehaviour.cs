// Engine stand-in: base of the game's scripts; life-cycle messages are found by reflection (see Host/Messages.cs).
using System.Collections;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new System.NullReferenceException("routine is null");
            if (m_Destroyed || m_GameObject == null || !m_GameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the game object '{name}' is inactive!");
                return null;
            }
            return PlayerLoop.StartCoroutine(this, routine);
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null && routine.m_Owner == this) routine.Stop();
        }

        public void StopCoroutine(IEnumerator routine) => PlayerLoop.StopCoroutines(this, routine);

        public void StopAllCoroutines() => PlayerLoop.StopCoroutines(this, null);

        // Calls the named method after a delay (in game time).
        public void Invoke(string methodName, float time) => PlayerLoop.Invoke(this, methodName, time);

        public void CancelInvoke() => PlayerLoop.CancelInvoke(this, null);
        public void CancelInvoke(string methodName) => PlayerLoop.CancelInvoke(this, methodName);

        public static void print(object message) => Debug.Log(message);
    }
}
