/*
 * Result states of online activation: none, success or failure.
 */
namespace FaceRecognitionService
{
    public enum OnlineActivationViewModelStatus { None, Success, Failure }
}
