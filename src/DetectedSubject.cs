using System;
using Neurotec.Images;

namespace FaceRecognitionService
{
	/// <summary>
	/// A person tracked on one camera: an enrolled person's id or a generated "Unknown person #N",
	/// the times that drive notification and expiry, the template stored with the recognition, and
	/// the face thumbnail (PNG) for the live view.
	/// </summary>
	public class DetectedSubject
	{
		private byte[] _thumbnail;

		/// <summary>
		/// The thumbnail is encoded at once, so the subject does not depend on the face it came from.
		/// </summary>
		public DetectedSubject(string id, bool known, DateTime time, DateTime expirationTime, NImage thumbnail, byte[] template)
		{
			Id = id;
			Known = known;
			NotificationTime = time;
			LastMatchTime = time;
			ExpirationTime = expirationTime;
			Template = template;
			if (thumbnail != null)
			{
				_thumbnail = thumbnail.Save(NImageFormat.Png).ToArray();
			}
		}

		public string Id { get; private set; }

		public bool Known { get; private set; }

		public DateTime NotificationTime { get; private set; }

		public DateTime LastMatchTime { get; set; }

		public DateTime ExpirationTime { get; set; }

		public byte[] Template { get; private set; }

		/// <summary>
		/// The thumbnail as base64 PNG text, or null when there is none or it was destroyed.
		/// </summary>
		public string Thumbnail
		{
			get
			{
				byte[] thumbnail = _thumbnail;
				return thumbnail == null ? null : Convert.ToBase64String(thumbnail);
			}
		}

		/// <summary>
		/// A copy that later tracking updates and DestroyThumbnail calls on this subject do not change.
		/// </summary>
		public DetectedSubject Clone()
		{
			return (DetectedSubject)MemberwiseClone();
		}

		public void DestroyThumbnail()
		{
			_thumbnail = null;
		}
	}
}
