/*
 * License kinds: none, basic and advanced, each with a trial variant.
 */
namespace FaceRecognitionService
{
    public enum LicenseType
    {
        None,
        Basic,
        BasicTrial,
        Advanced,
        AdvancedTrial
    }
}
