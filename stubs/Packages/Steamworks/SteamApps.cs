// Package stand-in for Steamworks.NET: Steam is not running, so no game language is known.
namespace Steamworks
{
    public static class SteamApps
    {
        public static string GetCurrentGameLanguage()
        {
            return string.Empty;
        }
    }
}
