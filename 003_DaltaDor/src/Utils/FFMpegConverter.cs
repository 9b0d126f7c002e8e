/*
 * Converts and scales a rectangular region of an image between pixel formats by calling the native
 * swscale library directly. ConvertPixelformat turns each side's plane and stride arrays into
 * per-plane pointers that start at the region's origin, using per-format plane scale factors and
 * bits per pixel from GetFormatdescriptor. It then creates a scaling context for the two region
 * sizes, runs one scale pass and frees the context. CalculateStride separately computes
 * 4-byte-aligned row widths for System.Drawing pixel formats.
 */
using DaltaDor.LogWriter;
using FFmpeg.AutoGen;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace DaltaDor.Utils
{
  public static class FFMpegConverter
  {
    #region SwScale

    private const string swsScaleDll = "swscale-5.dll";
    private const string swsAVUtilDll = "avutil-56.dll";

    [DllImport(swsScaleDll, CallingConvention = CallingConvention.Cdecl)]
    private static extern void sws_freeContext(IntPtr context);

    [DllImport(swsScaleDll, CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr sws_getContext(int srcW, int srcH, int srcFormat,
                                                    int dstW, int dstH, int dstFormat,
                                                    int flags, IntPtr srcFilter,
                                                    IntPtr dstFilter, IntPtr param);

    [DllImport(swsScaleDll, CallingConvention = CallingConvention.Cdecl)]
    unsafe private static extern int sws_scale(IntPtr context, byte*[] srcSlice,
                                                     int[] srcStride, int srcSliceY, int srcSliceH,
                                                     byte*[] dst, int[] dstStride);

    [DllImport(swsAVUtilDll, CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr av_pix_fmt_desc_get(int pix_fmt);

    [DllImport(swsAVUtilDll, CallingConvention = CallingConvention.Cdecl)]
    private static extern int av_get_bits_per_pixel(IntPtr pixdesc);

    #endregion

    #region Structs

    /// <summary>
    /// Field order and types mirror the native component descriptor, so marshalling from unmanaged
    /// memory depends on this layout staying as it is.
    /// </summary>
    public struct AVComponentDescriptor
    {
#pragma warning disable CS0169
#pragma warning disable IDE0044 // Add readonly modifier
      public ushort Plane;
      public ushort StepMinus1;
      public ushort OffsetPlus1;
      public ushort Shift;
      public ushort DepthMinus1;
#pragma warning restore CS0169
#pragma warning restore IDE0044 // Add readonly modifier
    }

    public struct AVPixFmtDescriptor
    {
#pragma warning disable S1104
      public string name;

      public byte NbComponents;
      public byte Log2ChromaW;
      public byte Log2ChromaH;
      public byte Flags;
      /// <summary>
      /// Marshals exactly four component descriptors inline, matching the fixed-size native array.
      /// </summary>
      [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
      public AVComponentDescriptor[] comp;
#pragma warning restore S1104
    }

    #endregion

    /// <summary>
    /// The image arguments point to arrays of plane pointers and the stride arguments to arrays of
    /// ints, one entry per plane. The ROI rectangles select the source and destination regions, and
    /// their sizes set the scaling. A false return means an exception was caught and logged.
    /// </summary>
    public static unsafe bool ConvertPixelformat(void* p_InputImage, void* p_InputStride,
                            AVPixelFormat p_InputFormat, Rectangle p_InputROI,
                            void* p_OutputImage, void* p_OutputStride,
                            AVPixelFormat p_OutputFormat, Rectangle p_OutputROI,
                            SWS_ALGORITHM p_Algorithm = SWS_ALGORITHM.SWS_POINT)
    {
      try
      {
        CreateSWSParams(p_InputImage, (int*)p_InputStride, p_InputFormat, p_InputROI,
            out var _FromPlanes, out var _FromStride);
        CreateSWSParams(p_OutputImage, (int*)p_OutputStride, p_OutputFormat, p_OutputROI,
            out var _ToPlanes, out var _ToStride);

        // The algorithm enum value is passed as the swscale flags, and no filters or extra
        // parameters are used.
        var _Context = sws_getContext(p_InputROI.Width, p_InputROI.Height, (int)p_InputFormat,
                                 p_OutputROI.Width, p_OutputROI.Height, (int)p_OutputFormat,
                                 (int)p_Algorithm, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
        // The whole source region height is handed over as a single slice that starts at row 0 of
        // the offset plane pointers.
        sws_scale(_Context, _FromPlanes, _FromStride, 0, p_InputROI.Height, _ToPlanes, _ToStride);
        sws_freeContext(_Context);
      }
      catch (Exception _Exc)
      {
        // This also catches NotImplementedException for unsupported formats, so those formats
        // produce false instead of throwing.
        Logger.WriteLog(_Exc, "Error in ConvertPixelformat!");
        return false;
      }
      return true;
    }

    private static unsafe void CreateSWSParams(void* p_ImagePlanesPtr, void* p_StridesPtr, AVPixelFormat p_Format, Rectangle p_ROI,
                                   out byte*[] p_Planes, out int[] p_Strides)
    {
      // Starts at 8 because the GRAY8 case leaves it unchanged.
      var _BitPerPixel = 8;
      var _Descriptor = GetFormatdescriptor(p_Format, ref _BitPerPixel);
      p_Planes = new byte*[_Descriptor.Length];
      p_Strides = new int[_Descriptor.Length];
      for (var i = 0; i < _Descriptor.Length; i++)
      {
        p_Strides[i] = ((int*)p_StridesPtr)[i];
        var _Plane = (byte*)((IntPtr*)p_ImagePlanesPtr)[i];
        // The offset is Top times stride times the plane's height factor, plus Left times bytes
        // per pixel times the width factor. For YUV420P with Left 10, Top 4 and a U stride of 320,
        // the U offset is 4*320*0.5 + 10*1*0.5 = 645. For RGB24 with a stride of 1920, the offset
        // is 4*1920 + 10*3 = 7710.
        p_Planes[i] = _Plane + (int)((float)p_ROI.Top * (float)p_Strides[i] * _Descriptor[i].Height)
                                   + (int)((float)p_ROI.Left * (_BitPerPixel / 8) * _Descriptor[i].Width);

      }
    }

    private static SizeF[] GetFormatdescriptor(AVPixelFormat p_InputFormat, ref int bitperpixel)
    {
      SizeF[] _Returnvalue;
      switch (p_InputFormat)
      {
        case AVPixelFormat.AV_PIX_FMT_YUV420P:
          // One size per plane: full-size Y, plus U and V halved in both directions. The array
          // length also fixes how many planes are read.
          _Returnvalue = new[] { new SizeF(1, 1), new SizeF(0.5f, 0.5f), new SizeF(0.5f, 0.5f) };
          bitperpixel = 8;
          break;
        case AVPixelFormat.AV_PIX_FMT_RGB24:
        case AVPixelFormat.AV_PIX_FMT_BGR24:
          _Returnvalue = new[] { new SizeF(1, 1) };
          bitperpixel = 24;
          break;
        case AVPixelFormat.AV_PIX_FMT_ARGB:
        case AVPixelFormat.AV_PIX_FMT_RGBA:
          _Returnvalue = new[] { new SizeF(1, 1) };
          bitperpixel = 32;
          break;
        case AVPixelFormat.AV_PIX_FMT_GRAY8:
          _Returnvalue = new[] { new SizeF(1, 1) };
          break;
        default:
          // Any format not listed throws here.
          throw new NotImplementedException($"Pixel format is not implemented : {p_InputFormat}");
      }
      return _Returnvalue;
    }

    public static void GetPixelFormatDescriptor(AVPixelFormat p_Format)
    {
      var _PtrToDesc = av_pix_fmt_desc_get((int)p_Format);
      Marshal.PtrToStructure<AVPixFmtDescriptor>(_PtrToDesc);
    }

    /// <summary>
    /// Calculate image stride for image format, 4 byte boundary aligned
    /// </summary>
    public static int CalculateStride(PixelFormat p_Format, int p_Width)
    {
      // Takes bits 8 to 15 of the enum value as bits per pixel and rounds up to whole bytes. For
      // Format24bppRgb that gives 24 bits, which is 3 bytes; a width of 10 gives 30 bytes, rounded
      // up to 32.
      var _BytesPerPixel = ((((int)p_Format & 0xff00) >> 8) + 7) / 8;
      return 4 * (((p_Width * _BytesPerPixel) + 3) / 4);
    }
  }
}
