
namespace FaceRecognitionService
{
    /// <summary>
    /// Acts as a coordinator for NeurotecBiometrics assets.
    /// </summary>
    public interface IFaceManager
    {
        void AddSubject(KnownSubject knownSubject);
        /// <summary>
        /// Returns the subjects currently detected for the given camera guid.
        /// </summary>
        DetectedSubject[] GetDetectedSubjects(string cameraGuid);
        void RemoveSubject(string subjectGuid);
        /// <summary>
        /// Checks the enrolled faces of a subject, for example after enrollment or edit.
        /// </summary>
        void VerifySubjectFaces(KnownSubject knownSubject);
    }
}
