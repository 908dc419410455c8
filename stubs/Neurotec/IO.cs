// Stands in for the biometric SDK's byte buffer (Neurotec.IO.NBuffer): a managed copy of the bytes it is given.
using System;
using System.Runtime.InteropServices;

namespace Neurotec.IO
{
	public class NBuffer
	{
		private readonly byte[] _data;

		/// <summary>Copies size bytes from native memory at once, so the buffer never depends on the source staying alive.</summary>
		public NBuffer(IntPtr ptr, uint size, bool owned)
		{
			_data = new byte[size];
			Marshal.Copy(ptr, _data, 0, (int)size);
		}

		internal NBuffer(byte[] data) { _data = data; }

		public byte[] ToArray() { return (byte[])_data.Clone(); }
	}
}
