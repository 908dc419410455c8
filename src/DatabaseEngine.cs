using System;
using System.Data.Odbc;
using DVRClientKitModule;

namespace FaceRecognitionService
{
    /// <summary>
    /// Records recognitions in RecognizedSubjects and answers the recorder's requests for them.
    /// Camera threads and the recorder's requests share one connection, so each use of it is
    /// locked. When the connection cannot be opened or verified nothing is recorded.
    /// </summary>
    public class DatabaseEngine
    {
        private OdbcConnection _connection;
        private IExceptionLog _exceptionLog;
        private IDiagnosticsLog _diagnosticsLog;

        public DatabaseEngine(string odbcConnectionString, IExceptionLog exceptionLog, IDiagnosticsLog diagnosticsLog, Configuration configuration)
        {
            _exceptionLog = exceptionLog;
            _diagnosticsLog = diagnosticsLog;
            try
            {
                _connection = new OdbcConnection(odbcConnectionString);
                _connection.Open();
                new DatabaseSchema().Verify(_connection, exceptionLog);
            }
            catch (Exception exception)
            {
                LogError(exception);
                if (_connection != null)
                    _connection.Dispose();
                _connection = null;
            }
        }

        /// <summary>
        /// The table has no columns for the server and the tag name, so those are not stored.
        /// </summary>
        public void AddDetectedSubject(string subjectId, string cameraGuid, string cameraTitle, string externalEventSourceGuid, DateTime time, byte[] template, string archiveFileName, string tagGuid, string serverGuid, string tagName)
        {
            lock (this)
            {
                if (_connection == null)
                    return;
                try
                {
                    using (OdbcCommand command = new OdbcCommand(@"INSERT INTO RecognizedSubjects (SubjectId, CameraId, CameraTitle, ExternalEventSourceId, RecognitionTime, Template, ArchiveFileName, TagId) VALUES (?, ?, ?, ?, ?, ?, ?, ?)", _connection))
                    {
                        AddParameter(command, OdbcType.NVarChar, subjectId);
                        AddParameter(command, OdbcType.NVarChar, cameraGuid);
                        AddParameter(command, OdbcType.NVarChar, cameraTitle);
                        AddParameter(command, OdbcType.NVarChar, externalEventSourceGuid);
                        AddParameter(command, OdbcType.DateTime, time);
                        AddParameter(command, OdbcType.VarBinary, template);
                        AddParameter(command, OdbcType.NVarChar, archiveFileName);
                        AddParameter(command, OdbcType.NVarChar, tagGuid);
                        command.ExecuteNonQuery();
                    }
                }
                catch (Exception exception)
                {
                    LogError(exception);
                }
            }
        }

        /// <summary>
        /// Adds to the request, in time order, each row of the event source from "from" to "till"
        /// inclusive. Person matches the subject id, camera the camera title (the recorder's
        /// Camera column shows the title), tag the tag Guid; an empty value narrows nothing.
        /// Temperature is not stored, so it narrows nothing either.
        /// </summary>
        public void GetDetectedSubjects(DateTime from, DateTime till, string person, string temperature, string camera, string tag, string sourceGuid, CCkExternalEventRequest request)
        {
            lock (this)
            {
                if (_connection == null)
                    return;
                try
                {
                    using (OdbcCommand command = new OdbcCommand(@"SELECT SubjectId, CameraId, CameraTitle, RecognitionTime, TagId FROM RecognizedSubjects WHERE ExternalEventSourceId = ? AND RecognitionTime BETWEEN ? AND ?", _connection))
                    {
                        AddParameter(command, OdbcType.NVarChar, sourceGuid);
                        AddParameter(command, OdbcType.DateTime, from);
                        AddParameter(command, OdbcType.DateTime, till);
                        AddFilter(command, @"SubjectId", person);
                        AddFilter(command, @"CameraTitle", camera);
                        AddFilter(command, @"TagId", tag);
                        command.CommandText += @" ORDER BY RecognitionTime";
                        using (OdbcDataReader reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                CCkExternalEvent dvrEvent = new CCkExternalEvent();
                                dvrEvent.Time = reader.GetDateTime(3);
                                dvrEvent.Target = reader.GetString(1);
                                // The same text as ActiveCamera.Notify sends.
                                dvrEvent.Event = "Person:" + reader.GetString(0) + "\nCamera:" + reader.GetString(2);
                                dvrEvent.TargetEvents = reader.IsDBNull(4) ? new object[0] : new object[] { reader.GetString(4) };
                                request.AddExternalEvent(dvrEvent);
                            }
                        }
                    }
                }
                catch (Exception exception)
                {
                    LogError(exception);
                }
            }
        }

        private static void AddFilter(OdbcCommand command, string column, string value)
        {
            if (!string.IsNullOrEmpty(value))
            {
                command.CommandText += @" AND " + column + @" = ?";
                AddParameter(command, OdbcType.NVarChar, value);
            }
        }

        private static void AddParameter(OdbcCommand command, OdbcType type, object value)
        {
            command.Parameters.Add(new OdbcParameter { OdbcType = type, Value = value ?? DBNull.Value });
        }

        private void LogError(Exception exception)
        {
            _diagnosticsLog.LogMessage(Components.Database, Levels.Error, string.Format(StringResources.logDatabaseError, exception.Message));
            _exceptionLog.LogException(exception);
        }
    }
}
