/*
 * Holds the configured servers for a view model that passes "Cameras" and the license information
 * to its base.
 */
namespace FaceRecognitionService
{
    public class CamerasViewModel : ViewModel
    {
        private ConfiguredServers _configuredServers;

        public CamerasViewModel(ConfiguredServers configuredServers, LicenseInfo licenseInfo)
            : base("Cameras", licenseInfo)
        {
            _configuredServers = configuredServers;
        }

        public ConfiguredServers ConfiguredServers { get { return _configuredServers; } }
    }
}
