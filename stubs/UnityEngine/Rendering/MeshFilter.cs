// Engine stand-in: holds the mesh a MeshRenderer draws; reading `mesh` gives the filter its own copy.
namespace UnityEngine
{
    public sealed class MeshFilter : Component
    {
        Mesh m_Mesh;
        bool m_Instanced;

        public Mesh sharedMesh { get => m_Mesh; set { m_Mesh = value; m_Instanced = false; } }

        public Mesh mesh
        {
            get
            {
                if (!m_Instanced)
                {
                    m_Mesh = m_Mesh == null ? new Mesh() : Object.Instantiate(m_Mesh);
                    m_Instanced = true;
                }
                return m_Mesh;
            }
            set => sharedMesh = value;
        }
    }
}
