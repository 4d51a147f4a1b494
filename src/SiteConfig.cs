namespace BrisaTec.Ccg
{
    /// <summary>
    /// The site settings the client fetches over HTTP before its first connect, from
    /// ClientSettings.SiteConfigUrl: the front end server to connect to ("host:port") and the base
    /// URL of the website.
    /// </summary>
    public class SiteConfig
    {
        public string FrontendServerAddress;
        public string WebsiteUrl;

        /// <summary>
        /// The config received from the server; null until it has been fetched.
        /// </summary>
        public static SiteConfig ServerInstance { get; set; }

        public static SiteConfig Instance
        {
            get { return ServerInstance; }
        }

        /// <summary>
        /// The website address of a path such as "/Legal/TermsOfService".
        /// </summary>
        public string GetWebsiteUrl(string path)
        {
            return (WebsiteUrl ?? "").TrimEnd('/') + path;
        }
    }
}
