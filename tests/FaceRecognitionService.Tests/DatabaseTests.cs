using System;
using System.Data.Odbc;
using System.IO;
using System.Linq;
using DVRClientKitModule;
using Xunit;

namespace FaceRecognitionService.Tests
{
    public class DatabaseTests
    {
        static readonly DateTime T0 = new DateTime(2024, 5, 1, 10, 0, 0);

        static string NewDatabase()
        {
            // Each test gets its own SQLite file under the temp folder, named by a new GUID in "N"
            // form (32 hex digits, no hyphens), so no test sees another's rows.
            return "Driver=SQLite3;Database=" + Path.Combine(Path.GetTempPath(), "frs-" + Guid.NewGuid().ToString("N") + ".db");
        }

        [Fact]
        public void AddDetectedSubjectWritesOneRow()
        {
            string connectionString = NewDatabase();
            var database = new DatabaseEngine(connectionString, new ExceptionLog(), new DiagnosticsLog(), null);
            database.AddDetectedSubject("Ann", "{cam1}", "Вход", "{src}", T0, new byte[] { 1, 2 }, "/a/Вход 1.jpg", "{tag}", "{srv}", "VIP");

            using (var connection = new OdbcConnection(connectionString))
            {
                connection.Open();
                // hex(Template) turns the blob into text so it compares as a string: the bytes 1,
                // 2 read back as "0102".
                var command = new OdbcCommand("SELECT SubjectId, CameraId, CameraTitle, ExternalEventSourceId, RecognitionTime, hex(Template), ArchiveFileName, TagId FROM RecognizedSubjects", connection);
                using (var reader = command.ExecuteReader())
                {
                    Assert.True(reader.Read());
                    // The eight columns are compared in SELECT order. RecognitionTime must come
                    // back as a DateTime equal to T0.
                    Assert.Equal(new object[] { "Ann", "{cam1}", "Вход", "{src}", T0, "0102", "/a/Вход 1.jpg", "{tag}" }, Enumerable.Range(0, 8).Select(reader.GetValue));
                    Assert.False(reader.Read());
                }
            }
        }

        /// <summary>
        /// The recorder's request reaches the database through ServerManager as Engine creates it;
        /// rows of another source or outside the time range never come back.
        /// </summary>
        [Theory]
        [InlineData(null, null, "0 Person:Ann\nCamera:Entrance {cam1} ;1 Person:Bob\nCamera:Exit {cam2} {tag};2 Person:Ann\nCamera:Exit {cam2} ")]
        [InlineData("Person", "Ann", "0 Person:Ann\nCamera:Entrance {cam1} ;2 Person:Ann\nCamera:Exit {cam2} ")]
        [InlineData("Camera", "Exit", "1 Person:Bob\nCamera:Exit {cam2} {tag};2 Person:Ann\nCamera:Exit {cam2} ")]
        [InlineData("Tag", "{tag}", "1 Person:Bob\nCamera:Exit {cam2} {tag}")]
        public void RecorderRequestReturnsMatchingRows(string filter, string value, string expected)
        {
            var exceptionLog = new ExceptionLog();
            var diagnosticsLog = new DiagnosticsLog();
            var database = new DatabaseEngine(NewDatabase(), exceptionLog, diagnosticsLog, null);
            database.AddDetectedSubject("Ann", "{cam1}", "Entrance", "{src}", T0, null, "", null, "{srv}", null);
            database.AddDetectedSubject("Bob", "{cam2}", "Exit", "{src}", T0.AddMinutes(1), null, "", "{tag}", "{srv}", "VIP");
            database.AddDetectedSubject("Ann", "{cam2}", "Exit", "{src}", T0.AddMinutes(2), null, "", null, "{srv}", null);
            // This row has another source and the next lies two hours after T0, outside the
            // requested hour, so neither appears in any expected string.
            database.AddDetectedSubject("Ann", "{cam1}", "Entrance", "{other}", T0, null, "", null, "{srv}", null);
            database.AddDetectedSubject("Ann", "{cam1}", "Entrance", "{src}", T0.AddHours(2), null, "", null, "{srv}", null);

            var configuration = new Configuration(exceptionLog);
            var clientKit = new CDVRClientKit();
            var serverManager = new ServerManager(configuration, diagnosticsLog, null, new InactiveFrameProcessorManager(), exceptionLog, database, clientKit);
            var filters = new CCkExternalEventRequestFilters();
            if (filter != null)
                filters.SetFilterValue(filter, value);
            CCkExternalEvent[] events = clientKit.RequestExternalEvents("{src}", T0, T0.AddHours(1), filters);
            serverManager.Stop();

            // Each event reads as minutes after T0, the event text, the target and its target
            // events joined; a row stored with a null tag ends in an empty part.
            Assert.Equal(expected, string.Join(";", events.Select(e => (e.Time - T0).TotalMinutes + " " + e.Event + " " + e.Target + " " + string.Join(",", e.TargetEvents))));
        }

        [Fact]
        public void BadConnectionStringIsReportedAndNothingIsRecorded()
        {
            var diagnosticsLog = new DiagnosticsLog();
            // The folder does not exist, so the database file cannot be opened.
            var database = new DatabaseEngine("Driver=SQLite3;Database=/nonexistent/folder/x.db", new ExceptionLog(), diagnosticsLog, null);
            database.AddDetectedSubject("Ann", "{cam1}", "Entrance", "{src}", T0, null, "", null, "{srv}", null);

            Message message = Assert.Single(diagnosticsLog.Messages);
            Assert.Equal(Components.Database.ToString(), message.Component);
            Assert.Equal(Levels.Error.ToString(), message.Level);
            // Formatting with "" gives only the message's fixed opening; the error detail after it
            // is not compared.
            Assert.StartsWith(string.Format(StringResources.logDatabaseError, ""), message.Text);
        }
    }
}
