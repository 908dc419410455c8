using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using Xunit;

namespace FaceRecognitionService.Tests
{
    /// <summary>
    /// The subject, tag and licence pages post multipart/form-data; fields are name/value pairs, a
    /// byte[] value is sent as a file.
    /// </summary>
    internal static class WebPages
    {
        internal static string Get(WebConsole console, string path)
        {
            using (HttpClient client = WebConsoleTests.Client())
            {
                // Each call uses a new Digest client against the fixture's port; any status other
                // than 200 fails the test.
                HttpResponseMessage response = client.GetAsync("http://127.0.0.1:" + console.Configuration.HttpPort + path).Result;
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                return response.Content.ReadAsStringAsync().Result;
            }
        }

        internal static HttpResponseMessage Post(WebConsole console, string path, params object[] fields)
        {
            var form = new MultipartFormDataContent();
            // Fields come in name/value pairs; an odd count throws on the missing value.
            for (int i = 0; i < fields.Length; i += 2)
            {
                // A byte[] part gets a file name, so the page receives it as an uploaded file.
                if (fields[i + 1] is byte[])
                    form.Add(new ByteArrayContent((byte[])fields[i + 1]), (string)fields[i], "file");
                else
                    form.Add(new StringContent((string)fields[i + 1]), (string)fields[i]);
            }
            // By default the client reads the whole response body before it is disposed, so Text
            // still works on the returned response.
            using (HttpClient client = WebConsoleTests.Client())
                return client.PostAsync("http://127.0.0.1:" + console.Configuration.HttpPort + path, form).Result;
        }

        internal static string Text(this HttpResponseMessage response)
        {
            return response.Content.ReadAsStringAsync().Result;
        }
    }

    public class SubjectPagesTests : IClassFixture<WebConsole>
    {
        readonly WebConsole _console;

        public SubjectPagesTests(WebConsole console)
        {
            _console = console;
        }

        /// <summary>
        /// A PNG on a dark background; with a face, a bright 240 x 300 box with darker eyes and mouth
        /// (features of grey level <paramref name="features"/>), which the face engine finds.
        /// </summary>
        static byte[] Photo(bool face, int features = 60)
        {
            // The 240 x 300 Gainsboro box at (80, 50) fills most of the 400 x 400 image. The eyes
            // are 60 x 40 at y 150 and the mouth is 120 x 30 at y 270.
            using (var bitmap = new Bitmap(400, 400))
            using (var graphics = Graphics.FromImage(bitmap))
            using (var stream = new MemoryStream())
            {
                graphics.Clear(Color.FromArgb(20, 20, 20));
                if (face)
                {
                    graphics.FillRectangle(Brushes.Gainsboro, 80, 50, 240, 300);
                    // A features level of 100 instead of 60 gives a different photo with the same
                    // layout.
                    using (var brush = new SolidBrush(Color.FromArgb(features, features, features)))
                        graphics.FillRectangles(brush, new[] { new Rectangle(120, 150, 60, 40), new Rectangle(220, 150, 60, 40), new Rectangle(140, 270, 120, 30) });
                }
                bitmap.Save(stream, ImageFormat.Png);
                return stream.ToArray();
            }
        }

        HttpResponseMessage Post(params object[] fields)
        {
            return WebPages.Post(_console, "/Html/Subject", fields);
        }

        [Fact]
        public void PhotosAreVerified()
        {
            string page = Post("command", "verify", "id", "Ann", "photo", Photo(true), "photo", Photo(false)).Text();
            Assert.Contains("face recognized", page);
            Assert.Contains("no face recognized", page);
            // Splitting on the marker gives one more piece than there are markers: 3 pieces for 2
            // uploaded photos, so both are listed whatever their result.
            Assert.Equal(2, page.Split(new[] { "name=\"uploaded\"" }, StringSplitOptions.None).Length - 1);
        }

        [Fact]
        public void SubjectWithoutNameOrRecognizedFaceIsRefused()
        {
            // A name of only white space counts as no name.
            string page = Post("command", "save", "id", " ", "photo", Photo(false)).Text();
            Assert.Contains("Enter a name.", page);
            Assert.Contains("Add at least one photo with a recognized face.", page);
        }

        [Fact]
        public void SubjectIsAddedEditedAndRemoved()
        {
            // 303 means the subject was saved; only the photo with a face is kept.
            Assert.Equal(HttpStatusCode.SeeOther, Post("command", "save", "id", "Zed", "photo", Photo(true), "photo", Photo(false)).StatusCode);
            KnownSubject subject = _console.Configuration.KnownSubjects.Single(s => s.Id == "Zed");
            // Thumbnails are named by index, starting from 0.
            Assert.Equal("0.png", subject.FaceEntries.Single().ThumbnailFileName);
            Assert.Contains("value=\"0.png\"", WebPages.Get(_console, "/Html/Subject?guid=" + Uri.EscapeDataString(subject.Guid)));

            // The kept face keeps its template; a new photo is added under the same guid.
            Assert.Equal(HttpStatusCode.SeeOther, Post("command", "save", "guid", subject.Guid, "id", "Zed B", "persisted", "0.png", "photo", Photo(true, 100)).StatusCode);
            KnownSubject edited = _console.Configuration.FindSubjectByGuid(subject.Guid);
            Assert.Equal("Zed B", edited.Id);
            Assert.Equal(new[] { "0.png", "1.png" }, edited.FaceEntries.Select(f => f.ThumbnailFileName));
            // Entry 0 was sent back as "persisted", so its template is kept rather than computed
            // again.
            Assert.Equal(subject.FaceEntries[0].Template, edited.FaceEntries[0].Template);

            Assert.Equal(HttpStatusCode.SeeOther, Post("command", "remove", "guid", subject.Guid).StatusCode);
            Assert.Null(_console.Configuration.FindSubjectByGuid(subject.Guid));
            // Removing the subject also deletes its thumbnail folder.
            Assert.False(Directory.Exists(edited.ThumbnailDirectory));
        }

        [Fact]
        public void SubjectsAreSearchedAndPaged()
        {
            // A random prefix keeps these subjects apart from others in the shared fixture
            // configuration.
            string prefix = "P" + Guid.NewGuid().ToString("N").Substring(0, 6) + " ";
            // This creates 11 subjects, "00" to "10". The first page holds 00 to 09, and 10 moves
            // to page=1.
            var subjects = Enumerable.Range(0, 11).Select(i => new KnownSubject { Id = prefix + i.ToString("00") }).ToList();
            subjects.ForEach(s => { s.GenerateGuid(); _console.Configuration.AddKnownSubject(s); });
            string first = WebPages.Get(_console, "/Html/Subjects?search=" + prefix.Trim());
            Assert.Contains(prefix + "09", first);
            Assert.DoesNotContain(prefix + "10", first);
            Assert.Contains("page=1&amp;search=" + prefix.Trim(), first);
            Assert.Contains(prefix + "10", WebPages.Get(_console, "/Html/Subjects?page=1&search=" + prefix.Trim()));
            // The search is the prefix followed by " 1". It matches "10" but not "01".
            Assert.DoesNotContain(prefix + "01", WebPages.Get(_console, "/Html/Subjects?search=" + prefix.Trim() + "%201"));
            // The fixture's configuration is shared, so the subjects are removed and the settings
            // saved again.
            subjects.ForEach(s => _console.Configuration.RemoveSubject(s.Guid));
            _console.Configuration.Save();
        }

        /// <summary>
        /// An action that throws (a stored face whose thumbnail is gone) gives the 500 page.
        /// </summary>
        [Fact]
        public void ExceptionInAnActionGivesTheErrorPage()
        {
            var subject = new KnownSubject { Id = "Lost" };
            subject.GenerateGuid();
            // The face entry names a thumbnail that was never written, so loading the subject page
            // throws.
            subject.FaceEntries.Add(new KnownSubject.FaceEntry("missing.png", true));
            _console.Configuration.AddKnownSubject(subject);
            using (HttpClient client = WebConsoleTests.Client())
            {
                HttpResponseMessage response = client.GetAsync("http://127.0.0.1:" + _console.Configuration.HttpPort + "/Html/Subject?guid=" + Uri.EscapeDataString(subject.Guid)).Result;
                Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
                Assert.Contains("<h1>500</h1>", response.Text());
            }
            _console.Configuration.RemoveSubject(subject.Guid);
            _console.Configuration.Save();
        }

        [Fact]
        public void TagIsAddedOnceAndRemoved()
        {
            string page = WebPages.Post(_console, "/Html/TagList", "command", "add", "name", "Staff", "color", "#FF0000").Text();
            Tag tag = _console.Configuration.Tags.Single(t => t.Name == "Staff");
            Assert.Contains("<td>Staff</td>", page);
            Assert.Contains("background:#FF0000", page);

            // A second tag with the same name is refused whatever its colour.
            page = WebPages.Post(_console, "/Html/TagList", "command", "add", "name", "Staff", "color", "#00FF00").Text();
            Assert.Contains("A tag with this name already exists.", page);
            Assert.Single(_console.Configuration.Tags, t => t.Name == "Staff");
            // The subject page offers the new tag.
            Assert.Contains("Staff", WebPages.Get(_console, "/Html/Subject"));

            WebPages.Post(_console, "/Html/TagList", "command", "remove", "guid", tag.Guid);
            Assert.Null(_console.Configuration.FindTagByGuid(tag.Guid));
        }

        [Fact]
        public void LiveViewShowsCameraTitle()
        {
            var server = new ConfiguredServer("live.example", null, "admin", "");
            server.ConfiguredCameras.Add(new ConfiguredCamera { Guid = "{live-camera}", Title = "Gate" });
            _console.Configuration.AddServer(server);
            // The camera guid is sent URL-escaped, braces included.
            string page = WebPages.Get(_console, "/Html/LiveView?camera=%7Blive-camera%7D");
            string token;
            // The server is removed before the asserts, so a failing assert does not leave it in
            // the shared configuration.
            _console.Configuration.RemoveServer(server.Guid, out token);
            Assert.Contains("<h1>Live view: Gate</h1>", page);
            Assert.Contains("No subjects detected.", page);
        }
    }
}
