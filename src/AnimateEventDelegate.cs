/*
 * Forwards each call to OnEvent1 to every listener of the Event1 UnityEvent.
 */
using UnityEngine;
using UnityEngine.Events;

namespace BrisaTec.Ccg
{
    public class AnimateEventDelegate : MonoBehaviour
    {
        public UnityEvent Event1;

        public void OnEvent1()
        {
            if (Event1 != null)
            {
                Event1.Invoke();
            }
        }
    }
}
