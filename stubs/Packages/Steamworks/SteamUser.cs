// Package stand-in for Steamworks.NET: Steam is not running, so nobody is signed in.
namespace Steamworks
{
    public static class SteamUser
    {
        public static bool BLoggedOn()
        {
            return false;
        }

        public static CSteamID GetSteamID()
        {
            return CSteamID.Nil;
        }
    }
}
