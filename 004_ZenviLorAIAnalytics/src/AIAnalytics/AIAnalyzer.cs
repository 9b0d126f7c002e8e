using DaltaDor.Meta.Descriptor;
using DaltaDor.Utils;
using System;
using System.Collections.Generic;
using System.Drawing;

namespace AIAnalytics
{
    /// <summary>
    /// Common contract for frame analyzers; implementations return descriptors for what is detected
    /// and must release model resources on Dispose.
    /// </summary>
    public interface AIAnalyzer : IDisposable
    {
        void LoadModel(string p_Path);
        public List<DescriptorBase> RunAnalyzer(Bitmap p_Image);
        public List<DescriptorBase> RunAnalyzer(Bitmap p_Image, Rectangle p_Roi);
        public List<DescriptorBase> RunAnalyzer(Size p_ImageSize, nint p_ImagePtr, Rectangle p_Roi, int p_Stride);
        /// <summary>
        /// p_RGBImage must be tightly packed BGR data of width * height pixels; p_Debug enables
        /// optional snapshot saving.
        /// </summary>
        public List<DescriptorBase> RunAnalyzer(nint p_RGBImage, int p_ImgWidth, int p_ImgHeight, ulong p_TargetID = 0, DebugFunctions p_Debug = null);

        IPixelFormatConverter GetConverter();
    }
}
