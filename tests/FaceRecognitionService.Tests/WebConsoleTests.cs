/*
 * Integration tests that drive the service's web console over HTTP against a real Engine. The
 * WebConsole fixture builds a recorder folder with one camera frame and points DVR_STANDIN_ROOT at
 * it. It then configures an Engine on a free loopback port with login admin/admin, and on Dispose
 * it stops the engine and puts the changed settings back. Each request goes through a new
 * HttpClient whose DigestHandler sends the request once, answers the 401 Digest challenge and
 * sends it again. Tests in one class share a single fixture, so a test that adds servers or
 * cameras removes them before it ends. EngineStopTests builds and disposes its own fixture to
 * check what happens after the engine is collected.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace FaceRecognitionService.Tests
{
    /// <summary>
    /// One Engine (no licence, as Server.StartServer creates it) on a free port over a recorder
    /// folder "localhost" with the camera Entrance; pages are fetched with Digest login admin/admin.
    /// </summary>
    public class WebConsole : IDisposable
    {
        /// <summary>
        /// A fresh temporary folder for each fixture; Dispose deletes it recursively.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "web-" + Guid.NewGuid().ToString("N"));
        public readonly DiagnosticsLog DiagnosticsLog = new DiagnosticsLog();
        public readonly Configuration Configuration;
        public readonly Engine Engine;
        /// <summary>
        /// The original values are kept because the service settings test saves its own archive
        /// folder and ODBC string, and Dispose writes these values back.
        /// </summary>
        readonly string _frameArchiveLocation = Properties.Settings.Default.FrameArchiveLocation, _odbc = Properties.Settings.Default.ODBCConnectionString;

        public WebConsole()
        {
            // Root/localhost/Entrance matches the server address and the camera title that the
            // tests expect; a blank 64x48 JPEG named 1.jpg goes inside as the only frame.
            string camera = Directory.CreateDirectory(Path.Combine(Root, "localhost", "Entrance")).FullName;
            using (var bitmap = new Bitmap(64, 48))
                bitmap.Save(Path.Combine(camera, "1.jpg"), ImageFormat.Jpeg);
            Environment.SetEnvironmentVariable("DVR_STANDIN_ROOT", Root);
            var exceptionLog = new ExceptionLog();
            Configuration = new Configuration(exceptionLog);
            // Clearing the saved server list lets the server list page show that none are
            // configured until a test adds one.
            Properties.Settings.Default.ConfiguredServers = new List<ConfiguredServer>();
            Configuration.HttpPort = FreePort();
            Configuration.HttpUsername = "admin";
            Configuration.SetHttpPassword("admin");
            Configuration.Language = "en-US";
            // With no licence, the index page shows "No licence".
            Configuration.LicenseType = LicenseType.None;
            // Server.StartServer creates the uploads folder before the engine starts.
            Directory.CreateDirectory(Path.Combine(Common.GetProgramDataPath(), "Uploads"));
            // Built last, after every setting it reads has been filled in.
            Engine = new Engine(Configuration, DiagnosticsLog, exceptionLog, null, Engine.Mode.Console);
        }

        /// <summary>
        /// Binding port 0 makes the OS pick an unused loopback port; the listener is stopped at
        /// once and only the number is returned.
        /// </summary>
        public static ushort FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            ushort port = (ushort)((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Stops the engine first, then resets the process-wide settings and saves them, so test
        /// values do not remain in the stored configuration, and deletes Root last.
        /// </summary>
        public void Dispose()
        {
            Engine.Stop();
            Properties.Settings.Default.ConfiguredServers = new List<ConfiguredServer>();
            Properties.Settings.Default.FrameArchiveLocation = _frameArchiveLocation;
            Properties.Settings.Default.ODBCConnectionString = _odbc;
            Configuration.Save();
            Directory.Delete(Root, true);
        }
    }

    /// <summary>
    /// IClassFixture gives every test here the same WebConsole, so a port or language changed by
    /// one test stays in effect for the tests that follow.
    /// </summary>
    public class WebConsoleTests : IClassFixture<WebConsole>
    {
        readonly WebConsole _console;

        public WebConsoleTests(WebConsole console)
        {
            _console = console;
        }

        /// <summary>
        /// A Digest (qop auth) client; redirects are not followed. Mono's own Digest support fails
        /// (invalid IL in its hash helper), so the challenge is answered here.
        /// </summary>
        internal static HttpClient Client(string user = "admin", string password = "admin")
        {
            return new HttpClient(new DigestHandler(user, password));
        }

        class DigestHandler : DelegatingHandler
        {
            readonly string _user, _password;

            /// <summary>
            /// Redirects are not followed, so tests can assert the 303 See Other that successful
            /// form posts return.
            /// </summary>
            public DigestHandler(string user, string password) : base(new HttpClientHandler { AllowAutoRedirect = false })
            {
                _user = user;
                _password = password;
            }

            /// <summary>
            /// Lowercase hex MD5 of the UTF-8 bytes, 32 characters long, as Digest expects.
            /// </summary>
            static string Md5(string text)
            {
                using (MD5 md5 = MD5.Create())
                    return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
            }

            /// <summary>
            /// The body is read before the first send because the retry needs its own copy. Any
            /// response other than a 401 carrying a Digest challenge is returned unchanged.
            /// Otherwise the response hash is MD5(HA1:nonce:00000001:cnonce:auth:HA2), where HA1 =
            /// MD5(user:realm:password) and HA2 = MD5(method:uri). The count can stay at 00000001
            /// because each call answers a new challenge with a new nonce.
            /// </summary>
            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                byte[] body = request.Content == null ? null : await request.Content.ReadAsByteArrayAsync();
                HttpResponseMessage response = await base.SendAsync(request, cancellationToken);
                AuthenticationHeaderValue challenge = response.Headers.WwwAuthenticate.FirstOrDefault(h => h.Scheme == "Digest");
                if (response.StatusCode != HttpStatusCode.Unauthorized || challenge == null)
                    return response;
                string realm = Regex.Match(challenge.Parameter, "realm=\"([^\"]*)").Groups[1].Value;
                string nonce = Regex.Match(challenge.Parameter, "nonce=\"([^\"]*)").Groups[1].Value;
                // The path and query are used in both HA2 and the header, so the server hashes the
                // same uri.
                string uri = request.RequestUri.PathAndQuery, cnonce = Guid.NewGuid().ToString("N");
                string digest = Md5(string.Format("{0}:{1}:00000001:{2}:auth:{3}", Md5(_user + ":" + realm + ":" + _password), nonce, cnonce, Md5(request.Method + ":" + uri)));
                // A new message is needed because HttpClient refuses to send the same
                // HttpRequestMessage twice.
                var retry = new HttpRequestMessage(request.Method, request.RequestUri);
                if (body != null)
                {
                    retry.Content = new ByteArrayContent(body);
                    // The content type is copied so a form post is still sent as form-urlencoded.
                    retry.Content.Headers.ContentType = request.Content.Headers.ContentType;
                }
                retry.Headers.Authorization = new AuthenticationHeaderValue("Digest", string.Format(
                    "username=\"{0}\", realm=\"{1}\", nonce=\"{2}\", uri=\"{3}\", qop=auth, nc=00000001, cnonce=\"{4}\", response=\"{5}\"", _user, realm, nonce, uri, cnonce, digest));
                // The second response is returned whatever its status, so a wrong password shows
                // up to the caller as 401.
                return await base.SendAsync(retry, cancellationToken);
            }
        }

        /// <summary>
        /// Reads HttpPort on every call, so requests follow the port after a test changes it.
        /// </summary>
        string Uri(string path)
        {
            return "http://127.0.0.1:" + _console.Configuration.HttpPort + path;
        }

        /// <summary>
        /// Blocks on .Result; the client is disposed after each request.
        /// </summary>
        HttpResponseMessage Get(string path)
        {
            using (var client = Client())
                return client.GetAsync(Uri(path)).Result;
        }

        string Page(string path)
        {
            HttpResponseMessage response = Get(path);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return response.Content.ReadAsStringAsync().Result;
        }

        /// <summary>
        /// Fields alternate name and value; for example Post(path, "guid", g) sends the single pair
        /// guid=g.
        /// </summary>
        HttpResponseMessage Post(string path, params string[] fields)
        {
            var form = new List<KeyValuePair<string, string>>();
            for (int i = 0; i < fields.Length; i += 2)
                form.Add(new KeyValuePair<string, string>(fields[i], fields[i + 1]));
            using (var client = Client())
                return client.PostAsync(Uri(path), new FormUrlEncodedContent(form)).Result;
        }

        /// <summary>
        /// An empty port and guid add a new server. The test then polls the server list until
        /// "Connected" appears, which needs the recorder folder built by the fixture.
        /// </summary>
        ConfiguredServer AddServer()
        {
            Assert.Equal(HttpStatusCode.SeeOther, Post("/Html/Server", "server", "localhost", "port", "", "user", "admin", "password", "pw",
                "externalEventSourceTitle", "Faces", "externalEventSourceGuid", "").StatusCode);
            ConfiguredServer server = _console.Configuration.Servers.Single(s => s.Server == "localhost");
            RecognitionTests.WaitFor(() => Page("/Html/ServerList").Contains("Connected"));
            return server;
        }

        void RemoveServer(ConfiguredServer server)
        {
            // The removal is keyed on the server's guid and must also answer with a redirect.
            Assert.Equal(HttpStatusCode.SeeOther, Post("/Html/RemoveServer", "guid", server.Guid).StatusCode);
        }

        [Fact]
        public void LoginIsRequired()
        {
            // Without credentials the first response is the challenge itself, and it must name the
            // service's realm.
            using (var client = new HttpClient())
            {
                HttpResponseMessage response = client.GetAsync(Uri("/")).Result;
                Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
                Assert.Contains("realm=\"FaceRecognitionService\"", response.Headers.WwwAuthenticate.Single(h => h.Scheme == "Digest").Parameter);
            }
            // A wrong password produces a hash the server rejects, so the retried request is also
            // refused.
            using (var client = Client("admin", "wrong"))
                Assert.Equal(HttpStatusCode.Unauthorized, client.GetAsync(Uri("/")).Result.StatusCode);
        }

        [Fact]
        public void EachNonceCountIsAcceptedOnce()
        {
            // A nonce count is accepted once per nonce: reusing 00000002 fails, and the next count
            // 00000003 is accepted.
            string nonce = AuthenticationNonce.Generate();
            Assert.True(AuthenticationNonce.IsValid(nonce, "00000002"));
            Assert.False(AuthenticationNonce.IsValid(nonce, "00000002"));
            Assert.True(AuthenticationNonce.IsValid(nonce, "00000003"));
        }

        [Fact]
        public void IndexShowsProductAndLicence()
        {
            string page = Page("/");
            // The product name in bold is followed by the build version.
            Assert.Contains(ProductInfo.ProductName + "</b> " + StaticBuildInfo.Version, page);
            Assert.Contains("No licence", page);
        }

        [Theory]
        [InlineData("/Html/Nothing")]
        [InlineData("/no/such/page")]
        public void UnknownAddressGivesNotFoundPage(string path)
        {
            // Both an unknown name under /Html and an unrelated path give the 404 page.
            HttpResponseMessage response = Get(path);
            Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
            Assert.Contains("<h1>404</h1>", response.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void ServerIsAddedEditedAndRemoved()
        {
            // An empty address returns the form again with a message instead of a redirect.
            Assert.Contains("Enter the server address.", Post("/Html/Server", "server", "", "user", "admin", "externalEventSourceTitle", "Faces").Content.ReadAsStringAsync().Result);
            Assert.Contains("src=\"/Html/ServerList\"", Page("/Html/Servers"));
            ConfiguredServer server = AddServer();

            Assert.Contains("value=\"Faces\"", Page("/Html/Server?guid=" + System.Uri.EscapeDataString(server.Guid)));
            Post("/Html/Server", "guid", server.Guid, "server", "localhost", "user", "operator", "externalEventSourceTitle", "Faces");
            // The configuration holds this same ConfiguredServer instance, so the edit shows at
            // once without reloading.
            Assert.Equal("operator", server.User);

            RemoveServer(server);
            Assert.Contains("No servers are configured.", Page("/Html/ServerList"));
        }

        [Fact]
        public void CameraOfConnectedServerIsAddedEditedAndRemoved()
        {
            ConfiguredServer server = AddServer();
            string serverGuid = System.Uri.EscapeDataString(server.Guid);
            Assert.Contains("CameraList?server=" + serverGuid, Page("/Html/Cameras"));
            string cameraList = Page("/Html/CameraList?server=" + serverGuid);
            // The guid is taken from the first "camera=" link up to '&'. It stays escaped in query
            // strings and is unescaped for form fields.
            string cameraGuid = cameraList.Split(new[] { "camera=" }, StringSplitOptions.None)[1].Split('&')[0];
            Assert.Contains("title=Entrance", cameraList);
            Func<string, string, HttpResponseMessage> postCamera = (action, distance) => Post("/Html/Camera", "action", action, "server", server.Guid,
                "camera", System.Uri.UnescapeDataString(cameraGuid), "title", "Entrance", "recognitionEnabled", "on", "minimumInterocularDistance", distance, "faceDeviationAngle", "40");

            // 59 is rejected with a message and 60 is accepted, which tests the lower bound.
            Assert.Contains("at least 60", postCamera("Add", "59").Content.ReadAsStringAsync().Result);
            Assert.Equal(HttpStatusCode.SeeOther, postCamera("Add", "60").StatusCode);
            Assert.Contains("value=\"60\"", Page("/Html/Camera?camera=" + cameraGuid));
            Assert.Equal(HttpStatusCode.SeeOther, postCamera("Edit", "75").StatusCode);
            // Edit replaces the 60 stored by Add with 75.
            Assert.Equal(75u, server.ConfiguredCameras.Single().MinimumInterocularDistance);
            // The engine discards faces turned more than 15 degrees.
            Assert.Equal(15u, server.ConfiguredCameras.Single().FaceDeviationAngle);

            // The camera and then the server are removed so the shared fixture is left as it was.
            Post("/Html/RemoveCamera", "server", server.Guid, "camera", System.Uri.UnescapeDataString(cameraGuid));
            Assert.Empty(server.ConfiguredCameras);
            RemoveServer(server);
        }

        [Fact]
        public void DiagnosticsPagesAndSearches()
        {
            // The 60 warnings give two pages of results. The first page has the newest, message
            // 59, but not message 9, and the search leaves out the service's own start message.
            for (int i = 0; i < 60; i++)
                _console.DiagnosticsLog.LogMessage(Components.Camera, Levels.Warning, "probe message " + i);
            string first = Page("/Html/Diagnostics?search=probe");
            Assert.Contains("probe message 59", first);
            Assert.DoesNotContain("probe message 9<", first);
            Assert.DoesNotContain("Service started", first);
            // The link to the next page keeps the search term; the '&' appears HTML-escaped.
            Assert.Contains("page=1&amp;search=probe", first);
            Assert.Contains("probe message 9<", Page("/Html/Diagnostics?page=1&search=probe"));
        }

        [Fact]
        public void ServiceSettingsAreValidatedAndApplied()
        {
            // Language comes last, so the later step can swap it by index.
            var fields = new List<string> { "httpUsername", "admin", "httpPassword", "admin", "odbcConnectionString", "Driver=SQLite3;Database=" + Path.Combine(_console.Root, "web.db"),
                "frameArchiveLocation", _console.Root, "frameArchiveQuota", "90", "language", "ru-RU" };
            // Port 0 is rejected with a message in the body.
            Assert.Contains("The port cannot be 0.", Post("/Html/Service", fields.Concat(new[] { "httpPort", "0" }).ToArray()).Content.ReadAsStringAsync().Result);
            // Keeping the same port redirects, and the page that follows is shown in Russian.
            Assert.Equal(HttpStatusCode.SeeOther, Post("/Html/Service", fields.Concat(new[] { "httpPort", _console.Configuration.HttpPort.ToString() }).ToArray()).StatusCode);
            Assert.Contains("Серверы", Page("/Html/Service"));

            // A new port restarts the web server there.
            fields[fields.Count - 1] = "en-US";
            // Language goes back to en-US so that later tests match English text, and a free port
            // is chosen for the move.
            string port = WebConsole.FreePort().ToString();
            Assert.Contains("The web server restarts", Post("/Html/Service", fields.Concat(new[] { "httpPort", port }).ToArray()).Content.ReadAsStringAsync().Result);
            // The port is saved before the restart finishes. The poll below treats the
            // AggregateException from a refused connection as not ready yet.
            Assert.Equal(port, _console.Configuration.HttpPort.ToString());
            RecognitionTests.WaitFor(() => { try { return Get("/").StatusCode == HttpStatusCode.OK; } catch (AggregateException) { return false; } });
            Assert.Equal(_console.Root, _console.Configuration.FrameArchiveLocation);
        }

        [Fact]
        public void RestartEndsWithTheOpenOfTheNewServer()
        {
            // A listener holds the new port so the restart fails and Wait throws. With the old
            // port restored, the next restart succeeds and pages are served again.
            ushort port = _console.Configuration.HttpPort.Value;
            var listener = new TcpListener(IPAddress.Any, 0);
            listener.Start();
            _console.Configuration.HttpPort = (ushort)((IPEndPoint)listener.LocalEndpoint).Port;
            Assert.Throws<AggregateException>(() => _console.Engine.RestartWebEngine().Wait());
            listener.Stop();

            _console.Configuration.HttpPort = port;
            _console.Engine.RestartWebEngine().Wait();
            Assert.Equal(HttpStatusCode.OK, Get("/").StatusCode);
        }
    }

    /// <summary>
    /// Without a shared console: the settings that the console sets are process-wide.
    /// </summary>
    public class EngineStopTests
    {
        /// <summary>
        /// A stopped engine that is collected is not stopped again by its finalizer.
        /// </summary>
        [Fact]
        public void StoppedEngineIsStoppedOnce()
        {
            // StartAndStop is not inlined, so no local in this frame keeps the console alive.
            // After collection and finalizers, the stop message must appear exactly once.
            DiagnosticsLog log = StartAndStop();
            GC.Collect();
            GC.WaitForPendingFinalizers();
            Assert.Single(log.Messages, m => m.Text == StringResources.logSrvStopped);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static DiagnosticsLog StartAndStop()
        {
            var console = new WebConsole();
            console.Dispose();
            // Only the log is returned, so the console and its Engine become unreachable.
            return console.DiagnosticsLog;
        }
    }
}
