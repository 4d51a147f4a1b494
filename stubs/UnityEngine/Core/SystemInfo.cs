// Engine stand-in: facts about the machine; there is no graphics device here.
namespace UnityEngine
{
    public static class SystemInfo
    {
        public static string graphicsDeviceName => "Null Device";
    }
}
