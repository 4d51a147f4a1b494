// Package stand-in for Steamworks.NET: Steam is not running here, so initialisation fails.
namespace Steamworks
{
    public static class SteamAPI
    {
        /// <summary>
        /// There is no Steam client to connect to, so this always reports failure.
        /// </summary>
        public static bool Init()
        {
            return false;
        }
    }
}
