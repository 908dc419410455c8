/*
 * Selects between the Add and Edit modes of the server view model.
 */
namespace FaceRecognitionService
{
    public enum ServerViewModelAction { Add, Edit }
}
