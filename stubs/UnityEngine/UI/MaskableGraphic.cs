// Engine stand-in: a graphic that masks can clip; keeps its maskable setting.
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public abstract class MaskableGraphic : Graphic
    {
        public class CullStateChangedEvent : UnityEvent<bool> { }

        [SerializeField] bool m_Maskable = true;

        public bool maskable { get => m_Maskable; set => m_Maskable = value; }

        public CullStateChangedEvent onCullStateChanged = new CullStateChangedEvent();

        public virtual void SetClipRect(Rect clipRect, bool validRect) { }
    }
}
