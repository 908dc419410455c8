/*
 * Identifies which part of the system a diagnostic message comes from.
 */
namespace FaceRecognitionService
{
    public enum Components
    {
        Camera = 1,
        Service = 2,
        RecognitionEngine = 3,
        Database = 4
    }
}
