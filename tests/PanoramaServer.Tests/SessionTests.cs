/*
 * Runs one client's panorama session end to end: two generated barcode frames are stitched,
 * previews and state files are written, then final results are saved and the session released. The
 * callback set up first keeps the session's preview file and stitched count up to date while
 * frames are appended. Stitching starts only on the first frame, using its buffer geometry, and
 * later frames reuse it. After stopping, each final result is saved under result\ with its index.
 * The saved barcode config is read back, and Release must remove the run marker and reset the
 * session.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using Dynamsoft.Panorama;
using Newtonsoft.Json;
using Xunit;
using ZXing;
using ZXing.Common;

namespace PanoramaServer.Tests
{
    public class SessionTests : IDisposable
    {
        const string Client = "127.0.0.1:50123";
        const int FrameWidth = 480;
        /// <summary>
        /// Each test instance gets its own temp folder. The trailing separator lets file names be
        /// appended directly, as with mPanoramaPathName below.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;

        public SessionTests()
        {
            Directory.CreateDirectory(root);
        }

        public void Dispose()
        {
            // Recursive delete removes everything the session wrote, including the result
            // subfolder.
            Directory.Delete(root, true);
        }

        // A frame as the phone sends it: a barcode on a white picture, as JPEG bytes.
        static byte[] JpegFrame(BarcodeFormat format, string text)
        {
            var writer = new BarcodeWriter { Format = format, Options = new EncodingOptions { Width = 300, Height = 200, Margin = 10 } };
            using (Bitmap frame = new Bitmap(FrameWidth, 320, PixelFormat.Format24bppRgb))
            using (Graphics g = Graphics.FromImage(frame))
            using (Bitmap code = writer.Write(text))
            {
                g.Clear(Color.White);
                // The code is 300x200 at (90,60), ending at (390,260), inside the 480x320 frame.
                g.DrawImage(code, 90, 60, code.Width, code.Height);
                return GFunction.BitmapToBytes(frame);
            }
        }

        [Fact]
        public void ClientSessionStitchesSavesLiveAndFinalResultsAndReleases()
        {
            StitchOpMetaData session = new StitchOpMetaData();
            session.mStitcherInner = new PanoramaStitcher();
            session.mStitcherInner.InitLicense("YOUR_LICENSE_KEY");
            int previews = 0;
            // Called once per appended frame; the test expects exactly two calls for two frames.
            session.mStitcherInner.SetResultCallback((ref PanoramaResult[] results, IntPtr pUser) =>
            {
                // As MainWindow.mineresultCallback: the client's address comes back through pUser.
                session.SaveTmp(results[0], Marshal.PtrToStringAnsi(pUser));
                session.mStitchSuccessed = results[0].stitchedImageNum;
                // The preview image is disposed only after SaveTmp has written it.
                results[0].panoramaImage.Dispose();
                previews++;
            }, Marshal.StringToHGlobalAnsi(Client));
            string error;
            // A return code of 0 is treated as success here, as with AppendNewFrameByBuffer.
            Assert.Equal(0, session.mStitcherInner.InitRuntimeSettingsWithString("{\"scene\":1}", out error));

            bool started = false;
            foreach (byte[] jpeg in new[] { JpegFrame(BarcodeFormat.CODE_128, "PANO-128"), JpegFrame(BarcodeFormat.QR_CODE, "pano qr") })
            {
                // As MainWindow.Receive: the JPEG is decoded and its bits locked for the stitcher.
                using (Bitmap bmp = new Bitmap(new MemoryStream(jpeg)))
                {
                    BitmapData bmpdata = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, bmp.PixelFormat);
                    if (!started)
                    {
                        // The panorama folder is created before stitching starts, so the callback
                        // has somewhere to write.
                        Assert.True(session.CreateNewPanoramaPath(root));
                        // Both generated frames have the same size and format, so geometry
                        // declared from the first fits the second.
                        session.mStitcherInner.StartPanoramaStitchingByBuffer(bmpdata.Width, bmpdata.Height, bmpdata.Stride, EnumImagePixelFormat.IPF_RGB_888);
                        started = true;
                    }
                    // Scan0 is only valid while the bits are locked, so the frame is appended
                    // before UnlockBits.
                    Assert.Equal(0, session.mStitcherInner.AppendNewFrameByBuffer(bmpdata.Scan0));
                    bmp.UnlockBits(bmpdata);
                }
            }

            string path = session.mPanoramaPathName;
            Assert.Equal(2, previews);
            Assert.Equal(2, session.mStitchSuccessed);
            Assert.True(File.Exists(path + "~run.dat"));
            Assert.True(File.Exists(path + "127.0.0.1.jpg"));
            Assert.Equal(2, JsonConvert.DeserializeObject<List<Dynamsoft.Panorama.BarcodeInfo>>(File.ReadAllText(path + "~config.json")).Count);
            RunningState state = session.mStitcherInner.GetRunningState();
            Assert.Equal(100, state.stitchRate);
            Assert.Equal(2, state.totalDecodeFrameCount);

            // As MainWindow.finishInReceive.
            session.mStitcherInner.StopPanoramaStitching();
            PanoramaResult[] finals = session.mStitcherInner.GetFinalResults();
            for (int i = 0; i < finals.Length; ++i)
            {
                session.Save(finals[i], Client, i);
            }

            using (Bitmap saved = new Bitmap(path + "result\\127.0.0.1_0.jpg"))
            {
                // Twice the frame width means the two frames end up side by side in the final
                // image.
                Assert.Equal(2 * FrameWidth, saved.Width);
            }
            // As the History tab reads a saved panorama's barcodes.
            List<GFunction.BarcodeInfo> barcodes = GFunction.LoadBarcodeInfoFromConfig(
                JsonConvert.DeserializeObject<List<Dynamsoft.Panorama.BarcodeInfo>>(File.ReadAllText(path + "result\\~config_0.json")));
            // Barcode IDs are numbered from 1, in the order the frames were appended.
            Assert.Equal(new[] { 1, 2 }, barcodes.ConvertAll(b => b.BarcodeID));
            Assert.Equal(new[] { "CODE_128", "QR_CODE" }, barcodes.ConvertAll(b => b.BarcodeFormat));
            Assert.Equal(new[] { "PANO-128", "pano qr" }, barcodes.ConvertAll(b => b.BarcodeText));
            Assert.InRange(barcodes[0].BarcodeRegionPoints[2].X, 0, FrameWidth);
            // The QR code came from the second frame, so its corner falls in the right half of the
            // panorama.
            Assert.InRange(barcodes[1].BarcodeRegionPoints[0].X, FrameWidth, 2 * FrameWidth);
            // The centre is rounded to whole pixels before the inside check.
            Assert.True(GFunction.isPointInRect(Point.Round(GFunction.CenterPointInQuater(barcodes[0].BarcodeRegionPoints)), barcodes[0].BarcodeRegionPoints));

            session.Release();
            // Release deletes the run marker while the saved result files stay in place.
            Assert.False(File.Exists(path + "~run.dat"));
            Assert.Equal("", session.mPanoramaPathName);
            Assert.Equal(0, session.mStitchSuccessed);
            Assert.Null(session.mStitcherInner);
        }
    }
}
