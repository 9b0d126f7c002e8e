/*
 * Runs a YOLOv8 ONNX model over a frame and reduces the detections to a short list of descriptors.
 * That list holds at most one human and one vehicle, each being the box whose centre lies nearest
 * the image centre, plus one unknown descriptor for each box of an unmapped class. Every public
 * RunAnalyzer overload turns its input into an ImageSharp image, either through YoloUtil's pinned
 * ring buffer or straight from packed BGR memory, and hands it to the private overload, which
 * calls the predictor and then GetDescriptors. The predictor and the YoloUtil are created together
 * in LoadModel and released together, so both are null until a model is loaded and again after
 * Dispose. The raw-pointer overload can also save an annotated bitmap for each result.
 */
using Compunet.YoloV8;
using Compunet.YoloV8.Data;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using ZenviLorAIAnalytics.Yolo;
using DaltaDor;
using DaltaDor.LogWriter;
using DaltaDor.Meta.Descriptor;
using DaltaDor.Meta.Descriptor.AI;
using DaltaDor.Meta.Descriptor.ObjectProperty;
using DaltaDor.Utils;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using static DaltaDor.Utils.DebugFunctions;
using Color = SixLabors.ImageSharp.Color;
using Image = SixLabors.ImageSharp.Image;
using Point = System.Drawing.Point;
using Rectangle = System.Drawing.Rectangle;
using Size = System.Drawing.Size;

namespace ZenviLorAIAnalytics.Yolo
{
    public class DetectorYoloAI : AIAnalytics.AIAnalyzer
    {
        /// <summary>
        /// Set once Dispose(bool) has run, so later Dispose calls do nothing.
        /// </summary>
        private bool m_DisposedValue;

        /// <summary>
        /// Null until LoadModel runs; every use goes through ?., so without a model the detection
        /// result is null rather than an exception.
        /// </summary>
        private YoloV8Predictor m_YoloObjectDetector;
        /// <summary>
        /// Owns the pinned conversion buffer; GetConverter hands out this same instance, so outside
        /// callers share the ring buffer with the Bitmap overloads.
        /// </summary>
        private YoloUtil m_YoloUtil = null;

        #region "Constructor & Destructor"
            public DetectorYoloAI()
            {
                // Models are looked up in an AIModels folder beside the executing assembly, and
                // only the first .onnx path that GetFiles returns is loaded.
                var path = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "AIModels");
                var filelist = Directory.GetFiles(path, "*.onnx");
                if (filelist != null && filelist.Length > 0)
                {
                    LoadModel(filelist[0]);
                }
                else
                {
                    // With no model, m_YoloObjectDetector and m_YoloUtil stay null, so a
                    // RunAnalyzer call made before LoadModel detects nothing.
                    Logger.WriteLog(LogLevel.WARN, $"Onnx model is not exist : {path}");
                }
            }

            protected virtual void Dispose(bool disposing)
            {
                if (!m_DisposedValue)
                {
                    if (disposing)
                    {
                        // The predictor and pinned buffer are released only on this managed path;
                        // the class declares no finalizer, so nothing is released when disposing
                        // is false.
                        DisposeAiObjects();
                    }

                    m_DisposedValue = true;
                }
            }

            private void DisposeAiObjects()
            {
                // Both fields are nulled after release, so calling this on a fresh or already
                // emptied instance does no double disposal.
                m_YoloObjectDetector?.Dispose(); m_YoloObjectDetector = null;
                m_YoloUtil?.DisposeUtil(); m_YoloUtil = null;
            }

            public void Dispose()
            {
                // 이 코드를 변경하지 마세요. 'Dispose(bool disposing)' 메서드에 정리 코드를 입력합니다.
                Dispose(disposing: true);
                GC.SuppressFinalize(this);
            }
        #endregion

        #region"Init AI"
            public void LoadModel(string p_Path)
            {
                // Releasing first lets a second LoadModel call swap models without keeping the
                // previous session or pinned buffer alive.
                DisposeAiObjects();
                m_YoloObjectDetector = YoloV8Predictor.Create(p_Path);
                Logger.WriteLog(LogLevel.INFO, $"Onnx model is loaded : {p_Path}");
                m_YoloUtil = new YoloUtil();
                // Reserves a ring buffer for 64 million pixels, shared by every conversion until
                // the next LoadModel or Dispose.
                m_YoloUtil.InitUtil(64);
            }

            public IPixelFormatConverter GetConverter()
            {
                // Returns null until a model has been loaded.
                return m_YoloUtil;
            }
        #endregion

        #region "Run AI"
            public List<DescriptorBase> RunAnalyzer(Bitmap p_Image)
            {
                return RunAnalyzer(p_Image, new Rectangle(0, 0, p_Image.Width, p_Image.Height));
            }

            public List<DescriptorBase> RunAnalyzer(Bitmap p_Image, Rectangle p_Roi)
            {
                // The ROI is cropped while copying into the ring buffer; with no model loaded,
                // m_YoloUtil is null, so the image is null and the result is a single NoImage
                // descriptor.
                var l_imageSharpImg = m_YoloUtil?.ConvertBitmapToImageSharpImage(p_Image, p_Roi);
                return RunAnalyzer(l_imageSharpImg);
            }

            public List<DescriptorBase> RunAnalyzer(Size p_ImageSize, nint p_ImagePtr, Rectangle p_Roi, int p_Stride)
            {
                // p_ImagePtr is read from the ROI's top-left pixel with p_Stride bytes per row, so
                // the source rows may carry padding.
                var l_imageSharpImg = m_YoloUtil?.ConvertBitmapToImageSharpImage(p_ImageSize, p_ImagePtr, p_Roi, p_Stride);
                return RunAnalyzer(l_imageSharpImg);
            }

            public unsafe List<DescriptorBase> RunAnalyzer(nint p_RGBImage, int p_ImgWidth, int p_ImgHeight, ulong p_TargetID = 0, DebugFunctions p_Debug = null)
            {
                var l_imageSharpImg = (Image?)null;
                // A zero pointer, width or height skips loading, so the inner overload returns a
                // single NoImage descriptor.
                if (p_RGBImage != nint.Zero && p_ImgWidth != 0 && p_ImgHeight != 0)
                {
                    // Byte count of the whole packed frame; the pointer must hold at least width *
                    // height * RGB_BYTE_SIZE bytes.
                    int l_length = p_ImgWidth * p_ImgHeight * GlobalType.RGB_BYTE_SIZE;
                    l_imageSharpImg = Image.LoadPixelData<Bgr24>(new ReadOnlySpan<byte>(p_RGBImage.ToPointer(), l_length), p_ImgWidth, p_ImgHeight);
                }
                else
                {
                    Logger.WriteLog(LogLevel.INFO, $"RunAnalyzer warning : (void*)p_RGBImage = {p_RGBImage} width {p_ImgWidth} - height {p_ImgHeight}");
                }

                var results = RunAnalyzer(l_imageSharpImg);

                // Snapshots are written only when a debug object asks for them, one file per
                // result, each showing that result's bound.
                if (results != null && p_Debug != null && p_Debug.SaveMetaLiveAIImages)
                {
                    foreach (var result in results)
                    {
                        // Files are sorted into folders under the log path by object type; a type
                        // outside the three cases keeps the log path itself and an empty name
                        // part.
                        var saveDir = Logger.LogPath;
                        var saveFileName = "";
                        switch (result.ObjectType)
                        {
                            case ObjectType.HUMAN:
                                saveDir = Path.Combine(saveDir, "HUMAN");
                                saveFileName = $"C{result.Likehood}";
                                break;
                            case ObjectType.VEHICLE:
                                // Vehicle results are filed under their category name, read back
                                // from the VehicleCategory property that AddNearestObject sets.
                                var vehicleType = (VehicleCategory)BaseProperty.GetProperty<VehicleCategoryProperty>(PropertyNames.VehicleCategory, result.Properties).EnumValue;
                                saveDir = Path.Combine(saveDir, $"{vehicleType}");
                                saveFileName = $"C{result.Likehood}";
                                break;
                            case ObjectType.UNKNOWN:
                                saveDir = Path.Combine(saveDir, "UNKNOWN");
                                // Unknown results use the class name they carry, such as NoImage
                                // or UNDETECTED, as the file name part.
                                saveFileName = (result as DescriptorUnknown)?.UnknownType;
                                break;
                        }

                        if (!Directory.Exists(saveDir))
                        {
                            Directory.CreateDirectory(saveDir);
                        }

                        // Checked again because the NoImage result also reaches this loop; its
                        // folder is still created, but no file is written without pixel data.
                        if (p_RGBImage != nint.Zero && p_ImgWidth != 0 && p_ImgHeight != 0)
                        {
                            // The caller's memory is wrapped without copying, then cloned, so the
                            // rectangle is drawn on the copy and the caller's frame stays
                            // unchanged.
                            var image = new Bitmap(l_imageSharpImg.Width, l_imageSharpImg.Height, CalculateStride(PixelFormat.Format24bppRgb, l_imageSharpImg.Width), PixelFormat.Format24bppRgb, p_RGBImage);
                            var clone = new Bitmap(image);
                            using (var gr = Graphics.FromImage(clone))
                            using (var pen = new Pen(Brushes.White, 2))
                            {
                                gr.DrawRectangle(pen, result.ObjectBound);
                            }

                            // The name joins the target ID, the type-specific part and a
                            // millisecond timestamp, e.g. 7__C87__<timestamp>.bmp.
                            clone.Save(Path.Combine(saveDir, $"{p_TargetID}__{saveFileName}__{DateTime.Now.ToString("yyyyMMdd_HHmmss_fff")}.bmp"), ImageFormat.Bmp);
                            image.Dispose();
                            clone.Dispose();
                            image = null;
                            clone = null;
                        }
                    }
                }

                // The ImageSharp image is kept until after the debug loop because its width and
                // height size the snapshot bitmap.
                l_imageSharpImg?.Dispose();
                l_imageSharpImg = null;
                return results;
            }

            /// <summary>
            /// Every public overload ends here.
            /// </summary>
            private List<DescriptorBase> RunAnalyzer(SixLabors.ImageSharp.Image p_Image)
            {
                var resultDescriptors = (List<DescriptorBase>?)null;
                if (p_Image != null)
                {
                    // Detection runs on the whole image given; p_Image.Width and Height are then
                    // the reference for the centre distance. Without a model the result is null,
                    // which GetDescriptors reports as "UNDETECTED".
                    var result = m_YoloObjectDetector?.Detect(p_Image);
                    resultDescriptors = GetDescriptors(result, p_Image.Width, p_Image.Height);
                }
                else
                {
                    // A null image yields one NoImage descriptor, so callers can tell a missing
                    // frame apart from a frame whose boxes were all accessories, which gives an
                    // empty list.
                    resultDescriptors = new List<DescriptorBase> { new DescriptorUnknown("NoImage") };
                }

                return resultDescriptors;
            }

            public int CalculateStride(PixelFormat p_Format, int p_Width)
            {
                // GDI+ PixelFormat values keep bits per pixel in bits 8 to 15; Format24bppRgb
                // gives 24 bits, which is 3 bytes per pixel.
                var bitsPerPixel = ((((int)p_Format) & 0xFF00) >> 8);
                var bytesPerPixel = (bitsPerPixel + 7) / 8;
                // Rows are rounded up to a multiple of four bytes: width 10 at 3 bytes per pixel
                // is 30 bytes, and 4 * ((30 + 3) / 4) = 32.
                return 4 * ((p_Width * bytesPerPixel + 3) / 4);
            }

            private List<DescriptorBase> GetDescriptors(DetectionResult p_AIDetectResult, int p_ImgWidth, int p_ImgHeight)
            {
                var resultList = new List<DescriptorBase>();
                // A null result, null boxes or an empty box array all give a single UNDETECTED
                // descriptor.
                if (p_AIDetectResult != null && p_AIDetectResult.Boxes != null && p_AIDetectResult.Boxes.Length > 0)
                {
                    var personList = new List<BoundingBox>();
                    var vehicleList = new List<BoundingBox>();
                    foreach (var boundingBox in p_AIDetectResult.Boxes)
                    {
                        // People and mapped vehicles become candidates for the nearest-object
                        // pick; accessory classes are dropped here and surface only as properties
                        // of the chosen person.
                        if (boundingBox.Class.Name == "person")
                        {
                            personList.Add(boundingBox);
                        }
                        else if (YoloUtil.GetVehicleType(boundingBox) != VehicleCategory.UNKNOWN)
                        {
                            vehicleList.Add(boundingBox);
                        }
                        else // UNKNOWN ADD
                        {
                            var accType = YoloUtil.GetAccessoryType(boundingBox);
                            if (accType == AccessoryType.UNKNOWN)
                            {
                                // Each box of an unmapped class adds its own unknown descriptor,
                                // so repeated classes appear repeatedly, and these entries come
                                // before the human and vehicle ones.
                                resultList.Add(new DescriptorUnknown(boundingBox.Class.Name));
                            }
                        }
                    }

                    // Only the person pass receives the detection result, because accessories are
                    // attached to the human descriptor alone.
                    AddNearestObject(resultList, personList, p_ImgWidth, p_ImgHeight, p_AIDetectResult);
                    AddNearestObject(resultList, vehicleList, p_ImgWidth, p_ImgHeight);
                }
                else
                {
                    resultList.Add(new DescriptorUnknown("UNDETECTED"));
                }

                return resultList;
            }

            private void AddNearestObject(List<DescriptorBase> p_Descriptors, List<BoundingBox> p_DetectedObjectList, int p_ImgWidth, int p_ImgHeight, DetectionResult p_AIDetectResult = null)
            {
                // An empty candidate list adds nothing, so the output may lack a human or a
                // vehicle entry.
                if (p_DetectedObjectList != null && p_DetectedObjectList.Count > 0)
                {
                    // Center 에 제일 가까운 것을 남기다.
                    var nearestObj = p_DetectedObjectList.MinBy(v => DistanceCenter(Rectangle.FromLTRB(v.Bounds.Left, v.Bounds.Top, v.Bounds.Right, v.Bounds.Bottom), p_ImgWidth, p_ImgHeight));
                    // When two boxes share the same centre distance, MinBy keeps the earlier one.
                    if (nearestObj != null)
                    {
                        if (nearestObj.Class.Name == "person")
                        {
                            var t_Descriptor = AIDescriptorCommon.CreateHumanDescriptor(true);
                            t_Descriptor.ObjectBound = Rectangle.FromLTRB(nearestObj.Bounds.Left, nearestObj.Bounds.Top, nearestObj.Bounds.Right, nearestObj.Bounds.Bottom);
                            // Confidence becomes a whole percent by truncation, e.g. 0.876 becomes
                            // 87.
                            t_Descriptor.Likehood = (int)(nearestObj.Confidence * 100);
                            BaseProperty.SetPropertyValue(PropertyNames.Accesories, GetAccessories(nearestObj, p_AIDetectResult), t_Descriptor.Properties);
                            p_Descriptors.Add(t_Descriptor);
                        }
                        else
                        {
                            // The vehicle list holds only boxes with a mapped category, so this
                            // check passes for every box that comes from it.
                            if (YoloUtil.GetVehicleType(nearestObj) != VehicleCategory.UNKNOWN)
                            {
                                var t_Descriptor = AIDescriptorCommon.CreateVehicleDescriptor(true);
                                t_Descriptor.ObjectBound = Rectangle.FromLTRB(nearestObj.Bounds.Left, nearestObj.Bounds.Top, nearestObj.Bounds.Right, nearestObj.Bounds.Bottom);
                                t_Descriptor.Likehood = (int)(nearestObj.Confidence * 100);
                                // The category is stored as a property, which the debug snapshot
                                // code reads back to choose the folder name.
                                BaseProperty.SetPropertyValue(PropertyNames.VehicleCategory, new VehicleCategoryProperty(null, YoloUtil.GetVehicleType(nearestObj)), t_Descriptor.Properties);
                                p_Descriptors.Add(t_Descriptor);
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Scans every box in the detection result and keeps one entry per accessory type, with
            /// the confidence of the first box of that type.
            /// </summary>
            private List<BaseProperty> GetAccessories(BoundingBox p_Person, DetectionResult p_DetectResult)
            {
                var resultList = new List<BaseProperty>();
                if (p_DetectResult != null && p_DetectResult.Boxes != null && p_DetectResult.Boxes.Length > 0)
                {
                    foreach (var boundingBox in p_DetectResult.Boxes)
                    {
                        var accType = (int)YoloUtil.GetAccessoryType(boundingBox);
                        // Only types whose integer value is above zero are kept, and a type
                        // already in the list is not added again.
                        if (accType > 0 && !resultList.Exists(a => a.Value == accType))
                        {
                            resultList.Add(new AccessoryProperty { Value = accType, Likehood = (int)(boundingBox.Confidence * 100) });
                        }
                    }
                }

                return resultList;
            }

            /// <summary>
            /// Integer Euclidean distance between the box centre and the image centre, truncated: a
            /// 20 x 20 box at (10, 10) has its centre at (20, 20), a 100 x 60 image has its centre
            /// at (50, 30), and sqrt(900 + 100) ≈ 31.6 is returned as 31.
            /// </summary>
            public static int DistanceCenter(Rectangle p_Box, int p_ImgWidth, int p_ImgHeight)
            {
                var boxCenter = new Point(p_Box.Left + (p_Box.Width / 2), p_Box.Top + (p_Box.Height / 2));
                var imageCenter = new Point(p_ImgWidth / 2, p_ImgHeight / 2);
                return (int)Math.Sqrt(Math.Pow(boxCenter.X - imageCenter.X, 2) + Math.Pow(boxCenter.Y - imageCenter.Y, 2));
            }
        #endregion
    }
}
