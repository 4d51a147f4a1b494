// Stands in for the game server's HTTP side, on the plain HTTP port: the SiteConfig the client
// fetches first, the settings pushed after login (their addresses pointing back here) and the
// website's endpoints the client calls. The secure port serves the WebSocket the client builds.
using System;
using System.IO;
using System.Threading.Tasks;
using BrisaTec;
using BrisaTec.Ccg;
using BrisaTec.Util;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace GameServer
{
    public partial class Server
    {
        /// <summary>
        /// The settings pushed after login (GameSettingsMessage).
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
            GameSettings.GalleryUrlFormat = HttpUrl + "/gallery/{0}/{1}";
            GameSettings.TwitchOverlayPubSubUrlBase = HttpUrl + "/twitch";
        }

        // p19: the gallery's art (GalleryUrlFormat).
        partial void MapGalleryArt(WebApplication app);

        internal void MapHttp(WebApplication app)
        {
            app.Use(next => context =>
            {
                Console.WriteLine("http {0} {1}", context.Request.Method, context.Request.Path + context.Request.QueryString);
                return next(context);
            });
            app.Map("/ws/", new RequestDelegate(webSocket));
            app.MapGet("/SiteConfig", new RequestDelegate(siteConfig));
            MapGalleryArt(app);
        }

        async Task webSocket(HttpContext context)
        {
            if (!context.WebSockets.IsWebSocketRequest)
            {
                context.Response.StatusCode = 400;
                return;
            }
            var connection = new Connection(await context.WebSockets.AcceptWebSocketAsync());
            await connection.Run(this);
        }

        Task siteConfig(HttpContext context)
        {
            return Answer(context, 200, Json.Write(new SiteConfig { FrontendServerAddress = FrontendAddress, WebsiteUrl = HttpUrl }));
        }

        /// <summary>
        /// Writes a JSON answer.
        /// </summary>
        public static Task Answer(HttpContext context, int status, string json)
        {
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            return context.Response.WriteAsync(json ?? "");
        }

        /// <summary>
        /// The request's body as text.
        /// </summary>
        public static async Task<string> ReadBody(HttpContext context)
        {
            using (var reader = new StreamReader(context.Request.Body))
            {
                return await reader.ReadToEndAsync();
            }
        }
    }
}
