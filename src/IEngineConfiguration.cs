/*
 * Contract for the engine configuration: the HTTP password, licensing and trial activation data,
 * an unknown-subject counter, and lists of configured servers, known subjects and tags. Add, find
 * and remove methods work over those lists. Servers are looked up by GUID or by token; subjects
 * and tags are looked up by GUID. Save and SaveUnknownSubjectId are declared separately.
 */
using System.Collections.Generic;

namespace FaceRecognitionService
{
    /// <summary>
    /// Provides methods for accessing and modifying engine configuration.
    /// </summary>
    public interface IEngineConfiguration
    {
        string HttpPassword { get; set; }
        /// <summary>
        /// These lists have no setter, but callers can still change their contents because
        /// List&lt;T&gt; is mutable.
        /// </summary>
        List<ConfiguredServer> Servers { get; }
        List<KnownSubject> KnownSubjects { get; }
        long UnknownSubjectCounter { get; set; }
        string TrialActivationRequestId { get; set; }
        string TrialActivationId { get; set; }
        string LicenseData { get; set; }
        string LicenseKey { get; set; }
        LicenseType LicenseType { get; set; }
        uint MaximumExceptionLogSize { get; set; }
        List<Tag> Tags { get; }
        string ActivationTimeStamp { get; set; }

        bool IsSingleServerConfigured(out string guid, out string title);
        /// <summary>
        /// AddServer and AddTag return a bool, while AddKnownSubject returns nothing.
        /// </summary>
        bool AddServer(ConfiguredServer serverConfiguration);
        void AddKnownSubject(KnownSubject knownSubject);
        bool AddTag(Tag tag);
        long GetUnknownSubjectId();
        string GetKnownSubjectId(string subjectGuid);
        /// <summary>
        /// Besides the camera, this returns the server that was found through the out parameter.
        /// </summary>
        ConfiguredCamera FindCameraByGuid(string cameraGuid, out ConfiguredServer configuredServer);
        ConfiguredServer FindServerByGuid(string serverGuid);
        ConfiguredServer FindServerByToken(string serverToken);
        KnownSubject FindSubjectByGuid(string subjectGuid);
        Tag FindTagByGuid(string tagGuid);
        ConfiguredServer HasServer(ConfiguredServer configuredServer);
        /// <summary>
        /// Besides the bool result, this hands back a server token through the out parameter.
        /// </summary>
        bool RemoveServer(string serverGuid, out string serverToken);
        bool RemoveSubject(string subjectGuid);
        Tag RemoveTag(string tagGuid);
        void SaveUnknownSubjectId();
        void Save();
        void SetHttpPassword(string password);
    }
}
