// Stands in for the biometric SDK's face engine (Neurotec.Biometrics). It computes from the grey pixels by this rule,
// so tests can draw faces for it:
// - Background: the median grey value of the picture. A face is a 4-connected region of pixels at least 32 levels
//   brighter than that, whose bounding box (BoundingRect) is at least 24 px wide and high. Darker features drawn
//   inside the face stay inside its box as long as they do not cut the region in two.
// - Eyes: at (1/4, 2/5) and (3/4, 2/5) of the box, so the interocular distance is half the box width.
//   Pitch, Yaw and Roll are 0. Confidence = min(100, mean of the region - background).
//   Quality = min(100, standard deviation of the grey values inside the box * 100 / 64).
// - Faces below FacesQualityThreshold or FacesConfidenceThreshold or with eyes closer than
//   FacesMinimalInterOcularDistance are dropped; the rest are listed by falling quality. Status is Ok with a face,
//   ObjectNotFound without. With FacesCreateThumbnailImage the thumbnail is the box scaled to FacesThumbnailImageWidth.
// - Template record: the middle of the box (a fifth of its width and height cut off each side) as an 8 x 8 grid of
//   mean grey values, less their mean, scaled to unit length.
//   The score of two records is 100 r^2 for a correlation r > 0, else 0; a subject scores its best pair of records.
// - Identify: Ok with the best enrolled subjects (at most MatchingMaximalResultCount) scoring at least
//   MatchingThreshold, else MatchNotFound. Each engine keeps its own gallery (Enroll, Delete).
// Dispose frees nothing early: everything is managed memory.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.IO;
using System.Linq;
using Neurotec.Images;
using Neurotec.IO;

namespace Neurotec.Biometrics
{
	public enum NBiometricStatus { Ok, MatchNotFound, ObjectNotFound, DuplicateFound, IdNotFound, InvalidId }

	public enum NMatchingSpeed { Low, Medium, High }

	public enum NTemplateSize { Small, Medium, Large }

	public class NLRecord
	{
		internal readonly float[] Values;

		internal NLRecord(float[] values) { Values = values; }

		public object Clone() { return new NLRecord((float[])Values.Clone()); }

		internal int Score(NLRecord other)
		{
			float r = 0;
			for (int i = 0; i < Values.Length && i < other.Values.Length; i++)
				r += Values[i] * other.Values[i];
			return r > 0 ? (int)Math.Round(100 * r * r) : 0;
		}
	}

	public class NLTemplate
	{
		public List<NLRecord> Records { get; } = new List<NLRecord>();

		public NLTemplate() { }

		/// <summary>Reads what Save wrote: the record count, then each record's length and values.</summary>
		public NLTemplate(byte[] data)
		{
			using (var reader = new BinaryReader(new MemoryStream(data)))
			{
				int count = reader.ReadInt32();
				for (int i = 0; i < count; i++)
				{
					var values = new float[reader.ReadInt32()];
					for (int j = 0; j < values.Length; j++)
						values[j] = reader.ReadSingle();
					Records.Add(new NLRecord(values));
				}
			}
		}

		public NBuffer Save()
		{
			var stream = new MemoryStream();
			using (var writer = new BinaryWriter(stream))
			{
				writer.Write(Records.Count);
				foreach (NLRecord record in Records)
				{
					writer.Write(record.Values.Length);
					foreach (float value in record.Values)
						writer.Write(value);
				}
			}
			return new NBuffer(stream.ToArray());
		}
	}

	public class NTemplate
	{
		public NLTemplate Faces { get; set; }
	}

	/// <summary>One detected face.</summary>
	public class NLAttributes : IDisposable
	{
		public Rectangle BoundingRect { get; internal set; }
		public Point LeftEyeCenter { get; internal set; }
		public Point RightEyeCenter { get; internal set; }
		public float Pitch { get; internal set; }
		public float Yaw { get; internal set; }
		public float Roll { get; internal set; }
		public byte Quality { get; internal set; }
		internal byte Confidence;
		public NImage Thumbnail { get; internal set; }
		public NLTemplate Template { get; internal set; }

		public void Dispose() { }
	}

	/// <summary>The faces found in one image, or one face split off them.</summary>
	public class NFace : IDisposable
	{
		public NFace(params NLAttributes[] objects)
		{
			Objects = new List<NLAttributes>(objects);
			Status = objects.Length > 0 ? NBiometricStatus.Ok : NBiometricStatus.ObjectNotFound;
		}

		public NBiometricStatus Status { get; private set; }
		public List<NLAttributes> Objects { get; private set; }
		public object Owner { get; internal set; }

		public void Dispose() { }
	}

	public class NMatchingResult
	{
		public string Id { get; internal set; }
		public int Score { get; internal set; }
	}

	public class NSubject : IDisposable
	{
		private NTemplate _template;

		public NSubject() { Faces = new FaceCollection(this); }

		public string Id { get; set; }
		public Collection<NFace> Faces { get; private set; }
		public Dictionary<string, object> Properties { get; } = new Dictionary<string, object>();
		public List<NMatchingResult> MatchingResults { get; } = new List<NMatchingResult>();

		public void SetTemplate(NTemplate template) { _template = template; }

		public void SetProperty(string name, object value) { Properties[name] = value; }

		public object GetProperty(string name) { return Properties[name]; }

		public NBuffer GetTemplateBuffer()
		{
			var template = new NLTemplate();
			template.Records.AddRange(Records());
			return template.Save();
		}

		/// <summary>The set template's records, else the template record of each face's first object.</summary>
		internal List<NLRecord> Records()
		{
			if (_template != null && _template.Faces != null)
				return _template.Faces.Records.ToList();
			return Faces.Where(f => f.Objects.Count > 0 && f.Objects[0].Template != null).SelectMany(f => f.Objects[0].Template.Records).ToList();
		}

		public void Dispose() { }

		private class FaceCollection : Collection<NFace>
		{
			private readonly NSubject _owner;

			public FaceCollection(NSubject owner) { _owner = owner; }

			protected override void InsertItem(int index, NFace item)
			{
				item.Owner = _owner;
				base.InsertItem(index, item);
			}
		}
	}

	public class NBiometricEngine : IDisposable
	{
		private const int GridSize = 8, MinimalFaceSize = 24, MinimalBrightness = 32;
		private readonly Dictionary<string, List<NLRecord>> _gallery = new Dictionary<string, List<NLRecord>>();
		private readonly Dictionary<string, object> _properties = new Dictionary<string, object>();

		public bool FacesCreateThumbnailImage { get; set; }
		public int FacesThumbnailImageWidth { get; set; } = 64;
		public float FacesMaximalRoll { get; set; }
		public float FacesMaximalYaw { get; set; }
		public int FacesMinimalInterOcularDistance { get; set; }
		public byte FacesConfidenceThreshold { get; set; }
		public byte FacesQualityThreshold { get; set; }
		public NMatchingSpeed FacesMatchingSpeed { get; set; }
		public NTemplateSize FacesTemplateSize { get; set; }
		public bool MatchingWithDetails { get; set; }
		public int MatchingThreshold { get; set; }
		public int MatchingMaximalResultCount { get; set; } = 1;
		public int MaximalThreadCount { get; set; }

		public void Initialize() { }

		public void Dispose() { }

		public void SetProperty<T>(string name, T value) { _properties[name] = value; }

		public NFace DetectFaces(NImage image)
		{
			int w = image.Width, h = image.Height;
			byte[] p = image.Pixels;
			var histogram = new int[256];
			foreach (byte v in p)
				histogram[v]++;
			int background = 0;
			for (int sum = 0; (sum += histogram[background]) * 2 < p.Length; background++) { }

			var faces = new List<NLAttributes>();
			var seen = new bool[p.Length];
			var stack = new Stack<int>();
			for (int start = 0; start < p.Length; start++)
			{
				if (seen[start] || p[start] < background + MinimalBrightness)
					continue;
				int left = w, top = h, right = -1, bottom = -1, count = 0;
				long total = 0;
				seen[start] = true;
				stack.Push(start);
				while (stack.Count > 0)
				{
					int i = stack.Pop(), x = i % w, y = i / w;
					left = Math.Min(left, x); right = Math.Max(right, x);
					top = Math.Min(top, y); bottom = Math.Max(bottom, y);
					count++;
					total += p[i];
					foreach (int n in new[] { x > 0 ? i - 1 : -1, x < w - 1 ? i + 1 : -1, y > 0 ? i - w : -1, y < h - 1 ? i + w : -1 })
						if (n >= 0 && !seen[n] && p[n] >= background + MinimalBrightness)
						{
							seen[n] = true;
							stack.Push(n);
						}
				}
				var box = new Rectangle(left, top, right - left + 1, bottom - top + 1);
				if (box.Width >= MinimalFaceSize && box.Height >= MinimalFaceSize)
				{
					NLAttributes face = Measure(image, box, (int)(total / count) - background);
					if (face.Quality >= FacesQualityThreshold && face.Confidence >= FacesConfidenceThreshold
						&& face.RightEyeCenter.X - face.LeftEyeCenter.X >= FacesMinimalInterOcularDistance)
						faces.Add(face);
				}
			}
			return new NFace(faces.OrderByDescending(f => f.Quality).ToArray());
		}

		private NLAttributes Measure(NImage image, Rectangle box, int brightness)
		{
			double sum = 0, squares = 0;
			var cells = new float[GridSize * GridSize];
			var cellCounts = new int[cells.Length];
			var inner = Rectangle.FromLTRB(box.Left + box.Width / 5, box.Top + box.Height / 5, box.Right - box.Width / 5, box.Bottom - box.Height / 5);
			for (int y = box.Top; y < box.Bottom; y++)
				for (int x = box.Left; x < box.Right; x++)
				{
					byte v = image.Pixels[y * image.Width + x];
					sum += v;
					squares += v * v;
					if (inner.Contains(x, y))
					{
						int cell = (y - inner.Top) * GridSize / inner.Height * GridSize + (x - inner.Left) * GridSize / inner.Width;
						cells[cell] += v;
						cellCounts[cell]++;
					}
				}
			int n = box.Width * box.Height;
			double deviation = Math.Sqrt(Math.Max(0, squares / n - (sum / n) * (sum / n)));
			for (int i = 0; i < cells.Length; i++)
				cells[i] /= cellCounts[i];
			float mean = cells.Average();
			float length = (float)Math.Sqrt(cells.Sum(c => (c - mean) * (c - mean)));
			var template = new NLTemplate();
			template.Records.Add(new NLRecord(cells.Select(c => length > 0 ? (c - mean) / length : 0).ToArray()));

			NImage thumbnail = null;
			if (FacesCreateThumbnailImage)
			{
				int tw = FacesThumbnailImageWidth, th = Math.Max(1, box.Height * tw / box.Width);
				var pixels = new byte[tw * th];
				for (int y = 0; y < th; y++)
					for (int x = 0; x < tw; x++)
						pixels[y * tw + x] = image.Pixels[(box.Top + y * box.Height / th) * image.Width + box.Left + x * box.Width / tw];
				thumbnail = new NImage(tw, th, pixels);
			}

			return new NLAttributes
			{
				BoundingRect = box,
				LeftEyeCenter = new Point(box.Left + box.Width / 4, box.Top + box.Height * 2 / 5),
				RightEyeCenter = new Point(box.Left + box.Width * 3 / 4, box.Top + box.Height * 2 / 5),
				Quality = (byte)Math.Min(100, deviation * 100 / 64),
				Confidence = (byte)Math.Max(0, Math.Min(100, brightness)),
				Thumbnail = thumbnail,
				Template = template
			};
		}

		/// <summary>Ok when the subject's faces give at least one template record.</summary>
		public NBiometricStatus CreateTemplate(NSubject subject)
		{
			return subject.Records().Count > 0 ? NBiometricStatus.Ok : NBiometricStatus.ObjectNotFound;
		}

		/// <summary>Keeps the subject's records under its Id, replacing an entry with that Id. With
		/// checkForDuplicates a subject matching another enrolled subject is refused.</summary>
		public NBiometricStatus Enroll(NSubject subject, bool checkForDuplicates = false)
		{
			List<NLRecord> records = subject.Records();
			if (string.IsNullOrEmpty(subject.Id))
				return NBiometricStatus.InvalidId;
			if (records.Count == 0)
				return NBiometricStatus.ObjectNotFound;
			lock (_gallery)
			{
				if (checkForDuplicates && Match(records).Any(m => m.Id != subject.Id))
					return NBiometricStatus.DuplicateFound;
				_gallery[subject.Id] = records;
			}
			return NBiometricStatus.Ok;
		}

		public NBiometricStatus Delete(string id)
		{
			lock (_gallery)
				return _gallery.Remove(id) ? NBiometricStatus.Ok : NBiometricStatus.IdNotFound;
		}

		public NBiometricStatus Identify(NSubject subject)
		{
			List<NLRecord> records = subject.Records();
			subject.MatchingResults.Clear();
			if (records.Count == 0)
				return NBiometricStatus.ObjectNotFound;
			lock (_gallery)
				subject.MatchingResults.AddRange(Match(records).Take(MatchingMaximalResultCount));
			return subject.MatchingResults.Count > 0 ? NBiometricStatus.Ok : NBiometricStatus.MatchNotFound;
		}

		private IEnumerable<NMatchingResult> Match(List<NLRecord> records)
		{
			return _gallery.Select(e => new NMatchingResult { Id = e.Key, Score = e.Value.Max(g => records.Max(r => r.Score(g))) })
				.Where(m => m.Score >= MatchingThreshold).OrderByDescending(m => m.Score).ToList();
		}
	}
}
