using System;

namespace FaceRecognitionService
{
	/// <summary>
	/// An unknown person's notification held back until its deadline; it keeps one reference of the
	/// frame, which is reported with it.
	/// </summary>
	public class PendingNotificationTask
	{
		public PendingNotificationTask(DetectedSubject subject, VideoSampleWrapper sampleWrapper, DateTime notificationDeadline)
		{
			Subject = subject;
			SampleWrapper = sampleWrapper;
			NotificationDeadline = notificationDeadline;
		}

		public DateTime NotificationDeadline { get; private set; }

		public DetectedSubject Subject { get; private set; }

		public VideoSampleWrapper SampleWrapper { get; private set; }

		public DVRClientKitModule.CCkVideoSample Sample
		{
			get { return SampleWrapper.Sample; }
		}
	}
}
