/*
 * Drives the service's licence pages over HTTP through the shared WebConsole fixture and checks
 * that every activation path shown here ends refused. Each test either reads a page with
 * WebPages.Get or posts form fields with WebPages.Post. It then asserts on the page text, on the
 * fixture's Configuration and, for online activation, on its Engine's licence status. One
 * WebConsole serves the whole class, so Dispose resets the licence type, key and data after every
 * test. Without that reset, a licence stored by one test would carry over into the next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using Xunit;

namespace FaceRecognitionService.Tests
{
    /// <summary>
    /// The licence pages in the running service with the refusing stand-ins (Native.dll, licensing
    /// service): no activation gets through. Each test puts the licence settings back.
    /// </summary>
    public class LicencePagesTests : IClassFixture<WebConsole>, IDisposable
    {
        /// <summary>
        /// Given by xUnit's class fixture and shared by every test in the class, so its
        /// configuration keeps whatever an earlier test left unless Dispose resets it.
        /// </summary>
        readonly WebConsole _console;

        public LicencePagesTests(WebConsole console)
        {
            _console = console;
        }

        /// <summary>
        /// xUnit calls this after each test; Save writes the reset values back as well as setting
        /// them on the object.
        /// </summary>
        public void Dispose()
        {
            _console.Configuration.LicenseType = LicenseType.None;
            _console.Configuration.LicenseKey = "";
            _console.Configuration.LicenseData = "";
            _console.Configuration.Save();
        }

        /// <summary>
        /// Fields alternate name and value, as in Post("TrialActivation", "trialActivationId", "",
        /// "licenseType", "AdvancedTrial"); the action is appended to /Html/ and the response body
        /// is returned as text.
        /// </summary>
        string Post(string action, params object[] fields)
        {
            return WebPages.Post(_console, "/Html/" + action, fields).Text();
        }

        [Fact]
        public void IntroductionSaysRecognitionIsInactive()
        {
            string page = WebPages.Get(_console, "/Html/ActivationIntroduction");
            Assert.Contains("Without a valid licence, face recognition is inactive.", page);
            Assert.Contains("/Html/OfflineActivation", page);
        }

        [Fact]
        public void TrialActivationIdIsRequiredAndNotAccepted()
        {
            // The GET page shows the configuration's request id in bold. An empty id and a
            // well-formed but unaccepted id each get their own message, and neither changes the
            // licence type from None.
            Assert.Contains("<b>" + _console.Configuration.TrialActivationRequestId + "</b>", WebPages.Get(_console, "/Html/TrialActivation"));
            Assert.Contains("Enter the activation id.", Post("TrialActivation", "trialActivationId", "", "licenseType", "AdvancedTrial"));
            Assert.Contains("The activation id is not valid.", Post("TrialActivation", "trialActivationId", "0123456789ABCDEF", "licenseType", "AdvancedTrial"));
            Assert.Equal(LicenseType.None, _console.Configuration.LicenseType);
        }

        [Fact]
        public void OnlineActivationFails()
        {
            // The page message and the engine's LicenseStatus must both report that the Advanced
            // licence could not be obtained.
            string page = Post("OnlineActivation", "licenseKey", "AAAA-BBBB", "licenseType", "Advanced");
            Assert.Contains("The licence could not be activated. Advanced: the licence could not be obtained", page);
            Assert.Equal(LicenseStatus.CouldNotBeObtained, _console.Engine.LicenseStatus);
        }

        [Fact]
        public void OfflineActivationRefusesEmptyKeyAndOtherFiles()
        {
            // A key of one space counts as empty. An upload whose Components is a string rather
            // than an array is rejected as not a licence file.
            Assert.Contains("The licence key is empty", Post("OfflineActivation", "command", "download", "licenseKey", " "));
            Assert.Contains("This is not a licence file.", Post("OfflineActivation", "command", "upload", "licenseFile", Encoding.UTF8.GetBytes("{\"Components\":\"x\"}")));
            // With no stored key, a file whose key component is empty is still refused with the
            // empty-key message, and no licence data is stored.
            _console.Configuration.LicenseKey = "";
            byte[] file = Encoding.UTF8.GetBytes("{\"Components\":[\"\",\"Basic\",\"licence data\"]}");
            Assert.Contains("The licence key is empty", Post("OfflineActivation", "command", "upload", "licenseFile", file));
            Assert.Equal("", _console.Configuration.LicenseData);
        }

        /// <summary>
        /// The computer id file names the key, type and request id; the licence file made for that key
        /// is stored encrypted and the restarted engine cannot obtain the licence.
        /// </summary>
        [Fact]
        public void OfflineLicenceFileIsStoredAndEngineRestarted()
        {
            // Download answers with a ComputerId.json attachment whose Components array holds the
            // key, the type and the configuration's trial request id, in that order.
            var response = WebPages.Post(_console, "/Html/OfflineActivation", "command", "download", "licenseKey", "KEY-1", "licenseType", "Advanced");
            Assert.Equal("ComputerId.json", response.Content.Headers.ContentDisposition.FileName);
            Assert.Equal("{\"Components\":[\"KEY-1\",\"Advanced\",\"" + _console.Configuration.TrialActivationRequestId + "\"]}", response.Text());

            // Uploading a file for the same key stores its third component encrypted.
            // RijandelEncryption(256) must decrypt it back to the plain text, and the type from
            // the file is kept even though the restarted engine fails to obtain the licence.
            string page = Post("OfflineActivation", "command", "upload", "licenseFile", Encoding.UTF8.GetBytes("{\"Components\":[\"KEY-1\",\"Advanced\",\"licence data\"]}"));
            Assert.Contains("The licence file is stored. Advanced: the licence could not be obtained", page);
            Assert.Equal("licence data", new RijandelEncryption(256).Decrypt(_console.Configuration.LicenseData));
            Assert.Equal(LicenseType.Advanced, _console.Configuration.LicenseType);
        }

        [Fact]
        public void DeactivationFailureIsReportedInDiagnostics()
        {
            // Adds a recorder on localhost through the Server page form. The test then waits until
            // the server list shows it as connected before asking for deactivation.
            var server = new Dictionary<string, string> { { "server", "localhost" }, { "user", "admin" }, { "externalEventSourceTitle", "Faces" } };
            using (HttpClient client = WebConsoleTests.Client())
                client.PostAsync("http://127.0.0.1:" + _console.Configuration.HttpPort + "/Html/Server", new FormUrlEncodedContent(server)).Wait();
            WaitForConnectedServer();
            // The Basic type is set directly. Posting the introduction page then attempts
            // deactivation, which fails with a 303 See Other to Diagnostics and leaves the type as
            // Basic.
            _console.Configuration.LicenseType = LicenseType.Basic;
            var response = WebPages.Post(_console, "/Html/ActivationIntroduction");
            Assert.Equal(HttpStatusCode.SeeOther, response.StatusCode);
            Assert.EndsWith("/Html/Diagnostics", response.Headers.Location.ToString());
            Assert.Contains("Licence deactivation failed", WebPages.Get(_console, "/Html/Diagnostics"));
            Assert.Equal(LicenseType.Basic, _console.Configuration.LicenseType);
            // The web console is handed the restarted engine's server manager, which connects the server again.
            WaitForConnectedServer();
        }

        /// <summary>
        /// Polls the server list up to 100 times, 100 ms apart (about ten seconds), then asserts
        /// once more so that a timeout fails the test.
        /// </summary>
        void WaitForConnectedServer()
        {
            for (int i = 0; i < 100 && !WebPages.Get(_console, "/Html/ServerList").Contains("Connected"); i++)
                Thread.Sleep(100);
            Assert.Contains("Connected", WebPages.Get(_console, "/Html/ServerList"));
        }
    }
}
