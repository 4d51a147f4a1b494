using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using BrisaTec;
using BrisaTec.Ccg;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Game.Tests
{
    // The game server stand-in (stubs/GameServer, built with the tests) as a child process on a free
    // port of 127.0.0.1, stopped on Dispose. Its certificate goes to the file SSL_CERT_FILE names, the
    // file this process trusts (set before the tests start, as .ci/run does).
    sealed class TestServer : IDisposable
    {
        public const int TimeoutMs = 30000;

        public readonly int Port;
        readonly Process process;
        readonly List<string> output = new List<string>();

        public string Url
        {
            get { return "http://127.0.0.1:" + Port; }
        }

        // options: the server's own, e.g. "--login-alert", "Text", "--account", "a@b.example:secret".
        public TestServer(params string[] options)
        {
            string certFile = Environment.GetEnvironmentVariable("SSL_CERT_FILE");
            Assert.False(string.IsNullOrEmpty(certFile), "SSL_CERT_FILE names the certificate file the client trusts: run the tests through .ci/run");
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            // Built beside the tests, in their configuration (Debug/Release).
            string configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;
            string dll = Path.Combine(TestClient.Root, "stubs", "GameServer", "bin", configuration, "net10.0", "GameServer.dll");
            var start = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            foreach (string arg in new[] { dll, "--port", Port.ToString(), "--cert-file", certFile }.Concat(options))
            {
                start.ArgumentList.Add(arg);
            }
            process = Process.Start(start);
            process.OutputDataReceived += (sender, e) => add(e.Data);
            process.ErrorDataReceived += (sender, e) => add(e.Data);
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            WaitForOutput("listening " + Port);
        }

        void add(string line)
        {
            if (line != null)
            {
                lock (output)
                {
                    output.Add(line);
                }
            }
        }

        // Every line the server has written (stdout and stderr).
        public string[] Output
        {
            get
            {
                lock (output)
                {
                    return output.ToArray();
                }
            }
        }

        // Sends a console command (e.g. "drop player@example.com").
        public void Command(string line)
        {
            process.StandardInput.WriteLine(line);
            process.StandardInput.Flush();
        }

        // Waits for a line of output that contains the text and returns it.
        public string WaitForOutput(string text)
        {
            string line = null;
            TestClient.Wait(() => (line = Output.FirstOrDefault(l => l.Contains(text))) != null || process.HasExited, "the server to write \"" + text + "\"", TimeoutMs);
            Assert.True(line != null, "The server ended: " + string.Join("\n", Output));
            return line;
        }

        public void Dispose()
        {
            if (!process.HasExited)
            {
                process.Kill(true);
            }
            process.WaitForExit();
            process.Dispose();
        }
    }

    // A client booted as the program boots, in a new process's state (BootScope: Start.Program.Boot,
    // then frames until the main menu's scene), with the ClientSettings.txt of its data folder pointing
    // at a TestServer and PlayerPrefs of its own. The ClientController is the one ApplicationInitialize
    // made; Dispose logs it out and destroys what the boot made.
    sealed class TestClient : IDisposable
    {
        public const int TimeoutMs = 30000;

        public readonly TestServer Server;
        public readonly string DataPath;
        readonly BootScope boot;

        // The repository: the folder that holds src/Game.csproj.
        public static string Root
        {
            get { return Start.Program.FindRoot(); }
        }

        public ClientController Client
        {
            get { return ClientController.Instance; }
        }

        // Errors and exceptions logged since the boot.
        public List<string> Errors
        {
            get { return boot.Errors; }
        }

        public TestClient(TestServer server)
        {
            Server = server;
            // The player's data folder: the shipped Resources and a ClientSettings.txt.
            DataPath = Path.Combine(Path.GetTempPath(), "GameTests-" + Path.GetRandomFileName());
            Directory.CreateDirectory(DataPath);
            Directory.CreateSymbolicLink(Path.Combine(DataPath, "Resources"), Path.Combine(Root, "src", "Resources"));
            File.WriteAllText(Path.Combine(DataPath, "ClientSettings.txt"), "{\"SiteConfigUrl\":\"" + server.Url + "/SiteConfig\"}");
            boot = new BootScope(Root);
            EngineHost.SetPaths(DataPath, null);
            Assert.True(boot.StepUntil(() => SceneManager.GetActiveScene().name == Globals.MainMenu2SceneName), "The boot did not reach the main menu");
        }

        public void Dispose()
        {
            Client.CancelConnectAndLogin();
            boot.Dispose();
            SiteConfig.ServerInstance = null;
            Directory.Delete(DataPath, true);
        }

        // Logs in as a new guest (the account is made by the server) and gets the player data.
        public void LoginAsNewGuest()
        {
            Login(ClientController.LoginParameters.CreateGuestAccount(null, null, null));
        }

        // Logs in with an e-mail and password and gets the player data.
        public void LoginWithPassword(string email, string password)
        {
            Login(ClientController.LoginParameters.LoginWithPassword(email, System.Text.Encoding.UTF8.GetBytes(password), null, null, null, null));
        }

        // Logs out (ClientController.Disconnect, as the menu's logout does) and logs in again as the guest
        // this client made, from PlayerPrefs as MainMenu2 does: the player data is the server's.
        public void LoginAsGuestAgain()
        {
            Client.Disconnect();
            DBID guest;
            Assert.True(DBID.TryParse(PlayerPrefs.GetString("GuestAccountId"), out guest) && guest.IsValid, "No guest made");
            Login(ClientController.LoginParameters.LoginAsGuest(guest, PlayerPrefs.GetString("GuestAccountPassword"), null, null, null));
        }

        // Logs in, then asks what the main menu asks on login (MainMenu2.onLogin) and waits for the
        // player data and the inventory.
        public void Login(ClientController.LoginParameters login)
        {
            string error = TryLogin(login);
            Assert.True(error == null, "Login failed: " + error);
            Client.SendTimeZone();
            Client.ClearLocalPlayerSave();
            Client.RetrievePlayerData(true);
            Client.GetInventory(false);
            Step(() => Client.HasPlayerData && Client.HasInventory, "the player data");
        }

        // Runs the login to its end: null on success, else the error the login failed with.
        public string TryLogin(ClientController.LoginParameters login)
        {
            bool done = false;
            string error = null;
            Action success = login.OnSuccess;
            Action<ClientController.LoginParameters, string> fail = login.OnFail;
            login.OnSuccess = () => { done = true; success?.Invoke(); };
            login.OnFail = (p, e) => { done = true; error = e ?? "failed"; fail?.Invoke(p, e); };
            Client.ConnectAndLogin(login);
            Step(() => done, "the login");
            return error;
        }

        // A push or reply from the server, handed to ClientController as its message loop hands it
        // on while logged in.
        public static void Receive(ClientController client, NetMessage message)
        {
            typeof(ClientController).GetMethod("handleMessageLoggedIn", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(client, new object[] { message });
        }

        // Runs engine frames until the condition holds.
        public static void Step(Func<bool> condition, string what, int timeoutMs = TimeoutMs)
        {
            Wait(() =>
            {
                EngineHost.Step();
                return condition();
            }, what, timeoutMs);
        }

        public static void Wait(Func<bool> condition, string what, int timeoutMs = TimeoutMs)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(clock.ElapsedMilliseconds < timeoutMs, "Timed out waiting for " + what);
                Thread.Sleep(2);
            }
        }
    }
}
