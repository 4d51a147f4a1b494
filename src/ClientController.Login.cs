/*
 * Starts the client and drives its connect-and-login sequence. ApplicationInitialize sets up the
 * process-wide singletons and databases once, and Init wires scene and settings events, chooses
 * stand-alone or online mode and loads the saved login info. ConnectAndLogin stores a
 * LoginParameters object in loginParams, and DoConnectAndLogin, updateConnecting, sendHello and
 * performLoginAction move it forward one step at a time: site config, then socket, then hello,
 * then the chosen login action. connectAndLoginSuccess or connectAndLoginFail ends the sequence by
 * clearing loginParams before invoking its callback. Unity lifecycle callbacks track focus and
 * pause, reconnect after a long pause, and schedule or cancel one reminder notification.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.Security;
using System.Text;
using BrisaTec;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UObject = UnityEngine.Object;
using XTime = BrisaTec.Util.XTime;
using Json = BrisaTec.Util.Json;

namespace BrisaTec.Ccg {
    public partial class ClientController : GlobalSingleton<ClientController> {

        /// <summary>
        /// The body runs once per process: applicationInitialized is set only after every
        /// singleton, database and the Steam setup are done, so any later call returns at once.
        /// </summary>
        public static void ApplicationInitialize() {
            if(!applicationInitialized) {
                XDebug.Log("Development build is OFF.");
                Shader.EnableKeyword("UNITY_UI_CLIP_RECT");

                var clientController = ClientController.GetOrCreateInstance();
                clientController.Init();
                PlatformDependentInitialization.Init();

                var qualitySettingsManager = QualitySettingsManager.GetOrCreateInstance();
                qualitySettingsManager.Init();

                GameVersioning.Init();
                DBID.Init();
                // ReSharper disable once ObjectCreationAsStatement
                new InputNormalizer();
                ModalStates.Instance.HardReset();
                ArtDatabase.Instantiate();
                AchievementDatabase.Instantiate();
                PerformanceTracker.GetOrCreateInstance();
                LocalNotificationController.GetOrCreateInstance();
                WorldDatabase.Instantiate();
                DailyMissionDatabase.Instantiate();
                ArtDatabase.Instantiate();
                CardDatabase.Instantiate();

                var settingsController = BrisaTec.Util.GlobalSingleton<SettingsController>.GetOrCreateInstance();
                settingsController.Init();

                ClientSocialManager.GetOrCreateInstance();
                MainThreadDispatcher.GetOrCreateInstance();

                // allows starting without Steam for testing
                var commandLineArgs = System.Environment.GetCommandLineArgs();
                bool standAlone = false;
                // Every command-line argument is compared case-insensitively, so "-StandAlone"
                // anywhere in the list also matches; the resulting local only decides whether
                // Steam is set up.
                foreach(string s in commandLineArgs) {
                    if(string.Equals("-standalone", s, StringComparison.OrdinalIgnoreCase)) {
                        standAlone = true;
                        break;
                    }
                }

                if(!standAlone) {
                    SteamManager.SteamAppId = Globals.SteamAppId;
                    // The property is read only after SteamAppId is assigned, and its value is
                    // discarded.
                    _ = SteamManager.Initialized;
                }

                applicationInitialized = true;

                // Guarantees Hints is non-null from this point, so later code can use it without a
                // null check.
                if(ClientController.Instance.playerData.Hints == null) {
                    ClientController.Instance.playerData.Hints = new SHints();
                }

                // This is the instance flag that Init computed from AllowStandAlone and
                // PlayerPrefs, not the command-line standAlone local.
                if(ClientController.Instance.IsStandAlone) {
                    ClientController.Instance.loadLocal();
                }

            }
        }

        
        /// <summary>
        /// Passes every mob in the world database's byguid table to PlayerSaveData.LoadMob,
        /// skipping those marked editorOnly.
        /// </summary>
        static void loadAllMobs() {
            foreach(KeyValuePair<GUID, MobData> p in WorldDatabase.Instance.mobdb.byguid) {
                if(!p.Value.editorOnly) {
                    PlayerSaveData.LoadMob(p.Value);
                }
            }
        }
		
        /// <summary>
        /// Detaches the handlers that Init attached and disposes the connection; nulling
        /// clientConnection makes a second OnDestroy skip the dispose.
        /// </summary>
        public override void OnDestroy() {
            SceneManager.sceneLoaded -= OnSceneLoaded;
            if(GameSettingsHandle !=null) {
                GameSettingsHandle.OnGameSettingsChanged -= OnGameSettingsChanged;
            }
            if(clientConnection != null) {
                clientConnection.Dispose();
                clientConnection = null;
            }
        }

        /// <summary>
        /// Mirrors window focus into the LostFocus modal state, but only once GameDatabase is
        /// instantiated; before that, focus changes are ignored.
        /// </summary>
        public void OnApplicationFocus(bool hasFocus) {
            if(GameDatabase.IsInstantiated) {
                if(hasFocus) {
                    ModalStates.Instance.Clear(ModalState.LostFocus);
                } else {
                    ModalStates.Instance.Set(ModalState.LostFocus, actor: null);
                }
            }
        }

        /// <summary>
        /// On resume, the connection is rebooted only if a pause was recorded and it lasted longer
        /// than ReconnectExpiry. Example: paused at 1,000,000 ms and resumed at 1,200,000 ms; with
        /// an expiry of 120,000 the difference of 200,000 exceeds it, so rebootConnection runs.
        /// </summary>
        public void OnApplicationPause(bool paused) {
            if(!paused) {
                ApplicationResumeTime = XTime.Milliseconds;
                // last sign of life before disconnect is at least 2 minutes
                if(ApplicationPauseTime > 0 && ApplicationResumeTime - ApplicationPauseTime > ReconnectExpiry) {
                    // because Unity sockets clients don't terminate sockets that are paused, once
                    // a mobile device becomes awake we close the connection as we will be in reconnect state anyway.
                    // There is no problem to reconnect at this point. Therefore we relieve the
                    // server from sending keep alive pings to a socket that most likely is dead.
                    rebootConnection("Application awaken");
                }
                // Resetting to 0 means a later resume without a new pause can never trigger
                // another reboot.
                ApplicationPauseTime = 0;
                // Resuming removes the reminder that was scheduled when the app paused.
                StartTryCancelLocalNotificationCoroutine();
            } else {
                // Records the pause start for the resume check and schedules the background
                // reminder.
                ApplicationPauseTime = XTime.Milliseconds;
                TryScheduleLocalNotification();
                // this does not fire on reload with Unity Editor. OnApplicationQuit() is trigggered.
            }
        }

        /// <summary>
        /// Quitting saves the resolution, sets HasApplicationQuit and schedules the reminder in the
        /// same way pausing does.
        /// </summary>
        void OnApplicationQuit() {
            OptionsGraphicsPanel.SaveResolutionOnQuit();
            HasApplicationQuit = true;
            TryScheduleLocalNotification();
        }

        /// <summary>
        /// Always cancels the pending reminder first, then schedules at most one. The pick is the
        /// first in-progress mission, in dictionary order, that exists, is not DevOnly or Hide, and
        /// has a reminder key that localizes to non-empty text; it fires one day from now. If no
        /// mission qualifies, nothing is scheduled.
        /// </summary>
        void TryScheduleLocalNotification() {
            var notificationController = LocalNotificationController.Instance;
            DoCancelLocalNotifications(notificationController);
            if(HasMissionState) {
                foreach(GUID id in MissionState.InProgress.Keys) {
                    MissionData mission = WorldDatabase.Instance.GetMission(id);
                    if(mission != null && !mission.DevOnly && !mission.Hide && !string.IsNullOrEmpty(mission.ReminderNotification)) {
                        string content = Localization.TryGet(mission.ReminderNotification);
                        if(!string.IsNullOrEmpty(content)) {
                            DateTime fireUtc = DateTime.UtcNow + TimeSpan.FromDays(1);
                            // The same id that DoCancelLocalNotifications cancels, so every cancel
                            // also removes this reminder.
                            const LocalNotificationController.NotificationId notificationId = LocalNotificationController.NotificationId.CreditsRegenerate;
                            notificationController.SendNotification(notificationId, fireUtc, title: Localization.Get("GameTitle"), content, NotificationImportance.High, badge: null, repeatDaily: false, useDefaultLightAndSound: false, placeInGameNotificationCenter: true, "");
                            // Stops after the first notification is sent, so later missions are
                            // not considered.
                            return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The coroutine is tracked in TryCancelLocalNotificationCoroutine, and it clears that
        /// field itself when it finishes.
        /// </summary>
        void StartTryCancelLocalNotificationCoroutine() {
            MonoBehaviourUtil.SafeStartSingleCoroutine(this, ref TryCancelLocalNotificationCoroutine, TryCancelLocalNotification());
        }

        /// <summary>
        /// Waits one frame at a time while LocalNotificationController.Instance converts to false,
        /// then cancels the reminder, so it works even when called before that controller exists.
        /// </summary>
        IEnumerator TryCancelLocalNotification() {
            LocalNotificationController notificationController;
            while(!(notificationController = LocalNotificationController.Instance)) {
                yield return null;
            }
            DoCancelLocalNotifications(notificationController);

            // Clearing the field marks the coroutine as finished.
            TryCancelLocalNotificationCoroutine = null;
        }

        static void DoCancelLocalNotifications(LocalNotificationController notificationController) {
            notificationController.CancelNotification(LocalNotificationController.NotificationId.CreditsRegenerate);
        }

        /// <summary>
        /// Keeps the activity-marking loop in updateActivityCoroutine, started through the same
        /// single-coroutine helper.
        /// </summary>
        public void StartUpdateActivityCoroutine() {
            MonoBehaviourUtil.SafeStartSingleCoroutine(this, ref updateActivityCoroutine, DoUpdateActivityCoroutine());
        }

        /// <summary>
        /// Marks the player active at once, then again every ChunkDuration, using UTC time and the
        /// local zone's base offset. Ticks without player data or an activity log are skipped, but
        /// the loop never ends on its own.
        /// </summary>
        IEnumerator DoUpdateActivityCoroutine() {
            for(;;) {
                if(HasPlayerData && PlayerData.PlayerActivityLog != null) {
                    PlayerData.PlayerActivityLog.MarkActive(DateTime.UtcNow, TimeZoneInfo.Local.BaseUtcOffset);
                }
                yield return new WaitForSeconds((float)PlayerActivityLog.ChunkDuration.TotalSeconds);
            }
        }

        /// <summary>
        /// Clearing loginParams first makes any connect sequence in progress stop at its next step,
        /// because DoConnectAndLogin, tryConnect and phaseUpdate all check it. AllowAutoConnect is
        /// then allowed again after the forced disconnect.
        /// </summary>
        void rebootConnection(string reason) {
            XDebug.Log("Reboot connection: {0}", reason);
            loginParams = null;
            ForceDisconnect();
            AllowAutoConnect = true;
        }

        /// <summary>
        /// Chooses where login info is kept: a settings file beside the executable when nonzero,
        /// otherwise PlayerPrefs. A missing key reads as 0, so PlayerPrefs is the default.
        /// </summary>
        public bool LoginOnDisk {
            get { return PlayerPrefs.GetInt(LoginOnDiskKey) != 0; }
        }
        public bool IsMob {
            get { return false; }
        }

        void initializeStandAloneServers() {
        }

        /// <summary>
        /// Returns early once initialized. With setStandAloneIfNotInitialized, the session is
        /// logged out and forced into stand-alone mode. Otherwise stand-alone needs both
        /// AllowStandAlone and a stored PlayerPrefs flag of exactly 1.
        /// </summary>
        public void Init(bool setStandAloneIfNotInitialized = false) {
            if(initialized) {
                return;
            }
            // Removing the handler before adding it keeps exactly one OnSceneLoaded subscription.
            SceneManager.sceneLoaded -= OnSceneLoaded;
            SceneManager.sceneLoaded += OnSceneLoaded;
            // The settings handle must exist before the event subscription and before ChatFilter,
            // which receives it.
            GameSettingsHandleInternal = new GameSettingsHandleSimple(XDebug.LogInstance);
            GameSettingsHandle.OnGameSettingsChanged += OnGameSettingsChanged;

            DBID.Init();
            GameVersioning.Init();
            CardDatabase.Instantiate();
            ClientCrashReporter.Initialize();
            SStoreWeeklyChest = new SStoreWeeklyChest(new StoreWeeklyChestDataAccessor());
            PaymentHandler = GetComponentInChildren<PaymentHandler>();
            if (setStandAloneIfNotInitialized) {
                onLogout();
                IsStandAlone = true;
            } else {
                IsStandAlone = AllowStandAlone && PlayerPrefs.GetInt("IsStandAlone", 0) == 1;
            }
            // In stand-alone mode, default settings go through handleGameSettingsMessage as if a
            // settings message had arrived. Online mode only installs default settings directly on
            // the handle.
            if(IsStandAlone) {
                handleGameSettingsMessage(new GameSettingsMessage(0, new GameSettings()));
                ConnectionState = ConnectionState.StandAlone;
            } else {
                GameSettingsHandleInternal.GameSettings = new GameSettings();
            }
            ChatFilter = new ChatFilter(GameSettingsHandle);
            configureServerAddressInitial();
            AllowAutoConnect = true;
            loadLoginInfo();
            StartTryCancelLocalNotificationCoroutine();
            MonoBehaviourUtil.SafeStartSingleCoroutine(this, ref matchMakingNotificationCoroutine, matchMakingNotificationUpdate());
            ApplicationResumeTime = XTime.Milliseconds;
            // initialized is set last, so if an earlier step throws, a later call runs the whole
            // setup again.
            initialized = true;
        }

        /// <summary>
        /// Resets session state. It cancels matchmaking, marks the state LoggedOut, and sets
        /// isHelloResponseReceived to false so the next connect sends a fresh hello. It also clears
        /// social data if that manager exists, then clears player data.
        /// </summary>
        void onLogout() {
            CancelMatchQueue();
            ConnectionState = ConnectionState.LoggedOut;
            isHelloResponseReceived = false;
            HasStartedStory001ImmediatelyOnLogin = false;
            if(ClientSocialManager.IsInstantiated) {
                ClientSocialManager.Instance.Clear();
            }
            ClearPlayerData();
        }

        
        /// <summary>
        /// Starts from a built-in default address, which the site config's frontend address
        /// replaces when a server instance is configured.
        /// </summary>
        void configureServerAddressInitial() {
            ServerAddress = "frontend.server.example:5222";
            if(SiteConfig.ServerInstance != null) {
                ServerAddress = SiteConfig.ServerInstance.FrontendServerAddress;
            }

            var customAddress = (string)null;
            if(customAddress!=null) {
                ServerAddress = customAddress;
            }
        }

        public PlayerSaveData LocalPlayerSave { 
            get { return localPlayerSave; } 
            set { localPlayerSave = value; }
        }

        public void SetServerAddress(string serverAddress) {
            ServerAddress = serverAddress;
            // Also persists the address in PlayerPrefs under ServerAddressKey.
            PlayerPrefs.SetString(ServerAddressKey, ServerAddress);
        }

        public void SetLoginOnDisk(bool value) {
            PlayerPrefs.SetInt(LoginOnDiskKey, value ? 1 : 0);
        }

        /// <summary>
        /// Writes the same JSON, with the same option flags, either to the settings file or to
        /// PlayerPrefs. LoginOnDisk picks the store, and loadLoginInfo uses the same switch, so
        /// changing LoginOnDisk between a save and a load makes the load read the other store.
        /// </summary>
        public void SaveLoginInfo() {
            if(LoginOnDisk) {
                string path = FileSystem.GetExecutableSettingsPath() + LoginOnDiskFile;
                string contents = BrisaTec.Util.Json.Write(LoginInfo, BrisaTec.Util.Json.OptionFlags.WriteEnumsAsStrings | BrisaTec.Util.Json.OptionFlags.DoNotMask | BrisaTec.Util.Json.OptionFlags.WriteVersion | BrisaTec.Util.Json.OptionFlags.Persistence);
                FileSystem.WriteAllTextRobust(path, text:contents);
                XDebug.Log("LoginOnDisk written to: {0}", path);
            } else {
                PlayerPrefs.SetString(LoginInfoKey, BrisaTec.Util.Json.Write(LoginInfo, BrisaTec.Util.Json.OptionFlags.WriteEnumsAsStrings | BrisaTec.Util.Json.OptionFlags.DoNotMask | BrisaTec.Util.Json.OptionFlags.WriteVersion | BrisaTec.Util.Json.OptionFlags.Persistence));
            }
        }

        /// <summary>
        /// Resets the in-memory record and deletes only the PlayerPrefs copy.
        /// </summary>
        public void ClearLoginInfo() {
            XDebug.Log("ClearLoginInfo");
            LoginInfo = new PersistedLoginInfo();
            PlayerPrefs.DeleteKey(LoginInfoKey);
        }

        public void ClearLoginInfoExceptEmail() {
            XDebug.Log("ClearLoginInfoExceptEmail");
            // Keeps only the email and persists the reduced record through SaveLoginInfo.
            LoginInfo = new PersistedLoginInfo() { Email = LoginInfo.Email };
            SaveLoginInfo();
        }

        /// <summary>
        /// Reads from whichever store LoginOnDisk selects. Empty or missing data leaves LoginInfo
        /// untouched. On a successful parse, RememberMe is true exactly when a token was stored; a
        /// failed parse only logs a warning.
        /// </summary>
        void loadLoginInfo() {
            string pload = null;
            if(LoginOnDisk) {
                pload = FileSystem.ReadAllText(FileSystem.GetExecutableSettingsPath() + LoginOnDiskFile);
            } else {
                pload = PlayerPrefs.GetString(LoginInfoKey);
            }
            if(!string.IsNullOrEmpty(pload)) {
                if(BrisaTec.Util.Json.Parse(pload, out LoginInfo, out string error, BrisaTec.Util.Json.OptionFlags.None)) {
                    RememberMe = !string.IsNullOrEmpty(LoginInfo.Token);
                } else {
                    XDebug.LogWarning("Failed to load login info: {0}", error);
                }
            }
        }

        /// <summary>
        /// Only an actual change clears data. Switching to stand-alone closes the socket with
        /// flush, logs out and installs default settings as Init does. Switching back to online
        /// only clears data and changes the flag, without reconnecting. The flag is written to
        /// PlayerPrefs on every call, even without a change.
        /// </summary>
        public void SetStandAlone(bool value) {
            if(value != IsStandAlone) {
                clearData();
                IsStandAlone = value;
                if(value) {
                    clientConnection.Close(flush: true);
                    onLogout();
                    ConnectionState = ConnectionState.StandAlone;
                    handleGameSettingsMessage(new GameSettingsMessage(0, new GameSettings()));
                }
            }
            PlayerPrefs.SetInt("IsStandAlone", IsStandAlone? 1 : 0);
        }

        /// <summary>
        /// Null or empty URLs are ignored; any other URL gets an http or https prefix if it lacks
        /// one before it is opened.
        /// </summary>
        public void OpenUrl(string url) {
            if(!string.IsNullOrEmpty(url)) {
                url = HttpUtil.PrefixWithHttpOrHttpsIfMissing(url);
                Application.OpenURL(url);
            }
        }

        /// <summary>
        /// Entry point of the login sequence. Non-reconnect logins clear player data first, while
        /// reconnects keep it. Start is stamped here, and tryConnect measures the overall timeout
        /// from it across all attempts.
        /// </summary>
        public void ConnectAndLogin(LoginParameters data) {
            if(!XDebug.Verify(data != null)) {
                return;
            }
            if(!data.Reconnect) {
                ClearPlayerData();
            }
            loginParams = data;
            loginParams.Start = XTime.Milliseconds;
            DoConnectAndLogin();
        }

        /// <summary>
        /// A re-entrant step function: each call performs the first unmet step and returns.
        /// Callbacks then call back into the chain: the site-config callback, updateConnecting
        /// through sendHello, and the greetings handler through performLoginAction. A null
        /// loginParams means the sequence was cancelled or finished, so late callbacks do nothing.
        /// </summary>
        void DoConnectAndLogin() {
            if(loginParams == null) {
                return;
            }
            if(SiteConfig.Instance == null) {
                phaseUpdate(LoginParameters.ELoginPhase.FetchingSiteConfig);
                // The site-config callback re-enters DoConnectAndLogin on success, or fails the
                // login with the returned error.
                GetSiteConfigRetry(DoConnectAndLoginReceivedSiteConfig, 10);
                return;
            }
            if(!IsConnected) {
                // An address given in the parameters wins and becomes ServerAddress. Otherwise the
                // current ServerAddress is copied into the parameters, which is where tryConnect
                // reads it.
                if(!string.IsNullOrEmpty(loginParams.ServerAddress)) {
                    ServerAddress = loginParams.ServerAddress;
                } else {
                    loginParams.ServerAddress = ServerAddress;
                }
                tryConnect();
                return;
            }
            if(!isHelloResponseReceived) {
                sendHello();
                return;
            }
            performLoginAction();
        }

        void DoConnectAndLoginReceivedSiteConfig(SiteConfig siteConfig, string error) {
            if(error != null) {
                connectAndLoginFail(ConnectionState.ConnectFailed, error);
            } else {
                DoConnectAndLogin();
            }
        }

        /// <summary>
        /// Unlike a failure, cancelling never invokes OnFail; loginParams is simply dropped after
        /// the disconnect.
        /// </summary>
        public void CancelConnectAndLogin() {
            AllowAutoConnect = false;
            Disconnect();
            ConnectionState = ConnectionState.None;
            loginParams = null;
        }

        /// <summary>
        /// Clears the loginParams field and OnFail before invoking the callback, so failure is
        /// reported at most once and the callback can start a new ConnectAndLogin. Only
        /// ConnectFailed resets the hello flag.
        /// </summary>
        void connectAndLoginFail(ConnectionState state, string error) {
            XDebug.Log("connectAndLoginFail state:{0}; error: {1}", state, error);
            AllowAutoConnect = false;
            ConnectionState = state;
            if(state == ConnectionState.ConnectFailed) {
                isHelloResponseReceived = false;
            }
            if(loginParams != null) {
                phaseUpdate(LoginParameters.ELoginPhase.Failed);
                LoginParameters args = loginParams;
                loginParams = null;
                Action<LoginParameters, string> fail = args.OnFail;
                args.OnFail = null;
                fail?.Invoke(args, error);
            }
        }

        /// <summary>
        /// Reached only from performLoginAction after its non-null check. Clearing loginParams
        /// before OnSuccess lets the callback start another login.
        /// </summary>
        void connectAndLoginSuccess() {
            // reset flags to deactivate matchmaking buttons until matchmaking state is confirmed
            MatchQueueActivityFlags = 0;
            AllowAutoConnect = true;
            LoginParameters args = loginParams;
            loginParams = null;
            args.OnSuccess?.Invoke();
        }

        void phaseUpdate(LoginParameters.ELoginPhase phase) {
            if(loginParams != null) {
                loginParams.PhaseUpdate?.Invoke(phase);
            }
        }

        /// <summary>
        /// The timeout covers the whole sequence, not one attempt. Example: with Start at 5,000 ms
        /// and Timeout at 30,000, any call at 35,000 ms or later fails with "Timeout" instead of
        /// connecting.
        /// </summary>
        void tryConnect() {
            if(loginParams == null) {
                return;
            }
            // check whether time out exists
            if(XTime.Milliseconds - loginParams.Start >= loginParams.Timeout) {
                connectAndLoginFail(ConnectionState.ConnectFailed, "Timeout");
                return;
            }
            // set connection state
            bool reconnect = loginParams.LoginAction == LoginParameters.ELoginAction.Reconnect;
            ConnectionState = reconnect ? ConnectionState.Reconnecting : ConnectionState.Connecting;
            // start connection
            isHelloResponseReceived = false;
            ping.Reset();
            // the reliable buffer must be set before socket initialization because
            // the connection might be dropped before connect returns.
            if(!reconnect) {
                netMessageReliableBuffer = new NetMessageReliableBuffer();
            }
            string address = loginParams.ServerAddress;
            if(!XDebug.Verify(address != null)) {
                address = "frontend.server.example:5222";
            }
            // The attempt counter is incremented inside the log call, once per tryConnect.
            XDebug.Log("Try {0} to:{1}   attempt:{2}", reconnect ? "reconnect" : "connect", address, ++loginParams.Attempt);
            phaseUpdate(LoginParameters.ELoginPhase.Connecting);
            loginParams.LastConnectAttempt = XTime.Milliseconds;
            clientConnection.PreferredAddressFamily = getPreferredSocketAddressFamily();
            // The configured connect timeout is used only if it exceeds 1000 ms; otherwise it is
            // 10,000 ms. For example, 800 gives 10 s and 5000 gives 5 s.
            clientConnection.ConnectTimeout = TimeSpan.FromMilliseconds(Util.MTSingleton<ClientSettings>.Instance.ConnectTimeoutMs > 1000 ? Util.MTSingleton<ClientSettings>.Instance.ConnectTimeoutMs : 10000 );
            const string scheme = "mythgardsecure://{0}/ws/";
            // Only a BadURI result fails at once; completion or closure of the socket is handled
            // later by updateConnecting.
            if(clientConnection.Connect(BrisaTec.Util.Network.GetServerUrl(scheme, address), ValidateServerCertificate) == ClientServerConnection.ConnectResult.BadURI) {
                connectAndLoginFail(ConnectionState.ConnectFailed, "BadURI");
            }
        }

        /// <summary>
        /// When the socket is open, it stores the address family that worked, marks the state
        /// Connected and sends the hello. When the socket is closed, it retries no sooner than 250
        /// ms after the last attempt; after an attempt at 10,000 ms, the next is allowed only after
        /// 10,250 ms.
        /// </summary>
        void updateConnecting() {
            if(!XDebug.Verify(loginParams != null)) {
                return;
            }
            if(clientConnection.IsConnected) {
                savePreferredSocketAddressFamily();
                ConnectionState = ConnectionState.Connected;
                sendHello();
            } else if(clientConnection.IsClosed && XTime.Milliseconds > loginParams.LastConnectAttempt + 250) {
                tryConnect();
            }
        }

        /// <summary>
        /// Stores the family of the successful connection as a string, which
        /// getPreferredSocketAddressFamily maps back. Any other family deletes the key, so the next
        /// connect has no preference (null).
        /// </summary>
        void savePreferredSocketAddressFamily() {
            switch(clientConnection.AddressFamily) {
                case System.Net.Sockets.AddressFamily.InterNetwork:
                    PlayerPrefs.SetString("PreferredSocketAddressFamily", "ipv4");
                    break;
                case System.Net.Sockets.AddressFamily.InterNetworkV6:
                    PlayerPrefs.SetString("PreferredSocketAddressFamily", "ipv6");
                    break;
                default:
                    PlayerPrefs.DeleteKey("PreferredSocketAddressFamily");
                    break;
            }
        }

        System.Net.Sockets.AddressFamily? getPreferredSocketAddressFamily() {
            switch(PlayerPrefs.GetString("PreferredSocketAddressFamily")) {
                case "ipv4":
                    return System.Net.Sockets.AddressFamily.InterNetwork;
                case "ipv6":
                    return System.Net.Sockets.AddressFamily.InterNetworkV6;
                default:
                    return null;
            }
        }

        /// <summary>
        /// The token returned by RegisterMessageHandler is sent with the hello. A GreetingsMessage
        /// reply sets the hello flag, sets ServerTimeDelta to server UTC minus local UTC (server
        /// 12:00:05 against local 12:00:00 gives +5 s) and continues with performLoginAction. Any
        /// other reply goes to handleConnectAndLoginError.
        /// </summary>
        void sendHello() {
            ulong token = RegisterMessageHandler(this, (untypedResponse, callbackContext) => {
                if(untypedResponse is GreetingsMessage response) {
                    XDebug.Log("Received greetings message from server: {0}", response);
                    ConnectionState = ConnectionState.ReceivedHelloResponse;
                    isHelloResponseReceived = true;

                    this.ServerTimeDelta =  response.ServerTimeUtc - DateTime.UtcNow;
                    
                    performLoginAction();
                } else {
                    handleConnectAndLoginError(untypedResponse);
                }
            });
            ConnectionState = ConnectionState.SendingHello;
            phaseUpdate(LoginParameters.ELoginPhase.VersionCheck);
            Send(new ClientHelloMessage(token, "0.16.1.18"));
            XDebug.Log("Sent client hello token: {0} version: {1}", token, "0.16.1.18");
        }

        /// <summary>
        /// Drains received messages only while the state stays SendingHello, so the loop stops when
        /// no message is left or a handler changes the state. Each message goes through its typed
        /// handler and then through handleMessage. A closed socket leads to a retry.
        /// </summary>
        void updateSendingHello() {
            while(ConnectionState == ConnectionState.SendingHello) {
                NetMessage message = tryReceiveMessage();
                if(message == null) {
                    break;
                }
                switch(message.EMessage) {
                    case EMessage.Error:
                        handleTypedMessage<ErrorMessage>(message, handleErrorMessageWhileConnecting);
                        break;
                    case EMessage.Hello:
                        handleTypedMessage<GreetingsMessage>(message, handleGreetingsMessage);
                        break;
                    default:
                        defaultMessageHandler(message);
                        break;
                }
                handleMessage(message);
            }
            if(clientConnection.IsClosed) {
                handleDisconnectWhileConnecting();
            }
        }

        // called indirectly when receiving network message
        void handleConnectAndLoginError(NetMessage untypedResponse) {
            // An ErrorMessage fails the login with its own text; any other type fails it with
            // "UnexpectedResponse".
            switch(untypedResponse) {
                case ErrorMessage error:
                    handleErrorMessageWhileConnecting(error);
                    break;
                default:
                    connectAndLoginFail(ConnectionState.ConnectFailed, "UnexpectedResponse");
                    break;
            }
        }

        // hybrid able to be called both when receiving network message or via direct cast call
        bool handleErrorMessageWhileConnecting(ErrorMessage message) {
            // A null message, such as one from a failed cast, is reported as "BadCast"; in both
            // cases the function returns false.
            if(XDebug.Verify(message != null)) {
                connectAndLoginFail(ConnectionState.ConnectFailed, message.Error);
            } else {
                connectAndLoginFail(ConnectionState.ConnectFailed, "BadCast");
            }
            return false;
        }

        /// <summary>
        /// Fails the login with a fixed error key; the message content is not used.
        /// </summary>
        bool handleClosedBetaAccessRequiredMessage(ClosedBetaAccessRequiredMessage_FeCl message) {
            connectAndLoginFail(ConnectionState.ConnectFailed, "ErrorClosedBetaAccessRequired");
            return false;
        }

        /// <summary>
        /// Sends the request for the chosen login action. None counts as connect-only and succeeds
        /// at once. Password, token, OAuth and guest logins each send one message and set
        /// LoggingIn; the server's reply is not handled in this method. Reconnect sends nothing
        /// here, and unknown actions are only logged, leaving loginParams set.
        /// </summary>
        void performLoginAction() {
            if(!XDebug.Verify(loginParams != null)) {
                return;
            }

            // The platform name is attached to every login request.
            string gameBuildPlatform = Application.platform.ToString();

            switch(loginParams.LoginAction) {
                case LoginParameters.ELoginAction.None:
                    connectAndLoginSuccess();
                    break;
                case LoginParameters.ELoginAction.LoginWithPassword:
                    {
                        ConnectionState = ConnectionState.LoggingIn;
                        phaseUpdate(LoginParameters.ELoginPhase.Authenticating);
                        Send(new LoginWithPasswordMessage(loginParams.Email, loginParams.Password, RememberMe, gameBuildPlatform));
                    }
                break;
                case LoginParameters.ELoginAction.LoginWithToken:
                    {
                        ConnectionState = ConnectionState.LoggingIn;
                        phaseUpdate(LoginParameters.ELoginPhase.Authenticating);
                        Send(new LoginWithTokenMessage(loginParams.AccountId, loginParams.Token, gameBuildPlatform));
                    }
                    break;
                case LoginParameters.ELoginAction.LoginWithOAuth:
                    {
                        ConnectionState = ConnectionState.LoggingIn;
                        phaseUpdate(LoginParameters.ELoginPhase.Authenticating);
                        Send(new LoginWithOAuth_ClFe(loginParams.OAuthProvider, loginParams.OAuthUserId, loginParams.Token, gameBuildPlatform));
                    }
                    break;
                case LoginParameters.ELoginAction.LoginAsGuest:
                    {
                        ConnectionState = ConnectionState.LoggingIn;
                        phaseUpdate(LoginParameters.ELoginPhase.Authenticating);
                        Send(new LoginAsGuestMessage_ClFe(0, loginParams.GuestAccount, loginParams.GuestPassword, gameBuildPlatform));
                    }
                    break;
                case LoginParameters.ELoginAction.CreateGuestAccount:
                    {
                        XDebug.Log("Creating a new guest account");
                        phaseUpdate(LoginParameters.ELoginPhase.CreatingGuestAccount);
                        // Needs two round trips: first the account is created, then the handler
                        // logs in over the same connection. An invalid id or an empty password
                        // closes the socket without flush and fails with
                        // "FailedToCreateGuestAccount".
                        ulong token = RegisterMessageHandler(this, (untypedResponse, callbackContext) => {
                            if(untypedResponse is CreateGuestAccountResponseMessage_FeCl response) {
                                XDebug.Log("Registered new account: {0}", response.AccountId);
                                if(!XDebug.Verify(response.AccountId != DBID.Invalid && !string.IsNullOrEmpty(response.Password))) {
                                    clientConnection.Close(flush:false);
                                    connectAndLoginFail(ConnectionState.ConnectFailed, "FailedToCreateGuestAccount");
                                    return;
                                }
                                // Saves the new credentials in PlayerPrefs before logging in, so
                                // they remain even if the login that follows fails.
                                PlayerPrefs.SetString("GuestAccountId", response.AccountId.ToString());
                                PlayerPrefs.SetString("GuestAccountPassword", response.Password.ToString());
                                
                                ConnectionState = ConnectionState.LoggingIn;
                                phaseUpdate(LoginParameters.ELoginPhase.Authenticating);
                                XDebug.Log("Logging in as guest: {0}", response.AccountId);
                                // Copies the credentials into loginParams so the LoginAsGuest
                                // message and any later step read them from there.
                                loginParams.GuestAccount = response.AccountId;
                                loginParams.GuestPassword = response.Password;
                                Send(new LoginAsGuestMessage_ClFe(0, loginParams.GuestAccount, loginParams.GuestPassword, gameBuildPlatform));
                            } else {
                                handleConnectAndLoginError(untypedResponse);
                            }
                        });
                        XDebug.Log("Creating a new guest account");
                        Send(new CreateGuestAccountMessage_ClFe(token));
                    }
                    break;
                case LoginParameters.ELoginAction.Reconnect:
                    break;
                default:
                    XDebug.LogWarning("Unhandled login action: {0}", loginParams.LoginAction);
                    break;
            }
        }

        /// <summary>
        /// Retries unless the login has already failed; since tryConnect checks the overall
        /// timeout, repeated closes end in a "Timeout" failure.
        /// </summary>
        void handleDisconnectWhileConnecting() {
            if(ConnectionState != ConnectionState.ConnectFailed) {
                tryConnect();
            }
        }
        
    }
}
