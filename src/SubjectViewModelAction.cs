/*
 * Selects between the Add and Edit modes of the subject view model.
 */
namespace FaceRecognitionService
{
    public enum SubjectViewModelAction { Add, Edit }
}
