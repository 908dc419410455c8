namespace FaceRecognitionService
{
    /// <summary>
    /// Provides methods for recognition engine management.
    /// </summary>
    public interface IRecognitionEngine
    {
        /// <summary>
        /// Reflects the latest license check; only Ok allows recognition to run.
        /// </summary>
        LicenseStatus LicenseStatus { get; }
        void DeactivateLicense();
        void StopRecognitionEngine();
        void StartRecognitionEngine();
        void RestartRecognitionEngine();
    }
}
