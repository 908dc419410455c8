namespace FaceRecognitionService
{
	using DVRClientKitModule;

	/// <summary>
	/// Used without a licence: every camera gets a processor, so cameras keep running, but every
	/// frame is refused and nothing is recognised.
	/// </summary>
	public class InactiveFrameProcessorManager : IFrameProcessorManager
	{
		public IFrameProcessor AddFrameProcessor()
		{
			return new InactiveFrameProcessor();
		}

		public void RemoveFrameProcessor(IFrameProcessor frameProcessor)
		{
		}

		public void Stop()
		{
		}

		private class InactiveFrameProcessor : IFrameProcessor
		{
			public bool OnFrame(ActiveCamera camera, CCkVideoSample sample)
			{
				return false;
			}

			public void Stop()
			{
			}
		}
	}
}
