// Package stand-in for Unity UI Extensions (UIParticleSystem): a UI graphic for the ParticleSystem beside it; nothing is drawn.
namespace UnityEngine.UI.Extensions
{
    public class UIParticleSystem : MaskableGraphic
    {
    }
}
