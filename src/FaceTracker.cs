/*
 * Records face rectangles by time in a sorted C5 tree and finds the nearest face after or before a
 * moment, with its center's distance from a given rectangle. All access locks the instance, so
 * recording and lookups may run on different threads.
 */
using System;
using System.Drawing;
using C5;

namespace FaceRecognitionService
{
	public class FaceTracker
	{
		private TreeDictionary<DateTime, Rectangle> _faces = new TreeDictionary<DateTime, Rectangle>();

		public void AddFace(DateTime time, Rectangle rectangle)
		{
			// A face recorded at an existing time replaces the earlier one.
			lock (this)
				_faces[time] = rectangle;
		}

		private static uint CalculateOffset(Rectangle first, Rectangle second)
		{
			var firstCenter = new Point(first.Left + first.Width / 2, first.Top + first.Height / 2);
			var secondCenter = new Point(second.Left + second.Width / 2, second.Top + second.Height / 2);
			var xOffset = (firstCenter.X - secondCenter.X);
			var yOffset = (firstCenter.Y - secondCenter.Y);
			// Squared center distance without a square root, e.g. centers (10,10) and (13,14) give
			// 9 + 16 = 25.
			return (uint)(xOffset * xOffset + yOffset * yOffset);
		}

		public bool FindSucceedingFace(DateTime identificationTime, Rectangle rectangle, out uint offset, out DateTime time)
		{
			time = DateTime.MinValue;
			offset = 0;

			lock (this)
			{
				KeyValuePair<DateTime, Rectangle> pair;
				// Takes the earliest entry strictly later than identificationTime; an entry at
				// exactly that time is not returned.
				if (_faces.TrySuccessor(identificationTime, out pair))
				{
					time = pair.Key;
					offset = CalculateOffset(pair.Value, rectangle);
					return true;
				}
			}

			return false;
		}

		public bool FindPrecedingFace(DateTime identificationTime, Rectangle rectangle, out uint offset, out DateTime time)
		{
			time = DateTime.MinValue;
			offset = 0;

			lock (this)
			{
				KeyValuePair<DateTime, Rectangle> pair;
				if (_faces.TryPredecessor(identificationTime, out pair))
				{
					time = pair.Key;
					offset = CalculateOffset(pair.Value, rectangle);
					return true;
				}
			}

			return false;
		}
	}
}
