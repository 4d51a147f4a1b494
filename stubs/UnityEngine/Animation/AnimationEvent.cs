// Engine stand-in: an event placed on an animation clip, passed to the method it names.
namespace UnityEngine
{
    public sealed class AnimationEvent
    {
    }
}
