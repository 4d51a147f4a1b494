// Engine stand-in: the layout groups. They keep their settings and report the sizes their children need (the
// children are not arranged here).
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class LayoutGroup : UIBehaviour, ILayoutElement
    {
        [SerializeField] protected RectOffset m_Padding = new RectOffset();
        [SerializeField] protected TextAnchor m_ChildAlignment = TextAnchor.UpperLeft;

        protected LayoutGroup() { }

        public RectOffset padding { get => m_Padding; set => m_Padding = value; }
        public TextAnchor childAlignment { get => m_ChildAlignment; set => m_ChildAlignment = value; }

        /// <summary>
        /// Fixed at 0 here; Unity's layout groups report the sizes worked out in their last layout
        /// calculation.
        /// </summary>
        public virtual float minWidth => 0f;
        public virtual float preferredWidth => 0f;
        public virtual float minHeight => 0f;
        public virtual float preferredHeight => 0f;
        // The active children that take part in the layout.
        protected System.Collections.Generic.List<RectTransform> rectChildren
        {
            get
            {
                var children = new System.Collections.Generic.List<RectTransform>();
                foreach (Transform t in transform)
                {
                    // Every active child counts here; Unity also leaves out children whose
                    // LayoutElement sets ignoreLayout.
                    if (t is RectTransform rt && t.gameObject.activeInHierarchy) children.Add(rt);
                }
                return children;
            }
        }

    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;

        protected abstract bool isVertical { get; }

        // Along the group's axis the children's sizes add up with the spacing; across it the largest counts.
        float Size(int axis, bool preferred)
        {
            bool control = axis == 0 ? childControlWidth : childControlHeight;
            bool along = (axis == 1) == isVertical;
            float total = 0f;
            int count = 0;
            foreach (RectTransform child in rectChildren)
            {
                float size;
                // Uncontrolled children count with their rect size here; Unity uses their
                // sizeDelta.
                if (!control) size = child.rect.size[axis];
                else if (axis == 0) size = preferred ? LayoutUtility.GetPreferredWidth(child) : LayoutUtility.GetMinWidth(child);
                else size = preferred ? LayoutUtility.GetPreferredHeight(child) : LayoutUtility.GetMinHeight(child);
                total = along ? total + size : Mathf.Max(total, size);
                count++;
            }
            if (along && count > 1) total += spacing * (count - 1);
            return total + (axis == 0 ? padding.horizontal : padding.vertical);
        }

        public override float minWidth => Size(0, false);
        public override float preferredWidth => Size(0, true);
        public override float minHeight => Size(1, false);
        public override float preferredHeight => Size(1, true);
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        protected HorizontalLayoutGroup() { }

        protected override bool isVertical => false;
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        protected VerticalLayoutGroup() { }

        protected override bool isVertical => true;
    }
}
