/*
 * A tag whose name, ARGB colour and GUID are serialized as data members. The GUID is written in
 * braced "B" format. NewTag does not call GenerateGuid.
 */
namespace FaceRecognitionService
{
	using System;
	using System.Drawing;
	using System.Runtime.Serialization;
	using System.Timers;

	[DataContract]
	public class Tag
	{
		private string _name;
		private Color _color;
		private Guid _guid;

		public void GenerateGuid()
		{
			_guid = System.Guid.NewGuid();
		}

		[DataMember]
		public string Guid
		{
			get { return _guid.ToString("B"); }
			set { _guid = System.Guid.Parse(value); }
		}

		[DataMember]
		public string Name
		{
			get { return _name; }
			set { _name = value; }
		}

		[DataMember]
		public uint Color
		{
			// Stores the signed ARGB value as uint, with alpha in the top byte.
			get { return (uint)_color.ToArgb(); }
			set { _color = System.Drawing.Color.FromArgb((int)value); }
		}

		public static Tag NewTag
		{
			get { return new Tag() { Name = StringResources.tagDefaultName, Color = 33685u }; }
		}
	}
}
