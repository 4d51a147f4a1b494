// Engine stand-in: renders the mesh of the MeshFilter beside it (nothing is drawn here).
namespace UnityEngine
{
    public class MeshRenderer : Renderer
    {
    }
}
