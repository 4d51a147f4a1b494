// Engine stand-in: layout sizes of an element (-1 means not set); keeps what is set.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public interface ILayoutElement
    {
        float minWidth { get; }
        float preferredWidth { get; }
        float minHeight { get; }
        float preferredHeight { get; }
    }

    [RequireComponent(typeof(RectTransform))]
    public class LayoutElement : UIBehaviour, ILayoutElement
    {
        protected LayoutElement() { }

        public virtual float minWidth { get; set; } = -1f;
        public virtual float minHeight { get; set; } = -1f;
        public virtual float preferredWidth { get; set; } = -1f;
        public virtual float preferredHeight { get; set; } = -1f;
        public virtual float flexibleWidth { get; set; } = -1f;
    }

    // Layout sizes of a RectTransform: the largest that its layout elements give (0 when none is set).
    public static class LayoutUtility
    {
        static float Get(RectTransform rect, System.Func<ILayoutElement, float> property)
        {
            float result = 0f;
            if (rect == null) return result;
            foreach (ILayoutElement e in rect.GetComponents<ILayoutElement>())
            {
                if (e is Behaviour b && !b.isActiveAndEnabled) continue;
                // Every enabled element counts here; Unity takes the largest value only among the
                // elements with the highest layoutPriority that set it.
                result = Mathf.Max(result, property(e));
            }
            return result;
        }

        public static float GetMinWidth(RectTransform rect) => Get(rect, e => e.minWidth);
        public static float GetMinHeight(RectTransform rect) => Get(rect, e => e.minHeight);
        public static float GetPreferredWidth(RectTransform rect) => Mathf.Max(GetMinWidth(rect), Get(rect, e => e.preferredWidth));
        public static float GetPreferredHeight(RectTransform rect) => Mathf.Max(GetMinHeight(rect), Get(rect, e => e.preferredHeight));
    }
}
