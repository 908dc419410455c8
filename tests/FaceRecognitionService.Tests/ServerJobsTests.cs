/*
 * Exercises ServerManager's server, camera and tag handling against a recorder client that finds
 * each host as a folder under a temporary root named by DVR_STANDIN_ROOT. The constructor writes
 * one JPEG per camera folder, marks Yard disabled and counts every sample the client kit delivers,
 * by camera title, in _frames. Tests add servers and cameras to both the configuration and the
 * server manager. They then check the diagnostics log, the frame counts and the recorder's
 * external event source as Source reads it. Dispose stops the manager, removes every server and
 * tag the test added, saves and deletes the root.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using DVRClientKitModule;
using Xunit;

namespace FaceRecognitionService.Tests
{
    /// <summary>
    /// Server and camera jobs through ServerManager as Engine creates it without a licence, over a
    /// recorder folder "localhost" (cameras Entrance and Lobby, Yard disabled) in a temporary root.
    /// </summary>
    public class ServerJobsTests : IDisposable
    {
        readonly string _root = Path.Combine(Path.GetTempPath(), "dvr-" + Guid.NewGuid().ToString("N"));
        readonly DiagnosticsLog _diagnosticsLog = new DiagnosticsLog();
        readonly CDVRClientKit _clientKit = new CDVRClientKit();
        readonly Configuration _configuration;
        readonly ServerManager _serverManager;
        readonly List<ConfiguredServer> _servers = new List<ConfiguredServer>();
        readonly List<Tag> _tags = new List<Tag>();
        /// <summary>
        /// Sample counts by camera title; the OnSample handler writes them while tests read them,
        /// so every access takes the lock.
        /// </summary>
        readonly Dictionary<string, int> _frames = new Dictionary<string, int>();

        public ServerJobsTests()
        {
            var exceptionLog = new ExceptionLog();
            _configuration = new Configuration(exceptionLog);
            // Falls back to the temp folder when no archive location is configured.
            if (string.IsNullOrEmpty(_configuration.FrameArchiveLocation))
                _configuration.FrameArchiveLocation = Path.GetTempPath();
            // A null database and InactiveFrameProcessorManager mean frames arrive but the
            // processor refuses them.
            _serverManager = new ServerManager(_configuration, _diagnosticsLog, new FrameArchiveManager(_configuration, exceptionLog), new InactiveFrameProcessorManager(), exceptionLog, null, _clientKit);
            foreach (string camera in new[] { "Entrance", "Lobby", "Yard" })
            {
                string folder = Directory.CreateDirectory(Path.Combine(_root, "localhost", camera)).FullName;
                using (var bitmap = new Bitmap(64, 48))
                    bitmap.Save(Path.Combine(folder, "1.jpg"), ImageFormat.Jpeg);
            }
            // An empty file named disabled marks Yard as off, which keeps it out of the camera
            // list.
            File.WriteAllText(Path.Combine(_root, "localhost", "Yard", "disabled"), "");
            Environment.SetEnvironmentVariable("DVR_STANDIN_ROOT", _root);
            // Attached to the same client kit the ServerManager was given, so only samples for
            // that manager's cameras are counted.
            _clientKit.OnSample += (device, sample) => { lock (_frames) _frames[device.Title] = Frames(device.Title) + 1; };
        }

        public void Dispose()
        {
            // Stops the manager before removing servers and tags from the configuration, then
            // saves and deletes the root.
            _serverManager.Stop();
            string token;
            foreach (ConfiguredServer server in _servers)
                _configuration.RemoveServer(server.Guid, out token);
            foreach (Tag tag in _tags)
                _configuration.RemoveTag(tag.Guid);
            _configuration.Save();
            Directory.Delete(_root, true);
        }

        int Frames(string camera)
        {
            int frames;
            // Returns zero for a camera that has had no samples.
            lock (_frames) return _frames.TryGetValue(camera, out frames) ? frames : 0;
        }

        /// <summary>
        /// Up to 100 polls 50 ms apart (five seconds in all), then a final assertion.
        /// </summary>
        static void WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++)
                Thread.Sleep(50);
            Assert.True(condition());
        }

        ConfiguredServer AddServer(string host)
        {
            // The server goes into the configuration first and is recorded for Dispose, then
            // handed to the server manager. Connecting happens later, which AddConnectedServer
            // waits for.
            var server = new ConfiguredServer(host, (ushort)new Random().Next(1024, 65000), "admin", "secret", "", "Faces");
            Assert.True(_configuration.AddServer(server));
            _servers.Add(server);
            _serverManager.AddServer(server);
            return server;
        }

        ConfiguredServer AddConnectedServer()
        {
            ConfiguredServer server = AddServer("localhost");
            WaitFor(() => _serverManager.IsServerConnected(server.Guid));
            return server;
        }

        ConfiguredCamera AddCamera(ConfiguredServer server, string title)
        {
            // Uses the id the recorder reports for the title; First throws if the title is not
            // listed.
            string guid = _serverManager.GetAvailableCameras(server.Guid).First(c => c.Title == title).Guid;
            var camera = new ConfiguredCamera(guid, title, true, true, 5, 30, 50, 50, 40, 3, false, 30, 40);
            Assert.True(server.AddCamera(camera));
            Assert.True(_serverManager.AddServerCamera(_serverManager.FindServer(server.Guid), server, camera));
            return camera;
        }

        Tag AddTag(uint color)
        {
            Tag tag = new Tag { Name = "VIP " + Guid.NewGuid().ToString("N"), Color = color };
            Assert.True(_configuration.AddTag(tag));
            _tags.Add(tag);
            return tag;
        }

        /// <summary>The event source as the recorder keeps it, null when not registered.</summary>
        static ExternalEventSource Source(ConfiguredServer server)
        {
            // A separate client kit reads the registration straight from the recorder, apart from
            // the manager's own connection.
            ICkServer recorder = new CDVRClientKit().CreateServer(null);
            recorder.Host = server.Server;
            return recorder.IsExternalEventSourceRegistered(server.ExternalEventSourceGuid) ? (ExternalEventSource)recorder.ConnectExternalEventSource(server.ExternalEventSourceGuid) : null;
        }

        /// <summary>
        /// Formats the expected message and looks for an exact match among the diagnostics entries.
        /// </summary>
        bool Logged(string format, params object[] values)
        {
            string text = string.Format(format, values);
            return _diagnosticsLog.Messages.Any(m => m.Text == text);
        }

        [Fact]
        public void AddedServerConnectsAndRegistersItsEventSource()
        {
            ConfiguredServer server = AddConnectedServer();

            // The event source id starts with a brace, and the two predefined events are its only
            // target events.
            Assert.True(Logged(StringResources.logServerConnected, server.Token));
            Assert.StartsWith("{", server.ExternalEventSourceGuid);
            Assert.True(server.PredefinedEventsRegistered);
            Assert.Equal(new[] { "KnownRecognition", "UnknownRecognition" }, Source(server).TargetEvents.Keys.OrderBy(k => k));
        }

        [Fact]
        public void HostWithoutFolderIsDisconnectedUntilCorrected()
        {
            ConfiguredServer server = AddServer("nohost");
            // A host with no folder logs a disconnected message and leaves the camera list null
            // rather than empty.
            WaitFor(() => Logged(StringResources.logServerDisconnected, server.Token, 2));
            Assert.False(_serverManager.IsServerConnected(server.Guid));
            Assert.Null(_serverManager.GetAvailableCameras(server.Guid));

            // Changing the host in place is enough for the server to connect, without adding it
            // again.
            server.UpdateServerConfiguration("localhost", server.Port, server.User, server.PlainPassword, "", "Faces");
            WaitFor(() => _serverManager.IsServerConnected(server.Guid));
        }

        [Fact]
        public void CameraListOffersTheEnabledCamerasOnly()
        {
            ConfiguredServer server = AddConnectedServer();

            Assert.Equal(new[] { "Entrance", "Lobby" }, _serverManager.GetAvailableCameras(server.Guid).Select(c => c.Title));
        }

        [Fact]
        public void AddedCameraGetsFramesThatTheInactiveProcessorRefuses()
        {
            ConfiguredServer server = AddConnectedServer();
            ConfiguredCamera camera = AddCamera(server, "Entrance");

            Assert.True(Logged(StringResources.logCameraConnected, "Entrance"));
            ActiveCamera activeCamera = _serverManager.FindServer(server.Guid).FindCamera(camera.Guid);
            // Entrance receives at least two frames and the inactive processor sets the quota
            // flag. Lobby, which was never added, gets none, and Entrance becomes the source's
            // only target.
            WaitFor(() => Frames("Entrance") >= 2 && activeCamera._frameQuotaExceeded);
            Assert.Equal(0, Frames("Lobby"));
            Assert.Equal(new[] { camera.Guid }, Source(server).Targets);
        }

        [Fact]
        public void CameraUnknownToTheServerIsNotAdded()
        {
            ConfiguredServer server = AddConnectedServer();
            // A camera id the recorder does not list is refused.
            var camera = new ConfiguredCamera("{00000000-0000-0000-0000-000000000001}", "Gone", true, true, 5, 30, 50, 50, 40, 3, false, 30, 40);

            Assert.False(_serverManager.AddServerCamera(_serverManager.FindServer(server.Guid), server, camera));
        }

        [Fact]
        public void TurningRecognitionOffStopsTheLiveView()
        {
            ConfiguredServer server = AddConnectedServer();
            ConfiguredCamera camera = AddCamera(server, "Entrance");
            WaitFor(() => Frames("Entrance") > 0);

            // A first flag of false turns recognition off. 300 ms lets the live view stop, and the
            // next 600 ms must bring no new frames; turning it back on resumes them.
            camera.UpdateCameraConfiguration(false, true, 5, 30, 50, 50, 40, 3, false, 30, 40);
            Thread.Sleep(300);
            int frames = Frames("Entrance");
            Thread.Sleep(600);
            Assert.Equal(frames, Frames("Entrance"));

            camera.UpdateCameraConfiguration(true, true, 5, 30, 50, 50, 40, 3, false, 30, 40);
            WaitFor(() => Frames("Entrance") > frames);
        }

        [Fact]
        public void RemovedCameraIsReleased()
        {
            ConfiguredServer server = AddConnectedServer();
            ConfiguredCamera camera = AddCamera(server, "Entrance");
            AddCamera(server, "Lobby");

            // Lobby keeps counting, so only the removed camera's view stops. The camera also
            // leaves the server's list and the source's targets.
            _serverManager.RemoveCamera(server.Guid, camera.Guid);
            Thread.Sleep(300);
            int frames = Frames("Entrance"), lobbyFrames = Frames("Lobby");
            Thread.Sleep(600);
            Assert.Equal(frames, Frames("Entrance"));
            Assert.True(Frames("Lobby") > lobbyFrames);
            Assert.Null(_serverManager.FindServer(server.Guid).FindCamera(camera.Guid));
            Assert.DoesNotContain(camera.Guid, Source(server).Targets);
        }

        [Fact]
        public void RemovedServerIsReleased()
        {
            ConfiguredServer server = AddConnectedServer();
            AddCamera(server, "Entrance");

            string token;
            // Removed from the configuration first, then from the manager. Afterwards frames stop,
            // the server is not connected and the event source is no longer registered.
            Assert.True(_configuration.RemoveServer(server.Guid, out token));
            _serverManager.RemoveServer(server.Guid);
            Thread.Sleep(300);
            int frames = Frames("Entrance");
            Thread.Sleep(600);
            Assert.Equal(frames, Frames("Entrance"));
            Assert.False(_serverManager.IsServerConnected(server.Guid));
            Assert.Null(Source(server));
        }

        [Fact]
        public void TagAddsAndRemovesItsRowFormat()
        {
            ConfiguredServer server = AddConnectedServer();
            Tag tag = AddTag(0xFF0000);

            // Registering a tag adds a row format whose three background colours all equal the tag
            // colour, plus a target event named after the tag.
            _serverManager.AddTag(tag);
            uint rowFormatId;
            Assert.True(server.FindRowFormatIdByTagGuid(tag.Guid, out rowFormatId));
            Assert.Equal(new[] { 0xFF0000, 0xFF0000, 0xFF0000 }, Source(server).RowFormats[rowFormatId].BackgroundColors.Values);
            Assert.Equal(tag.Name, Source(server).TargetEvents[tag.Guid]);

            // The configuration's RemoveTag result is passed to the manager. Afterwards the server
            // no longer finds a row format for the tag, the source has none, and the tag's event
            // is gone.
            _serverManager.RemoveTag(_configuration.RemoveTag(tag.Guid));
            Assert.False(server.FindRowFormatIdByTagGuid(tag.Guid, out rowFormatId));
            Assert.Empty(Source(server).RowFormats);
            Assert.False(Source(server).TargetEvents.ContainsKey(tag.Guid));
        }

        [Fact]
        public void TagRegisteredAgainKeepsItsNewerRowFormat()
        {
            ConfiguredServer server = AddConnectedServer();
            Tag tag = AddTag(0xFF);

            // After two registrations the server's row format id for the tag is the highest id the
            // source holds.
            _serverManager.AddTag(tag);
            _serverManager.AddTag(tag);
            uint rowFormatId;
            Assert.True(server.FindRowFormatIdByTagGuid(tag.Guid, out rowFormatId));
            Assert.Equal(Source(server).RowFormats.Keys.Max(), rowFormatId);
        }

        /// <summary>
        /// A new event source title registers a new source, and the cameras run on with it.
        /// </summary>
        [Fact]
        public void NewEventSourceKeepsTheCamerasRunning()
        {
            ConfiguredServer server = AddConnectedServer();
            ConfiguredCamera camera = AddCamera(server, "Entrance");
            string sourceGuid = server.ExternalEventSourceGuid;

            // Only the title changes, yet a new source guid is registered. The camera becomes that
            // source's target and keeps receiving frames.
            server.UpdateServerConfiguration(server.Server, server.Port, server.User, server.PlainPassword, "", "Faces 2");
            Assert.NotEqual(sourceGuid, server.ExternalEventSourceGuid);
            Assert.Equal(new[] { camera.Guid }, Source(server).Targets);
            ActiveCamera activeCamera = _serverManager.FindServer(server.Guid).FindCamera(camera.Guid);
            WaitFor(() => activeCamera._frameQuotaExceeded);
        }

        /// <summary>
        /// A recorder that goes away and comes back is connected again to the source registered the
        /// first time: predefined events and tag row formats are not registered twice, and its
        /// cameras get frames again.
        /// </summary>
        [Fact]
        public void ReconnectedServerKeepsItsEventSource()
        {
            ConfiguredServer server = AddConnectedServer();
            ConfiguredCamera camera = AddCamera(server, "Entrance");
            Tag tag = AddTag(0xFF);
            _serverManager.AddTag(tag);
            string sourceGuid = server.ExternalEventSourceGuid;

            // Renaming the host folder makes the recorder go away, and moving it back brings it
            // back.
            Directory.Move(Path.Combine(_root, "localhost"), Path.Combine(_root, "away"));
            WaitFor(() => !_serverManager.IsServerConnected(server.Guid));
            Directory.Move(Path.Combine(_root, "away"), Path.Combine(_root, "localhost"));
            WaitFor(() => _serverManager.IsServerConnected(server.Guid));

            // Same source guid, one row format and three target events: the two predefined ones
            // plus the tag's.
            Assert.Equal(sourceGuid, server.ExternalEventSourceGuid);
            Assert.Single(Source(server).RowFormats);
            Assert.Equal(3, Source(server).TargetEvents.Count);
            WaitFor(() => _serverManager.FindServer(server.Guid).FindCamera(camera.Guid)._frameQuotaExceeded);
        }

        [Fact]
        public void StopReleasesEveryServerAndIgnoresLaterConnections()
        {
            ConfiguredServer server = AddConnectedServer();
            AddCamera(server, "Entrance");

            // After Stop the server is disconnected and unregistered. Adding it again writes no
            // new diagnostics message within 500 ms.
            _serverManager.Stop();
            Assert.False(_serverManager.IsServerConnected(server.Guid));
            Assert.Null(Source(server));
            int messages = _diagnosticsLog.Messages.Count;
            _serverManager.AddServer(server);
            Thread.Sleep(500);
            Assert.Equal(messages, _diagnosticsLog.Messages.Count);
        }
    }
}
