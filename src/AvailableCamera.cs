/*
 * Carries a camera's title and identifier as a serializable data contract; both values come only
 * from the two-argument constructor, since the property setters discard what they receive.
 */
using System;
using System.Runtime.Serialization;

namespace FaceRecognitionService
{
	[DataContract(Name = "AvailableCamera")]
	public class AvailableCamera
	{
		[DataMember]
		public string Title
		{
			get { return _title; }
			set { }
		}

		[DataMember]
		public string Guid
		{
			get { return _guid; }
			set { }
		}

		public AvailableCamera()
		{
		}

		public AvailableCamera(string title, string guid)
		{
			_title = title;
			_guid = guid;
		}

		private string _title;
		private string _guid;
	}
}
