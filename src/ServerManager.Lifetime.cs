/*
 * Starts and stops a ServerManager's link to the client kit. The constructor stores the services
 * it is given, creates empty concurrent maps of active servers and cameras, fills the subject-tag
 * map from the configuration, subscribes five client-kit handlers and marks the manager running.
 * Stop detaches those handlers once and then removes each active server.
 */
using System;
using System.Collections.Concurrent;

namespace FaceRecognitionService
{
    public partial class ServerManager
    {
        /// <summary>
        /// Subscribes to the client kit's events; servers are added afterwards with AddServer.
        /// </summary>
        public ServerManager(Configuration configuration, IDiagnosticsLog diagnosticsLog, IFrameArchiveManager frameArchiveManager, IFrameProcessorManager frameProcessorManager, IExceptionLog exceptionLog, DatabaseEngine databaseEngine, DVRClientKitModule.CDVRClientKit clientKit)
        {
            _engineConfiguration = configuration;
            _diagnosticsLog = diagnosticsLog;
            _frameArchiveManager = frameArchiveManager;
            _frameProcessorManager = frameProcessorManager;
            _exceptionLog = exceptionLog;
            _databaseEngine = databaseEngine;
            _clientKit = clientKit;
            _activeServers = new ConcurrentDictionary<string, ActiveServer>();
            _activeCameras = new ConcurrentDictionary<DVRClientKitModule.ICkMediaDevice, ActiveCamera>();
            _subjectTags = new ConcurrentDictionary<string, string>();
            // Subjects without a tag get no entry, and a later subject with the same Id overwrites
            // the tag of an earlier one.
            foreach (KnownSubject knownSubject in configuration.KnownSubjects)
            {
                if (!string.IsNullOrEmpty(knownSubject.Tag))
                {
                    _subjectTags[knownSubject.Id] = knownSubject.Tag;
                }
            }
            _clientKit.OnSample += OnSample;
            _clientKit.OnServerConnecting += OnServerConnecting;
            _clientKit.OnServerConnected += OnServerConnected;
            _clientKit.OnServerDisconnected += OnServerDisconnected;
            _clientKit.OnExternalEventsRequested += OnExternalEventsRequested;
            // This is set last, after every handler is attached, and Stop reads it so that a
            // second call does nothing.
            _running = 1;
        }

        /// <summary>
        /// Runs once: detaches from the client kit, then removes every active server as RemoveServer
        /// does.
        /// </summary>
        public void Stop()
        {
            if (_running != 1)
            {
                return;
            }
            _running = 0;
            // Detaching comes before the server loop, so events raised from here on call none of
            // this manager's handlers.
            _clientKit.OnSample -= OnSample;
            _clientKit.OnServerConnecting -= OnServerConnecting;
            _clientKit.OnServerConnected -= OnServerConnected;
            _clientKit.OnServerDisconnected -= OnServerDisconnected;
            _clientKit.OnExternalEventsRequested -= OnExternalEventsRequested;
            // RemoveServer can change the dictionary during this loop because
            // ConcurrentDictionary.Keys returns a snapshot of the keys.
            foreach (string serverGuid in _activeServers.Keys)
            {
                RemoveServer(serverGuid);
            }
        }
    }
}
