/*
 * Manages one connection to a video server and the external event source on it. Initialize stores
 * the connection settings and calls ConnectExternalEventSource, which registers the source when
 * needed and connects to it; every later camera and tag call works through that connected source.
 * Cameras are kept in a thread-safe map keyed by camera GUID, and adding or removing a camera also
 * adds or removes its media device identifier as an event target. Tags become row formats and
 * target events on the source, and the TagRowFormatAdded and TagRowFormatRemoved events pass the
 * row format id to subscribers, who must keep it to remove the tag later. Initialize must run
 * before the camera and tag methods, because they use the event source and exception log that it
 * sets.
 */
using DVRClientKitModule;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

using Neurotec.Biometrics;

namespace FaceRecognitionService
{
    public class ActiveServer
    {
        /// <summary>
        /// Keyed by ConfiguredCamera.Guid. A second AddCamera with a key already in the map leaves
        /// the first entry in place.
        /// </summary>
        private ConcurrentDictionary<string, ActiveCamera> _activeCameras = new ConcurrentDictionary<string, ActiveCamera>();

        private ICkServer _ckServer;
        /// <summary>
        /// Set by ConnectExternalEventSource and null until then, so AddCamera, AddTag, RemoveTag
        /// and RemoveCamera need Initialize to have run first.
        /// </summary>
        private ICkExternalEventSource _ckExternalEventSource;

        private string _server;
        private string _user;
        private ushort? _port;
        private string _plainPassword;

        private string _externalEventSourceTitle;
        private string _externalEventSourceGuid;
        /// <summary>
        /// When true, this class never registers or unregisters the source. It only connects to it
        /// by the configured GUID.
        /// </summary>
        private bool _useCustomExternalEventSourceGuid;

        private string _guid;

        private IExceptionLog _exceptionLog;

        /// <summary>
        /// Subscribers receive the id returned by AddRowFormat, and RemoveTag needs that id back.
        /// </summary>
        public event TagRowFormatAddedHandler TagRowFormatAdded;

        public event TagRowFormatRemovedHandler TagRowFormatRemoved;

        /// <summary>
        /// Builds the ActiveCamera before it checks the map. If the GUID is already present, TryAdd
        /// fails and the new instance is still returned, but it is not stored and no event target
        /// is added for it.
        /// </summary>
        public ActiveCamera AddCamera(ICkMediaDevice mediaDevice, ConfiguredCamera camera, ConfiguredServer configuredServer, IEngineConfiguration engineConfiguration, DatabaseEngine databaseEngine, IFrameArchiveManager frameArchiveManager, IFrameProcessor frameProcessor, IExceptionLog exceptionLog, ConcurrentDictionary<string, string> subjectTags)
        {
            ActiveCamera activeCamera = new ActiveCamera(mediaDevice, camera, configuredServer, _ckExternalEventSource, engineConfiguration, databaseEngine, frameArchiveManager, frameProcessor, exceptionLog, subjectTags);
            if (_activeCameras.TryAdd(camera.Guid, activeCamera))
            {
                _ckExternalEventSource.AddTarget(mediaDevice.GetIdentifier());
            }
            return activeCamera;
        }

        public bool AddTag(Tag tag)
        {
            try
            {
                // All three UI columns (0 to 2) get the tag's color as their background. One
                // format object is reused, with its ColumnIndex changed before each add.
                CCkExternalEventSourceUiRowFormat rowFormat = new CCkExternalEventSourceUiRowFormat();
                CCkExternalEventSourceUiColumnFormat colFormat = new CCkExternalEventSourceUiColumnFormat();
                colFormat.BackgroundColor = (int)tag.Color;
                colFormat.ColumnIndex = 0;
                rowFormat.AddColumnFormat(colFormat);
                colFormat.ColumnIndex = 1;
                rowFormat.AddColumnFormat(colFormat);
                colFormat.ColumnIndex = 2;
                rowFormat.AddColumnFormat(colFormat);
                // The row format is created before the target event, so the id is known when
                // subscribers are notified.
                uint rowFormatId = _ckExternalEventSource.AddRowFormat(rowFormat);
                _ckExternalEventSource.AddTargetEvent(tag.Name, tag.Guid);
                if (TagRowFormatAdded != null)
                {
                    TagRowFormatAdded(tag, rowFormatId);
                }
                return true;
            }
            catch (Exception ex)
            {
                // Any exception is logged and the method returns false. When that happens the
                // added event is not raised.
                _exceptionLog.LogException(ex);
            }
            return false;
        }

        /// <summary>
        /// Expects the row format id that TagRowFormatAdded delivered for this tag. On success
        /// subscribers get the same id back; on any exception it is logged and false is returned.
        /// </summary>
        public bool RemoveTag(Tag tag, uint rowFormatId)
        {
            try
            {
                _ckExternalEventSource.RemoveRowFormat((int)rowFormatId);
                _ckExternalEventSource.RemoveTargetEvent(tag.Guid);
                if (TagRowFormatRemoved != null)
                {
                    TagRowFormatRemoved(tag, rowFormatId);
                }
                return true;
            }
            catch (Exception ex)
            {
                _exceptionLog.LogException(ex);
            }
            return false;
        }

        public void UnregisterExternalEventSource()
        {
            // Every active camera is stopped and removed from the map before the source goes away.
            // A custom-GUID source is left registered.
            StopCameras();
            if (!_useCustomExternalEventSourceGuid)
            {
                _ckServer.UnregisterExternalEventSource(_externalEventSourceGuid);
            }
        }

        public bool ConnectExternalEventSource(ConfiguredServer server, IEngineConfiguration engineConfiguration)
        {
            // True when the server's stored source GUID was changed here, so the caller knows the
            // configuration must be saved.
            bool serverConfigurationUpdated = false;
            _externalEventSourceGuid = server.ExternalEventSourceGuid;
            _externalEventSourceTitle = server.ExternalEventSourceTitle;
            _useCustomExternalEventSourceGuid = server.UseCustomExternalEventSourceGuid;
            // registering event source
            bool registerEventSource = (!_useCustomExternalEventSourceGuid && !_ckServer.IsExternalEventSourceRegistered(_externalEventSourceGuid));
            // Every configured camera becomes an initial target, whether or not it is later
            // started.
            ConfiguredCameras configuredCameras = server.ConfiguredCameras;
            if (registerEventSource)
            {
                CCkExternalEventSourceConfiguration config = new CCkExternalEventSourceConfiguration();
                CCkExternalEventSourceUiColumn uiCol1 = new CCkExternalEventSourceUiColumn();
                uiCol1.Title = "Person";
                uiCol1.EventProperty = "Person";
                CCkExternalEventSourceUiColumn uiCol2 = new CCkExternalEventSourceUiColumn();
                uiCol2.Title = "Camera";
                uiCol2.EventProperty = "Camera";
                CCkExternalEventSourceUiColumns uiColumns = new CCkExternalEventSourceUiColumns();
                uiColumns.AddColumn(uiCol1);
                uiColumns.AddColumn(uiCol2);
                uiColumns.TimeColumnTitle = "Time";
                config.Columns = uiColumns;
                config.Title = _externalEventSourceTitle;
                CCkExternalEventFilters filters = new CCkExternalEventFilters();
                CCkExternalEventFilter filter = new CCkExternalEventFilter();
                filter.Name = "Person";
                filters.AddFilter(filter);
                CCkExternalEventFilter filter2 = new CCkExternalEventFilter();
                filter2.Name = "Tag";
                filters.AddFilter(filter2);
                CCkExternalEventFilter filter3 = new CCkExternalEventFilter();
                filter3.Name = "Camera";
                filters.AddFilter(filter3);
                config.Filters = filters;
                // A null or empty GUID leaves config.Guid unset. Whatever GUID
                // RegisterExternalEventSource returns becomes the source GUID either way.
                if (null != _externalEventSourceGuid && 0 != _externalEventSourceGuid.Length)
                {
                    config.Guid = _externalEventSourceGuid;
                }
                string[] targets = new string[configuredCameras.Count];
                for (int k = 0; k < configuredCameras.Count; k++)
                {
                    targets[k] = configuredCameras[k].Guid;
                }
                config.Targets = targets;
                _externalEventSourceGuid = _ckServer.RegisterExternalEventSource(config);
                // For example, if the configured GUID was empty and registration returns a new
                // one, the new value is written into server and the method returns true.
                if (_externalEventSourceGuid != server.ExternalEventSourceGuid)
                {
                    server.ExternalEventSourceGuid = _externalEventSourceGuid;
                    serverConfigurationUpdated = true;
                }
            }
            // and connecting to it
            _ckExternalEventSource = _ckServer.ConnectExternalEventSource(_externalEventSourceGuid);
            // Only register predefined events the first time an event source connects and only if using the
            // standard Event Source GUID. This is to ensure correct behavior of custom rules.
            if (registerEventSource || (!server.PredefinedEventsRegistered && !_useCustomExternalEventSourceGuid))
            {
                // Register the predefined target events for tagNameKnown and tagNameUnknown
                _ckExternalEventSource.AddTargetEvent(StringResources.tagNameKnown, "KnownRecognition");
                _ckExternalEventSource.AddTargetEvent(StringResources.tagNameUnknown, "UnknownRecognition");
                // Recorded on the server so that later connects using an already-registered source
                // skip adding these two events.
                server.PredefinedEventsRegistered = true;
            }
            uint rowFormatId;
            // After a fresh registration, stored row format ids no longer match the source, so all
            // of them are cleared and every tag is added again. Otherwise only tags with no stored
            // row format id are added. AddTag failures are only logged and do not stop the loop.
            if (registerEventSource)
            {
                server.ClearRowFormats();
                foreach (var tag in engineConfiguration.Tags)
                {
                    AddTag(tag);
                }
            }
            else
            {
                foreach (var tag in engineConfiguration.Tags)
                {
                    if (!server.FindRowFormatIdByTagGuid(tag.Guid, out rowFormatId))
                    {
                        AddTag(tag);
                    }
                }
            }
            return serverConfigurationUpdated;
        }

        /// <summary>
        /// Returns the result of ConnectExternalEventSource. It must be called before any method
        /// that uses the event source or the exception log.
        /// </summary>
        public bool Initialize(ICkServer ckServer, ConfiguredServer server, IEngineConfiguration engineConfiguration, IExceptionLog exceptionLog)
        {
            _ckServer = ckServer;
            _server = server.Server;
            _user = server.User;
            _port = server.Port;
            _plainPassword = server.PlainPassword;
            _guid = server.Guid;
            _exceptionLog = exceptionLog;
            return ConnectExternalEventSource(server, engineConfiguration);
        }

        /// <summary>
        /// Fans out to every camera currently in the map. A camera added afterwards does not
        /// receive this subject through this call.
        /// </summary>
        public void AddSubject(NSubject subject)
        {
            foreach (var entry in _activeCameras)
            {
                entry.Value.AddSubject(subject);
            }
        }

        public void RemoveSubject(string subjectId)
        {
            foreach (var entry in _activeCameras)
            {
                entry.Value.RemoveSubject(subjectId);
            }
        }

        /// <summary>
        /// Returns null when no camera with that GUID is in the map.
        /// </summary>
        public ActiveCamera FindCamera(string cameraGuid)
        {
            ActiveCamera camera = null;
            if (_activeCameras.ContainsKey(cameraGuid))
            {
                _activeCameras.TryGetValue(cameraGuid, out camera);
            }
            return camera;
        }

        /// <summary>
        /// Keys is a snapshot, so removing entries during the loop is allowed. A key that another
        /// thread has already removed gives a null camera and is skipped. Unlike RemoveCamera, this
        /// method does not remove event targets.
        /// </summary>
        public List<ActiveCamera> StopCameras()
        {
            List<ActiveCamera> cameras = new List<ActiveCamera>();
            foreach (string cameraGuid in _activeCameras.Keys)
            {
                ActiveCamera camera = null;
                _activeCameras.TryRemove(cameraGuid, out camera);
                if (null != camera)
                {
                    camera.Stop();
                    cameras.Add(camera);
                }
            }
            return cameras;
        }

        /// <summary>
        /// Clears every subscriber of both events, so later tag changes notify no one.
        /// </summary>
        public void DetachEventListeners()
        {
            TagRowFormatAdded = null;
            TagRowFormatRemoved = null;
        }

        /// <summary>
        /// Returns null and does nothing more when the GUID is absent. Otherwise the camera is
        /// stopped and its device identifier is removed as an event target.
        /// </summary>
        public ActiveCamera RemoveCamera(string cameraGuid)
        {
            ActiveCamera camera = null;
            if (_activeCameras.ContainsKey(cameraGuid))
            {
                _activeCameras.TryRemove(cameraGuid, out camera);
            }
            if (null != camera)
            {
                camera.Stop();
                _ckExternalEventSource.RemoveTarget(camera.MediaDevice.GetIdentifier());
            }
            return camera;
        }

        /// <summary>
        /// Scans the server's media devices linearly by GUID. mediaDevice is changed only when a
        /// match is found and true is returned.
        /// </summary>
        public bool HasMediaDevice(string mediaDeviceGuid, ref ICkMediaDevice mediaDevice)
        {
            object[] ckMediaDevices = (object[])_ckServer.GetMediaDevices();
            foreach (var ckMediaDevice in ckMediaDevices)
            {
                ICkMediaDevice device = (ICkMediaDevice)ckMediaDevice;
                if (device.Guid == mediaDeviceGuid)
                {
                    mediaDevice = device;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Lists only enabled devices, by title and GUID, whether or not a camera is active on
        /// them.
        /// </summary>
        public AvailableCameras GetAvailableCameras()
        {
            AvailableCameras availableCameras = new AvailableCameras();
            object[] ckMediaDevices = (object[])_ckServer.GetMediaDevices();
            foreach (var ckMediaDevice in ckMediaDevices)
            {
                ICkMediaDevice device = (ICkMediaDevice)ckMediaDevice;
                if (device.Enabled)
                {
                    availableCameras.Add(new AvailableCamera(device.Title, device.Guid));
                }
            }
            return availableCameras;
        }

        private ICkServer CkServer
        {
            get { return _ckServer; }
        }

        private ICkExternalEventSource CkExternalEventSource
        {
            get { return _ckExternalEventSource; }
        }

        /// <summary>
        /// Copied from ConfiguredServer.Guid during Initialize; null before that.
        /// </summary>
        public string Guid
        {
            get { return _guid; }
        }
    }
}
