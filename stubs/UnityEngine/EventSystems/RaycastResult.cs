// Engine stand-in: one hit of a UI or physics raycast made through the event system.
namespace UnityEngine.EventSystems
{
    public struct RaycastResult
    {
        public GameObject gameObject { get; set; }
        public BaseRaycaster module;
        public float distance;

        public bool isValid => module != null && gameObject != null;
    }
}
