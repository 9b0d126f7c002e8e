/*
 * Maps detector class names onto accessory and vehicle categories and copies frames into one large
 * pinned byte array that serves as a ring buffer of packed BGR24 images. InitUtil must run before
 * any conversion, since both converters read m_DetectImage and its pinned address. Each conversion
 * reserves the next slice at m_OffsetPointer and moves it forward by the frame's size. When a
 * frame would run past the end, the offset returns to zero, so later frames overwrite the memory
 * behind earlier results. DisposeUtil unpins and drops the array, after which InitUtil allocates a
 * new one.
 */
using Compunet.YoloV8.Data;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Bmp;
using SixLabors.ImageSharp.PixelFormats;
using DaltaDor.LogWriter;
using DaltaDor.Meta.Descriptor;
using DaltaDor.Meta.Descriptor.ObjectProperty;
using DaltaDor.Utils;
using FFmpeg.AutoGen;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Rectangle = System.Drawing.Rectangle;
using Size = System.Drawing.Size;
using GlobalType = DaltaDor.GlobalType;

namespace ZenviLorAIAnalytics.Yolo
{
    public class YoloUtil : IPixelFormatConverter
    {
        #region==Static Functions==

        /// <summary>
        /// Handbag, backpack and suitcase all map to BAG; any name not listed maps to UNKNOWN.
        /// </summary>
        public static AccessoryType GetAccessoryType(BoundingBox p_Object)
        {
            switch (p_Object.Class.Name)
            {
                case "handbag":
                case "backpack":
                case "suitcase":
                    return AccessoryType.BAG;
                case "umbrella":
                    return AccessoryType.UMBRELLA;
                case "tie":
                    return AccessoryType.TIE;
                case "baseball bat":
                    return AccessoryType.BASEBALLBAT;
                case "skateboard":
                    return AccessoryType.SKATEBOARD;
                case "bottle":
                    return AccessoryType.BOTTLE;
                case "knife":
                    return AccessoryType.KNIFE;
                case "cell phone":
                    return AccessoryType.CELLPHONE;
                case "book":
                    return AccessoryType.BOOK;
            }

            return AccessoryType.UNKNOWN;
        }

        /// <summary>
        /// Bicycles and motorcycles share the two-wheeled category; any other name is UNKNOWN.
        /// </summary>
        public static VehicleCategory GetVehicleType(BoundingBox p_Object)
        {
            switch (p_Object.Class.Name)
            {
                case "bicycle":
                case "motorcycle":
                    return VehicleCategory.TWOWHEELED;
                case "car":
                    return VehicleCategory.CAR;
                case "truck":
                    return VehicleCategory.TRUCK;
                case "bus":
                    return VehicleCategory.BUS;
                case "train":
                    return VehicleCategory.TRAIN;
                case "boat":
                    return VehicleCategory.BOAT;
                case "airplane":
                    return VehicleCategory.AIRPLANE;
            }

            return VehicleCategory.UNKNOWN;
        }

        public static void SaveImg(SixLabors.ImageSharp.Image img, string filename)
        {
            // Saved as a 24-bit BMP; a null image writes nothing.
            var encoder = new BmpEncoder { BitsPerPixel = BmpBitsPerPixel.Pixel24 };
            if (img != null)
            {
                img.Save(filename, encoder);
            }
        }
        #endregion

        /// <summary>
        /// Backing store of the ring buffer, pinned through m_DetectImageHandle so raw pointers
        /// into it stay fixed while the handle is allocated.
        /// </summary>
        private byte[]? m_DetectImage;
        private GCHandle m_DetectImageHandle;
        /// <summary>
        /// Byte offset of the next free slice in m_DetectImage, shared by both conversion methods.
        /// </summary>
        private int m_OffsetPointer;
        /// <summary>
        /// Guards buffer allocation and, in ConvertBitmapToImageSharpImage, the step that reserves
        /// a slice and copies into it.
        /// </summary>
        private object m_ImageLock = new object();

        public YoloUtil()
        {
            m_OffsetPointer = 0;
        }

        /// <summary>
        /// The size is given in millions of pixels: 64 reserves 64,000,000 pixels of RGB_BYTE_SIZE
        /// bytes each.
        /// </summary>
        public void InitUtil(int p_BufferImageMegaPixelSize)
        {
            lock (m_ImageLock)
            {
                // An existing buffer is kept and only pinned again if its handle was freed, so
                // repeated calls do not reallocate.
                if (m_DetectImage == null || m_DetectImage.Length == 0)
                {
                    DisposeUtil();
                    m_DetectImage = new byte[p_BufferImageMegaPixelSize * 1000 * 1000 * GlobalType.RGB_BYTE_SIZE];
                    m_DetectImageHandle = GCHandle.Alloc(m_DetectImage, GCHandleType.Pinned);
                }
                else
                {
                    if (!m_DetectImageHandle.IsAllocated)
                    {
                        m_DetectImageHandle = GCHandle.Alloc(m_DetectImage, GCHandleType.Pinned);
                    }
                }
            }
        }

        public void DisposeUtil()
        {
            // Freeing is skipped when no handle is allocated, so this can also be called on a
            // fresh instance.
            if (m_DetectImageHandle.IsAllocated)
            {
                m_DetectImageHandle.Free();
            }

            m_DetectImage = null;
            // A collection is requested after the array is dropped; InitUtil must run again before
            // any further conversion.
            GC.Collect();
        }

        public SixLabors.ImageSharp.Image ConvertBitmapToImageSharpImage(Bitmap p_Bitmap, Rectangle p_ROI)
        {
            // Locking just the ROI makes Scan0 point at its top-left pixel, so the inner call uses
            // a ROI at (0, 0) with the same size; the bitmap must have RGB_BYTE_SIZE bytes per
            // pixel, as the copy assumes.
            var bitmapData = p_Bitmap.LockBits(p_ROI, ImageLockMode.ReadOnly, p_Bitmap.PixelFormat);
            var converted = ConvertBitmapToImageSharpImage(p_ROI.Size, bitmapData.Scan0, new Rectangle(0, 0, p_ROI.Width, p_ROI.Height), bitmapData.Stride);
            // Unlocked only after the inner call, since Scan0 is read during the copy.
            p_Bitmap.UnlockBits(bitmapData);
            return converted;
        }

        public unsafe SixLabors.ImageSharp.Image ConvertBitmapToImageSharpImage(Size p_ImageSize, nint p_ImageData, Rectangle p_ROI, int p_Stride)
        {
            // The ROI is clipped to the image: a 100 x 80 image with ROI (90, 70, 20, 20) gives
            // (90, 70, 10, 10).
            p_ROI = Rectangle.Intersect(new Rectangle(0, 0, p_ImageSize.Width, p_ImageSize.Height), p_ROI);
            var pixelFormatSize = GlobalType.RGB_BYTE_SIZE;
            var detectByteLength = p_ROI.Height * p_ROI.Width * pixelFormatSize;
            // Address of the ROI's first source pixel: rows advance by p_Stride, columns by the
            // pixel size.
            var zeroPointer = p_ImageData + p_ROI.Y * p_Stride + p_ROI.X * pixelFormatSize;

            var detectPointer = nint.Zero;
            var detectZeroPointer = nint.Zero;

            lock (m_ImageLock)
            {
                // If the slice would pass the end of the buffer, reservation restarts at offset
                // zero.
                if ((m_OffsetPointer + detectByteLength) > m_DetectImage.Length)
                {
                    m_OffsetPointer = 0;
                    Logger.WriteLog(LogLevel.INFO, "YoloUtils : OffsetPointer = 0 ;");
                }
                detectZeroPointer = m_DetectImageHandle.AddrOfPinnedObject() + m_OffsetPointer;
                detectPointer = detectZeroPointer;
                m_OffsetPointer += (p_ROI.Height * p_ROI.Width) * pixelFormatSize;

                // Copied row by row because the source stride can exceed the ROI row width;
                // destination rows are packed without padding, which is the layout LoadPixelData
                // reads.
                for (int y = 0; y < p_ROI.Height; y++)
                {
                    var rgbSpan = new ReadOnlySpan<byte>(zeroPointer.ToPointer(), p_ROI.Width * pixelFormatSize);
                    var detectSpan = new Span<byte>(detectPointer.ToPointer(), p_ROI.Width * pixelFormatSize);
                    rgbSpan.CopyTo(detectSpan);

                    zeroPointer += p_Stride;
                    detectPointer += p_ROI.Width * pixelFormatSize;
                }
            }

            // The image is built from the packed slice after the lock has been released.
            return SixLabors.ImageSharp.Image.LoadPixelData<Bgr24>(new ReadOnlySpan<byte>(detectZeroPointer.ToPointer(), detectByteLength), p_ROI.Width, p_ROI.Height);
        }

        /// <summary>
        /// Converts into the shared ring buffer as packed BGR24. Returns zero when FFmpeg
        /// conversion fails; otherwise the pointer stays valid only until the ring wraps over it.
        /// </summary>
        public unsafe void* ConvertPixelformat(void* p_InputImage, void* p_InputStride, AVPixelFormat p_InputFormat, Rectangle p_InputROI)
        {
            // Space is reserved for the whole ROI at packed BGR24 width, with the same
            // wrap-to-zero rule as the other converter.
            var requiredByteLength = p_InputROI.Height * p_InputROI.Width * GlobalType.RGB_BYTE_SIZE;
            if ((m_OffsetPointer + requiredByteLength) > m_DetectImage.Length)
            {
                m_OffsetPointer = 0;
                Logger.WriteLog(LogLevel.INFO, "YoloUtils : OffsetPointer = 0 ;");
            }
            
            var detectZeroPointer = m_DetectImageHandle.AddrOfPinnedObject() + m_OffsetPointer;
            // FFmpeg takes arrays of plane pointers and strides, so single-element arrays are
            // pinned for the one BGR plane.
            GCHandle destPtrArrayHandle = GCHandle.Alloc(new byte*[]{(byte*)detectZeroPointer}, GCHandleType.Pinned);
            GCHandle stridesArrayHandle = GCHandle.Alloc(new int[] { GlobalType.RGB_BYTE_SIZE * p_InputROI.Width }, GCHandleType.Pinned);
            // The offset moves forward before the conversion runs, so a failed call still uses up
            // its slice.
            m_OffsetPointer += requiredByteLength;

            if (!FFMpegConverter.ConvertPixelformat(
                p_InputImage,p_InputStride, p_InputFormat, p_InputROI,
                (void*)destPtrArrayHandle.AddrOfPinnedObject(), (void*)stridesArrayHandle.AddrOfPinnedObject(), AVPixelFormat.AV_PIX_FMT_BGR24, new Rectangle(0, 0, p_InputROI.Width, p_InputROI.Height)))
            {
                detectZeroPointer = nint.Zero;
            }
            // The plane and stride arrays need pinning only for the duration of the FFmpeg call.
            destPtrArrayHandle.Free();
            stridesArrayHandle.Free();

            return (void*)detectZeroPointer;
        } 
    }

}
