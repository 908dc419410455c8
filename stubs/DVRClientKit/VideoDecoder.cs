// Stands in for the client kit's video decoder and video sample (COM classes): JPEG to YV12 with
// System.Drawing, and YV12 (its grey Y plane) back to JPEG.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace DVRClientKitModule
{
    /// <summary>A decoded or encoded picture in unmanaged memory, freed when the sample is collected.</summary>
    public class CCkVideoSample
    {
        public DateTime Time { get; internal set; }
        public int Width { get; private set; }
        public int Height { get; private set; }
        public IntPtr Data { get; private set; }
        public uint Size { get; private set; }

        internal void SetData(byte[] data, int width, int height)
        {
            Marshal.FreeHGlobal(Data);
            Data = Marshal.AllocHGlobal(data.Length);
            Marshal.Copy(data, 0, Data, data.Length);
            Size = (uint)data.Length;
            Width = width;
            Height = height;
        }

        ~CCkVideoSample() { Marshal.FreeHGlobal(Data); }
    }

    public class CCkVideoDecoder
    {
        /// <summary>
        /// Decodes a JPEG sample to YV12: the Y plane (width x height bytes of 8-bit grey) first, then
        /// the V and U planes (each a quarter of it) at 128, i.e. no colour.
        /// </summary>
        public void Decode(CKMEDIATYPE type, ICkSample sample, CCkVideoSample output)
        {
            if (type != CKMEDIATYPE.CKMEDIATYPE_YV12)
                throw new NotSupportedException(type.ToString());
            byte[] jpeg = new byte[sample.Size];
            Marshal.Copy(sample.Data, jpeg, 0, jpeg.Length);
            using (var source = new Bitmap(new MemoryStream(jpeg)))
            using (var bitmap = new Bitmap(source.Width, source.Height, PixelFormat.Format24bppRgb))
            {
                using (var graphics = Graphics.FromImage(bitmap))
                    graphics.DrawImage(source, 0, 0, source.Width, source.Height);
                int w = bitmap.Width, h = bitmap.Height;
                byte[] yv12 = new byte[w * h + 2 * (w / 2) * (h / 2)];
                for (int i = w * h; i < yv12.Length; i++)
                    yv12[i] = 128;
                BitmapData bits = bitmap.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                byte[] rgb = new byte[bits.Stride * h];
                Marshal.Copy(bits.Scan0, rgb, 0, rgb.Length);
                bitmap.UnlockBits(bits);
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                    {
                        int p = y * bits.Stride + 3 * x; // B, G, R
                        yv12[y * w + x] = (byte)((29 * rgb[p] + 150 * rgb[p + 1] + 77 * rgb[p + 2]) >> 8);
                    }
                output.SetData(yv12, w, h);
                output.Time = sample.Time;
            }
        }

        /// <summary>Encodes the grey Y plane of a YV12 sample as a JPEG.</summary>
        public void Encode(CKMEDIATYPE type, CCkVideoSample input, CCkVideoSample output)
        {
            if (type != CKMEDIATYPE.CKMEDIATYPE_JPEG)
                throw new NotSupportedException(type.ToString());
            int w = input.Width, h = input.Height;
            byte[] grey = new byte[w * h];
            Marshal.Copy(input.Data, grey, 0, grey.Length);
            using (var bitmap = new Bitmap(w, h, PixelFormat.Format24bppRgb))
            using (var stream = new MemoryStream())
            {
                BitmapData bits = bitmap.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
                byte[] rgb = new byte[bits.Stride * h];
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                        rgb[y * bits.Stride + 3 * x] = rgb[y * bits.Stride + 3 * x + 1] = rgb[y * bits.Stride + 3 * x + 2] = grey[y * w + x];
                Marshal.Copy(rgb, 0, bits.Scan0, rgb.Length);
                bitmap.UnlockBits(bits);
                bitmap.Save(stream, ImageFormat.Jpeg);
                output.SetData(stream.ToArray(), w, h);
                output.Time = input.Time;
            }
        }
    }
}
