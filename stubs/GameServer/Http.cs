// Stands in for the game server's HTTP side: the SiteConfig the client fetches first, and the
// website's endpoints the client calls, all on the plain HTTP port.
using System;
using System.IO;
using System.Threading.Tasks;
using BrisaTec;
using BrisaTec.Ccg;
using BrisaTec.Util;
using Microsoft.AspNetCore.Http;

namespace GameServer
{
    public partial class Server
    {
        /// <summary>
        /// The settings pushed after login, their addresses pointing back at this server.
        /// </summary>
        public GameSettings GameSettings;

        /// <summary>
        /// Called once the addresses are known, before the first connection.
        /// </summary>
        internal void Start()
        {
            GameSettings = new GameSettings();
            GameSettings.CrashReportHost = HttpUrl;
            GameSettings.GameDataUrlBase = HttpUrl + "/static/gamedata";
            GameSettings.GalleryUrlFormat = HttpUrl + "/static/gallery/{0}/{1}";
            GameSettings.TwitchOverlayPubSubUrlBase = HttpUrl + "/twitch";
        }

        internal async Task Http(HttpContext context)
        {
            string path = context.Request.Path.Value ?? "";
            string body;
            using (var reader = new StreamReader(context.Request.Body))
            {
                body = await reader.ReadToEndAsync();
            }
            Console.WriteLine("http {0} {1}", context.Request.Method, context.Request.Path + context.Request.QueryString);
            int status = 404;
            string answer = "";
            lock (Lock)
            {
                if (path == "/SiteConfig")
                {
                    status = 200;
                    answer = Json.Write(new SiteConfig { FrontendServerAddress = FrontendAddress, WebsiteUrl = HttpUrl });
                }
            }
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            await context.Response.WriteAsync(answer);
        }
    }
}
