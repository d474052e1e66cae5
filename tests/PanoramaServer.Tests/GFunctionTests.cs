/*
 * Tests for the GFunction helpers: little-endian integer reading, local IP lookup, barcode format
 * naming, point-in-quadrilateral checks, region outlines drawn on a bitmap, centre points, scaled
 * copies and JPEG encoding. Each test builds small inputs by hand and checks a result that can be
 * worked out from them.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net;
using Dynamsoft.Panorama;
using Xunit;

namespace PanoramaServer.Tests
{
    public class GFunctionTests
    {
        [Fact]
        public void BytesToIntReadsLittleEndianFromTheOffset()
        {
            // From offset 1 the bytes 01 02 00 00 are read least significant first: 1 + 2*256 =
            // 513. The leading 0xFF is skipped.
            Assert.Equal(513, GFunction.bytesToInt(new byte[] { 0xFF, 0x01, 0x02, 0x00, 0x00 }, 1));
            // FE FF FF FF comes back as the signed two's-complement value -2, so the top byte sets
            // the sign.
            Assert.Equal(-2, GFunction.bytesToInt(new byte[] { 0xFE, 0xFF, 0xFF, 0xFF }, 0));
        }

        [Fact]
        public void LocalIPIsAnAddressOrEmptyEvenForAdaptersWithoutARegistryKey()
        {
            // Here no adapter has the Windows registry key, loopback included.
            string ip = GFunction.GetLocalIP();
            IPAddress address;
            // The result may be empty or a parseable address. The message argument shows the
            // actual string if the check fails.
            Assert.True(ip == "" || IPAddress.TryParse(ip, out address), ip);
        }

        [Fact]
        public void BarcodeFormatNamesComeFromTheSecondEnumOnlyForNull()
        {
            // When the first enum is not BF_NULL, its name is used and the second enum is ignored.
            Assert.Equal("QR_CODE", GFunction.ConvertBarcodeFormatToString(EnumBarcodeFormat.BF_QR_CODE, EnumBarcodeFormat_2.BF2_POSTNET));
            Assert.Equal("POSTNET", GFunction.ConvertBarcodeFormatToString(EnumBarcodeFormat.BF_NULL, EnumBarcodeFormat_2.BF2_POSTNET));
            Assert.Equal("", GFunction.ConvertBarcodeFormatToString(EnumBarcodeFormat.BF_NULL, 0));
            // An out-of-range first value does not fall through to the second enum. With a zero
            // second enum, the result is still empty.
            Assert.Equal("", GFunction.ConvertBarcodeFormatToString((EnumBarcodeFormat)(-5), 0));
        }

        [Fact]
        public void PointInRectHoldsForBothWindingsAndNotOutside()
        {
            Point[] clockwise = { new Point(10, 10), new Point(50, 10), new Point(50, 30), new Point(10, 30) };
            // These are the same rectangle's corners in the opposite order, so the test depends on
            // the winding.
            Point[] counterClockwise = { new Point(10, 10), new Point(10, 30), new Point(50, 30), new Point(50, 10) };
            Assert.True(GFunction.isPointInRect(new Point(20, 20), clockwise));
            Assert.True(GFunction.isPointInRect(new Point(20, 20), counterClockwise));
            Assert.False(GFunction.isPointInRect(new Point(60, 20), clockwise));
        }

        [Fact]
        public void ClosureLinesAreDrawnOnTheGivenBitmapOnlyWhenThereAreRegions()
        {
            Point[] region = { new Point(10, 10), new Point(90, 10), new Point(90, 90), new Point(10, 90) };
            using (Bitmap bmp = new Bitmap(100, 100))
            {
                // A null region list returns the same bitmap object, not a copy.
                Assert.Same(bmp, GFunction.DrawClosureLinesInPicture(bmp, null, Color.Blue, 4, DashStyle.Solid));
                GFunction.DrawClosureLinesInPicture(bmp, new List<Point[]>(), Color.Blue, 4, DashStyle.Solid);
                // A new Bitmap starts fully transparent (ARGB 0). This pixel stays 0 because an
                // empty list draws nothing.
                Assert.Equal(0, bmp.GetPixel(50, 10).ToArgb());

                Assert.Same(bmp, GFunction.DrawClosureLinesInPicture(bmp, new List<Point[]> { region }, Color.Blue, 4, DashStyle.Solid));
                // The point (50,10) lies on the top edge from (10,10) to (90,10), so a 4-pixel
                // blue line covers it.
                Assert.Equal(Color.Blue.ToArgb(), bmp.GetPixel(50, 10).ToArgb());
            }
        }

        [Fact]
        public void CenterPointUsesIntegerHalves()
        {
            Point[] points = { new Point(3, 1), new Point(6, 1), new Point(6, 4), new Point(3, 4) };
            // The exact centre is (4.5, 2.5). Halving 3 and 3 in integer arithmetic gives (3+1,
            // 1+1) = (4, 2).
            Assert.Equal(new PointF(4, 2), GFunction.CenterPointInQuater(points));
        }

        [Fact]
        public void ZoomImageTruncatesTheScaledSize()
        {
            Assert.Null(GFunction.ZoomImage(null, 0.4));
            using (Bitmap bmp = new Bitmap(101, 51))
            using (Bitmap zoomed = GFunction.ZoomImage(bmp, 0.5))
            {
                // 101*0.5 = 50.5 and 51*0.5 = 25.5, both truncated rather than rounded.
                Assert.Equal(new Size(50, 25), zoomed.Size);
            }
        }

        [Fact]
        public void BitmapToBytesGivesAWholeJpeg()
        {
            using (Bitmap bmp = new Bitmap(64, 32))
            {
                byte[] bytes = GFunction.BitmapToBytes(bmp);
                // FF D8 is the JPEG start-of-image marker.
                Assert.Equal(new byte[] { 0xFF, 0xD8 }, new[] { bytes[0], bytes[1] });
                using (Bitmap back = new Bitmap(new MemoryStream(bytes)))
                {
                    Assert.Equal(bmp.Size, back.Size);
                }
            }
        }
    }
}
