/*
 * Keeps video servers and their cameras connected and routes their frames to face recognition.
 * AddServer asks the client kit to connect, using the server's token as its custom title. When the
 * connection callback fires, that title finds the configuration again and an ActiveServer is
 * registered by server GUID. Each configured camera then gets a frame processor and an entry keyed
 * by its media device, which OnSample uses to pass frames on. Disconnection, removal and
 * configuration changes clear both maps so a later connection can rebuild them, and callbacks act
 * only while _running is 1.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace FaceRecognitionService
{
    public partial class ServerManager : IServerManager
    {
        /// <summary>
        /// Connected servers keyed by configured server GUID. An entry appears only after the
        /// connection callback, so IsServerConnected reflects live connections rather than
        /// configuration.
        /// </summary>
        private ConcurrentDictionary<string, ActiveServer> _activeServers = null;
        private DVRClientKitModule.CDVRClientKit _clientKit;
        private IEngineConfiguration _engineConfiguration;
        private IDiagnosticsLog _diagnosticsLog;
        /// <summary>
        /// Read by every callback, which handles events only while it is 1. Because it is volatile,
        /// a change made on another thread is visible to them.
        /// </summary>
        private volatile int _running = 0;
        private DatabaseEngine _databaseEngine;
        private IFrameArchiveManager _frameArchiveManager;
        private IFrameProcessorManager _frameProcessorManager;
        private IExceptionLog _exceptionLog;

        /// <summary>
        /// Routing table from client kit media device to camera, which OnSample checks for each
        /// frame. The removal paths here also release the entry's frame processor.
        /// </summary>
        private ConcurrentDictionary<DVRClientKitModule.ICkMediaDevice, ActiveCamera> _activeCameras;
        /// <summary>
        /// Maps a subject id to its tag text. AddSubject and RemoveSubject maintain it, and it is
        /// handed to each camera as the camera is added.
        /// </summary>
        private ConcurrentDictionary<string, string> _subjectTags; 

        /// <summary>
        /// Stop runs when the manager is collected.
        /// </summary>
        ~ServerManager()
        {
            Stop();
        }

        public void AddTag(Tag tag)
        {
            foreach(ActiveServer activeServer in _activeServers.Values)
            {
                activeServer.AddTag(tag);
            }
        }

        /// <summary>
        /// A tag is removed only from servers whose configuration maps the tag's GUID to a row
        /// format id. Servers with no configuration or no such mapping are skipped.
        /// </summary>
        public void RemoveTag(Tag tag)
        {
            foreach (ActiveServer activeServer in _activeServers.Values)
            {
                var configuredServer = _engineConfiguration.FindServerByGuid(activeServer.Guid);

                if(configuredServer != null)
                {
                    uint rowFormatId;
                    if(configuredServer.FindRowFormatIdByTagGuid(tag.Guid, out rowFormatId))
                    {
                        activeServer.RemoveTag(tag, rowFormatId);
                    }
                }
            }
        }

        /// <summary>
        /// Detaches one camera from a connected server, then drops its routing entry and frame
        /// processor using the media device the removed camera held. Nothing happens if the server
        /// is not connected or has no such camera.
        /// </summary>
        public void RemoveCamera(string serverGuid, string cameraGuid)
        {
            ActiveServer activeServer = FindServer(serverGuid);
            if (activeServer != null)
            {
                DVRClientKitModule.ICkMediaDevice mediaDevice = null;
                var activeCamera = activeServer.RemoveCamera(cameraGuid);
                if(activeCamera != null)
                {
                    mediaDevice = activeCamera.MediaDevice;
                }
                ActiveCamera routedCamera;
                if (mediaDevice != null && _activeCameras.TryRemove(mediaDevice, out routedCamera))
                {
                    _frameProcessorManager.RemoveFrameProcessor(routedCamera.FrameProcessor);
                }
            }
        }

        /// <summary>
        /// Only reloads the detection settings of a camera that is already running; a configured
        /// camera not yet added is left alone.
        /// </summary>
        public void UpdateCamera(ActiveServer server, ConfiguredCamera configuredCamera)
        {
            ActiveCamera activeCamera = server.FindCamera(configuredCamera.Guid);
            if (activeCamera != null)
            {
                activeCamera.LoadDetectionSettings();
            }
        }

        /// <summary>
        /// Starts a connection but registers nothing; registration happens in OnServerConnected
        /// once the client kit reports success.
        /// </summary>
        public void AddServer(ConfiguredServer server)
        {
            // Removing first keeps exactly one subscription when the same server is added again,
            // since removing a handler that is not attached does nothing.
            server.ServerConfigurationChanged -= ServerConfigurationChanged;
            server.ServerConfigurationChanged += ServerConfigurationChanged;

            var host = server.Server;
            // With a port, the host becomes server:port, so cam-host and 8080 give cam-host:8080.
            // Without one, the server text is used alone.
            if (server.Port != null)
            {
                host = string.Format("{0}:{1}", server.Server, server.Port);
            }
            // The token is the only link back: OnServerConnected and OnServerDisconnected find the
            // configuration by this custom title.
            string customTitle = server.Token;
            var ckServer = _clientKit.CreateServer(customTitle);
            ckServer.UserName = server.User;
            ckServer.UserPassword = server.PlainPassword;
            ckServer.Host = host;
            ckServer.AutoReconnect = true;
            ckServer.Connect();
        }

        /// <summary>
        /// Reacts to edits of a configured server, and a server that is not connected is simply
        /// connected again. For a connected server, a server change reconnects it. A change to only
        /// the external event source re-registers the source and re-adds the cameras without
        /// reconnecting. With neither flag set, nothing happens.
        /// </summary>
        private void ServerConfigurationChanged(object sender, bool serverConfigurationChanged, bool externalEventSourceConfigurationChanged)
        {
            ConfiguredServer server = (ConfiguredServer) sender;
            ActiveServer activeServer;
            _activeServers.TryGetValue(server.Guid, out activeServer);
            if (activeServer != null)
            {
                if (externalEventSourceConfigurationChanged)
                {
                    // The old event source is unregistered before either path, so the new settings
                    // replace it. Its cameras lose their routing and frame processors first, so they
                    // can be added again.
                    foreach (ConfiguredCamera camera in server.ConfiguredCameras)
                    {
                        RemoveCamera(server.Guid, camera.Guid);
                    }
                    activeServer.UnregisterExternalEventSource();
                }

                // A reconnect needs no camera work here, since OnServerConnected adds the cameras
                // once the new connection is up.
                if (serverConfigurationChanged)
                {
                    RemoveServer(server.Guid);
                    AddServer(server);
                }
                else if (externalEventSourceConfigurationChanged)
                {
                    activeServer.ConnectExternalEventSource(server, _engineConfiguration);
                    foreach (ConfiguredCamera camera in server.ConfiguredCameras)
                    {
                        AddServerCamera(activeServer, server, camera);
                    }
                }
            }
            else
            {
                AddServer(server);
            }
        }

        /// <summary>
        /// Forgets a server at once: it leaves the map, its cameras stop and lose their routing and
        /// frame processors, and its event source is unregistered. An unregistered GUID is ignored.
        /// </summary>
        public void RemoveServer(string serverGuid)
        {
            ActiveServer server;
            if (_activeServers.TryRemove(serverGuid, out server))
            {
                List<ActiveCamera> cameras = server.StopCameras();
                ActiveCamera temp;
                foreach(ActiveCamera camera in cameras)
                {
                    temp = null;
                    _activeCameras.TryRemove(camera.MediaDevice, out temp);
                    _frameProcessorManager.RemoveFrameProcessor(camera.FrameProcessor);
                }
                server.UnregisterExternalEventSource();

            }
        }

        /// <summary>
        /// Looks up the client kit device for a configured camera and adds the camera only when the
        /// server has that device. Returns false if the device is absent or null. The &amp;&amp;
        /// chain stops at the first false, so the second overload never receives a null device.
        /// </summary>
        public bool AddServerCamera(ActiveServer activeServer, ConfiguredServer configuredServer, ConfiguredCamera configuredCamera)
        {
            DVRClientKitModule.ICkMediaDevice mediaDevice = null;

            return (activeServer.HasMediaDevice(configuredCamera.Guid, ref mediaDevice) && mediaDevice != null && AddServerCamera(activeServer, configuredServer, mediaDevice, configuredCamera));
        }

        /// <summary>
        /// Creates the camera on the server and routes its device here. Returns true only when the
        /// device was not routed before and the camera was added. Any exception from creating the
        /// camera or frame processor is logged and turned into false.
        /// </summary>
        public bool AddServerCamera(ActiveServer server, ConfiguredServer configuredServer, DVRClientKitModule.ICkMediaDevice mediaDevice, ConfiguredCamera configuredCamera)
        {
            try
            {   
                // A device that is already routed gets no second camera or frame processor.
                if(!_activeCameras.ContainsKey(mediaDevice) && _activeCameras.TryAdd(mediaDevice, server.AddCamera(mediaDevice, configuredCamera, configuredServer, _engineConfiguration, _databaseEngine, _frameArchiveManager,
                    _frameProcessorManager.AddFrameProcessor(), _exceptionLog, _subjectTags)))
                {
                    _diagnosticsLog.LogMessage(Components.Camera, Levels.Information, String.Format(StringResources.logCameraConnected, mediaDevice.Title));
                    _exceptionLog.LogDebugMessage(string.Format("camera {0} connected", mediaDevice.Title));
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                _diagnosticsLog.LogMessage(Components.Camera, Levels.Error, String.Format(StringResources.logCameraError, mediaDevice.Title, ex.Message));
                _exceptionLog.LogDebugMessage(string.Format("failed to connect camera {0}: {1}", mediaDevice.Title, ex.Message));
                _exceptionLog.LogException(ex);
                return false;
            }
        }

        /// <summary>
        /// Sends a new or changed subject to every connected server, then records its Tag property,
        /// replacing any tag stored under the same id. A subject without that property leaves the
        /// tag map unchanged.
        /// </summary>
        public void AddSubject(Neurotec.Biometrics.NSubject subject)
        {
            foreach (ActiveServer activeServer in _activeServers.Values)
            {
                activeServer.AddSubject(subject);
            }

            object tag = null;
            if (subject.Properties.TryGetValue("Tag", out tag))
            {
                _subjectTags.AddOrUpdate(subject.Id, (string)tag, (key, oldValue) => (string)tag);
            }
        }

        /// <summary>
        /// Removes the subject from every connected server and forgets its tag; an unknown id
        /// changes nothing.
        /// </summary>
        public void RemoveSubject(string subjectId)
        {
            foreach (ActiveServer activeServer in _activeServers.Values)
            {
                activeServer.RemoveSubject(subjectId);
            }

            string temp = null;
            _subjectTags.TryRemove(subjectId, out temp);
        }

        /// <summary>
        /// Returns null rather than an empty list when the server is not connected.
        /// </summary>
        public AvailableCameras GetAvailableCameras(string serverGuid)
        {
            ActiveServer activeServer;
            if (_activeServers.TryGetValue(serverGuid, out activeServer))
            {
                return activeServer.GetAvailableCameras();
            }
            return null;
        }

        public bool IsServerConnected(string serverGuid)
        {
            return _activeServers.ContainsKey(serverGuid);
        }

        public ActiveServer FindServer(string serverGuid)
        {
            ActiveServer activeServer = null;
            _activeServers.TryGetValue(serverGuid, out activeServer);
            return activeServer;
        }

        /// <summary>
        /// Searches connected servers in the dictionary's enumeration order and answers from the
        /// first one that has the camera. Returns null if none does.
        /// </summary>
        public DetectedSubject[] GetDetectedSubjects(string cameraGuid)
        {
            // Values is a snapshot, so servers added or removed during the loop do not disturb it.
            foreach(ActiveServer activeServer in _activeServers.Values)
            {
                ActiveCamera activeCamera = activeServer.FindCamera(cameraGuid);
                if(activeCamera != null)
                {
                    return activeCamera.GetDetectedSubjects();
                }
            }

            return null;
        }

        /// <summary>
        /// Client kit sample callback. Frames from devices with no routing entry, or frames
        /// arriving while not running, are dropped.
        /// </summary>
        private void OnSample(DVRClientKitModule.ICkMediaDevice mediaDevice, DVRClientKitModule.ICkSample sample)
        {
            ActiveCamera activeCamera;
            if (_running == 1 && _activeCameras.TryGetValue(mediaDevice, out activeCamera))
            {
                activeCamera.OnSample(sample);
            }
        }

        /// <summary>
        /// Answers a client kit query for stored detections within a time range. Filters named
        /// Person, Camera and Tag are read, other names are ignored, and the temperature filter is
        /// always passed empty. The request is completed after the database fills it; while not
        /// running or without a database engine, it is left untouched.
        /// </summary>
        private void OnExternalEventsRequested(string sGuid, DateTime fFromTime, DateTime fTillTime, DVRClientKitModule.CCkExternalEventRequestFilters pFilters, DVRClientKitModule.CCkExternalEventRequest pRequest)
        {
            if (_running == 1 && _databaseEngine != null)
            {
                string temperature = "";
                string person = "";
                string camera = "";
                string tag = "";

                string[] filterNames = (string[])pFilters.Names;
                foreach (string filterName in filterNames)
                {
                    if (filterName == "Person")
                    {
                        person = pFilters.GetFilterValue(filterName);
                    }
                    else if (filterName == "Camera")
                    {
                        camera = pFilters.GetFilterValue(filterName);
                    }
                    else if (filterName == "Tag")
                    {
                        tag = pFilters.GetFilterValue(filterName);
                    }
                }

                _databaseEngine.GetDetectedSubjects(fFromTime, fTillTime, person, temperature, camera, tag, sGuid, pRequest);
                pRequest.RequestCompleted();
            }
        }

        /// <summary>
        /// Registers a server once the client kit reports the connection. The custom title finds
        /// the configuration, the tag row format events are wired, and the configuration is saved
        /// if initialization reports a change. Cameras are added only when this GUID was not
        /// already registered. Titles with no configuration are ignored, and errors are logged.
        /// </summary>
        private void OnServerConnected(DVRClientKitModule.ICkServer pServer, int nStatus)
        {
            if (_running == 1)
            {
                try
                {
                    string customTitle = pServer.CustomTitle;
                    ConfiguredServer server = _engineConfiguration.FindServerByToken(customTitle);

                    if (server != null)
                    {
                        ActiveServer activeServer = new ActiveServer();
                        activeServer.TagRowFormatAdded += server.OnTagRowFormatAdded;
                        activeServer.TagRowFormatRemoved += server.OnTagRowFormatRemoved;

                        if (activeServer.Initialize(pServer, server, _engineConfiguration, _exceptionLog))
                        {
                            _engineConfiguration.Save();
                        }

                        if (_activeServers.TryAdd(server.Guid, activeServer))
                        {
                            foreach (ConfiguredCamera camera in server.ConfiguredCameras)
                            {
                               AddServerCamera(activeServer, server, camera);
                            }
                        }
                        _diagnosticsLog.LogMessage(Components.Service, Levels.Information, String.Format(StringResources.logServerConnected, pServer.CustomTitle));
                        _exceptionLog.LogDebugMessage(string.Format("server {0} connected", pServer.CustomTitle));

                    }
                }
                catch(Exception ex)
                {
                    _diagnosticsLog.LogMessage(Components.Service, Levels.Error, String.Format(StringResources.logServerConFail, pServer.CustomTitle, ex.Message));
                    _exceptionLog.LogDebugMessage(string.Format("an error occurred while handling connection to {0}: {1}", pServer.CustomTitle, ex.Message));
                    _exceptionLog.LogException(ex);
                }
            }
        }

        /// <summary>
        /// Undoes registration when the client kit reports a lost connection. The server leaves the
        /// map, its cameras stop and lose their routing and frame processors, and its event
        /// listeners are detached. The configuration itself remains, so a reconnect can register
        /// the server again.
        /// </summary>
        private void OnServerDisconnected(DVRClientKitModule.ICkServer pServer, int nConnectionResult)
        {
            if(_running == 1)
            {
                try
                {
                    string customTitle = pServer.CustomTitle;
                    ConfiguredServer config = _engineConfiguration.FindServerByToken(customTitle);
                    ActiveServer activeServer;
                    // If no configuration matches the token, config is null, so an exception is
                    // thrown and logged below. The stopped cameras lose their routing and frame
                    // processors, so a reconnection adds them again.
                    if(_activeServers.TryRemove(config.Guid, out activeServer))
                    {
                        ActiveCamera temp;
                        foreach (ActiveCamera camera in activeServer.StopCameras())
                        {
                            _activeCameras.TryRemove(camera.MediaDevice, out temp);
                            _frameProcessorManager.RemoveFrameProcessor(camera.FrameProcessor);
                        }
                        activeServer.DetachEventListeners();
                    }
                    _diagnosticsLog.LogMessage(Components.Service, Levels.Information, String.Format(StringResources.logServerDisconnected, pServer.CustomTitle, nConnectionResult));
                    // X formats the connection result as hexadecimal.
                    _exceptionLog.LogDebugMessage(string.Format("server {0} disconnected ({1:X})", pServer.CustomTitle, nConnectionResult));
                }
                catch(Exception ex)
                {
                    _diagnosticsLog.LogMessage(Components.Service, Levels.Error, String.Format(StringResources.logServerDiscFail, pServer.CustomTitle, ex.Message));
                    _exceptionLog.LogDebugMessage(string.Format("an error occurred while handling disconnection from {0}: {1}", pServer.CustomTitle, ex.Message));
                    _exceptionLog.LogException(ex);
                }
            }
        }

        /// <summary>
        /// Only logs the attempt; no state changes until the connected or disconnected callback
        /// runs.
        /// </summary>
        private void OnServerConnecting(DVRClientKitModule.ICkServer pServer)
        {
            if(_running == 1)
            {
                _diagnosticsLog.LogMessage(Components.Service, Levels.Information, String.Format(StringResources.logServerConnecting, pServer.CustomTitle));
                _exceptionLog.LogDebugMessage(string.Format("connecting to {0}", pServer.CustomTitle));
            }
        }
    }
}
