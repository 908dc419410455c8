/*
 * A log entry that XmlSerializer can write and read. Component, level and time are attributes and
 * the text is element content. The parameterless constructor is there for the serializer, and the
 * time is stored as local time.
 */
namespace FaceRecognitionService
{
	using System;
	using System.Collections.Concurrent;
	using System.IO.Compression;
	using System.Xml.Serialization;

	public class Message
	{
		private Components _component;
		private Levels _level;
		private string _text;
		private DateTime _time;

		public Message() { }

		public Message(Components component, Levels level, string text)
		{
			_component = component;
			_level = level;
			_text = text;
			_time = DateTime.Now;
		}

		[XmlAttribute]
		public string Component
		{
			get { return _component.ToString(); }
			// Enum.Parse throws for any name that is not a Components member.
			set { _component = (Components)Enum.Parse(typeof(Components), value); }
		}

		[XmlAttribute]
		public string Level
		{
			get { return _level.ToString(); }
			set { _level = (Levels)Enum.Parse(typeof(Levels), value); }
		}

		[XmlText]
		public string Text
		{
			get { return _text; }
			set { _text = value; }
		}

		[XmlAttribute]
		public string Time
		{
			get { return _time.ToString(); }
			// Written and parsed with the current culture's date format.
			set { _time = DateTime.Parse(value); }
		}
	}
}
