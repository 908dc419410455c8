/*
 * Holds a server configuration being edited, the action requested for it, and four error flags a
 * view can show. The constructor clears the flags, so a new model shows no errors until Validate
 * runs. Validate recomputes all four flags from the configuration, and HasErrors reads them back.
 */
using System;

namespace FaceRecognitionService
{
    public class ServerViewModel : ViewModel
    {
        private IServerConfiguration _serverConfiguration;

        public ServerViewModel(IServerConfiguration serverConfiguration, ServerViewModelAction action, LicenseInfo licenseInfo)
            : base("Servers", licenseInfo)
        {
            ServerEmpty = false;
            UserEmpty = false;
            ExternalEventSourceTitleEmpty = false;
            ExternalEventSourceGuidInvalid = false;
            Action = action;
            _serverConfiguration = serverConfiguration;
        }

        public bool Validate()
        {
            ServerEmpty = string.IsNullOrEmpty(_serverConfiguration.Server);
            UserEmpty = string.IsNullOrEmpty(_serverConfiguration.User);
            ExternalEventSourceTitleEmpty = string.IsNullOrEmpty(_serverConfiguration.ExternalEventSourceTitle);
            Guid guid;
            // An empty GUID is allowed; only non-empty text that Guid.TryParse rejects counts as
            // invalid.
            ExternalEventSourceGuidInvalid = !string.IsNullOrEmpty(_serverConfiguration.ExternalEventSourceGuid) && !Guid.TryParse(_serverConfiguration.ExternalEventSourceGuid, out guid);
            return !HasErrors();
        }

        /// <summary>
        /// Reflects the flags as last set, either by Validate or directly through their public
        /// setters.
        /// </summary>
        public bool HasErrors()
        {
            return ServerEmpty || UserEmpty || ExternalEventSourceTitleEmpty || ExternalEventSourceGuidInvalid;
        }

        public bool ServerEmpty { get; set; }
        public bool UserEmpty { get; set; }
        public bool ExternalEventSourceTitleEmpty { get; set; }
        public bool ExternalEventSourceGuidInvalid { get; set; }
        public IServerConfiguration ServerConfiguration { get { return _serverConfiguration; } }
        public ServerViewModelAction Action { get; set; }
    }
}
