/*
 * A single operation: convert a pointed-to image in a given FFmpeg AVPixelFormat, with a stride
 * and region, returning a raw pointer.
 */
using FFmpeg.AutoGen;
using System.Drawing;
using static FFmpeg.AutoGen.AVPixelFormat;

namespace DaltaDor.Utils
{
    public interface IPixelFormatConverter
    {
        unsafe void* ConvertPixelformat(void* p_InputImage, void* p_Stride, AVPixelFormat p_InputFormat, Rectangle p_ROI);
    }
}
