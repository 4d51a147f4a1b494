using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using BrisaTec;
using BrisaTec.Ccg;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
    // The account jobs against the game server stand-in, through ClientController as
    // ApplicationInitialize creates it (TestClient boots the start).
    public class AccountTest
    {
        // A new guest account is made by the server; the login gets the player data built from it.
        [Fact]
        public void NewGuestLogsInAndGetsPlayerData()
        {
            using (var server = new TestServer())
            using (var client = new TestClient(server))
            {
                client.LoginAsNewGuest();
                ClientController controller = client.Client;
                Assert.True(controller.IsLoggedIn);
                Assert.True(controller.PlayerData.IsGuestAccount);
                DBID stored;
                Assert.True(DBID.TryParse(PlayerPrefs.GetString("GuestAccountId"), out stored));
                Assert.Equal(controller.AccountId, stored);
                Assert.NotEmpty(controller.PlayerData.DeckList.Decks);
                Assert.Equal(server.Url, controller.GameSettings.CrashReportHost);
                Assert.Empty(client.Errors);
            }
        }

        // A wrong password is refused with the error the login screen handles; an account with
        // two-factor asks for the code before it logs in.
        [Fact]
        public void PasswordLoginRefusesAWrongPasswordAndAsksForTheCode()
        {
            using (var server = new TestServer("--account", "ann@example.com:secret1", "--account", "tfa@example.com:secret2:424242"))
            using (var client = new TestClient(server))
            {
                Assert.Equal("InvalidLogin", client.TryLogin(ClientController.LoginParameters.LoginWithPassword("ann@example.com", Encoding.UTF8.GetBytes("wrong"), null, null, null, null)));
                Assert.Equal(ConnectionState.ConnectFailed, client.Client.ConnectionState);

                client.LoginWithPassword("ann@example.com", "secret1");
                Assert.Equal("ann@example.com", client.Client.PlayerData.Email);
                Assert.False(client.Client.PlayerData.IsGuestAccount);

                client.Client.Disconnect();
                bool asked = false;
                var login = ClientController.LoginParameters.LoginWithPassword("tfa@example.com", Encoding.UTF8.GetBytes("secret2"), null, null, null, () =>
                {
                    asked = true;
                    client.Client.SendTwoFactorCode(424242);
                });
                client.Login(login);
                Assert.True(asked);
                Assert.Equal("tfa@example.com", client.Client.PlayerData.Email);
            }
        }

        // The in-game registration form (as RegisterInGamePanel posts it) makes an account and
        // answers a token the client logs in with; a taken e-mail comes back as the field's error.
        [Fact]
        public void RegisteredAccountLogsInWithItsToken()
        {
            using (var server = new TestServer("--account", "taken@example.com:secret1"))
            using (var client = new TestClient(server))
            {
                Assert.Null(getSiteConfig(client.Client));
                UnityWebRequest answer = post(SiteConfig.Instance.GetWebsiteUrl("/Account/RegisterJsonGame"), registration("new@example.com", "NewPlayer"));
                Assert.Equal(200, answer.responseCode);
                Dictionary<string, object> data, user = null;
                string error, id = null, token = null;
                Assert.True(Json.Parse(answer.downloadHandler.text, out data) && Json.TryGetValue(data, "userDataBasic", out user, out error));
                Assert.True(Json.TryGetValue(user, "id", out id, out error) && Json.TryGetValue(user, "gameLoginToken", out token, out error));

                // As the panel then does: remember the login and log in with the token (MainMenu2.loginWithToken).
                DBID accountId;
                Assert.True(DBID.TryParse(id, out accountId));
                client.Client.RememberMe = true;
                client.Client.LoginInfo.AccountId = accountId;
                client.Client.LoginInfo.Token = token;
                Assert.True(client.Client.CanLoginWithToken);
                client.Login(ClientController.LoginParameters.LoginWithToken(client.Client.LoginInfo.AccountId, client.Client.LoginInfo.Token, null, null, null));
                Assert.Equal("NewPlayer", client.Client.PlayerName);
                Assert.Equal("new@example.com", client.Client.PlayerData.Email);
                Assert.True(client.Client.PlayerData.IsAccountPendingVerification);

                answer = post(SiteConfig.Instance.GetWebsiteUrl("/Account/RegisterJsonGame"), registration("taken@example.com", "Other"));
                Assert.Equal(400, answer.responseCode);
                var panel = inactive<RegisterInGamePanel>();
                foreach (FieldInfo field in typeof(RegisterInGamePanel).GetFields().Where(f => f.FieldType == typeof(Text)))
                {
                    field.SetValue(panel, new GameObject(field.Name).AddComponent<Text>());
                }
                typeof(RegisterInGamePanel).GetMethod("HandleRegisterResponse", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(panel, new object[] { answer.downloadHandler.text });
                Assert.Contains("already registered", panel.EmailErrors.text);
                Assert.Equal("", panel.PlayerNameErrors.text);
            }
        }

        // A reset request (as ResetPasswordPanel posts it) mails the registered address the link
        // of the page that sets a new password, which the password login then takes instead of the
        // old; a wrong code is refused, and an address that is none is a field error.
        [Fact]
        public void PasswordResetIsMailedToTheRegisteredAddress()
        {
            using (var server = new TestServer("--account", "ann@example.com:secret1"))
            using (var client = new TestClient(server))
            {
                Assert.Null(getSiteConfig(client.Client));
                string url = SiteConfig.Instance.GetWebsiteUrl("/Account/PasswordResetRequestEmailGame");
                Assert.Equal(200, post(url, new Dictionary<string, object> { ["email"] = "ann@example.com" }).responseCode);
                UnityWebRequest bad = post(url, new Dictionary<string, object> { ["email"] = "not an address" });
                Assert.Equal(400, bad.responseCode);
                Assert.Contains("\"email\"", bad.downloadHandler.text);

                // The mail's link, opened in the browser, and its form posted.
                string line = server.WaitForOutput("mail to ann@example.com: password reset ");
                string link = line.Substring(line.IndexOf("http", StringComparison.Ordinal));
                Assert.Equal(200, open(link));
                var form = new Dictionary<string, string> { ["password"] = "secret2" };
                Assert.Equal(400, postForm(link + "0", form));
                Assert.Equal(200, postForm(link, form));
                Assert.Equal("InvalidLogin", client.TryLogin(ClientController.LoginParameters.LoginWithPassword("ann@example.com", Encoding.UTF8.GetBytes("secret1"), null, null, null, null)));
                client.LoginWithPassword("ann@example.com", "secret2");
            }
        }

        // A guest gets an e-mail and password in the game; it is pending until the mailed link is
        // opened, then registered, and logs in with the password.
        [Fact]
        public void GuestUpgradeIsPendingUntilTheMailIsVerified()
        {
            using (var server = new TestServer())
            using (var client = new TestClient(server))
            {
                client.LoginAsNewGuest();
                ClientController controller = client.Client;
                string result = "none";
                controller.LinkRegisterRhinoAccount("guest@example.com", "secret1", CancellationToken.None, error => result = error);
                TestClient.Step(() => result != "none" && controller.PlayerData.IsAccountPendingVerification, "the upgrade");
                Assert.Null(result);
                Assert.Equal("guest@example.com", controller.PlayerData.Email);
                Assert.True(controller.PlayerData.IsGuestAccount);

                // The mail's link, opened in the browser.
                string line = server.WaitForOutput("mail to guest@example.com: verify ");
                Assert.Equal(200, open(line.Substring(line.IndexOf("http", StringComparison.Ordinal))));
                TestClient.Step(() => !controller.PlayerData.IsGuestAccount, "the registration");
                Assert.False(controller.PlayerData.IsAccountPendingVerification);

                controller.Disconnect();
                client.LoginWithPassword("guest@example.com", "secret1");
                Assert.Equal(controller.AccountId, controller.PlayerData.AccountId);
            }
        }

        // The server drops the socket; the client reconnects with its reconnect token, and what it
        // sent meanwhile reaches the server.
        [Fact]
        public void DroppedSocketReconnectsAndResends()
        {
            using (var server = new TestServer())
            using (var client = new TestClient(server))
            {
                client.LoginAsNewGuest();
                ClientController controller = client.Client;
                TestClient.Step(() => controller.LastReportedPlayerCount > 0, "a ping answer");
                GameDifficulty other = controller.PlayerData.Difficulty == GameDifficulty.Hard ? GameDifficulty.Easy : GameDifficulty.Hard;

                server.Command("drop " + controller.AccountId);
                TestClient.Step(() => controller.IsReconnecting, "the drop");
                controller.SetDifficulty(other);
                TestClient.Step(() => controller.ConnectionState == ConnectionState.LoggedIn, "the reconnect");
                server.WaitForOutput("<- SetDifficultyMessage");

                client.LoginAsGuestAgain();
                Assert.Equal(other, controller.PlayerData.Difficulty);
            }
        }

        // Logging out ends the session on the server; a forced logout disconnects the client for
        // good.
        [Fact]
        public void LogoutEndsTheSessionAndForcedLogoutDisconnects()
        {
            using (var server = new TestServer())
            using (var client = new TestClient(server))
            {
                client.LoginAsNewGuest();
                ClientController controller = client.Client;
                controller.Disconnect();
                Assert.False(controller.IsConnected);
                server.WaitForOutput("<- LogoutMessage");
                server.WaitForOutput("socket closed");

                client.LoginAsGuestAgain();
                server.Command("forcelogout " + controller.AccountId);
                TestClient.Step(() => controller.ConnectionState == ConnectionState.ConnectFailed, "the forced logout");
                Assert.False(controller.AllowAutoConnect);
            }
        }

        // The welcome questionnaire's answers (as WelcomePanel sends them) and the difficulty they
        // give are stored with the account.
        [Fact]
        public void OnboardingAnswersAreStored()
        {
            using (var server = new TestServer())
            using (var client = new TestClient(server))
            {
                client.LoginAsNewGuest();
                ClientController controller = client.Client;
                controller.SendIntroSurveyResponse(WelcomeStage.Init, null);
                controller.SendIntroSurveyResponse(WelcomeStage.Hearth, "Welcome_Hearth_Answer2");
                controller.SetDifficulty(GameDifficulty.Hard);
                controller.SetPlayerSurvey(new PlayerSurvey { PlayedHearthstone = true });
                server.WaitForOutput("survey Hearth: Welcome_Hearth_Answer2");

                client.LoginAsGuestAgain();
                Assert.Equal(GameDifficulty.Hard, controller.PlayerData.Difficulty);
                Assert.True(controller.PlayerData.PlayerSurvey.PlayedHearthstone);
                Assert.False(controller.PlayerData.PlayerSurvey.PlayedMagicTheGathering);
            }
        }

        // The server's login alert comes with its greeting, and a broadcast notice reaches the
        // client's notifications; a guest who has won gets the register warning at login, and once
        // acknowledged it waits out its cooldown. The warning's register button opens the
        // website's form, whose post registers the guest as the upgrade in the game does (pending,
        // mailed); the used link is refused.
        [Fact]
        public void LoginNotificationIsShownUntilAcknowledged()
        {
            using (var server = new TestServer("--login-alert", "Maintenance at noon"))
            using (var client = new TestClient(server))
            {
                client.LoginAsNewGuest();
                ClientController controller = client.Client;
                Assert.Equal("Maintenance at noon", controller.LoginAlert);
                Assert.False(controller.LoginNotificationGuid.IsValid);
                server.Command("broadcast Servers restart at noon");
                TestClient.Step(() => ClientSocialManager.Instance.Notifications.Any(n => n.Type == SocialNotify.NotificationBroadcast), "the broadcast");

                server.Command("wins " + controller.AccountId + " 1");
                client.LoginAsGuestAgain();
                GUID shown = controller.LoginNotificationGuid;
                Assert.Equal("RegisterWarning", LoginNotificationDatabase.Instance.Get(shown).Name);
                // As LoginNotificationPanel does when it hides.
                controller.AcknowledgeLoginNotification(shown);

                controller.LoginNotificationGuid = GUID.Invalid;
                client.LoginAsGuestAgain();
                Assert.False(controller.LoginNotificationGuid.IsValid);

                string url = null;
                Application.LogCallback opened = (text, stack, type) => url = text.StartsWith("OpenURL: ", StringComparison.Ordinal) ? text.Substring(9) : url;
                Application.logMessageReceived += opened;
                typeof(RegisterWarningPanel).GetMethod("onRegisterButtonPointerClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(inactive<RegisterWarningPanel>(), null);
                Application.logMessageReceived -= opened;
                Assert.Equal(200, open(url));
                var form = new Dictionary<string, string> { ["email"] = "web@example.com", ["password"] = "secret1" };
                Assert.Equal(200, postForm(url, form));
                server.WaitForOutput("mail to web@example.com: verify ");
                TestClient.Step(() => controller.PlayerData.IsAccountPendingVerification, "the registration");
                Assert.Equal("web@example.com", controller.PlayerData.Email);
                Assert.Equal(400, postForm(url, form));
            }
        }

        // A favourite card (CardInfoPanel's option) and a user setting come back in the next
        // player data.
        [Fact]
        public void OptionAndUserSettingComeBackInThePlayerData()
        {
            using (var server = new TestServer())
            using (var client = new TestClient(server))
            {
                client.LoginAsNewGuest();
                ClientController controller = client.Client;
                CardData card = CardDatabase.Instance.byguid.Values.First(c => !c.Hide && c.guid != controller.FavoriteCard);
                var panel = inactive<CardInfoPanel>();
                panel.FavoriteButton = new GameObject("Favorite").AddComponent<Button>();
                typeof(CardInfoPanel).GetField("cardData", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(panel, card);
                typeof(CardInfoPanel).GetMethod("onClickFavorite", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(panel, null);
                controller.PrivacySetting = 1;
                controller.SaveUserSettings();
                TestClient.Step(() => controller.FavoriteCard == card.guid, "the option's echo");

                client.LoginAsGuestAgain();
                Assert.Equal(card.guid, controller.FavoriteCard);
                Assert.Equal(1, controller.PrivacySetting);
            }
        }

        // Another player's profile comes from the server, as ShowPlayerProfile asks for it.
        [Fact]
        public void AnotherPlayersProfile()
        {
            using (var server = new TestServer("--account", "ann@example.com:secret1"))
            using (var client = new TestClient(server))
            {
                client.LoginWithPassword("ann@example.com", "secret1");
                DBID ann = client.Client.AccountId;
                client.Client.Disconnect();
                client.LoginAsNewGuest();
                ClientController controller = client.Client;

                GetPlayerProfile_FeCl answer = null;
                ulong token = controller.RegisterMessageHandler(controller, (message, context) => answer = message as GetPlayerProfile_FeCl);
                controller.Send(new GetPlayerProfile_ClFe(token, ann));
                TestClient.Step(() => answer != null, "the profile");
                Assert.Equal(ann, answer.Data.Id);
                Assert.Equal("ann", answer.Data.Name);
                Assert.False(answer.Data.Online);
                Assert.NotNull(answer.Data.Cards);
            }
        }

        // An error logged after login goes to the crash report endpoint GameSettings names.
        [Fact]
        public void LoggedErrorReachesTheCrashReports()
        {
            using (var server = new TestServer())
            using (var client = new TestClient(server))
            {
                client.LoginAsNewGuest();
                UnityEngine.Debug.isDebugBuild = false;
                try
                {
                    XDebug.LogError("Something broke in the test");
                    server.WaitForOutput("client error Error: Something broke in the test");
                }
                finally
                {
                    UnityEngine.Debug.isDebugBuild = true;
                }
            }
        }

        // With Twitch linked through the website's page, the overlay gets its token from the server
        // and posts the scene's state to the extension's endpoint.
        [Fact]
        public void TwitchOverlayPostsItsState()
        {
            using (var server = new TestServer())
            using (var client = new TestClient(server))
            {
                client.LoginAsNewGuest();
                ClientController controller = client.Client;
                XResult<string> code = null;
                controller.LinkOAuthBrowser(result => code = result);
                TestClient.Step(() => code != null, "the link code");
                Assert.True(code.Success);
                // The page OptionsStreamingPanel opens in the browser.
                Assert.Equal(200, open(SiteConfig.Instance.GetWebsiteUrl("/Account/Twitch?LinkCode=" + code.Result)));
                TestClient.Step(() => controller.PlayerData.LinkedOAuthProviders != null && controller.PlayerData.LinkedOAuthProviders.Contains(OAuthProvider.Twitch), "the link");

                GlobalSingleton<TwitchOverlayController>.GetOrCreateInstance();
                string line = null;
                TestClient.Step(() => (line = server.Output.FirstOrDefault(l => l.StartsWith("twitch message"))) != null, "the overlay's post");
                Assert.Contains("MainMenu", line);
            }
        }

        // The main menu's quick launch is computed from the player data the server sent: a new
        // player is offered the first story mission.
        [Fact]
        public void QuickLaunchFromThePlayerData()
        {
            using (var server = new TestServer())
            using (var client = new TestClient(server))
            {
                client.LoginAsNewGuest();
                var menu = inactive<MainMenu2>();
                MainMenu2.QuickLaunchInfo info = menu.GetQuickLaunchToDisplay();
                Assert.NotNull(info);
                Assert.Equal("BeginStory", info.Title);
            }
        }

        // Loading tips come from the shipped tips table, each of them for every player; the
        // performance overlay's frame rate goes to the server's log. (The guide saves its tooltip
        // settings as the user setting above does; the credits read nothing.)
        [Fact]
        public void LoadingTipsAndPerformanceOverlayReadShippedDataAndTheServer()
        {
            using (var server = new TestServer())
            using (var client = new TestClient(server))
            {
                client.LoginAsNewGuest();
                var tips = inactive<LoadingTipsController>();
                tips.LoadingTipText0 = tips.gameObject.AddComponent<Text>();
                tips.LoadingTipText1 = new GameObject("Tip1").AddComponent<Text>();
                tips.LoadingTipLerpToggle0 = tips.gameObject.AddComponent<LerpToggleCanvasGroup>();
                tips.LoadingTipLerpToggle1 = tips.LoadingTipText1.gameObject.AddComponent<LerpToggleCanvasGroup>();
                tips.gameObject.SetActive(true);
                tips.ShowLoadingTips();
                TestClient.Step(() => tips.LoadingTipText1.text != "", "a tip");
                Assert.Contains(tips.LoadingTipText1.text, new[] { Localization.Get("LoadingTip_Story"), Localization.Get("LoadingTip_DailyMissions") });
                Assert.Equal(new[] { "LoadingTip_Story", "LoadingTip_DailyMissions" }, eligibleTips());

                PerformanceTracker.Instance.BeginWatch();
                for (int i = 0; i < 10; i++)
                {
                    EngineHost.Step();
                }
                PerformanceTracker.Instance.EndWatch("TestScreen");
                server.WaitForOutput("log: FPS for TestScreen");
            }
        }

        static IEnumerable<string> eligibleTips()
        {
            var eligible = (List<LoadingTipData>)typeof(LoadingTipsPicker).GetField("eligible", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(LoadingTipsPicker.Instance);
            return eligible.Select(t => t.StringKey);
        }

        static string getSiteConfig(ClientController controller)
        {
            string error = "none";
            controller.GetSiteConfig((config, e) => error = e);
            TestClient.Step(() => error != "none", "the site config");
            return error;
        }

        // The registration form's fields as RegisterInGamePanel sends them.
        static Dictionary<string, object> registration(string email, string name)
        {
            return new Dictionary<string, object>
            {
                ["email"] = email, ["userName"] = name, ["password"] = "secret1", ["passwordConfirm"] = "secret1",
                ["dobYear"] = 1990, ["dobDay"] = 12, ["dobMonth"] = 5, ["agreeTosEula"] = true, ["isSignedUpForEmailMarketing"] = false,
            };
        }

        // A JSON post as the panels make it.
        static UnityWebRequest post(string url, Dictionary<string, object> data)
        {
            var request = new UnityWebRequest(url);
            request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(Json.Write(data)));
            request.uploadHandler.contentType = "application/json";
            request.downloadHandler = new DownloadHandlerBuffer();
            request.method = UnityWebRequest.kHttpVerbPOST;
            AsyncOperation operation = request.SendWebRequest();
            TestClient.Step(() => operation.isDone, "the answer of " + url);
            return request;
        }

        // A page opened in the browser: its status.
        static long open(string url)
        {
            var request = new UnityWebRequest(url);
            request.downloadHandler = new DownloadHandlerBuffer();
            AsyncOperation operation = request.SendWebRequest();
            TestClient.Step(() => operation.isDone, "the page " + url);
            return request.responseCode;
        }

        // A form posted as the browser posts it: its status.
        static int postForm(string url, Dictionary<string, string> fields)
        {
            using (var http = new HttpClient())
            {
                return (int)http.PostAsync(url, new FormUrlEncodedContent(fields)).Result.StatusCode;
            }
        }

        // A component on an inactive object: no Awake or Start runs (a panel without its prefab).
        static T inactive<T>() where T : Component
        {
            var go = new GameObject(typeof(T).Name);
            go.SetActive(false);
            return go.AddComponent<T>();
        }
    }
}
