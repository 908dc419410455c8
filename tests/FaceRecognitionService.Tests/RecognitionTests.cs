/*
 * Runs the face pipeline end to end. Start builds a DatabaseEngine on an SQLite file in the
 * temporary root, a ServerManager over the chosen frame processor manager and a FaceManager, then
 * connects recorder localhost and adds camera Door. Show replaces the camera's single frame, Enrol
 * adds known people from drawn photos, and results are read back through GetDetectedSubjects, the
 * recorder's events.log and the database. The tests wait on timing throughout, with WaitFor or
 * fixed sleeps sized against the unknown-person delay and the absence timeout. Dispose removes
 * enrolled subjects, stops both managers, drops the server, restores the archive setting and
 * deletes the root.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using DVRClientKitModule;
using Xunit;

namespace FaceRecognitionService.Tests
{
    /// <summary>
    /// People and recognition behind the licence check: the frame processor managers are created as
    /// Engine creates them for a Basic or an Advanced licence and joined with ServerManager, the
    /// recorder stand-in (camera "Door" of recorder "localhost" in a temporary root shows the frame
    /// drawn last), an SQLite database and FaceManager. Faces are drawn by the biometric stand-in's
    /// rule: bright ellipses on a dark background, told apart by their darker features.
    /// </summary>
    public class RecognitionTests : IDisposable
    {
        /// <summary>
        /// Person codes for DrawFace: Ann draws two eye ellipses and a mouth bar, and any other
        /// value draws one off-centre ellipse and a rectangle.
        /// </summary>
        const int Ann = 0, Bob = 1;
        /// <summary>
        /// A new folder name for each test instance, so recorder folders, database and archive are
        /// never shared between tests.
        /// </summary>
        readonly string _root = Path.Combine(Path.GetTempPath(), "frs-" + Guid.NewGuid().ToString("N"));
        readonly ExceptionLog _exceptionLog = new ExceptionLog();
        readonly Configuration _configuration;
        readonly string _archiveLocation;
        /// <summary>
        /// Guids of subjects added through Enrol; Dispose removes them so they do not stay in the
        /// shared configuration.
        /// </summary>
        readonly List<string> _subjects = new List<string>();
        /// <summary>
        /// Set by Start. Tests that never call Start leave these null, and Dispose checks the
        /// server manager, manager and server before using them.
        /// </summary>
        IFrameProcessorManager _manager;
        ServerManager _serverManager;
        FaceManager _faceManager;
        ConfiguredServer _server;
        ConfiguredCamera _camera;

        public RecognitionTests()
        {
            // Creates the camera folder the recorder reads and the Uploads folder in program data.
            // DVR_STANDIN_ROOT then points the recorder client at this root, and Show writes an
            // empty first frame before anything connects.
            Directory.CreateDirectory(Path.Combine(_root, "localhost", "Door"));
            Directory.CreateDirectory(Path.Combine(Common.GetProgramDataPath(), "Uploads"));
            Environment.SetEnvironmentVariable("DVR_STANDIN_ROOT", _root);
            Show();
            _configuration = new Configuration(_exceptionLog);
            // Keeps the configured archive location for Dispose, then sends archived frames into
            // the temporary root, where the Basic test finds the archived JPEG.
            _archiveLocation = _configuration.FrameArchiveLocation;
            _configuration.FrameArchiveLocation = Path.Combine(_root, "archive");
        }

        public void Dispose()
        {
            // Subjects are removed first, then the server manager, the frame processor manager,
            // the configured server and the archive setting are dealt with, and the root folder is
            // deleted last.
            foreach (string guid in _subjects)
                _faceManager.RemoveSubject(guid);
            if (_serverManager != null)
                _serverManager.Stop();
            if (_manager != null)
                _manager.Stop();
            string token;
            if (_server != null)
                _configuration.RemoveServer(_server.Guid, out token);
            Properties.Settings.Default.FrameArchiveLocation = _archiveLocation;
            _configuration.Save();
            Directory.Delete(_root, true);
        }

        /// <summary>
        /// Joins the parts as Engine does; with a camera, it is connected with the given absence
        /// timeout (seconds) and delay for unknown persons.
        /// </summary>
        void Start(IFrameProcessorManager manager, uint unknownPersonDelay = 1500, bool camera = true, uint absenceTimeout = 1)
        {
            _manager = manager;
            var diagnosticsLog = new DiagnosticsLog();
            // The database file sits in the test root; the Basic test opens the same path over
            // ODBC to read RecognizedSubjects.
            var database = new DatabaseEngine("Driver=SQLite3;Database=" + Path.Combine(_root, "faces.db"), _exceptionLog, diagnosticsLog, _configuration);
            _serverManager = new ServerManager(_configuration, diagnosticsLog, new FrameArchiveManager(_configuration, _exceptionLog), manager, _exceptionLog, database, new CDVRClientKit());
            _faceManager = new FaceManager(_configuration, _serverManager, _exceptionLog);
            if (!camera)
                return;
            _server = new ConfiguredServer("localhost", (ushort)new Random().Next(1024, 65000), "admin", "secret", "", "Faces");
            Assert.True(_configuration.AddServer(_server));
            _serverManager.AddServer(_server);
            // The camera list is read only after the server connects. While a server is
            // disconnected the list is null, and here it must hold the single camera Door.
            WaitFor(() => _serverManager.IsServerConnected(_server.Guid));
            string guid = _serverManager.GetAvailableCameras(_server.Guid).Single().Guid;
            // absenceTimeout and unknownPersonDelay go into the camera settings, and the tests'
            // sleeps are sized against them, for example 3500 ms after a delay of 3000.
            _camera = new ConfiguredCamera(guid, "Door", true, true, absenceTimeout, 15, 10, 36, 70, unknownPersonDelay, true, 15, 70);
            Assert.True(_server.AddCamera(_camera));
            Assert.True(_serverManager.AddServerCamera(_serverManager.FindServer(_server.Guid), _server, _camera));
        }

        internal static void WaitFor(Func<bool> condition, int milliseconds = 10000)
        {
            // Polls every 50 ms, so the default 10000 gives 200 tries. A final assertion makes a
            // timeout fail rather than pass silently.
            for (int i = 0; i < milliseconds / 50 && !condition(); i++)
                Thread.Sleep(50);
            Assert.True(condition());
        }

        /// <summary>
        /// A face by the stand-in's rule: a bright ellipse in the box whose darker features tell the
        /// person.
        /// </summary>
        static void DrawFace(Graphics graphics, Rectangle box, int person, int brightness = 200)
        {
            // The feature shade lies a third of the way from the background's 40 up to the face
            // brightness. 200 gives 40 + 160/3 = 93 and 80 gives 40 + 40/3 = 53, so dimmer faces
            // have fainter features.
            int dark = 40 + (brightness - 40) / 3;
            graphics.FillEllipse(new SolidBrush(Color.FromArgb(brightness, brightness, brightness)), box);
            var feature = new SolidBrush(Color.FromArgb(dark, dark, dark));
            // Maps fractions of the box to pixels so the features scale with the face. With box
            // (240, 80, 160, 200), Ann's first eye is at (272, 140) and measures 32 by 24.
            Func<double, double, double, double, RectangleF> at = (x, y, w, h) =>
                new RectangleF((float)(box.X + x * box.Width), (float)(box.Y + y * box.Height), (float)(w * box.Width), (float)(h * box.Height));
            if (person == Ann)
            {
                graphics.FillEllipse(feature, at(.2, .3, .2, .12));
                graphics.FillEllipse(feature, at(.6, .3, .2, .12));
                graphics.FillRectangle(feature, at(.3, .7, .4, .08));
            }
            else
            {
                graphics.FillEllipse(feature, at(.15, .45, .35, .2));
                graphics.FillRectangle(feature, at(.6, .15, .25, .15));
            }
        }

        /// <summary>
        /// The caller owns the returned bitmap. The background is the same grey 40 that DrawFace
        /// uses as its darkest shade.
        /// </summary>
        static Bitmap Picture(int width, int height, Action<Graphics> draw)
        {
            var bitmap = new Bitmap(width, height);
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(Color.FromArgb(40, 40, 40));
                draw(graphics);
            }
            return bitmap;
        }

        /// <summary>The camera's only frame from now on; without a drawing, an empty scene.</summary>
        void Show(Action<Graphics> draw = null)
        {
            // Saves to a .tmp file and then swaps it in for frame.jpg, so the recorder never reads
            // a half-written JPEG.
            string frame = Path.Combine(_root, "localhost", "Door", "frame.jpg");
            using (Bitmap bitmap = Picture(640, 360, draw ?? (g => { })))
                bitmap.Save(frame + ".tmp", ImageFormat.Jpeg);
            File.Delete(frame);
            File.Move(frame + ".tmp", frame);
        }

        /// <summary>A photo as the subject form uploads it (PNG, so its RawFormat can be saved).</summary>
        static KnownSubject.FaceEntry Photo(Action<Graphics> draw)
        {
            // The stream is left open because Image.FromStream needs its stream for as long as the
            // image is used.
            var stream = new MemoryStream();
            using (Bitmap bitmap = Picture(640, 640, draw))
                bitmap.Save(stream, ImageFormat.Png);
            return new KnownSubject.FaceEntry(Image.FromStream(stream));
        }

        KnownSubject Enrol(string id, int person)
        {
            var subject = new KnownSubject { Id = id };
            subject.FaceEntries.Add(Photo(g => DrawFace(g, new Rectangle(200, 150, 240, 300), person)));
            _faceManager.AddSubject(subject);
            // The Guid is recorded so that Dispose removes the subject even if an assertion fails
            // later.
            _subjects.Add(subject.Guid);
            return subject;
        }

        string[] Events(string text)
        {
            // Lines the recorder wrote for localhost. A missing log counts as no events yet, so
            // polling can begin before the first event.
            string log = Path.Combine(_root, "localhost", "events.log");
            return File.Exists(log) ? File.ReadAllLines(log).Where(l => l.Contains(text)).ToArray() : new string[0];
        }

        DetectedSubject[] Detected()
        {
            return _faceManager.GetDetectedSubjects(_camera.Guid);
        }

        [Fact]
        public void BasicManagerReportsKnownAtOnceUnknownAfterDelayEachTrackOnceAndExpires()
        {
            Start(new BasicFrameProcessorManager(_exceptionLog));
            Enrol("Ann", Ann);

            Show(g => DrawFace(g, new Rectangle(240, 80, 160, 200), Ann));
            WaitFor(() => Events("Person:Ann").Length == 1 && Detected().Length == 1);
            DetectedSubject ann = Detected()[0];
            Assert.True(ann.Known);
            Assert.NotNull(ann.Thumbnail);
            // Waits past the point where a repeat report could appear, then requires exactly one
            // event for Ann's track.
            Thread.Sleep(1500);
            Assert.Contains("Camera:Door", Assert.Single(Events("Person:Ann")));
            // Exactly one row is expected: subject Ann, camera Door, and an archive path ending in
            // "Door <digits>.jpg" whose file starts with the JPEG marker FF D8.
            using (var connection = new OdbcConnection("Driver=SQLite3;Database=" + Path.Combine(_root, "faces.db")))
            {
                connection.Open();
                var reader = new OdbcCommand("SELECT SubjectId, CameraTitle, ArchiveFileName FROM RecognizedSubjects", connection).ExecuteReader();
                Assert.True(reader.Read());
                Assert.Equal("Ann Door", reader.GetString(0) + " " + reader.GetString(1));
                Assert.Matches(@"/Door \d+\.jpg$", reader.GetString(2));
                Assert.Equal(new byte[] { 0xFF, 0xD8 }, File.ReadAllBytes(reader.GetString(2)).Take(2));
                Assert.False(reader.Read());
            }

            // Unseen for longer than the absence timeout, Ann expires when the next face comes.
            Show();
            // Two seconds of empty frames exceed the camera's one-second absence timeout.
            Thread.Sleep(2000);
            Show(g => DrawFace(g, new Rectangle(100, 100, 160, 200), Bob));
            // Bob is not enrolled, so he is tracked as unknown under a generated "Unknown person
            // #" id.
            WaitFor(() => Detected().Length == 1 && !Detected()[0].Known);
            Assert.StartsWith("Unknown person #", Detected()[0].Id);
            // No unknown event is expected yet, because its report waits for the 1500 delay.
            Assert.Empty(Events("Unknown person"));
            WaitFor(() => Events("Unknown person").Length == 1);
            // After another second there is still exactly one unknown event, naming the tracked id
            // and camera, and Ann's single event is unchanged.
            Thread.Sleep(1000);
            Assert.Contains("Person:" + Detected()[0].Id + " | Camera:Door", Assert.Single(Events("Unknown person")));
            Assert.Single(Events("Person:Ann"));
        }

        [Fact]
        public void UnknownFaceThatTurnsOutKnownIsReportedOnlyAsKnown()
        {
            // Delay of 3000: Bob is tracked as unknown, then enrolled within the delay. His track
            // is reported as Bob, and 3.5 s later no unknown event has been sent.
            Start(new BasicFrameProcessorManager(_exceptionLog), 3000);
            Show(g => DrawFace(g, new Rectangle(240, 80, 160, 200), Bob));
            WaitFor(() => Detected().Length == 1);

            Enrol("Bob", Bob);
            WaitFor(() => Events("Person:Bob").Length == 1);
            Thread.Sleep(3500);
            Assert.Empty(Events("Unknown person"));
            Assert.Equal("Bob", Assert.Single(Detected()).Id);
        }

        /// <summary>
        /// Faces more than the one-second search window apart are different people, whether the
        /// known one comes first or the unknown one.
        /// </summary>
        [Fact]
        public void UnknownFaceElsewhereASecondAfterAKnownOneIsReported()
        {
            // Absence timeout 10 keeps Ann's track alive across the 1.5 s gap, so the unknown face
            // is told apart by the time between sightings alone.
            Start(new BasicFrameProcessorManager(_exceptionLog), 1000, absenceTimeout: 10);
            Enrol("Ann", Ann);
            Show(g => DrawFace(g, new Rectangle(60, 80, 160, 200), Ann));
            WaitFor(() => Events("Person:Ann").Length == 1);

            Show();
            Thread.Sleep(1500);
            Show(g => DrawFace(g, new Rectangle(400, 80, 160, 200), Bob));
            WaitFor(() => Events("Unknown person").Length == 1);
        }

        [Fact]
        public void KnownFaceElsewhereASecondAfterAnUnknownOneLeavesItsReport()
        {
            // Delay of 4000 keeps Bob's unknown report pending when Ann appears 1.5 s later, and
            // that report must still be sent.
            Start(new BasicFrameProcessorManager(_exceptionLog), 4000);
            Enrol("Ann", Ann);
            Show(g => DrawFace(g, new Rectangle(400, 80, 160, 200), Bob));
            WaitFor(() => Detected().Length == 1);

            Show();
            Thread.Sleep(1500);
            Show(g => DrawFace(g, new Rectangle(60, 80, 160, 200), Ann));
            WaitFor(() => Events("Person:Ann").Length == 1);
            WaitFor(() => Events("Unknown person").Length == 1);
        }

        /// <summary>
        /// While the recorder refuses events (its log cannot be written), an unknown person whose
        /// report fails is dropped and tracked anew; once it accepts them, the person is reported.
        /// </summary>
        [Fact]
        public void UnknownPersonWhoseReportFailsIsTrackedAgainAndReportedLater()
        {
            Start(new BasicFrameProcessorManager(_exceptionLog), 1000);
            // A folder named events.log keeps the recorder from writing events, so the unknown
            // person's report fails.
            string log = Directory.CreateDirectory(Path.Combine(_root, "localhost", "events.log")).FullName;
            Show(g => DrawFace(g, new Rectangle(240, 80, 160, 200), Bob));
            WaitFor(() => Detected().Length == 1);
            string first = Detected()[0].Id;

            // SpinUntil returns its outcome instead of asserting, so event writing is restored
            // before the result is checked.
            bool trackedAgain = SpinWait.SpinUntil(() => Detected().Any(s => s.Id != first), 10000);
            Directory.Delete(log);
            Assert.True(trackedAgain);
            WaitFor(() => Events("Unknown person").Length == 1);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void RemovedCameraEndsItsDetectionThread(bool advanced)
        {
            // Reads the processor's private _detectionThread by reflection. Removing the camera
            // must end that thread within five seconds for both manager kinds.
            Start(advanced ? (IFrameProcessorManager)new AdvancedFrameProcessorManager(_exceptionLog) : new BasicFrameProcessorManager(_exceptionLog));
            IFrameProcessor processor = _serverManager.FindServer(_server.Guid).FindCamera(_camera.Guid).FrameProcessor;
            var thread = (Thread)processor.GetType().GetField("_detectionThread", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(processor);

            _serverManager.RemoveCamera(_server.Guid, _camera.Guid);
            Assert.True(thread.Join(5000));
        }

        [Fact]
        public void AdvancedManagerReportsEveryFaceOfAFrame()
        {
            Start(new AdvancedFrameProcessorManager(_exceptionLog));
            Enrol("Ann", Ann);
            Enrol("Bob", Bob);

            // Both faces appear in one frame. After a further second there must be exactly two
            // person events, and both people must be detected.
            Show(g => { DrawFace(g, new Rectangle(60, 80, 160, 200), Ann); DrawFace(g, new Rectangle(400, 80, 160, 200), Bob); });
            WaitFor(() => Events("Person:Ann").Length == 1 && Events("Person:Bob").Length == 1);
            Thread.Sleep(1000);
            Assert.Equal(2, Events("Person:").Length);
            Assert.Equal(new[] { "Ann", "Bob" }, Detected().Select(s => s.Id).OrderBy(id => id));
        }

        [Fact]
        public void WithoutLicenceCamerasRunAndNothingIsRecognised()
        {
            // With InactiveFrameProcessorManager the camera runs, but nothing is detected or
            // reported.
            Start(new InactiveFrameProcessorManager());
            Enrol("Ann", Ann);

            Show(g => DrawFace(g, new Rectangle(240, 80, 160, 200), Ann));
            Thread.Sleep(1500);
            Assert.Empty(Detected());
            Assert.Empty(Events("Person:"));
        }

        [Fact]
        public void FaceWithEyesCloserThanTheCameraMinimumIsNotReported()
        {
            Start(new BasicFrameProcessorManager(_exceptionLog));
            Enrol("Ann", Ann);

            // The eyes of a 120 px wide face are 60 px apart, under the camera's 70.
            Show(g => DrawFace(g, new Rectangle(240, 80, 120, 150), Ann));
            Thread.Sleep(2000);
            Assert.Empty(Events("Person:"));
            Assert.Empty(Detected());
        }

        [Fact]
        public void VerifySubjectFacesMarksEachPhoto()
        {
            // Four photos: a face at full brightness, the same face at brightness 80, an empty
            // scene, and two faces. Only the first two are valid, each described by its quality; a
            // null server manager is passed because no camera takes part.
            var subject = new KnownSubject();
            subject.FaceEntries.Add(Photo(g => DrawFace(g, new Rectangle(200, 150, 240, 300), Ann)));
            subject.FaceEntries.Add(Photo(g => DrawFace(g, new Rectangle(200, 150, 240, 300), Ann, 80)));
            subject.FaceEntries.Add(Photo(g => { }));
            subject.FaceEntries.Add(Photo(g => { DrawFace(g, new Rectangle(20, 150, 240, 300), Ann); DrawFace(g, new Rectangle(360, 150, 240, 300), Bob); }));
            new FaceManager(_configuration, null, _exceptionLog).VerifySubjectFaces(subject);

            Assert.Equal(new[] { "normal True", "acceptable True", "unrecognized False", "unrecognized False" },
                subject.FaceEntries.Select(f => f.Description + " " + f.Valid));
        }

        /// <summary>
        /// A camera that connects reads the people while the web console adds and removes them.
        /// </summary>
        [Fact]
        public void PeopleAreListedWhileTheyChange()
        {
            var subject = new KnownSubject { Id = "Listed" };
            subject.GenerateGuid();
            // A writer thread adds and removes the same subject 100 times while this thread keeps
            // reading KnownSubjects. An InvalidOperationException, such as a changed collection
            // throws during enumeration, fails the test.
            var writer = new Thread(() =>
            {
                for (int i = 0; i < 100; i++)
                {
                    _configuration.AddKnownSubject(subject);
                    _configuration.RemoveSubject(subject.Guid);
                }
            });
            writer.Start();
            InvalidOperationException error = null;
            while (writer.IsAlive && error == null)
                error = Record.Exception(() => _configuration.KnownSubjects) as InvalidOperationException;
            writer.Join();
            // Saves the configuration after the churn, which ends with the subject removed.
            _configuration.Save();
            Assert.Null(error);
        }

        [Fact]
        public void AddSubjectStoresFacesAndRemoveSubjectDropsThem()
        {
            // No camera is connected; only FaceManager and the files it stores are tested.
            Start(new InactiveFrameProcessorManager(), camera: false);
            KnownSubject subject = Enrol("Ann", Ann);

            // After AddSubject the single photo is persisted with a template and its temporary
            // upload file is gone. A 0.png thumbnail exists and the subject's Guid appears in
            // KnownSubjects.xml.
            KnownSubject.FaceEntry face = Assert.Single(subject.FaceEntries);
            Assert.True(face.Persisted);
            Assert.NotEmpty(face.Template);
            Assert.False(File.Exists(Path.Combine(subject.UploadDirectory, face.TemporaryFileName)));
            Assert.True(File.Exists(Path.Combine(subject.ThumbnailDirectory, "0.png")));
            Assert.Contains(subject.Guid, File.ReadAllText(Path.Combine(Common.GetProgramDataPath(), "KnownSubjects.xml")));

            _faceManager.RemoveSubject(subject.Guid);
            // Cleared so that Dispose does not remove the subject a second time.
            _subjects.Clear();
            Assert.False(Directory.Exists(subject.ThumbnailDirectory));
            Assert.Null(_configuration.FindSubjectByGuid(subject.Guid));
            Assert.DoesNotContain(subject.Guid, File.ReadAllText(Path.Combine(Common.GetProgramDataPath(), "KnownSubjects.xml")));
        }
    }
}
