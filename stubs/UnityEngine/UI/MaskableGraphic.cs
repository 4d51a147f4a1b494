// Engine stand-in: a graphic that masks can clip (there are no masks here).
namespace UnityEngine.UI
{
    public abstract class MaskableGraphic : Graphic
    {
    }
}
