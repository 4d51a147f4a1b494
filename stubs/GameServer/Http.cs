// Stands in for the game server's HTTP side, on the plain HTTP port: the SiteConfig the client
// fetches first, the settings pushed after login (their addresses pointing back here) and the
// website and other hosts the client calls: registration, password reset, the pages a mail or the
// browser opens (e-mail verification, a reset's new password, a guest's registration, account
// links), crash reports, the Twitch extension's message endpoint and the remote string tables. The
// secure port serves the WebSocket the client builds. Option: --remote-game-data true
// (GameSettings turn the remote string tables on).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using BrisaTec;
using BrisaTec.Ccg;
using BrisaTec.Util;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using UnityEngine;

namespace GameServer
{
    public partial class Server
    {
        /// <summary>
        /// The settings pushed after login (GameSettingsMessage): the game's own server settings
        /// (StandaloneSettingsHandle), their addresses pointing back at this server.
        /// </summary>
        public GameSettings GameSettings;

        /// <summary>
        /// Crash reports (the form fields of each) and the Twitch extension's messages (their
        /// bodies), as received.
        /// </summary>
        public readonly List<Dictionary<string, string>> ClientErrors = new List<Dictionary<string, string>>();
        public readonly List<string> TwitchMessages = new List<string>();

        static readonly string[] stringTables = { Localization.BaseStringsSuffix, Localization.WorldStringsSuffix, Localization.ServerStringsSuffix };

        /// <summary>
        /// Called once the addresses are known, before the first connection.
        /// </summary>
        internal void Start()
        {
            GameSettings = MTSingleton<StandaloneSettingsHandle>.Instance.ServerSettings.GameSettings;
            GameSettings.CrashReportHost = HttpUrl;
            GameSettings.GameDataUrlBase = HttpUrl + "/static/gamedata";
            GameSettings.GalleryUrlFormat = HttpUrl + "/gallery/{0}/{1}";
            GameSettings.TwitchOverlayPubSubUrlBase = HttpUrl + "/twitch";
            if (Option("remote-game-data") == "true")
            {
                GameSettings.RemoteGameDataEnabled = true;
                GameSettings.English_US_StringTableHash = stringTableHash("English_US" + Localization.BaseStringsSuffix);
                GameSettings.English_US_WorldStringsHash = stringTableHash("English_US" + Localization.WorldStringsSuffix);
                GameSettings.English_US_ServerStringsHash = stringTableHash("English_US" + Localization.ServerStringsSuffix);
            }
        }

        // The gallery's art (GalleryUrlFormat).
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
            app.MapPost("/Account/RegisterJsonGame", new RequestDelegate(register));
            app.MapPost("/Account/PasswordResetRequestEmailGame", new RequestDelegate(passwordReset));
            app.MapGet("/Account/VerifyEmail", new RequestDelegate(verifyEmail));
            app.MapGet("/Account/ResetPassword", context => linkForm(context, "code", a => a.PasswordResetCode, "password"));
            app.MapPost("/Account/ResetPassword", new RequestDelegate(resetPassword));
            app.MapGet("/Account/RegisterGuest", context => linkForm(context, "guestRegisterToken", a => a.Data.GuestRegisterToken, "email", "password"));
            app.MapPost("/Account/RegisterGuest", new RequestDelegate(registerGuest));
            app.MapGet("/Account/ExternalAccountLink", context => linkPage(context, context.Request.Query["OAuthProvider"]));
            app.MapGet("/Account/Twitch", context => linkPage(context, OAuthProvider.Twitch.ToString()));
            app.MapPost("/ClientError/", new RequestDelegate(clientError));
            app.MapPost("/twitch/extensions/message/{id}", new RequestDelegate(twitchMessage));
            app.MapGet("/static/gamedata/{file}", new RequestDelegate(gameData));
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
        /// The in-game registration form (RegisterInGamePanel): a new account, logged in by the
        /// token it answers with; or 400 with the errors of each field.
        /// </summary>
        async Task register(HttpContext context)
        {
            Dictionary<string, object> form = readJson(await ReadBody(context));
            string email = text(form, "email"), name = text(form, "userName"), password = text(form, "password");
            var errors = new Dictionary<string, List<string>>();
            Action<string, string> error = (field, message) =>
            {
                List<string> list;
                if (!errors.TryGetValue(field, out list))
                {
                    errors[field] = list = new List<string>();
                }
                list.Add(message);
            };
            string answer;
            lock (Lock)
            {
                if (!IsEmail(email))
                {
                    error("email", "Enter a valid e-mail address.");
                }
                else if (FindAccountByEmail(email) != null)
                {
                    error("email", "This e-mail address is already registered.");
                }
                if (name == null || name.Trim().Length < 3 || name.Trim().Length > 20)
                {
                    error("userName", "The player name must be 3 to 20 characters long.");
                }
                else if (Accounts.Any(a => string.Equals(a.Data.Name, name.Trim(), StringComparison.OrdinalIgnoreCase)))
                {
                    error("userName", "This player name is taken.");
                }
                if (!IsValidPassword(password))
                {
                    error("password", "The password must be at least 6 characters long.");
                }
                if (text(form, "passwordConfirm") != password)
                {
                    error("passwordConfirm", "The passwords do not match.");
                }
                long year, month, day;
                DateTime birth = default(DateTime);
                if (!number(form, "dobYear", out year) || !number(form, "dobMonth", out month) || !number(form, "dobDay", out day)
                    || year < 1900 || month < 1 || month > 12 || day < 1 || day > DateTime.DaysInMonth((int)year, (int)month)
                    || (birth = new DateTime((int)year, (int)month, (int)day)) > DateTime.UtcNow.AddYears(-13))
                {
                    error("dobYear", "Enter a valid birth date; you must be at least 13 years old.");
                }
                if (!flag(form, "agreeTosEula"))
                {
                    error("agreeTosEula", "You must agree to the Terms of Service.");
                }
                if (errors.Count == 0)
                {
                    Account account = CreateAccount(email, password, name.Trim(), false);
                    account.LoginToken = NewSecret();
                    account.BirthDate = birth;
                    account.MarketingOptIn = flag(form, "isSignedUpForEmailMarketing");
                    SendVerificationMail(account);
                    answer = Json.Write(new Dictionary<string, object> { { "userDataBasic", new Dictionary<string, object> { { "id", account.Id.ToString() }, { "userName", account.Data.Name }, { "gameLoginToken", account.LoginToken } } } });
                }
                else
                {
                    answer = Json.Write(new Dictionary<string, object> { { "errors", errors } });
                }
            }
            await Answer(context, errors.Count == 0 ? 200 : 400, answer);
        }

        /// <summary>
        /// The reset request of the login screen (ResetPasswordPanel): a registered account is
        /// "mailed" (logged) the link of the page that sets a new password with the reset code; 400
        /// with the field's error for an address that is none.
        /// </summary>
        async Task passwordReset(HttpContext context)
        {
            string email = text(readJson(await ReadBody(context)), "email");
            if (!IsEmail(email))
            {
                await Answer(context, 400, Json.Write(new Dictionary<string, object> { { "errors", new Dictionary<string, object> { { "email", new List<object> { "Enter a valid e-mail address." } } } } }));
                return;
            }
            lock (Lock)
            {
                Account account = FindAccountByEmail(email);
                if (account != null && !account.IsGuest)
                {
                    account.PasswordResetCode = NewSecret();
                    Console.WriteLine("mail to {0}: password reset {1}/Account/ResetPassword?accountId={2}&code={3}", account.Data.Email, HttpUrl, account.Id.value, account.PasswordResetCode);
                }
            }
            // The same answer whether or not the address has an account.
            await Answer(context, 200, "{}");
        }

        /// <summary>
        /// The link of a verification mail: the e-mail is verified, a guest becomes registered.
        /// </summary>
        Task verifyEmail(HttpContext context)
        {
            bool done = false;
            lock (Lock)
            {
                Account account = linkAccount(context, "code", a => a.VerifyCode);
                if (account != null)
                {
                    account.VerifyCode = null;
                    account.Data.SetFlag(PlayerDataStatusFlags.IsAccountPendingVerification, false);
                    account.Data.SetFlag(PlayerDataStatusFlags.IsGuestAccount, false);
                    foreach (Session session in sessions.Where(s => s.Account == account))
                    {
                        session.Send(new GuestAccountRegisteredMessage(account.Id, account.Data.Email));
                    }
                    done = true;
                }
            }
            return Page(context, done ? 200 : 404, done ? "Your e-mail address is verified." : "This link is not valid.");
        }

        /// <summary>
        /// The account of a link a mail or the game gives (its accountId and the code under key);
        /// null when the code is not the account's. Under Lock.
        /// </summary>
        Account linkAccount(HttpContext context, string key, Func<Account, string> code)
        {
            DBID id;
            Account account = DBID.TryParse(context.Request.Query["accountId"], out id) ? FindAccount(id) : null;
            return account != null && code(account) != null && code(account) == context.Request.Query[key] ? account : null;
        }

        /// <summary>
        /// The page of such a link: a plain form of the fields (each an input of its own type)
        /// that posts them back to the link.
        /// </summary>
        Task linkForm(HttpContext context, string key, Func<Account, string> code, params string[] fields)
        {
            bool valid;
            lock (Lock)
            {
                valid = linkAccount(context, key, code) != null;
            }
            if (!valid)
            {
                return Page(context, 404, "This link is not valid.");
            }
            context.Response.ContentType = "text/html; charset=utf-8";
            return context.Response.WriteAsync("<form method=\"post\">" + string.Concat(fields.Select(f => string.Format("<p>{0} <input name=\"{0}\" type=\"{0}\"></p>", f))) + "<button>OK</button></form>");
        }

        /// <summary>
        /// The reset page's post: the password login takes the new password from then on.
        /// </summary>
        async Task resetPassword(HttpContext context)
        {
            string password = (await context.Request.ReadFormAsync())["password"];
            string error;
            lock (Lock)
            {
                Account account = linkAccount(context, "code", a => a.PasswordResetCode);
                error = account == null ? "This link is not valid." : !IsValidPassword(password) ? "The password must be at least 6 characters long." : null;
                if (error == null)
                {
                    account.Password = password;
                    account.PasswordResetCode = null;
                }
            }
            await Page(context, error == null ? 200 : 400, error ?? "Your password is set.");
        }

        /// <summary>
        /// The guest's registration page's post (the link of RegisterWarningPanel, with the guest's
        /// register token): registered as the upgrade in the game does.
        /// </summary>
        async Task registerGuest(HttpContext context)
        {
            IFormCollection form = await context.Request.ReadFormAsync();
            string error;
            lock (Lock)
            {
                Account account = linkAccount(context, "guestRegisterToken", a => a.Data.GuestRegisterToken);
                error = account == null ? "This link is not valid." : RegisterGuest(account, form["email"], form["password"]);
            }
            await Page(context, error == null ? 200 : 400, error ?? "Your e-mail address is pending: open the link mailed to it.");
        }

        /// <summary>
        /// The website's page that links an account to a provider once the player has signed in
        /// there (no provider runs here: opening the page is the sign-in).
        /// </summary>
        Task linkPage(HttpContext context, string providerName)
        {
            OAuthProvider provider;
            bool done;
            lock (Lock)
            {
                done = Enum.TryParse(providerName, out provider) && provider != OAuthProvider.None && LinkOAuth(context.Request.Query["LinkCode"], provider);
            }
            return Page(context, done ? 200 : 404, done ? "Your account is linked." : "This link is not valid.");
        }

        /// <summary>
        /// A crash report (ClientCrashReporter): kept and logged.
        /// </summary>
        async Task clientError(HttpContext context)
        {
            IFormCollection form = await context.Request.ReadFormAsync();
            var report = form.ToDictionary(f => f.Key, f => f.Value.ToString());
            lock (Lock)
            {
                ClientErrors.Add(report);
            }
            string message, logType;
            report.TryGetValue("Message", out message);
            report.TryGetValue("LogType", out logType);
            Console.WriteLine("client error {0}: {1}", logType, message);
            await Answer(context, 200, "{}");
        }

        /// <summary>
        /// The Twitch extension's message endpoint, for the channel (account) of the token that
        /// authorizes the post: the overlay's state, kept and logged.
        /// </summary>
        async Task twitchMessage(HttpContext context)
        {
            string body = await ReadBody(context);
            string id = (string)context.Request.RouteValues["id"];
            string authorization = context.Request.Headers["Authorization"];
            bool allowed;
            lock (Lock)
            {
                allowed = Accounts.Any(a => a.TwitchId == id && a.TwitchAccessToken != null && authorization == "Bearer " + a.TwitchAccessToken);
                if (allowed)
                {
                    TwitchMessages.Add(body);
                }
            }
            if (!allowed)
            {
                await Answer(context, 401, "{}");
                return;
            }
            Console.WriteLine("twitch message {0}: {1}", id, overlayState(body));
            context.Response.StatusCode = 204;
        }

        /// <summary>
        /// The overlay's state in a Twitch message (the message, a wrapper, holds it gzipped in
        /// base64).
        /// </summary>
        static string overlayState(string body)
        {
            string message = text(readJson(body), "message");
            string data = message != null ? text(readJson(message), "data") : null;
            if (data == null)
            {
                return body;
            }
            using (var zipped = new GZipStream(new MemoryStream(Convert.FromBase64String(data)), CompressionMode.Decompress))
            using (var reader = new StreamReader(zipped, Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// A remote string table, named as Localization.LoadFromHttp asks for it
        /// ("English_US_StringTable.HASH.json"): the game's own table while its hash is current.
        /// </summary>
        Task gameData(HttpContext context)
        {
            string file = (string)context.Request.RouteValues["file"];
            foreach (string suffix in stringTables)
            {
                string name = "English_US" + suffix;
                if (GameSettings.RemoteGameDataEnabled && file == name + "." + stringTableHash(name) + ".json")
                {
                    return Answer(context, 200, File.ReadAllText(stringTablePath(name)));
                }
            }
            return Answer(context, 404, "{}");
        }

        static string stringTablePath(string name)
        {
            return Path.Combine(Application.dataPath, "Resources", "GameData", name + ".json");
        }

        static string stringTableHash(string name)
        {
            return Convert.ToHexString(SHA1.HashData(File.ReadAllBytes(stringTablePath(name)))).ToLowerInvariant();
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
        /// Writes a plain page for the browser.
        /// </summary>
        public static Task Page(HttpContext context, int status, string text)
        {
            context.Response.StatusCode = status;
            context.Response.ContentType = "text/plain; charset=utf-8";
            return context.Response.WriteAsync(text);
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

        static Dictionary<string, object> readJson(string json)
        {
            Dictionary<string, object> values;
            return Json.Parse(json, out values) && values != null ? values : new Dictionary<string, object>();
        }

        static string text(Dictionary<string, object> values, string key)
        {
            object value;
            return values.TryGetValue(key, out value) ? value as string : null;
        }

        static bool number(Dictionary<string, object> values, string key, out long result)
        {
            object value;
            result = 0;
            if (!values.TryGetValue(key, out value) || value == null || value is string || value is bool)
            {
                return false;
            }
            try
            {
                result = Convert.ToInt64(value);
                return true;
            }
            catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException)
            {
                return false;
            }
        }

        static bool flag(Dictionary<string, object> values, string key)
        {
            object value;
            return values.TryGetValue(key, out value) && value is bool && (bool)value;
        }
    }
}
