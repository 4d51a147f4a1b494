namespace BrisaTec.Ccg
{
    /// <summary>
    /// The build's version, as shown in the main menu and sent in the hello and site config requests.
    /// </summary>
    public static class ClientConfig
    {
        public const string VersionString = "0.16.1.18";
    }
}
