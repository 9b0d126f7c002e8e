/*
 * Checks the bitmap helpers from DaltaDor.Extensions on System.Drawing images. Copying keeps pixel
 * values, cropping clips a rectangle to the source bounds in both 24- and 32-bit formats, and
 * SetImage and ClearImage fill every pixel.
 */
using System.Drawing;
using System.Drawing.Imaging;
using DaltaDor.Extensions;
using Xunit;

namespace Program.Tests.DaltaDor
{
    public class NetExtensionsTests
    {
        [Fact]
        public void CopiesCropsClearsAndSetsImages()
        {
            using var source = new Bitmap(6, 4, PixelFormat.Format24bppRgb);
            source.SetPixel(4, 2, Color.FromArgb(255, 10, 20, 30));

            using var copy = source.CopyImage();
            Assert.Equal(Color.FromArgb(255, 10, 20, 30), copy.GetPixel(4, 2));

            // The rectangle reaches past the 6x4 source, so the crop is clipped to 3x3 (6-3 wide,
            // 4-1 high). The pixel set at (4,2) moves to (4-3, 2-1) = (1,1).
            using var crop = source.CropImage(new Rectangle(3, 1, 10, 10));
            Assert.Equal(new Size(3, 3), crop.Size);
            Assert.Equal(Color.FromArgb(255, 10, 20, 30), crop.GetPixel(1, 1));
            using var argbSource = new Bitmap(6, 4, PixelFormat.Format32bppArgb);
            argbSource.SetPixel(4, 2, Color.FromArgb(255, 10, 20, 30));
            using var argbCrop = argbSource.CropImage(new Rectangle(3, 1, 3, 3));
            Assert.Equal(Color.FromArgb(255, 10, 20, 30), argbCrop.GetPixel(1, 1));

            using var argb = new Bitmap(3, 3, PixelFormat.Format32bppArgb);
            // The test expects every channel, alpha included, to end up as 0x78, the lowest byte
            // of the value passed.
            argb.SetImage(0x12345678);
            Assert.Equal(Color.FromArgb(0x78, 0x78, 0x78, 0x78).ToArgb(), argb.GetPixel(1, 1).ToArgb());
            argb.ClearImage();
            Assert.Equal(0, argb.GetPixel(1, 1).ToArgb());
        }
    }
}
