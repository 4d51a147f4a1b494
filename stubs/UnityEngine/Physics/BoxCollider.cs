// Engine stand-in: a box-shaped collider; keeps its centre and size, bounds are the box in world space.
namespace UnityEngine
{
    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        /// <summary>
        /// Ignores enabled, unlike Unity, which gives an empty box for a disabled collider.
        /// </summary>
        public override Bounds bounds
        {
            get
            {
                Vector3 worldCenter = transform.TransformPoint(center);
                Vector3 s = Vector3.Scale(size, transform.lossyScale);
                Vector3 extents = Vector3.zero;
                Quaternion r = transform.rotation;
                foreach (Vector3 axis in new[] { Vector3.right * s.x, Vector3.up * s.y, Vector3.forward * s.z })
                {
                    Vector3 a = r * axis * 0.5f;
                    extents += new Vector3(Mathf.Abs(a.x), Mathf.Abs(a.y), Mathf.Abs(a.z));
                }
                return new Bounds(worldCenter, extents * 2f);
            }
        }
    }
}
