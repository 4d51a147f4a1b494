/*
 * The base highlight activates its GameObject for any set style flag and deactivates it for None,
 * and its texture members do nothing. The adapter leaves its GameObject alone and passes the same
 * on/off state to a bool event.
 */
using System;
using UnityEngine;
using UnityEngine.Events;

namespace BrisaTec.Ccg
{
    public class Highlight : MonoBehaviour
    {
        public virtual void SetVisibleStyleFlag( HighlightStyleFlags highlightStyleFlags )
        {
            gameObject.SetActive( highlightStyleFlags != HighlightStyleFlags.None );
        }

        public virtual Texture Texture { get { return null; } }
        public virtual void SetTexture( Texture texture ) { }
    }

    public class HighlightAdapter : Highlight
    {
        [Serializable]
        public class OnHighlightEvent : UnityEvent<bool> {}

        public OnHighlightEvent OnHighlighted;

        public override void SetVisibleStyleFlag( HighlightStyleFlags highlightStyleFlags )
        {
            // When no event object is assigned, the state change is dropped.
            if ( null != OnHighlighted )
            {
                OnHighlighted.Invoke( highlightStyleFlags != HighlightStyleFlags.None );
            }
        }
    }
}
