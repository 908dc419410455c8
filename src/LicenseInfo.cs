/*
 * Pairs a license type with its status and offers static helpers that map each type to the
 * Neurotec components it needs and ask NLicense whether those components are activated.
 */
using Neurotec.Licensing;

namespace FaceRecognitionService
{
    public class LicenseInfo
    {
        private LicenseType _licenseType;
        private LicenseStatus _licenseStatus;

        public LicenseInfo(LicenseType licenseType, LicenseStatus licenseStatus)
        {
            _licenseType = licenseType;
            _licenseStatus = licenseStatus;
        }

        public LicenseType LicenseType
        {
            get { return _licenseType; }
        }

        public LicenseStatus LicenseStatus
        {
            get { return _licenseStatus; }
        }

        /// <summary>
        /// Basic and BasicTrial need the standard face components, and Advanced and AdvancedTrial
        /// need the Fast variants. Any other type, such as None, gets an empty array.
        /// </summary>
        public static string[] GetRequiredComponents(LicenseType licenseType)
        {
            switch (licenseType)
            {
                case LicenseType.Basic:
                case LicenseType.BasicTrial:
                    return new string[]
                            {
                                "Biometrics.FaceExtraction",
                                "Biometrics.FaceDetection",
                                "Biometrics.FaceMatching"
                            };
                case LicenseType.Advanced:
                case LicenseType.AdvancedTrial:
                    return new string[]
                            {
                                "Biometrics.FaceExtractionFast",
                                "Biometrics.FaceDetectionFast",
                                "Biometrics.FaceMatchingFast"
                            };
                default:
                    return new string[] { };
            }
        }

        /// <summary>
        /// Combines the two steps: it looks up the components for the type, then checks each one.
        /// </summary>
        public static bool AreLicenseComponentsActivated(LicenseType licenseType)
        {
            string[] components = GetRequiredComponents(licenseType);
            return AreComponentsActivated(components);
        }

        /// <summary>
        /// Stops at the first component that NLicense reports as not activated. An empty array
        /// returns true, so a type with no required components counts as activated.
        /// </summary>
        public static bool AreComponentsActivated(string[] components)
        {
            foreach (string component in components)
            {
                if (!NLicense.IsComponentActivated(component))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Both trial types are checked here; Basic, Advanced and any other type return false.
        /// </summary>
        public static bool IsTrialLicense(LicenseType licenseType)
        {
            return licenseType == LicenseType.BasicTrial ||
                licenseType == LicenseType.AdvancedTrial;
        }
    }
}
