// Engine stand-in: a scroll view. The normalized positions come from the content's rect within the viewport's;
// drags and wheel move the content; a velocity set from code (or left by a drag) carries it on, slowing at the
// deceleration rate, and the content is kept within the view.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public class ScrollRect : UIBehaviour, IInitializePotentialDragHandler, IBeginDragHandler, IEndDragHandler, IDragHandler, IScrollHandler
    {
        [Serializable]
        public class ScrollRectEvent : UnityEvent<Vector2> { }

        [SerializeField] RectTransform m_Content;
        [SerializeField] RectTransform m_Viewport;
        [SerializeField] bool m_Horizontal = true;
        [SerializeField] bool m_Vertical = true;
        [SerializeField] ScrollRectEvent m_OnValueChanged = new ScrollRectEvent();

        Vector2 m_Velocity;
        bool m_Dragging;
        Vector2 m_LastPosition;

        protected ScrollRect() { }

        public RectTransform content { get => m_Content; set => m_Content = value; }
        public RectTransform viewport { get => m_Viewport; set => m_Viewport = value; }
        public bool horizontal { get => m_Horizontal; set => m_Horizontal = value; }
        public bool vertical { get => m_Vertical; set => m_Vertical = value; }
        public bool inertia { get; set; } = true;
        public float decelerationRate { get; set; } = 0.135f;
        public float scrollSensitivity { get; set; } = 1f;
        public ScrollRectEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
        public Vector2 velocity { get => m_Velocity; set => m_Velocity = value; }

        protected RectTransform viewRect => m_Viewport != null ? m_Viewport : (RectTransform)transform;

        // The content's rect in the viewport's space.
        Rect ContentBounds()
        {
            var corners = new Vector3[4];
            m_Content.GetWorldCorners(corners);
            RectTransform view = viewRect;
            Vector3 a = view.InverseTransformPoint(corners[0]), b = view.InverseTransformPoint(corners[2]);
            return new Rect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Abs(b.x - a.x), Mathf.Abs(b.y - a.y));
        }

        float GetNormalizedPosition(int axis)
        {
            if (m_Content == null) return 0f;
            Rect contentBounds = ContentBounds(), viewBounds = viewRect.rect;
            float hidden = contentBounds.size[axis] - viewBounds.size[axis];
            if (hidden <= 0f) return viewBounds.min[axis] > contentBounds.min[axis] ? 1f : 0f;
            return (viewBounds.min[axis] - contentBounds.min[axis]) / hidden;
        }

        void SetNormalizedPosition(float value, int axis)
        {
            if (m_Content == null) return;
            Rect contentBounds = ContentBounds(), viewBounds = viewRect.rect;
            float hidden = contentBounds.size[axis] - viewBounds.size[axis];
            float contentMin = viewBounds.min[axis] - value * hidden;
            Vector3 local = m_Content.localPosition;
            float moved = contentMin - contentBounds.min[axis];
            if (Mathf.Abs(moved) <= 0.01f) return;
            local[axis] += moved;
            m_Content.localPosition = local;
            m_Velocity[axis] = 0f;
            // onValueChanged fires at once here and in Move; Unity raises it from LateUpdate once
            // it sees the content's position change.
            m_OnValueChanged.Invoke(normalizedPosition);
        }

        public float horizontalNormalizedPosition { get => GetNormalizedPosition(0); set => SetNormalizedPosition(value, 0); }
        public float verticalNormalizedPosition { get => GetNormalizedPosition(1); set => SetNormalizedPosition(value, 1); }

        public Vector2 normalizedPosition
        {
            get => new Vector2(horizontalNormalizedPosition, verticalNormalizedPosition);
            set
            {
                SetNormalizedPosition(value.x, 0);
                SetNormalizedPosition(value.y, 1);
            }
        }

        public void StopMovement() => m_Velocity = Vector2.zero;

        // Moves the content by delta (in view space) on the enabled axes, then keeps it within the view.
        void Move(Vector2 delta)
        {
            if (m_Content == null) return;
            if (!m_Horizontal) delta.x = 0f;
            if (!m_Vertical) delta.y = 0f;
            Vector3 local = m_Content.localPosition;
            local.x += delta.x;
            local.y += delta.y;
            m_Content.localPosition = local;
            Clamp();
            if (delta != Vector2.zero) m_OnValueChanged.Invoke(normalizedPosition);
        }

        /// <summary>
        /// The content is always held inside the view here, as with Unity's Clamped movement type;
        /// Unity's default, Elastic, lets it overshoot and spring back, and this stub has no
        /// movementType to choose.
        /// </summary>
        void Clamp()
        {
            Rect contentBounds = ContentBounds(), viewBounds = viewRect.rect;
            Vector3 local = m_Content.localPosition;
            for (int axis = 0; axis < 2; axis++)
            {
                float offset = 0f;
                float min = contentBounds.min[axis], max = contentBounds.max[axis];
                if (contentBounds.size[axis] <= viewBounds.size[axis])
                    offset = viewBounds.max[axis] - max > 0f && min > viewBounds.min[axis] ? 0f : Mathf.Max(0f, viewBounds.min[axis] - min) - Mathf.Max(0f, max - viewBounds.max[axis]);
                else if (min > viewBounds.min[axis]) offset = viewBounds.min[axis] - min;
                else if (max < viewBounds.max[axis]) offset = viewBounds.max[axis] - max;
                if (offset != 0f)
                {
                    local[axis] += offset;
                    m_Velocity[axis] = 0f;
                }
            }
            m_Content.localPosition = local;
        }

        protected virtual void LateUpdate()
        {
            if (m_Content == null || m_Dragging || m_Velocity == Vector2.zero) return;
            float dt = Time.unscaledDeltaTime;
            if (!inertia)
            {
                m_Velocity = Vector2.zero;
                return;
            }
            // This moves by the velocity before decaying it, whereas Unity decays the velocity
            // first and then moves by the decayed value.
            Vector2 delta = m_Velocity * dt;
            m_Velocity *= Mathf.Pow(decelerationRate, dt);
            if (Mathf.Abs(m_Velocity.x) < 1f) m_Velocity.x = 0f;
            if (Mathf.Abs(m_Velocity.y) < 1f) m_Velocity.y = 0f;
            Move(delta);
        }

        public virtual void OnInitializePotentialDrag(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            m_Velocity = Vector2.zero;
        }

        public virtual void OnBeginDrag(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !IsActive()) return;
            m_Dragging = true;
            m_LastPosition = m_Content != null ? (Vector2)m_Content.localPosition : Vector2.zero;
        }

        public virtual void OnDrag(PointerEventData eventData)
        {
            if (!m_Dragging || eventData.button != PointerEventData.InputButton.Left || !IsActive()) return;
            // The pointer's delta moves the content one unit per pixel; Unity instead maps the
            // pointer's screen position into the viewport's local space, so there the canvas scale
            // and camera change the distance moved.
            Move(eventData.delta);
            float dt = Time.unscaledDeltaTime;
            if (m_Content != null && dt > 0f)
            {
                Vector2 now = m_Content.localPosition;
                m_Velocity = Vector2.Lerp(m_Velocity, (now - m_LastPosition) / dt, dt * 10f);
                m_LastPosition = now;
            }
        }

        public virtual void OnEndDrag(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            m_Dragging = false;
        }

        // The wheel moves the content; a vertical-only view takes a horizontal wheel as vertical, and the other way.
        public virtual void OnScroll(PointerEventData data)
        {
            if (!IsActive()) return;
            Vector2 delta = data.scrollDelta;
            delta.y *= -1f;
            if (m_Vertical && !m_Horizontal)
            {
                if (Mathf.Abs(delta.x) > Mathf.Abs(delta.y)) delta.y = delta.x;
                delta.x = 0f;
            }
            if (m_Horizontal && !m_Vertical)
            {
                if (Mathf.Abs(delta.y) > Mathf.Abs(delta.x)) delta.x = delta.y;
                delta.y = 0f;
            }
            Move(delta * scrollSensitivity);
        }

        protected override void OnDisable()
        {
            m_Dragging = false;
            m_Velocity = Vector2.zero;
            base.OnDisable();
        }
    }
}
