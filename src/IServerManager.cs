/*
 * Contract for servers at run time: adding and removing servers, cameras, tags and subjects,
 * finding an active server, and querying connection state, available cameras and detected
 * subjects. Servers and cameras are addressed by GUID strings.
 */
using DVRClientKitModule;

namespace FaceRecognitionService
{
    /// <summary>
    /// Provides methods for communication with server and its cameras.
    /// </summary>
    public interface IServerManager
    {
        void AddServer(ConfiguredServer server);
        void AddTag(Tag tag);
        /// <summary>
        /// Takes both the active and the configured server, plus a COM media device from the client
        /// kit.
        /// </summary>
        bool AddServerCamera(ActiveServer server, ConfiguredServer configuredServer, ICkMediaDevice mediaDevice, ConfiguredCamera camera);
        AvailableCameras GetAvailableCameras(string serverGuid);
        DetectedSubject[] GetDetectedSubjects(string cameraGuid);
        ActiveServer FindServer(string serverGuid);
        bool IsServerConnected(string serverGuid);
        void RemoveServer(string serverGuid);
        void RemoveSubject(string subjectId);
        void RemoveTag(Tag tag);
        void RemoveCamera(string serverGuid, string cameraGuid);
        void UpdateCamera(ActiveServer server, ConfiguredCamera camera);
    }
}
