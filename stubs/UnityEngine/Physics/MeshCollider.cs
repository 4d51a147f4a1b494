// Engine stand-in: a collider shaped by a mesh; keeps the mesh, bounds are the mesh's bounds in world space.
namespace UnityEngine
{
    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }

        public override Bounds bounds
        {
            get
            {
                if (sharedMesh == null) return base.bounds;
                Bounds b = sharedMesh.bounds;
                Vector3 scale = transform.lossyScale;
                Vector3 size = Vector3.Scale(b.size, new Vector3(Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z)));
                return new Bounds(transform.TransformPoint(b.center), size);
            }
        }
    }
}
