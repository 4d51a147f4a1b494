/*
 * Forwards OnEvent1 to Event1 and passes this component along, so one listener can tell which
 * instance fired.
 */
using UnityEngine;
using UnityEngine.Events;

namespace BrisaTec.Ccg
{
    public class AnimateEventDelegateThis : MonoBehaviour
    {
        public UnityEvent<AnimateEventDelegateThis> Event1 = new EventHandler();
        /// <summary>
        /// A concrete subclass, because a generic UnityEvent&lt;T&gt; must be closed in a
        /// non-generic type to be created and serialised.
        /// </summary>
        private class EventHandler : UnityEvent<AnimateEventDelegateThis> { }

        public void OnEvent1()
        {
            if (Event1 != null)
            {
                Event1.Invoke(this);
            }
        }
    }
}
