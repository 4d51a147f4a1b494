// Engine stand-in: holds the mesh a MeshRenderer draws; reading `mesh` gives the filter its own copy (or a new
// mesh when it has none).
namespace UnityEngine
{
    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }

        public Mesh mesh
        {
            get
            {
                if (sharedMesh == null || sharedMesh.m_Owner != this)
                {
                    sharedMesh = sharedMesh == null ? new Mesh() : Object.Instantiate(sharedMesh);
                    sharedMesh.m_Owner = this;
                }
                return sharedMesh;
            }
            set
            {
                sharedMesh = value;
                if (value != null) value.m_Owner = this;
            }
        }
    }
}
