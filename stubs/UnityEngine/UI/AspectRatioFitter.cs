// Engine stand-in: keeps a rect at an aspect ratio (no layout is computed here).
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public class AspectRatioFitter : UIBehaviour
    {
        protected AspectRatioFitter() { }
    }
}
