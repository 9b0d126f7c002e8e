/*
 * Checks DetectorYoloAI end to end against the tiny four-class ONNX model that TinyYoloModel puts
 * beside the assemblies. Each test paints the same 64x64 scene into one input: a raw BGR buffer, a
 * Bitmap, a larger Bitmap with a region of interest, or an RGB frame passed through the detector's
 * converter. It then runs the analyzer and compares the descriptors, mostly through one summary
 * string, so every input path must reach the same results. Other tests cover the black and
 * missing-image cases, swapping the model at run time, and the optional debug images written under
 * the log path.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using DaltaDor.LogWriter;
using DaltaDor.Meta.Descriptor;
using DaltaDor.Meta.Descriptor.ObjectProperty;
using DaltaDor.Utils;
using FFmpeg.AutoGen;
using Xunit;
using ZenviLorAIAnalytics.Yolo;

namespace Program.Tests.ZenviLorAIAnalytics
{
    public class DetectorYoloAITests
    {
        /// <summary>
        /// Width and height of every test image, equal to the input size of the model that
        /// EnsureInAIModels writes. With 16-pixel cells this gives a 4x4 grid whose cells run from
        /// 0 to 3 on each axis.
        /// </summary>
        private const int Size = 64;

        /// <summary>
        /// 16-pixel cells of the 64x64 picture on black: a person (red) near the centre and one in
        /// a corner, a handbag (blue), a car (green) and a dog (white).
        /// </summary>
        private static readonly Dictionary<(int, int), Color> Picture = new Dictionary<(int, int), Color>
        {
            { (1, 1), Color.Red }, { (0, 3), Color.Red }, { (3, 0), Color.Blue }, { (3, 2), Color.Lime }, { (2, 3), Color.White }
        };

        /// <summary>
        /// Lists results in the order the analyzer returns them: the dog as an unknown type with an
        /// empty box, the centre person (cell (1, 1), pixels 16..32) carrying BAG as an accessory,
        /// and the car in cell (3, 2), pixels 48..64 by 32..48. The corner person at (0, 3) and the
        /// handbag get no entry of their own.
        /// </summary>
        private static readonly string Expected = string.Join(" | ",
            "Unknown type detected : dog {X=0,Y=0,Width=0,Height=0}",
            $"HUMAN(100%) {Environment.NewLine}BAG(100%) {{X=16,Y=16,Width=16,Height=16}}",
            $"VEHICLE(100%) {Environment.NewLine}VehicleCategory - CAR {{X=48,Y=32,Width=16,Height=16}}");

        /// <summary>
        /// xUnit builds a new instance for each test, so the logger is started and the model file
        /// is in place before any test constructs a detector.
        /// </summary>
        public DetectorYoloAITests()
        {
            Logger.StartLogger(true);
            TinyYoloModel.EnsureInAIModels();
        }

        /// <summary>
        /// Integer division by 16 picks the cell, so pixel (20, 31) lies in cell (1, 1) and is red.
        /// Any cell missing from the map is black.
        /// </summary>
        private static Color At(Dictionary<(int, int), Color> p_Cells, int x, int y)
        {
            return p_Cells.TryGetValue((x / 16, y / 16), out var color) ? color : Color.Black;
        }

        /// <summary>Tightly packed pixels, in B, G, R order or, with p_Rgb, in R, G, B order.</summary>
        private static byte[] Pixels(Dictionary<(int, int), Color> p_Cells, bool p_Rgb = false)
        {
            // Uses three bytes per pixel with no row padding: 64 * 64 * 3 = 12288 bytes.
            var bytes = new byte[Size * Size * 3];
            // i walks the pixels row by row: x = i % 64 and y = i / 64. So i = 1040 is pixel (16,
            // 16), the first red one, and its bytes start at 3120.
            for (int i = 0; i < Size * Size; i++)
            {
                var color = At(p_Cells, i % Size, i / Size);
                // Only the first and third bytes swap with p_Rgb; green stays in the middle either
                // way.
                bytes[3 * i] = p_Rgb ? color.R : color.B;
                bytes[3 * i + 1] = color.G;
                bytes[3 * i + 2] = p_Rgb ? color.B : color.R;
            }
            return bytes;
        }

        /// <summary>
        /// Pins the buffer with fixed so the address handed to RunAnalyzer stays valid while it
        /// reads. No stride is passed, so the buffer must hold Size rows of Size * 3 bytes.
        /// </summary>
        private static unsafe List<DescriptorBase> Run(DetectorYoloAI p_Detector, byte[] p_Bgr, ulong p_TargetID = 0, DebugFunctions p_Debug = null)
        {
            fixed (byte* bgr = p_Bgr)
            {
                return p_Detector.RunAnalyzer((nint)bgr, Size, Size, p_TargetID, p_Debug);
            }
        }

        private static string Summary(List<DescriptorBase> p_Results)
        {
            // Turns each result into its GetInfo text plus Rectangle's
            // "{X=..,Y=..,Width=..,Height=..}" form, joined with " | " like Expected. One
            // comparison then covers types, likelihoods, properties and boxes, in order.
            return string.Join(" | ", p_Results.Select(r => $"{r.GetInfo()} {r.ObjectBound}"));
        }

        [Fact]
        public void FindsTheCentralPersonWithItsAccessoryTheVehicleAndUnknownClasses()
        {
            using var detector = new DetectorYoloAI();

            var results = Run(detector, Pixels(Picture));

            Assert.Equal(3, results.Count);
            Assert.Equal("dog", Assert.IsType<DescriptorUnknown>(results[0]).UnknownType);
            Assert.Equal(ObjectType.HUMAN, results[1].ObjectType);
            Assert.Equal(Rectangle.FromLTRB(16, 16, 32, 32), results[1].ObjectBound);
            Assert.Equal(100, results[1].Likehood);
            // The human's accessories must be exactly BAG.
            var accessories = BaseProperty.GetProperty<AccessoryPropertyList>(PropertyNames.Accesories, results[1].Properties);
            Assert.Equal(new List<AccessoryType> { AccessoryType.BAG }, accessories.EnumValue);
            Assert.Equal(ObjectType.VEHICLE, results[2].ObjectType);
            Assert.Equal(Rectangle.FromLTRB(48, 32, 64, 48), results[2].ObjectBound);
            Assert.Equal(VehicleCategory.CAR, BaseProperty.GetProperty<VehicleCategoryProperty>(PropertyNames.VehicleCategory, results[2].Properties).EnumValue);
            Assert.Equal(Expected, Summary(results));
        }

        [Fact]
        public void ReportsUndetectedAndNoImage()
        {
            using var detector = new DetectorYoloAI();

            // An all-zero buffer is a black picture, so every cell scores only its class bias (0
            // or −2). The analyzer answers with one UNDETECTED descriptor rather than an empty
            // list.
            var undetected = Run(detector, new byte[Size * Size * 3]);
            // A null pointer gives a NoImage descriptor, not an exception.
            var noImage = detector.RunAnalyzer(nint.Zero, Size, Size);

            Assert.Equal("UNDETECTED", Assert.IsType<DescriptorUnknown>(Assert.Single(undetected)).UnknownType);
            Assert.Equal("NoImage", Assert.IsType<DescriptorUnknown>(Assert.Single(noImage)).UnknownType);

            // A model that could not be loaded leaves the analyzer without one: an image then
            // gives a result, not an exception.
            Assert.ThrowsAny<Exception>(() => detector.LoadModel(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".onnx")));
            Assert.Equal("UNDETECTED", Assert.IsType<DescriptorUnknown>(Assert.Single(Run(detector, Pixels(Picture)))).UnknownType);
            // The Bitmap overload, given a blank bitmap after the failed load, reports NoImage
            // where the pointer overload above reports UNDETECTED.
            using var bitmap = new Bitmap(Size, Size, PixelFormat.Format24bppRgb);
            Assert.Equal("NoImage", Assert.IsType<DescriptorUnknown>(Assert.Single(detector.RunAnalyzer(bitmap))).UnknownType);
        }

        [Fact]
        public void BitmapAndRoiOverloadsReachTheSameResult()
        {
            using var detector = new DetectorYoloAI();
            using var bitmap = new Bitmap(Size, Size, PixelFormat.Format24bppRgb);
            // The framed bitmap is 96x80 with the picture at offset (16, 8), so framed pixel (32,
            // 24) holds picture pixel (16, 16).
            using var framed = new Bitmap(Size + 32, Size + 16, PixelFormat.Format24bppRgb);
            for (int y = 0; y < Size; y++)
            {
                for (int x = 0; x < Size; x++)
                {
                    bitmap.SetPixel(x, y, At(Picture, x, y));
                    framed.SetPixel(x + 16, y + 8, At(Picture, x, y));
                }
            }
            // roi covers exactly the painted area. Expected still holds with boxes such as X=16,
            // so results come back in ROI coordinates.
            var roi = new Rectangle(16, 8, Size, Size);

            Assert.Equal(Expected, Summary(detector.RunAnalyzer(bitmap)));
            Assert.Equal(Expected, Summary(detector.RunAnalyzer(framed, roi)));
            // Locks the whole framed bitmap, not the ROI, so Scan0 is its top-left corner. The
            // overload must therefore reach the ROI from roi and data.Stride (96 * 3 = 288 bytes,
            // already a multiple of four).
            var data = framed.LockBits(new Rectangle(0, 0, framed.Width, framed.Height), ImageLockMode.ReadOnly, framed.PixelFormat);
            try
            {
                Assert.Equal(Expected, Summary(detector.RunAnalyzer(framed.Size, data.Scan0, roi, data.Stride)));
            }
            finally
            {
                // Unlocking in finally releases the bitmap even when the assertion throws.
                framed.UnlockBits(data);
            }
        }

        [Fact]
        public unsafe void ConverterHandsTheAnalyzerBgr()
        {
            using var detector = new DetectorYoloAI();
            // The same picture with red first in each pixel, as an AV_PIX_FMT_RGB24 frame.
            var rgb = Pixels(Picture, true);
            void* converted;
            fixed (byte* frame = rgb)
            {
                // Passes one packed plane with a stride of Size * 3 = 192 bytes. Both arrays are
                // pinned so their addresses can go to ConvertPixelformat.
                var planes = new[] { (IntPtr)frame };
                var strides = new[] { Size * 3 };
                fixed (IntPtr* planesPtr = planes)
                fixed (int* stridesPtr = strides)
                {
                    converted = detector.GetConverter().ConvertPixelformat(planesPtr, stridesPtr, AVPixelFormat.AV_PIX_FMT_RGB24, new Rectangle(0, 0, Size, Size));
                }
            }

            // Reaching Expected from the converted buffer, as the first test does from a BGR
            // buffer, shows the converter hands the analyzer BGR.
            Assert.Equal(Expected, Summary(detector.RunAnalyzer((nint)converted, Size, Size)));
        }

        [Fact]
        public void LoadModelReplacesTheModel()
        {
            // Green fills the lower-right quarter: cells (2..3, 2..3), pixels 32..64 on both axes.
            var greenQuadrant = new Dictionary<(int, int), Color> { { (2, 2), Color.Lime }, { (3, 2), Color.Lime }, { (2, 3), Color.Lime }, { (3, 3), Color.Lime } };
            var other = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".onnx");
            // The second model has a 32x32 input and 16-pixel cells, giving a 2x2 grid. It has two
            // classes: umbrella for blue and truck for green.
            TinyYoloModel.Write(other, 32, 16, new[] { ("umbrella", -1f, -1f, 1f, 0f), ("truck", -1f, 1f, -1f, 0f) });
            using var detector = new DetectorYoloAI();

            // With the default model only one green cell is reported: the car in cell (2, 2).
            var before = Assert.Single(Run(detector, Pixels(greenQuadrant)));
            detector.LoadModel(other);
            var after = Assert.Single(Run(detector, Pixels(greenQuadrant)));

            Assert.Equal(VehicleCategory.CAR, BaseProperty.GetProperty<VehicleCategoryProperty>(PropertyNames.VehicleCategory, before.Properties).EnumValue);
            Assert.Equal(Rectangle.FromLTRB(32, 32, 48, 48), before.ObjectBound);
            Assert.Equal(VehicleCategory.TRUCK, BaseProperty.GetProperty<VehicleCategoryProperty>(PropertyNames.VehicleCategory, after.Properties).EnumValue);
            // One 16-pixel cell of the 32-pixel model spans 32 pixels of the 64-pixel picture,
            // hence the box 32..64.
            Assert.Equal(Rectangle.FromLTRB(32, 32, 64, 64), after.ObjectBound);
            File.Delete(other);
        }

        [Fact]
        public void SavesDebugImagesAsBmpWhenAsked()
        {
            using var detector = new DetectorYoloAI();
            // A random positive ID keeps the file patterns below from matching images from earlier
            // runs or other tests.
            var targetID = (ulong)Random.Shared.NextInt64(1, long.MaxValue);

            Run(detector, Pixels(Picture), targetID);
            Run(detector, Pixels(Picture), targetID, new DebugFunctions { SaveMetaLiveAIImages = false });
            // Neither a missing DebugFunctions nor SaveMetaLiveAIImages = false writes any file
            // named after the target.
            Assert.Empty(Directory.GetFiles(Logger.LogPath, $"{targetID}__*", SearchOption.AllDirectories));
            Run(detector, Pixels(Picture), targetID, new DebugFunctions { SaveMetaLiveAIImages = true });

            // Sorts images into folders named after the type or vehicle category (HUMAN, CAR,
            // UNKNOWN). Each name starts with the target ID, then C100 for these 100% results or
            // the unknown type's name.
            var human = Assert.Single(Directory.GetFiles(Path.Combine(Logger.LogPath, "HUMAN"), $"{targetID}__C100__*.bmp"));
            Assert.Single(Directory.GetFiles(Path.Combine(Logger.LogPath, "CAR"), $"{targetID}__C100__*.bmp"));
            Assert.Single(Directory.GetFiles(Path.Combine(Logger.LogPath, "UNKNOWN"), $"{targetID}__dog__*.bmp"));
            // BMP files begin with the ASCII bytes "BM", so this checks the format and not just
            // the extension.
            Assert.Equal("BM", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(human), 0, 2));
        }
    }
}
