/*
 * Helpers for a server that shows images and marks the barcodes found in them. GetBitmapImage
 * reads an image file into a WPF BitmapImage, and BitmapImageToBitmap and BitmapToBitmapImage
 * convert between that form and a GDI+ Bitmap so DrawClosureLinesInPicture can outline and number
 * barcode regions. LoadBarcodeInfoFromConfig turns Dynamsoft.Panorama barcode records into the
 * nested BarcodeInfo, naming formats through ConvertBarcodeFormatToString and numbering from 1, as
 * the drawing labels do. The remaining helpers sort file names naturally, find a local IPv4
 * address, read little-endian integers and empty a directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Media.Imaging;
using Dynamsoft.Panorama;
using System.Drawing.Drawing2D;
using System.Drawing;
using System.Drawing.Imaging;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Microsoft.Win32;

namespace PanoramaServer
{
	class GFunction
	{
		static public BitmapImage GetBitmapImage(string imagePath, int fileLen, int pixelHeight)
		{
			// Reads at most fileLen bytes; a shorter file yields fewer bytes, and a smaller
			// fileLen truncates the image data.
			var binaryReader = new BinaryReader(File.OpenRead(imagePath));
			var bytes = binaryReader.ReadBytes(fileLen);
			binaryReader.Close();

			var bmp = new BitmapImage();
			bmp.BeginInit();
			// OnLoad decodes everything at EndInit, so the bytes are read right away and the
			// MemoryStream stays attached as StreamSource, which BitmapImageToBitmap reads later.
			bmp.CacheOption = BitmapCacheOption.OnLoad;
			bmp.StreamSource = new MemoryStream(bytes);
			// A positive height decodes at that height with the width scaled in proportion; zero
			// or a negative value keeps the full size.
			if (pixelHeight > 0)
			{
				bmp.DecodePixelHeight = pixelHeight;
			}
			bmp.EndInit();
			return bmp;
		}

		// 按自然顺序比较图像文件名所需的类
		public class FileComparer : IComparer<string>
		{
			/// <summary>
			/// The shell's logical comparison orders digit runs by number, so "img2" sorts before
			/// "img10".
			/// </summary>
			[DllImport("Shlwapi.dll", CharSet = CharSet.Unicode)]
			public static extern int StrCmpLogicalW(string psz1, string psz2);
			public int Compare(string psz1, string psz2)
			{
				return StrCmpLogicalW(psz1,psz2);
			}
		}

		/// <summary>
		/// Little-endian: bytes 0x01, 0x02, 0x00, 0x00 give 0x0201 = 513. Needs offset + 3 inside
		/// the array, and a top byte of 0x80 or more gives a negative result.
		/// </summary>
		public static int bytesToInt(byte[] src, int offset)
		{
			return (src[offset] & 0xFF)
					| ((src[offset + 1] & 0xFF) << 8)
					| ((src[offset + 2] & 0xFF) << 16)
					| ((src[offset + 3] & 0xFF) << 24);
		}

		/// <summary>
		/// One image shown by path and display name.
		/// </summary>
		public class ImageCell
		{
			public BitmapImage ImageSource { get; set; }
			public string ImagePath { get; set; }
			public string ImageName { get; set; }
		}

		/// <summary>
		/// One barcode result; the region holds four corners in the order isPointInRect walks them.
		/// </summary>
		public class BarcodeInfo
		{
			public int BarcodeID{ get; set; }
			public string BarcodeFormat{ get; set; }
			public string BarcodeText{ get; set; }
			public Point[] BarcodeRegionPoints{ get; set; }
		}

		// 获取服务器本机的IP地址
		public static string GetLocalIP()
		{
			try
			{
				foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
				{
					// Adapter entries under the network class key in the registry hold a
					// PnpInstanceID; only IDs starting with "PCI" pass, so adapters without that
					// key are skipped.
					string registryKeyPath = @"SYSTEM\CurrentControlSet\Control\Network\{4D36E972-E325-11CE-BFC1-08002BE10318}\" + adapter.Id + @"\Connection";
					// A missing key or value becomes "" through the null-conditional and coalesce
					// operators.
					string val = Registry.LocalMachine.OpenSubKey(registryKeyPath, false)?.GetValue("PnpInstanceID", "").ToString() ?? "";
					if (val.Length > 3 && val.Substring(0, 3) == "PCI")
					{
						foreach (UnicastIPAddressInformation ip in adapter.GetIPProperties().UnicastAddresses)
						{
							// The first IPv4 unicast address of the first matching adapter wins.
							if (ip.Address.AddressFamily == AddressFamily.InterNetwork)
							{
								return ip.Address.ToString();
							}
						}
					}
				}

				return "";
			}
			catch (Exception ex)
			{
				// On any exception the exception text comes back in place of an address.
				return ex.Message;
			}
		}

		public static string ConvertBarcodeFormatToString(EnumBarcodeFormat nFormat, EnumBarcodeFormat_2 nFormat_2)
		{
			switch (nFormat)
			{
				// BF_NULL means the main format is empty, so the second enumeration names the
				// format; unknown values in either give "".
				case EnumBarcodeFormat.BF_NULL:
					{
						switch (nFormat_2)
						{
							case EnumBarcodeFormat_2.BF2_NONSTANDARD_BARCODE:
								return "NONSTANDARD_BARCODE";
							case EnumBarcodeFormat_2.BF2_USPSINTELLIGENTMAIL:
								return "USPSINTELLIGENTMAIL";
							case EnumBarcodeFormat_2.BF2_POSTNET:
								return "POSTNET";
							case EnumBarcodeFormat_2.BF2_PLANET:
								return "PLANET";
							case EnumBarcodeFormat_2.BF2_AUSTRALIANPOST:
								return "AUSTRALIANPOST";
							case EnumBarcodeFormat_2.BF2_POSTALCODE:
								return "POSTALCODE";
							case EnumBarcodeFormat_2.BF2_RM4SCC:
								return "RM4SCC";
							default:
								return "";
						}
					}
				case EnumBarcodeFormat.BF_CODE_39:
					return "CODE_39";
				case EnumBarcodeFormat.BF_CODE_128:
					return "CODE_128";
				case EnumBarcodeFormat.BF_CODE_93:
					return "CODE_93";
				case EnumBarcodeFormat.BF_CODE_39_EXTENDED:
					return "CODE_39_EXTENDED";
				case EnumBarcodeFormat.BF_CODABAR:
					return "CODABAR";
				case EnumBarcodeFormat.BF_ITF:
					return "ITF";
				case EnumBarcodeFormat.BF_EAN_13:
					return "EAN_13";
				case EnumBarcodeFormat.BF_EAN_8:
					return "EAN_8";
				case EnumBarcodeFormat.BF_UPC_A:
					return "UPC_A";
				case EnumBarcodeFormat.BF_UPC_E:
					return "UPC_E";
				case EnumBarcodeFormat.BF_INDUSTRIAL_25:
					return "INDUSTRIAL_25";
				case EnumBarcodeFormat.BF_ONED:
					return "OneD";
				case EnumBarcodeFormat.BF_PDF417:
					return "PDF417";
				case EnumBarcodeFormat.BF_QR_CODE:
					return "QR_CODE";
				case EnumBarcodeFormat.BF_DATAMATRIX:
					return "DATAMATRIX";
				case EnumBarcodeFormat.BF_AZTEC:
					return "AZTEC";
				case EnumBarcodeFormat.BF_ALL:
					return "All";
				case EnumBarcodeFormat.BF_GS1_DATABAR:
					return "GS1_DATABAR";
				case EnumBarcodeFormat.BF_GS1_DATABAR_STACKED:
					return "GS1_DATABAR_STACKED";
				case EnumBarcodeFormat.BF_GS1_DATABAR_STACKED_OMNIDIRECTIONAL:
					return "GS1_DATABAR_STACKED_OMNIDIRECTIONAL";
				case EnumBarcodeFormat.BF_GS1_DATABAR_EXPANDED:
					return "GS1_DATABAR_EXPANDED";
				case EnumBarcodeFormat.BF_GS1_DATABAR_EXPANDED_STACKED:
					return "GS1_DATABAR_EXPANDED_STACKED";
				case EnumBarcodeFormat.BF_GS1_DATABAR_LIMITED:
					return "GS1_DATABAR_LIMITED";
				case EnumBarcodeFormat.BF_GS1_DATABAR_OMNIDIRECTIONAL:
					return "GS1_DATABAR_OMNIDIRECTIONAL";
				case EnumBarcodeFormat.BF_GS1_DATABAR_TRUNCATED:
					return "GS1_DATABAR_TRUNCATED";
				case EnumBarcodeFormat.BF_PATCHCODE:
					return "PATCHCODE";
				case EnumBarcodeFormat.BF_MICRO_PDF417:
					return "MICRO_PDF417";
				case EnumBarcodeFormat.BF_MAXICODE:
					return "MAXICODE";
				case EnumBarcodeFormat.BF_GS1_COMPOSITE:
					return "GS1_COMPOSITE";
				case EnumBarcodeFormat.BF_MICRO_QR:
					return "MICRO_QR";
				default:
					return "";
			}
		}

		// 判断一个点是否在矩形内
		public static bool isPointInRect(Point pt, Point[] points) // pt条码定位节点位置
		{
			double x = pt.X;
			double y = pt.Y;
			Point m_pt1 = points[0];
			Point m_pt2 = points[1];
			Point m_pt3 = points[2];
			Point m_pt4 = points[3];

			// Each value is the cross product of an edge with the vector to the point. For the
			// square (0,0),(10,0),(10,10),(0,10) and point (5,5), all four are 50.
			var m1 = ((double)m_pt2.X - (double)m_pt1.X) * (y - (double)m_pt1.Y) - ((double)m_pt2.Y - (double)m_pt1.Y) * (x - (double)m_pt1.X);
			var m2 = ((double)m_pt3.X - (double)m_pt2.X) * (y - (double)m_pt2.Y) - ((double)m_pt3.Y - (double)m_pt2.Y) * (x - (double)m_pt2.X);
			var m3 = ((double)m_pt4.X - (double)m_pt3.X) * (y - (double)m_pt3.Y) - ((double)m_pt4.Y - (double)m_pt3.Y) * (x - (double)m_pt3.X);
			var m4 = ((double)m_pt1.X - (double)m_pt4.X) * (y - (double)m_pt4.Y) - ((double)m_pt1.Y - (double)m_pt4.Y) * (x - (double)m_pt4.X);

			// Equal signs mean the point is on the same side of every edge, which holds for either
			// winding of a convex quadrilateral; a point on an edge gives zero and counts as
			// outside.
			if ((m1 > 0 && m2 > 0 && m3 > 0 && m4 > 0) || (m1 < 0 && m2 < 0 && m3 < 0 && m4 < 0))
				return true;
			else
				return false;
		}

		// 绘制条码定位区域Poly
		public static Bitmap DrawClosureLinesInPicture(Bitmap bmp, List<Point[]> listPoints, Color color, int LineWidth, DashStyle ds)
		{
			// Nothing to draw returns the input as is.
			if (bmp == null || listPoints == null || listPoints.Count == 0)
			{
				return bmp;
			}

			// Draws onto the given bitmap itself, so the caller's image changes and the same
			// object is returned.
			using (Graphics g = Graphics.FromImage(bmp))
			using (Brush brush = new SolidBrush(color))
			using (Pen pen = new Pen(brush, LineWidth))
			using (Font font = new Font("Open Sans", 24, FontStyle.Bold, GraphicsUnit.Pixel, 0))
			{
				pen.DashStyle = ds;

				// The counter only advances for non-empty polygons, so labels stay consecutive
				// when entries are skipped.
				int i = 1;
				foreach (Point[] points in listPoints)
				{
					if (points != null && points.Length != 0)
					{
						int xMin = points[0].X;
						int yMin = points[0].Y;
						int xMax = points[0].X;
						int yMax = points[0].Y;

						// Repeating the first point closes the outline, and repeating the second
						// draws past the start so that corner is joined too; a single-point array
						// fails at the second copy.
						Point[] pt = new Point[points.Length + 2];
						for (int j = 0; j < points.Length; j++)
						{
							pt[j] = points[j];

							xMin = Math.Min(xMin, pt[j].X);
							yMin = Math.Min(yMin, pt[j].Y);
							xMax = Math.Max(xMax, pt[j].X);
							yMax = Math.Max(yMax, pt[j].Y);
						}
						pt[points.Length] = points[0];
						pt[points.Length + 1] = points[1];
						g.DrawLines(pen, pt);

						// Labels sit at the bounding-box centre shifted by 12 pixels, half the
						// font size, and are always red whatever color is passed.
						PointF pointF = new PointF((xMin + xMax) / 2 - 12, (yMin + yMax) / 2 - 12);
						g.DrawString("" + i, font, Brushes.Red, pointF);

						++i;
					}
				}
			}

			return bmp;
		}

		// 根据条码定位区域Poly取中点
		public static PointF CenterPointInQuater(Point[] points)
		{
			// Uses the bounding-box centre, not the average of the corners; an empty array throws.
			int xMin = points[0].X;
			int yMin = points[0].Y;
			int xMax = points[0].X;
			int yMax = points[0].Y;

			for (int i = 0; i < points.Length; i++)
			{
				xMin = Math.Min(xMin, points[i].X);
			    yMin = Math.Min(yMin, points[i].Y);
			    xMax = Math.Max(xMax, points[i].X);
			    yMax = Math.Max(yMax, points[i].Y);
			}
			// Integer division runs before the conversion to float, so xMin 3 and xMax 6 give 4, not 4.5.
			return new PointF((xMin + xMax) / 2, (yMin + yMax) / 2);
		}

		public static Bitmap BitmapImageToBitmap(BitmapImage bitmapImage)
		{
			// Works only for a BitmapImage that still has a StreamSource, such as one from
			// GetBitmapImage.
			return new Bitmap(bitmapImage.StreamSource);  
		}

		public static BitmapImage BitmapToBitmapImage(Bitmap bitmap)
		{
			using (MemoryStream stream = new MemoryStream())
			{
				// PNG keeps pixels lossless; the stream is then rewound because Save leaves it at
				// the end.
				bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
				stream.Position = 0;
				BitmapImage result = new BitmapImage();
				result.BeginInit();
				// OnLoad is needed because the using block disposes the stream on return; Freeze
				// lets other threads use the image.
				result.CacheOption = BitmapCacheOption.OnLoad;
				result.StreamSource = stream;
				result.EndInit();
				result.Freeze();
				return result;
			}
		}

		public static Bitmap ZoomImage(Bitmap bitmap, double scale)
		{
			if (bitmap == null)
			{
				return null;
			}
			// Sizes are truncated: width 101 at scale 0.5 gives 50. A size that truncates to zero
			// makes the Bitmap constructor throw.
			double scaleWidth = bitmap.Width * scale;
			double scaleHeight = bitmap.Height * scale;
		
			return new Bitmap(bitmap, (int)scaleWidth, (int)scaleHeight);
		}

		public static byte[] BitmapToBytes(Bitmap bitmap)
		{
			using (MemoryStream ms = new MemoryStream())
			{
				// JPEG is lossy, so bytes from this call differ from the source pixels.
				bitmap.Save(ms, ImageFormat.Jpeg);

				byte[] bytes = new byte[ms.Length];
				// Save leaves the position at the end, so the stream is rewound before reading.
				ms.Seek(0, SeekOrigin.Begin);
				ms.Read(bytes, 0, Convert.ToInt32(ms.Length));
				return bytes;
			}
		}

		public static List<GFunction.BarcodeInfo> LoadBarcodeInfoFromConfig(List<Dynamsoft.Panorama.BarcodeInfo> barcodeInfos)
		{
			List<GFunction.BarcodeInfo> lst_bcInfo = new List<GFunction.BarcodeInfo>();
			// Null or empty input gives an empty list, never null.
			if (barcodeInfos != null && barcodeInfos.Count > 0)
			{
				for (int i = 0; i < barcodeInfos.Count; i++)
				{
					GFunction.BarcodeInfo barcodeInfo = new GFunction.BarcodeInfo();
					// Raw format values are cast to the enumerations and named; unmatched values
					// become "".
					barcodeInfo.BarcodeFormat = ConvertBarcodeFormatToString((EnumBarcodeFormat)barcodeInfos[i].barcodeFormat, (EnumBarcodeFormat_2)barcodeInfos[i].barcodeFormat_2);
					// IDs start at 1, matching the numbers DrawClosureLinesInPicture prints.
					barcodeInfo.BarcodeID = i + 1;
					barcodeInfo.BarcodeRegionPoints = new Point[4];
					barcodeInfo.BarcodeRegionPoints[0].X = barcodeInfos[i].x1;
					barcodeInfo.BarcodeRegionPoints[0].Y = barcodeInfos[i].y1;
					barcodeInfo.BarcodeRegionPoints[1].X = barcodeInfos[i].x2;
					barcodeInfo.BarcodeRegionPoints[1].Y = barcodeInfos[i].y2;
					barcodeInfo.BarcodeRegionPoints[2].X = barcodeInfos[i].x3;
					barcodeInfo.BarcodeRegionPoints[2].Y = barcodeInfos[i].y3;
					barcodeInfo.BarcodeRegionPoints[3].X = barcodeInfos[i].x4;
					barcodeInfo.BarcodeRegionPoints[3].Y = barcodeInfos[i].y4;
					barcodeInfo.BarcodeText = barcodeInfos[i].barcodeText;
					lst_bcInfo.Add(barcodeInfo);
				}
			}
			return lst_bcInfo;
		}

		public static void DeleteDirectoryAll(string strDirectory)
		{
			DirectoryInfo diDirectory = new DirectoryInfo(strDirectory);
			if (diDirectory.Exists)
			{
				// Only top-level files are deleted; the non-recursive Delete then throws if
				// subdirectories remain. A missing directory is ignored.
				FileInfo[] files = diDirectory.GetFiles();

				foreach (FileInfo file in files)
				{
					file.Delete();
				}

				diDirectory.Delete();
			}
		}

		/// <summary>
		/// Pairs a numeric ID with an IP address string.
		/// </summary>
		public class ClientIPInfo
		{
			public int IPID { get; set; }
			public string IPString { get; set; }
		}
	}
}
