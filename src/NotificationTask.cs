using Neurotec.Biometrics;

namespace FaceRecognitionService
{
	/// <summary>
	/// An identified face handed to its camera's notification thread, which disposes the subject and
	/// releases one reference of each wrapper.
	/// </summary>
	public class NotificationTask
	{
		public VideoSampleWrapper _sampleWrapper;
		public NSubject _subject;
		public DisposableWrapper<NFace> _faceWrapper;

		public NotificationTask(VideoSampleWrapper sampleWrapper, NSubject subject, DisposableWrapper<NFace> faceWrapper)
		{
			_sampleWrapper = sampleWrapper;
			_subject = subject;
			_faceWrapper = faceWrapper;
		}

		/// <summary>
		/// Orders tasks by the capture time of their frames.
		/// </summary>
		public static int Compare(NotificationTask first, NotificationTask second)
		{
			return first._sampleWrapper.Sample.Time.CompareTo(second._sampleWrapper.Sample.Time);
		}
	}
}
