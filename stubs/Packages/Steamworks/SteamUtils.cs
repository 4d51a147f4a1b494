// Package stand-in for Steamworks.NET: Steam is not running, so there is no overlay.
namespace Steamworks
{
    public static class SteamUtils
    {
        public static bool IsOverlayEnabled()
        {
            return false;
        }
    }
}
