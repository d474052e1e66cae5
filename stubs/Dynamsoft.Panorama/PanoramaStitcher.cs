// Stand-in for the Dynamsoft.Panorama library (see README.md). It lays the frames side by side
// instead of stitching them, and hands barcode reading on to ZXing.Net. InitLicense always refuses.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZXing;

namespace Dynamsoft.Panorama
{
    public class PanoramaStitcher
    {
        const int ErrorLicenseRefused = 1;
        const int ErrorInvalidSettings = 2;
        const int ErrorNotStitching = 3;
        const int ErrorInvalidFrame = 4;

        // Pixels added round a barcode's points, so that the box of a 1D code has height.
        const int RegionPadding = 10;

        ResultCallback resultCallback;
        IntPtr resultUser;
        ErrorCodeCallback errorCallback;
        IntPtr errorUser;
        JObject runtimeSettings;

        int frameWidth;
        int frameHeight;
        int frameStride;
        bool stitching;
        Bitmap panorama;
        List<BarcodeInfo> barcodes = new List<BarcodeInfo>();
        int appendedFrames;
        // Every stitched frame is also read for barcodes.
        int stitchedFrames;

        readonly BarcodeReader reader = new BarcodeReader();

        public PanoramaStitcher()
        {
            reader.Options.TryHarder = true;
        }

        public int InitLicense(string key)
        {
            return ErrorLicenseRefused;
        }

        public void SetResultCallback(ResultCallback callback, IntPtr pUser)
        {
            resultCallback = callback;
            resultUser = pUser;
        }

        public void SetErrorCodeCallback(ErrorCodeCallback callback, IntPtr pUser)
        {
            errorCallback = callback;
            errorUser = pUser;
        }

        public int InitRuntimeSettingsWithString(string settings, out string errorMessage)
        {
            try
            {
                runtimeSettings = JObject.Parse(settings);
                errorMessage = "";
                return 0;
            }
            catch (JsonException e)
            {
                errorMessage = e.Message;
                return ErrorInvalidSettings;
            }
        }

        /// <summary>
        /// Frames are raw 24-bit pixels, laid out as Bitmap.LockBits gives them.
        /// </summary>
        public int StartPanoramaStitchingByBuffer(int width, int height, int stride, EnumImagePixelFormat format)
        {
            // The format argument is ignored here and every buffer is read as 24-bit rows, whereas
            // the library reads the buffer in the pixel format it is given.
            frameWidth = width;
            frameHeight = height;
            frameStride = stride;
            return StartPanoramaStitchingByFile();
        }

        /// <summary>
        /// Begins a new panorama; the frame layout given before still holds for buffers.
        /// </summary>
        public int StartPanoramaStitchingByFile()
        {
            DropPanorama();
            stitching = true;
            return 0;
        }

        public int AppendNewFrameByBuffer(IntPtr buffer)
        {
            if (!stitching)
            {
                return Fail(ErrorNotStitching);
            }
            appendedFrames++;
            if (buffer == IntPtr.Zero || frameStride == 0)
            {
                return Fail(ErrorInvalidFrame);
            }
            using (Bitmap frame = new Bitmap(frameWidth, frameHeight, PixelFormat.Format24bppRgb))
            {
                BitmapData data = frame.LockBits(new Rectangle(0, 0, frameWidth, frameHeight), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
                byte[] row = new byte[frameWidth * 3];
                for (int y = 0; y < frameHeight; y++)
                {
                    Marshal.Copy(buffer + y * frameStride, row, 0, row.Length);
                    Marshal.Copy(row, 0, data.Scan0 + y * data.Stride, row.Length);
                }
                frame.UnlockBits(data);
                return Append(frame);
            }
        }

        /// <summary>
        /// The frame is scaled to the panorama's height.
        /// </summary>
        public int AppendNewFrameByFile(string path)
        {
            if (!stitching)
            {
                return Fail(ErrorNotStitching);
            }
            appendedFrames++;
            Bitmap frame;
            try
            {
                frame = new Bitmap(path);
            }
            catch (Exception)
            {
                return Fail(ErrorInvalidFrame);
            }
            using (frame)
            {
                int height = panorama != null ? panorama.Height : frameHeight > 0 ? frameHeight : frame.Height;
                using (Bitmap scaled = new Bitmap(frame, frame.Width * height / frame.Height, height))
                {
                    return Append(scaled);
                }
            }
        }

        public RunningState GetRunningState()
        {
            return new RunningState
            {
                overlapAreaRate = 0,
                stitchRate = appendedFrames == 0 ? 0 : stitchedFrames * 100 / appendedFrames,
                totalDecodeFrameCount = stitchedFrames
            };
        }

        public void StopPanoramaStitching()
        {
            stitching = false;
        }

        public PanoramaResult[] GetFinalResults()
        {
            return stitchedFrames == 0 ? new PanoramaResult[0] : new PanoramaResult[] { CurrentResult() };
        }

        public void Release()
        {
            stitching = false;
            DropPanorama();
            resultCallback = null;
            errorCallback = null;
        }

        int Append(Bitmap frame)
        {
            int left = panorama == null ? 0 : panorama.Width;
            Bitmap grown = new Bitmap(left + frame.Width, Math.Max(frame.Height, panorama == null ? 0 : panorama.Height), PixelFormat.Format24bppRgb);
            using (Graphics g = Graphics.FromImage(grown))
            {
                if (panorama != null)
                {
                    g.DrawImage(panorama, 0, 0, panorama.Width, panorama.Height);
                    panorama.Dispose();
                }
                g.DrawImage(frame, left, 0, frame.Width, frame.Height);
            }
            panorama = grown;
            stitchedFrames++;
            ReadBarcodes(frame, left);

            if (resultCallback != null)
            {
                PanoramaResult[] results = { CurrentResult() };
                resultCallback(ref results, resultUser);
            }
            return 0;
        }

        void ReadBarcodes(Bitmap frame, int left)
        {
            Result[] found = reader.DecodeMultiple(frame);
            if (found == null)
            {
                return;
            }
            foreach (Result result in found)
            {
                int format = (int)ToBarcodeFormat(result.BarcodeFormat);
                if (barcodes.Any(b => b.barcodeFormat == format && b.barcodeText == result.Text))
                {
                    continue;
                }
                int x1 = left + (int)result.ResultPoints.Min(p => p.X) - RegionPadding;
                int y1 = (int)result.ResultPoints.Min(p => p.Y) - RegionPadding;
                int x3 = left + (int)result.ResultPoints.Max(p => p.X) + RegionPadding;
                int y3 = (int)result.ResultPoints.Max(p => p.Y) + RegionPadding;
                barcodes.Add(new BarcodeInfo
                {
                    barcodeFormat = format,
                    barcodeText = result.Text,
                    x1 = x1, y1 = y1, x2 = x3, y2 = y1, x3 = x3, y3 = y3, x4 = x1, y4 = y3
                });
            }
        }

        static EnumBarcodeFormat ToBarcodeFormat(BarcodeFormat format)
        {
            switch (format)
            {
                case BarcodeFormat.PDF_417:
                    return EnumBarcodeFormat.BF_PDF417;
                case BarcodeFormat.DATA_MATRIX:
                    return EnumBarcodeFormat.BF_DATAMATRIX;
                case BarcodeFormat.RSS_14:
                    return EnumBarcodeFormat.BF_GS1_DATABAR;
                case BarcodeFormat.RSS_EXPANDED:
                    return EnumBarcodeFormat.BF_GS1_DATABAR_EXPANDED;
                default:
                    // The other formats that both know have the same name.
                    EnumBarcodeFormat same;
                    return Enum.TryParse("BF_" + format, out same) ? same : EnumBarcodeFormat.BF_NULL;
            }
        }

        PanoramaResult CurrentResult()
        {
            return new PanoramaResult
            {
                panoramaImage = (Bitmap)panorama.Clone(),
                barcodes = barcodes.Count > 0 ? new List<BarcodeInfo>(barcodes) : null,
                stitchedImageNum = stitchedFrames
            };
        }

        int Fail(int errorCode)
        {
            if (errorCallback != null)
            {
                errorCallback(errorCode, errorUser);
            }
            return errorCode;
        }

        void DropPanorama()
        {
            if (panorama != null)
            {
                panorama.Dispose();
                panorama = null;
            }
            barcodes = new List<BarcodeInfo>();
            appendedFrames = 0;
            stitchedFrames = 0;
        }
    }
}
