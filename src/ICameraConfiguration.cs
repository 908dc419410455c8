/*
 * Declares a camera's recognition settings as read-write properties. Boolean switches cover
 * recognition, unknown-person detection and saving; unsigned integers cover thresholds, timeouts,
 * angles and distances.
 */
namespace FaceRecognitionService
{
    /// <summary>
    /// Defines recognition settings of a camera.
    /// </summary>
    public interface ICameraConfiguration
    {
        bool RecognitionEnabled { get; set; }
        bool DetectUnknownPersons { get; set; }
        uint MinimumQualityLevel { get; set; }
        uint FaceAbscenceTimeout { get; set; }
        uint FaceDeviationAngle { get; set; }
        uint MatchingThreshold { get; set; }
        uint UnknownPersonIdentificationDelay { get; set; }
        bool SaveRecognizedUnknownPersons { get; set; }
        uint MinimumInterocularDistance { get; set; }
    }
}
