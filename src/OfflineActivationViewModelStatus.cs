/*
 * Result states of offline activation: none, success, or which input was invalid.
 */
namespace FaceRecognitionService
{
    public enum OfflineActivationViewModelStatus { None, Success, InvalidLicenseKey, InvalidLicenseFile }
}
