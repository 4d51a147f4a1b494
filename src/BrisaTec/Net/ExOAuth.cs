namespace BrisaTec.Net
{
    /// <summary>
    /// The external accounts a player can sign in with; the values match OAuthProvider.
    /// </summary>
    public static class ExOAuth
    {
        public enum Provider
        {
            None = 0,
            Rhino = 1,
            Google = 2,
            Facebook = 3,
            Twitch = 4
        }
    }
}
