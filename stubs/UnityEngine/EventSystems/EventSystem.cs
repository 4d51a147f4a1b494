// Engine stand-in: the event system; the last one enabled is current. There is no pointer device, so it only
// keeps the selection (telling the old and new selected objects) and asks the raycasters (which find nothing).
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public class EventSystem : UIBehaviour
    {
        static readonly List<EventSystem> s_Systems = new List<EventSystem>();

        GameObject m_CurrentSelected;
        bool m_SelectionGuard;

        public static EventSystem current => s_Systems.Count > 0 ? s_Systems[s_Systems.Count - 1] : null;

        public int pixelDragThreshold { get; set; } = 10;

        public BaseInputModule currentInputModule => GetComponent<BaseInputModule>();

        public GameObject currentSelectedGameObject => m_CurrentSelected;

        public void SetSelectedGameObject(GameObject selected) => SetSelectedGameObject(selected, new BaseEventData(this));

        // The old selection's active components get OnDeselect, the new one's OnSelect.
        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            if (m_SelectionGuard)
            {
                Debug.LogError("Attempting to select " + selected + " while already selecting an object.");
                return;
            }
            if (selected == m_CurrentSelected) return;
            m_SelectionGuard = true;
            try
            {
                GameObject old = m_CurrentSelected;
                m_CurrentSelected = selected;
                if (old != null)
                    foreach (IDeselectHandler h in old.GetComponents<IDeselectHandler>())
                        if (!(h is Behaviour b) || b.isActiveAndEnabled) h.OnDeselect(pointer);
                if (selected != null)
                    foreach (ISelectHandler h in selected.GetComponents<ISelectHandler>())
                        if (!(h is Behaviour b) || b.isActiveAndEnabled) h.OnSelect(pointer);
            }
            finally
            {
                m_SelectionGuard = false;
            }
        }

        // Results of every active raycaster, nearest first.
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            foreach (BaseRaycaster raycaster in BaseRaycaster.s_Raycasters.ToArray())
                if (raycaster != null && raycaster.IsActive()) raycaster.Raycast(eventData, raycastResults);
            raycastResults.Sort((a, b) => a.distance.CompareTo(b.distance));
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            s_Systems.Add(this);
        }

        protected override void OnDisable()
        {
            s_Systems.Remove(this);
            base.OnDisable();
        }
    }
}
