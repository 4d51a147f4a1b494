// Engine stand-in: a UI canvas; keeps its settings. A root canvas in screen space covers the screen: it is placed,
// scaled and sized by the engine (over the screen, or in front of its camera at planeDistance).
namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        float m_ScaleFactor = 1f;

        public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;
        public Camera worldCamera { get; set; }
        public float planeDistance { get; set; } = 100f;
        public bool overrideSorting { get; set; }
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public string sortingLayerName
        {
            get => SortingLayer.IDToName(sortingLayerID);
            set => sortingLayerID = SortingLayer.NameToID(value);
        }

        // Only a root canvas has its own scale factor; nested ones use the root's.
        public float scaleFactor
        {
            get => isRootCanvas ? m_ScaleFactor : rootCanvas.scaleFactor;
            set => m_ScaleFactor = value;
        }

        public bool isRootCanvas
        {
            get
            {
                Transform p = transform.parent;
                return p == null || p.GetComponentInParent<Canvas>() == null;
            }
        }

        Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                {
                    Canvas c = t.GetComponent<Canvas>();
                    if (c != null) root = c;
                }
                return root;
            }
        }

        void OnEnable() => Drive();
        void LateUpdate() => Drive();

        void Drive()
        {
            if (renderMode == RenderMode.WorldSpace || !isRootCanvas) return;
            float scale = m_ScaleFactor > 0f ? m_ScaleFactor : 1f;
            Camera cam = renderMode == RenderMode.ScreenSpaceCamera ? worldCamera : null;
            if (cam == null)
            {
                transform.localPosition = new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
                transform.localRotation = Quaternion.identity;
                transform.localScale = new Vector3(scale, scale, scale);
                return;
            }
            // One canvas unit covers one screen pixel at planeDistance in front of the camera.
            float height = cam.orthographic ? cam.orthographicSize * 2f : 2f * planeDistance * Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
            float unit = Screen.height > 0 ? height / Screen.height * scale : 1f;
            transform.position = cam.transform.position + cam.transform.forward * planeDistance;
            transform.rotation = cam.transform.rotation;
            transform.localScale = new Vector3(unit, unit, unit);
        }
    }
}
