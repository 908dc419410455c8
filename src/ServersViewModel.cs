/*
 * Gives the servers page the configured server list and whether the server manager reports each
 * server connected, looked up by the server's Guid.
 */
namespace FaceRecognitionService
{
    /// <summary>
    /// Page model for the configured servers and their connection state.
    /// </summary>
    public class ServersViewModel : ViewModel
    {
        private ConfiguredServers _configuredServers;
        private IServerManager _serverManager;

        public ServersViewModel(ConfiguredServers configuredServers, IServerManager serverManager, LicenseInfo licenseInfo)
            : base("Servers", licenseInfo)
        {
            _configuredServers = configuredServers;
            _serverManager = serverManager;
        }

        public ConfiguredServers ConfiguredServers { get { return _configuredServers; } }

        public bool IsConnected(ConfiguredServer configuredServer)
        {
            // The state is asked for at each call and nothing is cached here.
            return _serverManager.IsServerConnected(configuredServer.Guid);
        }
    }
}
