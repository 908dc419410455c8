namespace FaceRecognitionService
{
	/// <summary>
	/// A decoded frame waiting for face detection, with the camera it came from. The frame processor
	/// owns the sample until it hands it on or releases it.
	/// </summary>
	public class DetectionTask
	{
		public ActiveCamera _camera;
		public DVRClientKitModule.CCkVideoSample _sample;

		public DetectionTask(ActiveCamera camera, DVRClientKitModule.CCkVideoSample sample)
		{
			_camera = camera;
			_sample = sample;
		}
	}
}
