// Engine stand-in: the screen, a fixed 1920x1080 display; SetResolution keeps what is set.
namespace UnityEngine
{
    public static class Screen
    {
        static readonly Resolution s_Display = new Resolution { width = 1920, height = 1080, refreshRate = 60 };

        public static int width { get; private set; } = s_Display.width;
        public static int height { get; private set; } = s_Display.height;
        public static bool fullScreen { get; set; }
        public static float dpi => 96f;
        public static ScreenOrientation orientation { get; set; } = ScreenOrientation.Landscape;
        public static int sleepTimeout { get; set; } = SleepTimeout.SystemSetting;
        public static Resolution currentResolution => s_Display;
        public static Rect safeArea => new Rect(0f, 0f, width, height);
        public static Resolution[] resolutions => new[]
        {
            new Resolution { width = 1280, height = 720, refreshRate = 60 },
            new Resolution { width = 1600, height = 900, refreshRate = 60 },
            s_Display
        };

        /// <summary>
        /// The new size shows in width and height at once here, while Unity applies the switch only
        /// when the current frame has finished.
        /// </summary>
        public static void SetResolution(int width, int height, bool fullscreen)
        {
            Screen.width = width;
            Screen.height = height;
            fullScreen = fullscreen;
        }
    }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public int refreshRate { get; set; }

        public override string ToString() => $"{width} x {height} @ {refreshRate}Hz";
    }

    public enum ScreenOrientation
    {
        Portrait = 1,
        PortraitUpsideDown = 2,
        LandscapeLeft = 3,
        Landscape = 3,
        LandscapeRight = 4,
        AutoRotation = 5
    }

    public static class SleepTimeout
    {
        public const int NeverSleep = -1;
        public const int SystemSetting = -2;
    }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
    }
}
