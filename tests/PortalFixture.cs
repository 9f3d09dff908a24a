/*
 * Shared helpers for the tests: portal startup, login, portal files and temporary folders. `Url`
 * starts the portal lazily on a free loopback port and publishes its address in
 * `LEARNING_PORTAL_URL`. `LoggedInApi` touches `Url` first, then logs in and loads the user id.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using LearningPortal;
using TorraRel;
using Xunit;

namespace eWathiq.Tests
{
    // Starts the portal stand-in once, on a free loopback port, and points BrisaNor at it.
    public static class PortalFixture
    {
        public const string Username = "student";
        public const string Password = "Student#2026";
        public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

        /// <summary>
        /// `Lazy` runs this once per test process, so every test shares one portal.
        /// </summary>
        private static readonly Lazy<string> url = new Lazy<string>(() =>
        {
            var portalUrl = $"http://127.0.0.1:{FreePort()}";
            new Portal(AppContext.BaseDirectory).Start(portalUrl + "/");
            Environment.SetEnvironmentVariable("LEARNING_PORTAL_URL", portalUrl);
            return portalUrl;
        });

        public static string Url => url.Value;

        public static int FreePort()
        {
            // Port 0 lets the OS pick a free port, which is read and then released for the portal
            // to bind.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public static byte[] PortalFile(string path) => File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "files", path));

        public static BrisaNor.BrisaNor LoggedInApi()
        {
            // Forces the lazy start, so the portal is running and the variable is set before the
            // api is created.
            _ = Url;
            var api = new BrisaNor.BrisaNor();
            Assert.Equal(LoginState.OK, api.GetToken(Username, Password));
            // Loads the user id after login, which the tests then read as `api.UserId`.
            api.GetUserId();
            return api;
        }

        public static string NewFolder()
        {
            // `"N"` formats the GUID as 32 hex digits without hyphens, giving each test its own
            // folder name.
            var folder = Path.Combine(Path.GetTempPath(), "lorveRix-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
