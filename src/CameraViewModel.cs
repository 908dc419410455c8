/*
 * Holds the inputs of a camera add or edit form and checks them against the engine configuration
 * and the live servers. Each failed check sets a flag that the view reads through the properties,
 * and HasErrors combines them all. Validate also returns the configured server, the active server
 * and the media device it found.
 */
namespace FaceRecognitionService
{
	using DVRClientKitModule;

	public class CameraViewModel : ViewModel
	{
		private ICameraConfiguration _cameraConfiguration;
		private CameraViewModelAction _action;
		private string _serverGuid;
		private string _serverTitle;
		private string _cameraGuid;
		private string _cameraTitle;

		private bool _serverValid = true;
		private bool _cameraValid = true;
		private bool _duplicateCamera;
		private bool _serverDisconnected;
		private bool _cameraAdditionFailed;
		private bool _minimumInterocularDistanceInvalid;

		public CameraViewModel(ICameraConfiguration cameraConfiguration, CameraViewModelAction action, string serverGuid, string serverTitle,
			string cameraGuid, string cameraTitle, LicenseInfo licenseInfo)
			: base("Cameras", licenseInfo)
		{
			_cameraConfiguration = cameraConfiguration;
			_action = action;
			_serverGuid = serverGuid;
			_serverTitle = serverTitle;
			_cameraGuid = cameraGuid;
			_cameraTitle = cameraTitle;
		}

		public bool Validate(IEngineConfiguration configuration, IServerManager serverManager, out ICkMediaDevice mediaDevice,
			out ConfiguredServer configuredServer, out ActiveServer activeServer)
		{
			mediaDevice = null;
			activeServer = null;

			configuredServer = configuration.FindServerByGuid(_serverGuid);
			if (configuredServer != null)
			{
				// When editing, the camera is expected to exist already. For any other action, an
				// existing camera with this GUID marks a duplicate.
				if (_action == CameraViewModelAction.Edit || configuredServer.FindCamera(_cameraGuid) == null)
				{
					activeServer = serverManager.FindServer(_serverGuid);
					if (activeServer != null)
					{
						// Fills mediaDevice through the ref argument when the active server has
						// the camera.
						if (!activeServer.HasMediaDevice(_cameraGuid, ref mediaDevice))
						{
							_cameraValid = false;
						}
					}
					else
					{
						_serverDisconnected = true;
					}
				}
				else
				{
					_duplicateCamera = true;
				}
			}
			else
			{
				_serverValid = false;
			}

			// Checked whatever the server result was. Values below 60 are flagged, e.g. 59 fails
			// and 60 passes.
			_minimumInterocularDistanceInvalid = _cameraConfiguration.MinimumInterocularDistance < 60u;

			// Validate only sets flags and never clears them, so failures from an earlier call
			// still count.
			return !HasErrors();
		}

		public bool HasErrors()
		{
			return (!_serverValid || !_cameraValid || _duplicateCamera || _serverDisconnected || _cameraAdditionFailed
				|| _minimumInterocularDistanceInvalid);
		}

		public ICameraConfiguration CameraConfiguration
		{
			get { return _cameraConfiguration; }
		}

		public CameraViewModelAction Action
		{
			get { return _action; }
		}

		public string ServerGuid
		{
			get { return _serverGuid; }
		}

		public string ServerTitle
		{
			get { return _serverTitle; }
		}

		public string CameraGuid
		{
			get { return _cameraGuid; }
		}

		public string CameraTitle
		{
			get { return _cameraTitle; }
		}

		public bool ServerValid
		{
			get { return _serverValid; }
		}

		public bool CameraValid
		{
			get { return _cameraValid; }
		}

		public bool DuplicateCamera
		{
			get { return _duplicateCamera; }
		}

		public bool ServerDisconnected
		{
			get { return _serverDisconnected; }
		}

		public bool CameraAdditionFailed
		{
			get { return _cameraAdditionFailed; }
			// Set by the caller after an addition attempt, and counted by HasErrors.
			set { _cameraAdditionFailed = value; }
		}

		public bool MinimumInterocularDistanceInvalid
		{
			get { return _minimumInterocularDistanceInvalid; }
		}
	}
}
