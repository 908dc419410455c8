/*
 * Severity levels for diagnostic messages, numbered from one to three.
 */
namespace FaceRecognitionService
{
    public enum Levels
    {
        Information = 1,
        Warning = 2,
        Error = 3
    }

}
