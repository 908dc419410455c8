/*
 * Possible outcomes of a license check, ending with Ok on success.
 */
namespace FaceRecognitionService
{
    public enum LicenseStatus
    {
        NoLicense,
        Expired,
        Corrupted,
        CouldNotBeObtained,
        Ok
    }
}
