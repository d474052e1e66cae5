// Stand-in for the Dynamsoft.Panorama library (see README.md): the types that PanoramaServer uses,
// with only the members it uses.
using System;
using System.Collections.Generic;
using System.Drawing;

namespace Dynamsoft.Panorama
{
    public enum EnumImagePixelFormat
    {
        IPF_RGB_888
    }

    public enum EnumBarcodeFormat
    {
        BF_NULL = 0,
        BF_CODE_39,
        BF_CODE_128,
        BF_CODE_93,
        BF_CODE_39_EXTENDED,
        BF_CODABAR,
        BF_ITF,
        BF_EAN_13,
        BF_EAN_8,
        BF_UPC_A,
        BF_UPC_E,
        BF_INDUSTRIAL_25,
        BF_ONED,
        BF_PDF417,
        BF_QR_CODE,
        BF_DATAMATRIX,
        BF_AZTEC,
        BF_ALL,
        BF_GS1_DATABAR,
        BF_GS1_DATABAR_STACKED,
        BF_GS1_DATABAR_STACKED_OMNIDIRECTIONAL,
        BF_GS1_DATABAR_EXPANDED,
        BF_GS1_DATABAR_EXPANDED_STACKED,
        BF_GS1_DATABAR_LIMITED,
        BF_GS1_DATABAR_OMNIDIRECTIONAL,
        BF_GS1_DATABAR_TRUNCATED,
        BF_PATCHCODE,
        BF_MICRO_PDF417,
        BF_MAXICODE,
        BF_GS1_COMPOSITE,
        BF_MICRO_QR
    }

    public enum EnumBarcodeFormat_2
    {
        BF2_NONSTANDARD_BARCODE = 1,
        BF2_USPSINTELLIGENTMAIL,
        BF2_POSTNET,
        BF2_PLANET,
        BF2_AUSTRALIANPOST,
        BF2_POSTALCODE,
        BF2_RM4SCC
    }

    /// <summary>
    /// One barcode: its formats as the enums' values, its text and the four corners of its region
    /// in panorama pixels.
    /// </summary>
    public class BarcodeInfo
    {
        public int barcodeFormat;
        public int barcodeFormat_2;
        public int x1, y1, x2, y2, x3, y3, x4, y4;
        public string barcodeText;
    }

    public class PanoramaResult
    {
        public Bitmap panoramaImage;
        public List<BarcodeInfo> barcodes;
        public int stitchedImageNum;
    }

    public class RunningState
    {
        public float overlapAreaRate;
        public int stitchRate;
        public int totalDecodeFrameCount;
    }

    public delegate void ResultCallback(ref PanoramaResult[] results, IntPtr pUser);

    public delegate void ErrorCodeCallback(int errorCode, IntPtr pUser);
}
