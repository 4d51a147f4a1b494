// Engine stand-in: the event system; the last one enabled is current. There is no pointer device, so it only
// keeps the selection and asks the raycasters (which find nothing) when asked.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public class EventSystem : UIBehaviour
    {
        static readonly List<EventSystem> s_Systems = new List<EventSystem>();

        GameObject m_CurrentSelected;

        public static EventSystem current
        {
            get => s_Systems.Count > 0 ? s_Systems[s_Systems.Count - 1] : null;
            set
            {
                int index = s_Systems.IndexOf(value);
                if (index < 0) return;
                s_Systems.RemoveAt(index);
                s_Systems.Add(value);
            }
        }

        public int pixelDragThreshold { get; set; } = 10;

        public BaseInputModule currentInputModule => GetComponent<BaseInputModule>();

        public GameObject currentSelectedGameObject => m_CurrentSelected;

        public void SetSelectedGameObject(GameObject selected) => SetSelectedGameObject(selected, new BaseEventData(this));

        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer) => m_CurrentSelected = selected;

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
