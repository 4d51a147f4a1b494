// Engine stand-in: a collider shaped by a mesh; keeps the mesh.
namespace UnityEngine
{
    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
    }
}
