/*
 * Selects between the Add and Edit modes of the camera view model.
 */
namespace FaceRecognitionService
{
    public enum CameraViewModelAction { Add, Edit }
}
