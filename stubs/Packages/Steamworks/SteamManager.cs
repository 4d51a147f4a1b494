// Package stand-in for the SteamManager script that comes with Steamworks.NET: Steam is not running, so it never initialises.
using Steamworks;

public static class SteamManager
{
    public static uint SteamAppId;

    private static bool? initialized;

    /// <summary>
    /// The first read starts the Steam API; SteamAPI.Init reports that Steam is not running, so
    /// this stays false.
    /// </summary>
    public static bool Initialized
    {
        get
        {
            if (!initialized.HasValue)
            {
                initialized = SteamAPI.Init();
            }
            return initialized.Value;
        }
    }
}
