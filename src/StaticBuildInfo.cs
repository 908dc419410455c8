/*
 * Holds compile-time build constants and builds a version suffix, which is empty when no status is
 * set and otherwise the status after a dash.
 */
namespace FaceRecognitionService
{
    public class StaticBuildInfo
    {
        public const string Version = "1.1.0";
        public const string BuildNum = "12";
        public const string VersionStatus = ""; 
        public const string BuildYear = "2015";
        public const int DatabaseVersion = 1;
        public static string GetFullVersionName()
        {
            if (VersionStatus == "")
                return "";
            return "-" + VersionStatus;
        }
    };	
}
