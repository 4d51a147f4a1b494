// Engine stand-in: sizes a rect to its content (no layout is computed here).
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public class ContentSizeFitter : UIBehaviour
    {
        protected ContentSizeFitter() { }

        public virtual void SetLayoutHorizontal() { }
    }
}
