/*
 * Read-only holder of one camera's detected subjects together with its title and guid. The array
 * reference is kept as passed, so the caller's later changes to its elements show through.
 */
namespace FaceRecognitionService
{
	public class LiveViewViewModel
	{
		private DetectedSubject[] _detectedSubjects;
		private string _cameraTitle;
		private string _cameraGuid;

		public LiveViewViewModel(DetectedSubject[] detectedSubjects, string cameraTitle, string cameraGuid)
		{
			_detectedSubjects = detectedSubjects;
			_cameraTitle = cameraTitle;
			_cameraGuid = cameraGuid;
		}

		public DetectedSubject[] DetectedSubjects
		{
			get
			{
				return _detectedSubjects;
			}
		}

		public string CameraTitle
		{
			get
			{
				return _cameraTitle;
			}
		}

		public string CameraGuid
		{
			get
			{
				return _cameraGuid;
			}
		}
	}
}
