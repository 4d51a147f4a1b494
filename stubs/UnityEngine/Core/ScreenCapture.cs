// Engine stand-in: screenshots. Nothing is rendered here, so there is no picture to save.
namespace UnityEngine
{
    public static class ScreenCapture
    {
        public static void CaptureScreenshot(string filename)
        {
        }
    }
}
