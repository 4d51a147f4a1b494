// Stands in for the game server, which is not rebuilt: a plain program on 127.0.0.1 that keeps
// everything in memory and answers the client from its own state, with the game's own message
// classes and shared (".s") code.
//
//   dotnet run --project stubs/GameServer -- --port N [--cert-file PEM] [--login-alert TEXT]
//       [--announcement TEXT] [--account EMAIL:PASSWORD[:TWO-FACTOR CODE]] ...
//
// Plain HTTP on port N: GET /SiteConfig and the website's endpoints (Http.cs). The WebSocket the
// client builds (wss://host:port/ws/) on a second port, over TLS with a certificate made at run
// time for 127.0.0.1: its PEM is written to --cert-file (default: $SSL_CERT_FILE, else
// <temp>/GameServer/cert.pem) and kept for the next run; a client trusts it when SSL_CERT_FILE
// names that file before the client process starts. Prints "listening N" once it accepts
// connections; reads commands from standard input, one a line (e.g. "drop EMAIL").
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using BrisaTec;
using BrisaTec.Ccg;
using BrisaTec.Util;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using UnityEngine;

namespace GameServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            ILookup<string, string> options = Enumerable.Range(0, args.Length / 2)
                .Where(i => args[2 * i].StartsWith("--", StringComparison.Ordinal))
                .ToLookup(i => args[2 * i].Substring(2), i => args[2 * i + 1]);
            int port;
            if (!int.TryParse(options["port"].LastOrDefault(), out port))
            {
                Console.Error.WriteLine("usage: GameServer --port N [--cert-file PEM] [--login-alert TEXT] [--announcement TEXT] [--account EMAIL:PASSWORD[:CODE]]");
                return 2;
            }

            // The game's static databases load on first use, from the shipped data under src/. The
            // server keeps nothing on disk but its certificate.
            EngineHost.SetPaths(Path.Combine(findRoot(), "src"), Path.Combine(Path.GetTempPath(), "GameServer"));
            GameVersioning.Init();
            DBID.Init(1);

            var server = new Server(options);
            X509Certificate2 certificate = makeCertificate(options["cert-file"].LastOrDefault() ?? Environment.GetEnvironmentVariable("SSL_CERT_FILE") ?? Path.Combine(Path.GetTempPath(), "GameServer", "cert.pem"));

            WebApplicationBuilder builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
            builder.Logging.ClearProviders();
            builder.WebHost.ConfigureKestrel(kestrel =>
            {
                kestrel.Listen(IPAddress.Loopback, port);
                kestrel.Listen(IPAddress.Loopback, 0, listen => listen.UseHttps(certificate));
            });
            WebApplication app = builder.Build();
            app.UseWebSockets();
            server.MapHttp(app);
            app.Start();

            var addresses = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses;
            var secure = new Uri(addresses.First(a => a.StartsWith("https:", StringComparison.Ordinal)));
            server.HttpUrl = "http://127.0.0.1:" + port;
            server.FrontendAddress = "127.0.0.1:" + secure.Port;
            server.Start();
            Console.WriteLine("listening {0}", port);

            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    server.Command(line);
                }
            }) { IsBackground = true }.Start();
            app.WaitForShutdown();
            return 0;
        }

        /// <summary>
        /// The folder that holds src/Game.csproj, above the program's own.
        /// </summary>
        static string findRoot()
        {
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            {
                if (File.Exists(Path.Combine(dir.FullName, "src", "Game.csproj")))
                {
                    return dir.FullName;
                }
            }
            return Directory.GetCurrentDirectory();
        }

        /// <summary>
        /// The certificate for 127.0.0.1: the one of an earlier run while it is valid (a client
        /// caches what it trusts), else a new self-signed one; its PEM is written to pemPath.
        /// </summary>
        static X509Certificate2 makeCertificate(string pemPath)
        {
            string pfxPath = pemPath + ".pfx";
            if (File.Exists(pemPath) && File.Exists(pfxPath))
            {
                X509Certificate2 old = X509CertificateLoader.LoadPkcs12FromFile(pfxPath, null);
                if (old.NotAfter > DateTime.Now.AddDays(1) && old.ExportCertificatePem() == File.ReadAllText(pemPath).Trim())
                {
                    return old;
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(pemPath)));
            using (RSA key = RSA.Create(2048))
            {
                var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                var names = new SubjectAlternativeNameBuilder();
                names.AddIpAddress(IPAddress.Loopback);
                request.CertificateExtensions.Add(names.Build());
                request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
                using (X509Certificate2 made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30)))
                {
                    byte[] pfx = made.Export(X509ContentType.Pfx);
                    File.WriteAllBytes(pfxPath, pfx);
                    File.WriteAllText(pemPath, made.ExportCertificatePem() + "\n");
                    return X509CertificateLoader.LoadPkcs12(pfx, null);
                }
            }
        }
    }
}
