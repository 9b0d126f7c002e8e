/*
 * Extension helpers that turn a Point into an "X_Y" key, convert Stopwatch ticks to milliseconds,
 * test a list for elements, and copy, crop, clear or fill Bitmap pixels as raw bytes. Each Bitmap
 * method locks the pixel data, works on a span or pointer over the locked memory, then unlocks in
 * that order. SetImage fills memory through the native memset import.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;


namespace DaltaDor.Extensions
{
    public static class NetExtensions
    {
        /// <summary>
        /// Native memset: writes the low byte of c into count bytes starting at dest and returns
        /// dest. Only SetImage calls it.
        /// </summary>
        [DllImport("msvcrt.dll", EntryPoint = "memset", CallingConvention = CallingConvention.Cdecl, SetLastError = false)]
        unsafe public static extern nint MemSet(nint dest, int c, int count);

        public static string MapLocationName(this Point p_Point)
        {
            // Example: a Point of (3, 7) gives "3_7".
            return $"{p_Point.X}_{p_Point.Y}";
        }

        public static double CalculateMSec(this Stopwatch p_Elapsedsw)
        {
            // ElapsedTicks counts Stopwatch ticks, not TimeSpan ticks, so it is divided by
            // Frequency to get seconds. Example: 5,000 ticks at 10,000,000 Hz gives 0.5 ms.
            return ((double)(p_Elapsedsw.ElapsedTicks) / (double)Stopwatch.Frequency) * 1000.0;
        }

        public static bool HasElement<T>(this List<T> p_List)
        {
            // Both a null list and an empty list give false.
            return p_List != null && p_List.Count > 0;
        }

        public static Bitmap CopyImage(this Bitmap p_ImageSource)
        {
            Bitmap retBitmap = new Bitmap(p_ImageSource.Width, p_ImageSource.Height, p_ImageSource.PixelFormat);
            // retBitmap already has a nonzero size and format, so the ref overload keeps it and
            // only copies into it.
            p_ImageSource.CopyImage(ref retBitmap);

            return retBitmap;
        }

        unsafe public static void CopyImage(this Bitmap p_ImageSource, ref Bitmap p_ImageDest)
        {
            // A null, zero-sized or zero-format destination is replaced by a new bitmap that
            // matches the source, and the caller gets it back through ref.
            if (p_ImageDest == null || p_ImageDest.Width == 0 || p_ImageDest.Height == 0 || p_ImageDest.PixelFormat == 0)
            {
                p_ImageDest = new Bitmap(p_ImageSource.Width, p_ImageSource.Height, p_ImageSource.PixelFormat);
            }

            BitmapData _SourceData = p_ImageSource.LockBits(new Rectangle(0, 0, p_ImageSource.Width, p_ImageSource.Height), ImageLockMode.ReadOnly, p_ImageSource.PixelFormat);
            BitmapData _DestData = p_ImageDest.LockBits(new Rectangle(0, 0, p_ImageDest.Width, p_ImageDest.Height), ImageLockMode.ReadWrite, p_ImageDest.PixelFormat);
            // The byte count comes from the source alone and is used for both spans. The copy is
            // therefore a straight byte copy that needs the destination to have the same height
            // and stride.
            int tLength = _SourceData.Height * _SourceData.Stride;
            Span<byte> _SourceBytes = new Span<byte>(_SourceData.Scan0.ToPointer(), tLength);
            Span<byte> _DestBytes = new Span<byte>(_DestData.Scan0.ToPointer(), tLength);
            _SourceBytes.CopyTo(_DestBytes);

            p_ImageSource.UnlockBits(_SourceData);
            p_ImageDest.UnlockBits(_DestData);
        }

        /// <summary>
        /// The region is first clipped to the image; a region fully outside gives null.
        /// </summary>
        unsafe public static Bitmap CropImage(this Bitmap p_ImageSource, Rectangle p_ROI)
        {
            p_ROI = Rectangle.Intersect(new Rectangle(0, 0, p_ImageSource.Width, p_ImageSource.Height), p_ROI);
            if (p_ROI.Width == 0 || p_ROI.Height == 0)
            {
                return null;
            }
            // The output is always 24bpp, and the source is locked in that format too, so rows
            // line up whatever the source format.
            Bitmap _OutputImage = new Bitmap(p_ROI.Width, p_ROI.Height, PixelFormat.Format24bppRgb);
            // Format24bppRgb is 24 bits, which gives 3 bytes per pixel.
            int _BytesPerPixel = Image.GetPixelFormatSize(_OutputImage.PixelFormat) / 8;

            BitmapData _SourceData = p_ImageSource.LockBits(new Rectangle(0, 0, p_ImageSource.Width, p_ImageSource.Height), ImageLockMode.ReadOnly, _OutputImage.PixelFormat);
            BitmapData _DestData = _OutputImage.LockBits(new Rectangle(0, 0, _OutputImage.Width, _OutputImage.Height), ImageLockMode.ReadWrite, _OutputImage.PixelFormat);
            // Points at the first byte of the clipped region. Example: a region at X=10, Y=5 with
            // a stride of 1920 starts at Scan0 + 5*1920 + 10*3.
            nint _s = _SourceData.Scan0 + p_ROI.Y * _SourceData.Stride + p_ROI.X * _BytesPerPixel;
            nint _d = _DestData.Scan0;
            for (int y = 0; y < p_ROI.Height; y++)
            {
                // Only Width*3 bytes are copied per row, not a whole stride, because the two
                // strides differ. Each pointer then moves by its own bitmap's stride.
                ReadOnlySpan<byte> _SourceBytes = new ReadOnlySpan<byte>(_s.ToPointer(), p_ROI.Width * _BytesPerPixel);
                Span<byte> _DestBytes = new Span<byte>(_d.ToPointer(), p_ROI.Width * _BytesPerPixel);
                _SourceBytes.CopyTo(_DestBytes);

                _s += _SourceData.Stride;
                _d += _DestData.Stride;
            }

            p_ImageSource.UnlockBits(_SourceData);
            _OutputImage.UnlockBits(_DestData);

            return _OutputImage;
        }

        unsafe public static void ClearImage(this Bitmap p_Image)
        {
            // The lock asks for 32bpp premultiplied ARGB whatever the image's own format. All-zero
            // bytes in that format mean transparent black.
            BitmapData _DestData = p_Image.LockBits(new Rectangle(0, 0, p_Image.Width, p_Image.Height), ImageLockMode.ReadWrite, PixelFormat.Format32bppPArgb);
            int tLength = _DestData.Height * _DestData.Stride;
            Span<byte> _DestBytes = new Span<byte>(_DestData.Scan0.ToPointer(), tLength);
            _DestBytes.Fill(0);

            p_Image.UnlockBits(_DestData);
        }

        unsafe public static void SetImage(this Bitmap p_Image, int p_Value)
        {
            BitmapData _DestData = p_Image.LockBits(new Rectangle(0, 0, p_Image.Width, p_Image.Height), ImageLockMode.ReadWrite, PixelFormat.Format32bppPArgb);
            int tLength = _DestData.Height * _DestData.Stride;
            // memset writes the low byte of p_Value into every byte. For example, 0xFF sets all
            // four channels to 255, and 0x12345678 uses only 0x78.
            MemSet(_DestData.Scan0, p_Value, tLength);

            p_Image.UnlockBits(_DestData);
        }
    }


}
