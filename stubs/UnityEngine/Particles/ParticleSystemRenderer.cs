// Engine stand-in: the renderer of a particle system; keeps its materials.
namespace UnityEngine
{
    public sealed class ParticleSystemRenderer : Renderer
    {
        public Material trailMaterial { get; set; }
    }
}
