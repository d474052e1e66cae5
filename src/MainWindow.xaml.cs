/*
 * Runs a TCP server inside a WPF window. Each connected client streams JPEG frames, and each
 * client gets its own panorama stitcher. Previews of the growing panorama are sent back to the
 * client, and the panoramas already saved on disk can be browsed. The Start button calls
 * createTcpConnect, which starts StartListen on a background thread. For every accepted socket,
 * StartListen creates a StitchOpMetaData, stores it in dictMateThreadInfo under the remote
 * "host:port" string, and starts a Receive thread. Receive parses framed packets and feeds decoded
 * frames to DoPanoramaByBuffer; the stitcher then calls mineresultCallback, which sends a preview
 * and posts a UI update. A finish command, a timeout or a socket error routes through
 * finishInReceive, which saves the results and removes the client from dictMateThreadInfo and
 * mClientIPStringList. Those two collections are guarded by their own locks, and all control
 * updates are marshalled through the dispatcher.
 */
using Dynamsoft.Panorama;
using Newtonsoft.Json;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Collections.ObjectModel;
using System.Collections.Concurrent;
using System.Windows.Media.Imaging;
using System.Drawing.Drawing2D;
using System.Windows.Input;


namespace PanoramaServer
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Listening socket. createTcpConnect creates it each time the server starts, and
        /// CloseTcpConnect closes it, which also unblocks the pending Accept in StartListen.
        /// </summary>
        Socket socketWatch;
        Thread acceptSocketThread;
        List<GFunction.ImageCell> listHistroy = new List<GFunction.ImageCell>();
        /// <summary>
        /// Collapsed flag for each side panel. InitElement adds all three keys, and
        /// btHideButton_Click indexes them directly, so the keys must exist before any hide button
        /// is clicked.
        /// </summary>
        Dictionary<HIDE_TYPE, bool> mHidePanels = new Dictionary<HIDE_TYPE, bool>();
        enum HIDE_TYPE
        {
            HIDE_LEFT,
            HIDE_RIGHT,
            HIDE_BOTTOM
        }

        /// <summary>
        /// Values that ReadDataFrameHeader returns. Image and settings packets are recognised by
        /// the fourth header byte (1 or 2). The other members are matched against the type byte of
        /// an 8-byte command packet. COMMAND_INVALIDE (16) means no usable header was found in the
        /// buffer.
        /// </summary>
        enum PACKAGE_COMMAND
        {
            COMMAND_IAMGEDATA,
            COMMAND_STITCH_FINISH,
            COMMAND_STITCH_PREVEW,
            COMMAND_STITCH_ORIGINAL,
            COMMAND_STITCH_CONTINUE,
            COMMAND_STITCH_RESTART,
            COMMAND_PANORAMA_SETTING,
            COMMAND_INVALIDE = 16
        }

        /// <summary>
        /// Byte values that SendCmd writes as the type byte of an outgoing 8-byte command packet.
        /// </summary>
        enum SND_CMD_TYPE
        {
            STICH_NORMAL,
            STITCH_FINISH,
            STITCH_PAUSE,
            STITCH_WAR,
            STITCH_CONTINUE
        }

        /// <summary>
        /// Loop condition of StartListen. It is cleared before the accept thread starts and set by
        /// CloseTcpConnect.
        /// </summary>
        bool bAcceptSocketThreadAbort = false;

        /// <summary>
        /// Barcodes of the history panorama currently shown in the selected tab, used for click
        /// hit-testing; null when no file is open or it has no config file.
        /// </summary>
        List<GFunction.BarcodeInfo> mHistroyPanoramaBarcodeList;

        /// <summary>
        /// Bound to listViewHistroy in InitElement. ReloadLeftListviewPanoramHistroy stops filling
        /// it at 10 entries.
        /// </summary>
        ObservableCollection<GFunction.ImageCell> mListHistroyImageInfo;

        /// <summary>
        /// Root folder for panorama folders. When settings.json is read, it is replaced by
        /// panoramaRootDir with a backslash appended.
        /// </summary>
        public string mRootDir = ".\\";
        /// <summary>
        /// Per-client stitching state keyed by the remote endpoint string. Adding, removing,
        /// copying and clearing entries take dictMateThreadInfoLock.
        /// </summary>
        Dictionary<string, StitchOpMetaData> dictMateThreadInfo = new Dictionary<string, StitchOpMetaData>();

        /// <summary>
        /// The order of this list matches the rows of clientListView, and each entry is also a key
        /// of dictMateThreadInfo.
        /// </summary>
        List<string> mClientIPStringList = new List<string>(); // 保存客户端的IP信息：ip_string + ":" + ip_port

        Object clientIPStringListLock = new Object(); // 访问mClientIPStringList 时需要锁

        /// <summary>
        /// finishInReceive keeps this index inside the list after removals, and it falls back to 0
        /// when the list is empty.
        /// </summary>
        int mCurrentSelectedClientIndex = 0; // 保存当前客户类表框选择的索引值，根据这个cstring获取对应的线程
        /// <summary>
        /// Guards structural changes to dictMateThreadInfo.
        /// </summary>
        object dictMateThreadInfoLock = new object();
        /// <summary>
        /// True only while CloseTcpConnect is shutting down. finishInReceive then behaves as if
        /// waiting, leaving dictionary entries for CloseTcpConnect to clear after the joins.
        /// </summary>
        bool bfinish = false;
        object finishlock = new object();

        string strTempPreviewFile;

        /// <summary>
        /// Pan state for the history image: true between mouse down and mouse up or leave;
        /// previousMousePoint is where the press happened.
        /// </summary>
        bool isMouseLeftButtonDown;
        System.Windows.Point previousMousePoint = new System.Windows.Point(0, 0);

        public MainWindow()
        {
            // InitElement must run after InitializeComponent because it touches named controls and
            // binds the history list.
            InitializeComponent();
            InitElement();
            selectedTab.Visibility = Visibility.Hidden;

            // 初始化制空界面
             textBoxAll.Text = "0";
            textBoxSucceed.Text = "0";
            textBoxStitchedFPS.Text = "0";
            textBoxdecodeCounts.Text = "0";
            textBoxFPSNum.Text = "0";
        }

        /// <summary>
        /// File length of the previous temporary frame, compared by DoPanoramaStitch to report a
        /// repeated frame size.
        /// </summary>
        long lastFileLength = -1;
        /// <summary>
        /// Result callback registered with each stitcher in StartListen, so it runs on whatever
        /// thread the stitcher uses. pUser identifies the client, which lets one callback serve all
        /// connections.
        /// </summary>
        void mineresultCallback(ref PanoramaResult[] resultArray, IntPtr pUser)
        {
            // pUser is the unmanaged ANSI copy of the "host:port" key made by
            // Marshal.StringToHGlobalAnsi in StartListen; reading it back gives the dictionary
            // key.
            string mateThreadId = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(pUser);
            DateTime dtNow = DateTime.Now;
            // The timestamp digits are 4+2+2+2+2+2+3, giving a 17-character file name before
            // ".jpg".
            string outputImageFile = dictMateThreadInfo[mateThreadId].mPanoramaPathName + "\\" + dtNow.Year + dtNow.Month.ToString("00") + dtNow.Day.ToString("00") + dtNow.Hour.ToString("00") + dtNow.Minute.ToString("00") + dtNow.Second.ToString("00") + dtNow.Millisecond.ToString("000") + ".jpg";


            // An empty result array is treated as an error and thrown out of the callback, before
            // any state is touched.
            if (resultArray.Length == 0)
            {
                throw new System.Exception("result count == 0!");
            }

            PanoramaResult result = resultArray[0];

            // The first result is handed to SaveTmp before anything is sent or displayed.
            dictMateThreadInfo[mateThreadId].SaveTmp(result, mateThreadId);

            if (result.panoramaImage != null)
            {
                // If GetRunningState throws, this freshly constructed value is what gets sent in
                // the preview.
                RunningState runningState = new RunningState();

                try
                {
                    runningState = dictMateThreadInfo[mateThreadId].mStitcherInner.GetRunningState();
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                }

                // Holds the client's stitcher lock while writing to its socket. sendFinalResult
                // and the client-switch image load take the same lock, so a preview and those
                // steps never overlap.
                lock (dictMateThreadInfo[mateThreadId].mStitcherLock)
                {
                    // The package count is duplicated + succeeded + failed frames, and the 17-byte
                    // name field comes from the panorama folder name. mStitchSuccessed is updated
                    // only at the end of this callback, so the count sent here is the one stored
                    // by the previous callback.
                    SendPreviewImage(dictMateThreadInfo[mateThreadId].mSocket,
                        result.panoramaImage,
                        dictMateThreadInfo[mateThreadId].mLastPanoramaPackageId,
                        dictMateThreadInfo[mateThreadId].mDuplicated + dictMateThreadInfo[mateThreadId].mStitchSuccessed + dictMateThreadInfo[mateThreadId].mStitchFailed,
                        new DirectoryInfo(dictMateThreadInfo[mateThreadId].mPanoramaPathName).Name,
                        runningState.overlapAreaRate,
                        runningState.stitchRate,
                        runningState.totalDecodeFrameCount,
                        dictMateThreadInfo[mateThreadId].mStitchSuccessed);
                }


                List<GFunction.BarcodeInfo> barcodeInfos = null;

                try
                {
                    if (result.barcodes != null)
                    {
                        // A conversion failure leaves barcodeInfos null, so the image is then just
                        // scaled rather than outlined.
                        barcodeInfos = GFunction.LoadBarcodeInfoFromConfig(result.barcodes);
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                }

                List<System.Drawing.Point[]> tempPointHistroy = new List<System.Drawing.Point[]>();

                Bitmap scalebmp;

                // With barcodes, the outlines are drawn on the full-size image; without them, the
                // image is reduced to 40% (for example, 5000×1000 becomes 2000×400) before
                // display.
                if (barcodeInfos != null && barcodeInfos.Count > 0)
                {
                    for (int i = 0; i < barcodeInfos.Count; i++)
                    {
                        tempPointHistroy.Add(barcodeInfos[i].BarcodeRegionPoints);
                    }
                    scalebmp = GFunction.DrawClosureLinesInPicture(result.panoramaImage, tempPointHistroy, System.Drawing.Color.Blue, 4, System.Drawing.Drawing2D.DashStyle.Solid);
                }
                else
                {
                    scalebmp = GFunction.ZoomImage(result.panoramaImage, 0.4);
                }

                // Argument order must match OneShowRealTimePanoramaResultDelegate.
                // ShowRealTimePanoramaResult disposes both the panorama image and scalebmp on
                // every path, which is why neither is disposed here.
                object[] args = new object[] { imagePanoram, result, mateThreadId, outputImageFile, scalebmp };
                // Posted asynchronously, so the stitcher thread does not wait for the UI.
                Application.Current.Dispatcher.BeginInvoke(new OneShowRealTimePanoramaResultDelegate(ShowRealTimePanoramaResult), args);

            }
            else
            {
                Console.WriteLine("error img");
            }

            // Stored after sending, so it becomes the stitched-image count for the next preview
            // and for the counters shown by DoPanoramaByBuffer.
            dictMateThreadInfo[mateThreadId].mStitchSuccessed = result.stitchedImageNum;


        }

        /// <summary>
        /// Last mouse position, in window coordinates, of the preview drag.
        /// </summary>
        System.Windows.Point point;

        private void dragViewImage_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            point = e.GetPosition(null);
            // Capturing the mouse keeps move events flowing to dragViewImage even when the pointer
            // leaves it during a drag.
            dragViewImage.CaptureMouse();
            dragViewImage.Cursor = Cursors.Hand;
        }

        private void dragViewImage_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            dragViewImage.ReleaseMouseCapture();
        }

        private void dragViewImage_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                // Moves the margin by the distance moved since the previous event. For example, a
                // move from x=100 to x=130 with Margin.Left 20 gives 50.
                double x = e.GetPosition(null).X - point.X + dragViewImage.Margin.Left;
                double y = e.GetPosition(null).Y - point.Y + dragViewImage.Margin.Top;
                dragViewImage.Margin = new Thickness(x, y, 0, 0);
                // Resets the reference point so each event applies only its own increment.
                point = e.GetPosition(null);
            }
        }

        /// <summary>
        /// Size of a command packet: "STA", a 0 marker, a type byte and "END". This is also the
        /// size of a settings header ("STA", 2, a 4-byte length).
        /// </summary>
        const int PACKAGE_COMMAND_LEN = 8;
        /// <summary>
        /// Size of an image header: "STA", a 1 marker, a 4-byte frame id and a 4-byte body length.
        /// </summary>
        const int PACKAGE_IMAGE_HEADER_LEN = 12;
        const int PACKAGE_STRING_HEADER_LEN = 8;


        /// <summary>
        /// Reacts only to the history list, and only loads a panorama while the history tab (index
        /// 1) is active. The popup is hidden on any change of that list.
        /// </summary>
        private void leftListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (((ListView)sender).Name.Equals(listViewHistroy.Name))
            {
                int selectedIndex = ((ListView)sender).SelectedIndex;

                if (tabControlMain.SelectedIndex == 1)
                {
                    if (selectedIndex >= 0 && selectedIndex < mListHistroyImageInfo.Count)
                    {
                        string imagePath = mListHistroyImageInfo[selectedIndex].ImagePath;
                        string strFileName = mListHistroyImageInfo[selectedIndex].ImageName;
                        // Takes the suffix between the first underscore and ".jpg" to pick the
                        // matching config file; for example, "pano_2.jpg" gives "_2", so
                        // "~config_2.json" is read. Names without an underscore use "_0".
                        int nFind = strFileName.IndexOf("_");
                        int nLastFind = strFileName.IndexOf(".jpg");
                        string specFileName = "_0";
                        if (nFind >= 0)
                        {
                            specFileName = strFileName.Substring(nFind, nLastFind - nFind);
                        }
                        OpenSelectedHistroyPanoramaItem(imagePath, specFileName);
                    }
                    else
                    {
                        // An out-of-range or cleared selection still opens the tab, but shows an
                        // empty state.
                        OpenSelectedHistroyPanoramaItem(null, "");
                    }
                }

                popupTips.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Handles a click in the client list. The stored index is swapped under the list lock.
        /// Clicking the already selected row returns early, and a cleared selection (-1) keeps the
        /// previous index.
        /// </summary>
        private void clientListView_SelectionChanged(object sender, MouseButtonEventArgs e)
        {
            int tempindex = 0;
            lock (clientIPStringListLock)
            {
                int nTempIndex = mCurrentSelectedClientIndex;

                mCurrentSelectedClientIndex = ((ListView)sender).SelectedIndex;

                if (nTempIndex == mCurrentSelectedClientIndex)
                {
                    return;
                }

                if (mCurrentSelectedClientIndex < 0)
                {
                    mCurrentSelectedClientIndex = nTempIndex;
                }

                tempindex = mCurrentSelectedClientIndex;
            }

            // Invoke is synchronous. The captured tempindex is used instead of the shared field,
            // so a concurrent change does not alter which client is shown.
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {

                try
                {
                    realTimeTab.Header = mClientIPStringList[tempindex];

                    // Copies the chosen client's counters into the text boxes.
                    ShowRealTimeStitchFrameNum(dictMateThreadInfo[mClientIPStringList[tempindex]].mAllFrames + "",
                        dictMateThreadInfo[mClientIPStringList[tempindex]].mStitchSuccessed + "",
                        dictMateThreadInfo[mClientIPStringList[tempindex]].mStitchedFps + "",
                        dictMateThreadInfo[mClientIPStringList[tempindex]].mDecodeCount + "",
                        dictMateThreadInfo[mClientIPStringList[tempindex]].mfps + ""
                        );

                    string strIp = "";
                    // Keeps only the host part of the "host:port" key for the image file name.
                    int nLastFind = mClientIPStringList[tempindex].IndexOf(":");

                    if (nLastFind >= 0)
                    {
                        strIp = mClientIPStringList[tempindex].Substring(0, nLastFind);
                    }

                    string imageFileName = dictMateThreadInfo[mClientIPStringList[tempindex]].mPanoramaPathName + strIp + ".jpg";

                    // Cleared first, so a client with no image file yet shows nothing rather than
                    // the previous client's panorama.
                    imagePanoram.Source = null;

                    // Same stitcher lock as mineresultCallback, held while the client's image file
                    // is read.
                    lock (dictMateThreadInfo[mClientIPStringList[tempindex]].mStitcherLock)
                    {

                        if (File.Exists(imageFileName))
                        {
                            Bitmap bmp = new Bitmap(imageFileName);

                            if (bmp != null)
                            {
                                imagePanoram.BeginInit();
                                imagePanoram.Source = GFunction.BitmapToBitmapImage(bmp);
                                imagePanoram.EndInit();
                            }

                            // The BitmapImage is built before disposal, so the shown image does
                            // not depend on bmp.
                            bmp.Dispose();
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
            }));
        }

        /// <summary>
        /// Places the popup over the centre of the selected barcode, in the history tab only.
        /// </summary>
        private void rightListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            int selectedIndex = ((ListView)sender).SelectedIndex;
            if (selectedIndex < 0)
            {
                return;
            }

            GFunction.BarcodeInfo selectedBarcode = (GFunction.BarcodeInfo)rightListView.Items.GetItemAt(selectedIndex);

            double factor = 1;
            if (tabControlMain.SelectedIndex == 1)
            {
                // Pixels per on-screen unit. For example, a 4000-pixel-wide image laid out 1000
                // wide and zoomed by 2 gives 4000/2000 = 2, so a barcode centre at pixel (800,
                // 400) lands 400, 200 from the image's top-left in selectGrid.
                factor = ((BitmapSource)imageSelected.Source).PixelWidth / (imageSelected.ActualWidth * sfr.ScaleX);

                // The image's top-left corner in selectGrid coordinates, used as the popup origin.
                System.Windows.Point Pos1 = imageSelected.TransformToAncestor(selectGrid).Transform(new System.Windows.Point(0, 0));

                PointF pf = GFunction.CenterPointInQuater(selectedBarcode.BarcodeRegionPoints);

                pf.X = (float)(pf.X / factor);
                pf.Y = (float)(pf.Y / factor);

                popupTips.Margin = new System.Windows.Thickness(Pos1.X + pf.X, Pos1.Y + pf.Y, 0, 0);
                popupTips.DataContext = selectedBarcode;
                ShowPopupTips();
            }


        }

        /// <summary>
        /// Opens the full-size previewer as a modal child centred on this window; the call blocks
        /// until it closes.
        /// </summary>
        private void OpenImagePreviewer(string path)
        {
            Previwer subWindow = new Previwer();
            subWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            subWindow.Owner = this;
            subWindow.SetPicture(path);
            subWindow.ShowDialog();
        }

        /// <summary>
        /// Sends an 8-byte command packet: "STA", a 0 marker, the command byte and "END". Returns
        /// true only when the blocking Send succeeds; a null socket or a send failure returns
        /// false.
        /// </summary>
        private bool SendCmd(Socket sendSockt, SND_CMD_TYPE cmd)
        {
            if (sendSockt != null)
            {
                System.IO.MemoryStream headstream = new System.IO.MemoryStream();
                headstream.WriteByte(Convert.ToByte('S'));
                headstream.WriteByte(Convert.ToByte('T'));
                headstream.WriteByte(Convert.ToByte('A'));
                headstream.WriteByte(0);

                headstream.WriteByte(Convert.ToByte(cmd));
                headstream.WriteByte(Convert.ToByte('E'));
                headstream.WriteByte(Convert.ToByte('N'));
                headstream.WriteByte(Convert.ToByte('D'));

                // Rewinding does not affect ToArray, which always returns the whole stream.
                headstream.Seek(0, System.IO.SeekOrigin.Begin);

                try
                {
                    sendSockt.Send(headstream.ToArray());
                    headstream.Close();
                    return true;
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                }

                headstream.Close();
            }
            return false;

        }
        // 发送的数据包格式如下：
        // S T A 1 | panoramaname(17 bytes) | nPackageID(4 bytes) | nAllPackage(4 bytes) | body length(4 bytes)
        // jpgdata + overlaprate(4 bytes) + stitchRate(4 bytes) + decodecount(4 bytes) + stitchedimgs(4 bytes)
        // END
        private bool SendPreviewImage(Socket sendSockt, Bitmap bitmap
          , int nPackageID, int nAllPackage, string strpanoramaName, float overlaprate, int stitchRate, int decodecount, int stitchedImgs)
        {
            // Builds a preview packet in memory. The header is "STA", a 1 marker, a 17-byte name,
            // the package id, the package count and the body length, each int as 4 bytes in
            // machine byte order. The body is the JPEG bytes followed by four 4-byte values and
            // "END".
            if (sendSockt != null)
            {
                System.IO.MemoryStream headstream = new System.IO.MemoryStream();
                headstream.WriteByte(Convert.ToByte('S'));
                headstream.WriteByte(Convert.ToByte('T'));
                headstream.WriteByte(Convert.ToByte('A'));
                headstream.WriteByte(1);

                //panoname
                byte[] panoname = Encoding.Default.GetBytes(strpanoramaName);
                // Writes exactly the first 17 bytes of the encoded name as the fixed-width name
                // field.
                headstream.Write(panoname, 0, 17);

                byte[] PackageID = BitConverter.GetBytes(nPackageID);
                headstream.Write(PackageID, 0, PackageID.Length);

                byte[] AllPackage = BitConverter.GetBytes(nAllPackage);
                headstream.Write(AllPackage, 0, AllPackage.Length);

                byte[] imagedata = GFunction.BitmapToBytes(bitmap);
                // The body length covers the image, the four 4-byte values and the 3-byte "END".
                // For example, a 50000-byte image gives 50019.
                byte[] bytebodylen = BitConverter.GetBytes(imagedata.Length + 4 + 4 + 4 + 4 + 3);
                headstream.Write(bytebodylen, 0, bytebodylen.Length);
                headstream.Write(imagedata, 0, imagedata.Length);

                //over lap area
                byte[] bytefloatoverlaprate = BitConverter.GetBytes(overlaprate);
                headstream.Write(bytefloatoverlaprate, 0, bytefloatoverlaprate.Length);
                byte[] bytestitchRatelen = BitConverter.GetBytes(stitchRate);
                headstream.Write(bytestitchRatelen, 0, bytestitchRatelen.Length);

                byte[] bytedecode = BitConverter.GetBytes(decodecount);
                headstream.Write(bytedecode, 0, bytedecode.Length);
                byte[] stichedImageNumBytes = BitConverter.GetBytes(stitchedImgs);
                headstream.Write(stichedImageNumBytes, 0, stichedImageNumBytes.Length);

                headstream.WriteByte(Convert.ToByte('E'));
                headstream.WriteByte(Convert.ToByte('N'));
                headstream.WriteByte(Convert.ToByte('D'));

                headstream.Seek(0, System.IO.SeekOrigin.Begin);

                try
                {
                    // Reading into buffer works because the stream was rewound just before.
                    byte[] buffer = new byte[headstream.Length];
                    headstream.Read(buffer, 0, buffer.Length);
                    SocketAsyncEventArgs snd = new SocketAsyncEventArgs();
                    snd.SetBuffer(buffer, 0, buffer.Length);
                    snd.Completed += SendImageComplete;
                    // The send is asynchronous; this method returns true once it is queued, and
                    // delivery errors reach only SendImageComplete.
                    sendSockt.SendAsync(snd);
                    return true;
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                }
            }
            return false;
        }

        /// <summary>
        /// Sends the stored full panorama. The header is "STA", a 2 marker and the 17-byte name,
        /// then a total length, the image length, the image, the raw config text and "END". The
        /// total counts the image-length field, the image, the config and the trailer; for example,
        /// a 1000-byte image with 200 bytes of config gives 4+1000+200+3 = 1207.
        /// </summary>
        private bool SendOriginalImage(Socket sendSockt, Bitmap bitmap, string strconfig, string strpanoramaName)
        {
            if (sendSockt != null)
            {
                System.IO.MemoryStream headstream = new System.IO.MemoryStream();
                headstream.WriteByte(Convert.ToByte('S'));
                headstream.WriteByte(Convert.ToByte('T'));
                headstream.WriteByte(Convert.ToByte('A'));
                headstream.WriteByte(2);

                //panoname
                byte[] panoname = Encoding.Default.GetBytes(strpanoramaName);
                headstream.Write(panoname, 0, 17);

                byte[] imagedata = GFunction.BitmapToBytes(bitmap);
                int nImageBodyLen = imagedata.Length;
                byte[] bytebodylen = BitConverter.GetBytes(nImageBodyLen);

                int nHeaderLen = nImageBodyLen + bytebodylen.Length;

                byte[] stings = Encoding.Default.GetBytes(strconfig);
                int nTotalLen = nHeaderLen + stings.Length + 3;
                byte[] sendlen = BitConverter.GetBytes(nTotalLen);
                headstream.Write(sendlen, 0, sendlen.Length);
                headstream.Write(bytebodylen, 0, bytebodylen.Length);
                headstream.Write(imagedata, 0, imagedata.Length);
                headstream.Write(stings, 0, stings.Length);
                headstream.WriteByte(Convert.ToByte('E'));
                headstream.WriteByte(Convert.ToByte('N'));
                headstream.WriteByte(Convert.ToByte('D'));
                headstream.Seek(0, System.IO.SeekOrigin.Begin);
                try
                {
                    byte[] buffer = new byte[headstream.Length];
                    headstream.Read(buffer, 0, buffer.Length);
                    SocketAsyncEventArgs snd = new SocketAsyncEventArgs();
                    snd.SetBuffer(buffer, 0, buffer.Length);
                    snd.Completed += SendImageComplete;
                    sendSockt.SendAsync(snd);
                    return true;
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                }
            }
            return false;
        }

        /// <summary>
        /// Completion handler for both asynchronous image sends; it only reads the socket error and
        /// takes no action.
        /// </summary>
        private void SendImageComplete(Object send, SocketAsyncEventArgs args)
        {
            SocketError er = args.SocketError;
        }

        /// <summary>
        /// Binds and starts listening. By default it uses the local address from
        /// GFunction.GetLocalIP and port 8090. settings.json can override the address, the port and
        /// the panorama root. Returns false, after showing a message, when binding fails.
        /// </summary>
        private bool createTcpConnect()
        {
            socketWatch = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);     //创建监听SOKCET
            string serverIP = GFunction.GetLocalIP();
            int serverPort = 8090;
            if (File.Exists("settings.json"))
            {
                string serverData = File.ReadAllText("settings.json");
                if (serverData != null && serverData.Length > 0)
                {
                    SettingsValue setting = JsonConvert.DeserializeObject<SettingsValue>(serverData);
                    if (setting.serverIP != null && setting.serverIP.Length > 0)
                    {
                        serverIP = setting.serverIP;
                    }
                    if (setting.serverPort != null)
                    {
                        // Int32.TryParse sets serverPort to 0 when the text is not a valid
                        // integer, so the default 8090 is lost in that case.
                        Int32.TryParse(setting.serverPort, System.Globalization.NumberStyles.Integer, System.Globalization.NumberFormatInfo.InvariantInfo, out serverPort);
                    }

                    // The root is replaced whenever settings.json has content, even if
                    // panoramaRootDir is empty.
                    mRootDir = setting.panoramaRootDir + "\\";
                }

            }

            try
            {
                IPEndPoint p_iep = new IPEndPoint(IPAddress.Parse(serverIP), serverPort);
                socketWatch.Bind(p_iep);
            }
            catch (Exception e)
            {
                socketWatch.Close();
                MessageBox.Show(this, e.Message, "Warning");
                return false;
            }

            // Allows up to 10 pending connections before Accept picks them up.
            socketWatch.Listen(10);

            bAcceptSocketThreadAbort = false;
            acceptSocketThread = new Thread(StartListen);
            // As a background thread, the accept loop does not keep the process alive after the
            // window closes.
            acceptSocketThread.IsBackground = true;
            // The listening socket is passed as the thread argument, and StartListen casts it
            // back.
            acceptSocketThread.Start(socketWatch);
            ThreadPool.SetMaxThreads(1, 1); // limit the number of working threads to one
            return true;
        }

        /// <summary>
        /// Stops the server. bfinish is raised first so that receive threads ending now keep their
        /// dictionary entries. Each client is then aborted and joined, then the dictionary and the
        /// client list are cleared and the UI is reset.
        /// </summary>
        private void CloseTcpConnect()
        {
            lock (finishlock)
            {
                bfinish = true;
            }

            bAcceptSocketThreadAbort = true;
            if (socketWatch != null)
            {
                // Closing the socket makes a blocked Accept throw; StartListen logs that and exits
                // because the abort flag is already set.
                socketWatch.Close();
            }
            if (acceptSocketThread != null)
            {
                acceptSocketThread.Interrupt();
            }


            Dictionary<string, StitchOpMetaData> metadatas;
            lock (dictMateThreadInfoLock)
            {
                // A snapshot is iterated so the joins happen without holding the lock that the
                // receive threads need while finishing.
                metadatas = new Dictionary<string, StitchOpMetaData>(dictMateThreadInfo);
            }

            foreach (KeyValuePair<string, StitchOpMetaData> metadata in metadatas)
            {
                // Receive checks mbAbort on each loop pass. Its 3-second Poll bounds how long a
                // join can wait on an idle socket.
                metadata.Value.mbAbort = true;
                metadata.Value.mThreadHandler.Join();
            }

            lock (dictMateThreadInfoLock)
            {
                dictMateThreadInfo.Clear();
            }
            RefreshUI();

            lock (clientIPStringListLock)
            {
                mCurrentSelectedClientIndex = 0;
                mClientIPStringList.Clear();
            }

            // The now-empty list is posted to the UI so the client list view is emptied.
            Application.Current.Dispatcher.BeginInvoke(new OnReloadClientListviewDelegate(ReloadClientListview), new object[] { mClientIPStringList });
            lock (finishlock)
            {
                bfinish = false;
            }

        }



        /// <summary>
        /// Error-code callback registered with every stitcher; it only prints the code.
        /// </summary>
        void Errorcb(Int32 error, IntPtr puser)
        {
            Console.WriteLine(error);
        }




        /// <summary>
        /// Accept loop. Each connection is keyed by its remote endpoint string. Accept failures,
        /// including the one caused by closing the listener, are logged and the loop re-checks the
        /// abort flag.
        /// </summary>
        void StartListen(Object obj)
        {
            Socket _sock = obj as Socket;
            while (!bAcceptSocketThreadAbort)
            {
                try
                {
                    Socket aSocket = _sock.Accept();

                    string strSendIp = aSocket.RemoteEndPoint.ToString();

                    lock (dictMateThreadInfoLock)
                    {
                        // An endpoint already present in the dictionary is skipped without
                        // starting a second receive thread.
                        if (dictMateThreadInfo.ContainsKey(strSendIp))
                        {
                            continue;
                        }
                    }

                    lock (clientIPStringListLock)
                    {
                        mClientIPStringList.Add(strSendIp);
                        // The first client resets the counters and history view through RefreshUI,
                        // which runs synchronously on the UI thread.
                        if (mClientIPStringList.Count == 1)
                        {
                            RefreshUI();
                        }
                    }

                    Application.Current.Dispatcher.BeginInvoke(new OnReloadClientListviewDelegate(ReloadClientListview), new object[] { mClientIPStringList });

                    // Invoke waits for the UI thread, so the tab header is set before the stitcher
                    // is created.
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {

                        try
                        {
                            if (mClientIPStringList.Count == 1)
                            {
                                realTimeTab.Header = mClientIPStringList[0];
                            }

                        }
                        catch (Exception e)
                        {
                            Console.WriteLine(e.Message);
                        }
                    }));



                    StitchOpMetaData stitchMetaData = new StitchOpMetaData();

                    stitchMetaData.mSocket = aSocket;

                    try
                    {
                        // The stitcher is created and wired before the receive thread exists, so
                        // the first frame always finds callbacks in place.
                        stitchMetaData.mStitcherInner = new PanoramaStitcher();
                        stitchMetaData.mStitcherInner.InitLicense("YOUR_LICENSE_KEY");
                        // The key is copied to unmanaged ANSI memory and handed to the library as
                        // pUser; mineresultCallback decodes it to find this client.
                        stitchMetaData.mStitcherInner.SetResultCallback(mineresultCallback, Marshal.StringToHGlobalAnsi(strSendIp));
                        stitchMetaData.mStitcherInner.SetErrorCodeCallback(Errorcb, IntPtr.Zero);
                    }
                    catch (Exception e)
                    {
                        // If stitcher setup fails, the client is dropped from the list. The socket
                        // stays open, but no receive thread is started.
                        Console.WriteLine(e.Message);
                        lock (clientIPStringListLock)
                        {
                            mClientIPStringList.Remove(strSendIp);
                        }
                        if (mClientIPStringList.Count == 1)
                        {
                            RefreshUI();
                        }
                        continue;
                    }

                    #region  stitching processing
                    Thread t = new Thread(Receive);
                    t.IsBackground = true;
                    stitchMetaData.mThreadHandler = t;
                    // The entry must be in the dictionary before the thread starts, because
                    // Receive reads its socket from dictMateThreadInfo at once.
                    lock (dictMateThreadInfoLock)
                    {
                        dictMateThreadInfo.Add(strSendIp, stitchMetaData);
                    }

                    // Receive gets the key as its argument.
                    dictMateThreadInfo[strSendIp].mThreadHandler.Start(strSendIp);
                    #endregion
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                }
            }
        }

        /// <summary>
        /// Ends one client session. If stitching had started, it stops it, saves every final result
        /// by index and, unless waiting, refreshes history with the finished panorama. It then
        /// closes the socket, releases the stitcher, resets the metadata and removes the client
        /// from the lists. waiting is forced true while the server is shutting down.
        /// </summary>
        void finishInReceive(string strSendIp, bool bstart, bool waiting = false)
        {
            if (!waiting)
            {
                lock (finishlock)
                {
                    if (bfinish == true)
                    {
                        waiting = true;
                    }
                }
            }

            if (bstart)
            {
                PanoramaResult[] results = null;
                try
                {
                    // StopPanoramaStitching must come before GetFinalResults. A failure in either
                    // leaves results null, so nothing is saved.
                    dictMateThreadInfo[strSendIp].mStitcherInner.StopPanoramaStitching();
                    results = dictMateThreadInfo[strSendIp].mStitcherInner.GetFinalResults();
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                }


                if (results != null)
                {
                    for (int i = 0; i < results.Length; ++i)
                    {
                        dictMateThreadInfo[strSendIp].Save(results[i], strSendIp, i);
                    }
                }
                if (!waiting)
                {
                    string strOutputPanoName = dictMateThreadInfo[strSendIp].mPanoramaPathName;
                    SavePanoramResult(strOutputPanoName);
                }
            }

            if (dictMateThreadInfo[strSendIp].mSocket != null)
            {
                dictMateThreadInfo[strSendIp].mSocket.Close();
                // The socket reference is nulled so later senders see no socket and skip sending.
                dictMateThreadInfo[strSendIp].mSocket = null;
            }

            if (dictMateThreadInfo[strSendIp].mStitcherInner != null)
            {
                try
                {
                    dictMateThreadInfo[strSendIp].mStitcherInner.Release();
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                }

                dictMateThreadInfo[strSendIp].mStitcherInner = null;
            }

            dictMateThreadInfo[strSendIp].Reset(true);

            // When waiting, the entry stays, because CloseTcpConnect is still iterating its
            // snapshot and clears the dictionary itself.
            if (!waiting)
            {
                lock (dictMateThreadInfoLock)
                {
                    dictMateThreadInfo.Remove(strSendIp);
                }
            }


            lock (clientIPStringListLock)
            {
                for (int i = 0; i < mClientIPStringList.Count; i++)
                {
                    if (mClientIPStringList[i] == strSendIp)
                    {
                        // Keeps the same client selected after removal. For example, with [A, B,
                        // C] and C selected at 2, removing A moves the selection to 1, which is
                        // still C. Removing C at 2 leaves two entries, so the index is clamped to
                        // 1.
                        if (i < mCurrentSelectedClientIndex)
                        {
                            //在删除元素前，其索引小于当前选项值，则当前选项应前移一位，否则客户显示的索引不正确
                            mCurrentSelectedClientIndex--;
                        }
                        mClientIPStringList.RemoveAt(i);
                        if (mCurrentSelectedClientIndex >= mClientIPStringList.Count)
                        {
                            mCurrentSelectedClientIndex = Math.Max(0, mClientIPStringList.Count - 1);
                        }
                        break;
                    }
                }
            }



            // The shared list object is posted to the UI and read there when the dispatcher runs.
            Application.Current.Dispatcher.BeginInvoke(new OnReloadClientListviewDelegate(ReloadClientListview), new object[] { mClientIPStringList });
        }

        /// <summary>
        /// Measures how long the socket has kept returning zero bytes. The first zero read starts
        /// the clock and returns false. Later calls return true once more than 5000 ms have passed.
        /// Receive clears startc on any non-empty read, so only an unbroken run of empty reads
        /// counts.
        /// </summary>
        bool IsReceiveTimeOut(ref bool startc, ref DateTime lastTime)
        {
            if (!startc)
            {
                startc = true;
                lastTime = DateTime.Now;
                return false;
            }

            DateTime now = DateTime.Now;

            TimeSpan sp = now.Subtract(lastTime);
            sp = sp.Duration();
            double nMilliseconds = sp.TotalMilliseconds;

            if (nMilliseconds > 5000)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Answers a COMMAND_STITCH_ORIGINAL request. It resolves the named panorama folder under
        /// the root, and when "&lt;host&gt;.jpg" exists there, sends it with "~config.json" (or
        /// empty text if that file is absent). All of this runs under the client's stitcher lock.
        /// </summary>
        void sendFinalResult(string strMateThreadName, string strPanoramaName)
        {
            lock (dictMateThreadInfo[strMateThreadName].mStitcherLock)
            {
                string strOutputPanoName = "";

                // The name is the 17-byte field from the request. A blank name returns without
                // sending anything.
                if (strPanoramaName != null && strPanoramaName.Trim().Length > 0)
                {
                    strOutputPanoName = mRootDir + "\\" + strPanoramaName;
                }
                else
                {
                    Console.WriteLine("cannot find the panorama name");
                    return;
                }

                // Names that resolve outside mRootDir, for example through "..", are refused.
                if (!IsInsideRootDir(strOutputPanoName))
                {
                    Console.WriteLine("invalid panorama name");
                    return;
                }

                string strIp = "";
                int nLastFind = strMateThreadName.IndexOf(":");

                if (nLastFind >= 0)
                {
                    strIp = strMateThreadName.Substring(0, nLastFind);
                }
                if (File.Exists(strOutputPanoName + "\\" + strIp + ".jpg"))
                {
                    string config = "";
                    if (File.Exists(strOutputPanoName + "\\~config.json"))
                    {
                        config = File.ReadAllText(strOutputPanoName + "\\~config.json");
                    }

                    Bitmap final_image = new Bitmap(strOutputPanoName + "\\" + strIp + ".jpg");

                    SendOriginalImage(dictMateThreadInfo[strMateThreadName].mSocket, final_image, config, strPanoramaName);

                    final_image.Dispose();

                }
            }
        }

        /// <summary>
        /// Returns true only when the full path lies under the full root path. Appending one
        /// separator to the root stops a sibling folder that shares a prefix from matching. For
        /// example, with root "pano\\", the folder "pano2\\x" is rejected. Comparison ignores case,
        /// and any path error counts as outside.
        /// </summary>
        private bool IsInsideRootDir(string path)
        {
            try
            {
                string root = System.IO.Path.GetFullPath(mRootDir).TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
                string full = System.IO.Path.GetFullPath(path);
                return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return false;
            }
        }

        /// <summary>
        /// Per-client receive loop. It keeps any unparsed leftover bytes at the start of buffer,
        /// counted by oldbufferdatalen. When that count is zero, it waits up to 3 seconds for new
        /// data. Each pass reads one packet header and handles a settings body, a command or an
        /// image body. Settings must arrive before frames are stitched, and the first frame after
        /// that starts stitching with its own size.
        /// </summary>
        void Receive(Object obj)
        {
            string strMateThreadName = obj as string;
            Socket aSocket = dictMateThreadInfo[strMateThreadName].mSocket;
            int receiveNumber = 0;
            byte[] buffer = new byte[2048];
            int oldbufferdatalen = 0;

            bool bStartCalc = false;
            DateTime dateTimeLastSock = DateTime.Now;

            bool bStartMateStitch = false;
            bool bSettingsReceived = false;

            while (!dictMateThreadInfo[strMateThreadName].mbAbort)
            {
                try
                {
                    if (oldbufferdatalen == 0)
                    {
                        buffer = new byte[2048];
                        try
                        {
                            // Poll takes microseconds, so this waits up to 3 seconds. No data in
                            // that time ends the session.
                            if (aSocket.Poll(3 * 1000 * 1000, SelectMode.SelectRead))
                            {
                                receiveNumber = aSocket.Receive(buffer);

                                if (receiveNumber == 0)
                                {
                                    // A readable socket that returns zero bytes is tolerated for
                                    // up to 5 seconds (see IsReceiveTimeOut) before the session
                                    // ends.
                                    if (IsReceiveTimeOut(ref bStartCalc, ref dateTimeLastSock))
                                    {
                                        finishInReceive(strMateThreadName, bStartMateStitch);
                                        return;
                                    }

                                    continue;
                                }
                                else
                                {
                                    bStartCalc = false;
                                }

                            }
                            else
                            {
                                //timeout
                                finishInReceive(strMateThreadName, bStartMateStitch);
                                return;
                            }

                        }
                        catch (SocketException)
                        {
                            //any socket error, such as 10054, 10053 (an establish connection was aborted by the software in your host on) or network down, ends the session
                            finishInReceive(strMateThreadName, bStartMateStitch);
                            return;
                        }
                    }
                    else
                    {
                        // Leftover bytes from the previous packet are parsed without reading more.
                        receiveNumber = oldbufferdatalen;
                    }

                    int startNum = 0;

                    int panoHeaderLen = 0;
                    int nCurrentFrameId = 0;
                    string strPanoramaName = "";
                    // startNum receives the offset where "STA" was found, and panoHeaderLen
                    // receives the body length announced by the header.
                    PACKAGE_COMMAND cmdType = ReadDataFrameHeader(buffer, receiveNumber, ref panoHeaderLen, ref nCurrentFrameId, ref strPanoramaName, ref startNum);

                    if (cmdType == PACKAGE_COMMAND.COMMAND_IAMGEDATA)
                    {
                        dictMateThreadInfo[strMateThreadName].mCurrentFrameId = nCurrentFrameId;
                    }
                    else if (cmdType == PACKAGE_COMMAND.COMMAND_PANORAMA_SETTING)
                    {
                        if (panoHeaderLen == 0)
                        {
                            continue;
                        }

                        try
                        {
                            int packageLength = panoHeaderLen - 3;
                            System.IO.MemoryStream settingsstream = new System.IO.MemoryStream();
                            int settingsbodyreceived = 0;
                            // The settings body starts right after the 8-byte header. Its declared
                            // length includes the 3-byte "END", so packageLength is the text
                            // length alone.
                            settingsstream.Write(buffer, PACKAGE_COMMAND_LEN + startNum, receiveNumber - PACKAGE_COMMAND_LEN - startNum);
                            settingsbodyreceived = receiveNumber - PACKAGE_COMMAND_LEN - startNum;

                            // Reads until the whole declared body has arrived, with blocking reads
                            // and no Poll timeout.
                            while (settingsbodyreceived < panoHeaderLen)
                            {
                                buffer = new byte[2048];
                                receiveNumber = aSocket.Receive(buffer);
                                settingsstream.Write(buffer, 0, receiveNumber);
                                settingsbodyreceived = settingsbodyreceived + receiveNumber;
                            }

                            settingsstream.Seek(0, System.IO.SeekOrigin.Begin);

                            byte[] buff = new byte[packageLength];
                            settingsstream.Read(buff, 0, packageLength);
                            settingsstream.Close();
                            string strSettings = Encoding.Default.GetString(buff);
                            string strErrorMsg;

                            try
                            {
                                dictMateThreadInfo[strMateThreadName].mStitcherInner.InitRuntimeSettingsWithString(strSettings, out strErrorMsg);
                            }
                            catch (Exception e)
                            {
                                Console.WriteLine(e.Message);
                            }

                            bSettingsReceived = true;
                            // Bytes received past the body belong to the next packet. They are
                            // taken from the tail of the last chunk read and moved to the front of
                            // a fresh buffer.
                            oldbufferdatalen = settingsbodyreceived - panoHeaderLen;

                            if (oldbufferdatalen > 0)
                            {
                                byte[] tempbuf = new byte[2048];
                                Buffer.BlockCopy(buffer, receiveNumber - oldbufferdatalen, tempbuf, 0, oldbufferdatalen);
                                buffer = tempbuf;
                            }

                            continue;
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine(e.Message);
                        }

                        continue;
                    }
                    else if (cmdType == PACKAGE_COMMAND.COMMAND_STITCH_FINISH)
                    {
                        // A finish command ends the session and the thread immediately.
                        finishInReceive(strMateThreadName, bStartMateStitch);
                        return;
                    }
                    else
                    {
                        if (cmdType == PACKAGE_COMMAND.COMMAND_STITCH_ORIGINAL)
                        {
                            sendFinalResult(strMateThreadName, strPanoramaName);
                        }
                        else if (cmdType == PACKAGE_COMMAND.COMMAND_STITCH_RESTART && bStartMateStitch)
                        {
                            // A restart is honoured only after stitching has begun.
                            restartPanorama(strMateThreadName);
                        }

                        // Command packets, and headers that did not parse, drop their first 8
                        // bytes, and the rest is rescanned on the next pass. For example, 20
                        // received bytes leave 12, and fewer than 8 leave nothing.
                        oldbufferdatalen = receiveNumber - PACKAGE_COMMAND_LEN;

                        if (oldbufferdatalen < 0)
                        {
                            oldbufferdatalen = 0;
                            continue;
                        }

                        byte[] tempDataHeader = new byte[2048];

                        Buffer.BlockCopy(buffer, PACKAGE_COMMAND_LEN, tempDataHeader, 0, oldbufferdatalen);

                        buffer = tempDataHeader;

                        continue;
                    }

                    if (panoHeaderLen == 0)
                    {
                        continue;
                    }

                    System.IO.MemoryStream memstream = new System.IO.MemoryStream();

                    int imagebodyreceived = 0;

                    // The image body starts right after the 12-byte header at the found offset.
                    memstream.Write(buffer, PACKAGE_IMAGE_HEADER_LEN + startNum, receiveNumber - PACKAGE_IMAGE_HEADER_LEN - startNum);

                    imagebodyreceived = receiveNumber - PACKAGE_IMAGE_HEADER_LEN - startNum;


                    try
                    {
                        // Appends chunks until at least the declared length (image plus "END") has
                        // arrived, using the same 3-second and 5-second rules as the outer read.
                        do
                        {
                            buffer = new byte[2048];

                            if (aSocket.Poll(3 * 1000 * 1000, SelectMode.SelectRead))
                            {
                                receiveNumber = aSocket.Receive(buffer);
                                if (receiveNumber == 0)
                                {
                                    if (IsReceiveTimeOut(ref bStartCalc, ref dateTimeLastSock))
                                    {
                                        finishInReceive(strMateThreadName, bStartMateStitch);
                                        return;
                                    }
                                    continue;
                                }
                                else
                                {
                                    bStartCalc = false;
                                }
                            }
                            else
                            {
                                memstream.Close();
                                //timeout
                                finishInReceive(strMateThreadName, bStartMateStitch);
                                return;
                            }

                            memstream.Write(buffer, 0, receiveNumber);

                            imagebodyreceived = imagebodyreceived + receiveNumber;
                        }
                        while (imagebodyreceived < panoHeaderLen);

                        memstream.Flush();
                        // The declared length ends with "END", so the trailer starts at
                        // panoHeaderLen - 3; that position and everything after it is copied to
                        // buffer.
                        memstream.Seek(panoHeaderLen - 3, System.IO.SeekOrigin.Begin);

                        buffer = new byte[2048];
                        memstream.Read(buffer, 0, imagebodyreceived - panoHeaderLen + 3);
                        memstream.Seek(0, System.IO.SeekOrigin.Begin);

                        // A complete frame must end with "END" exactly where the declared length
                        // says.
                        bool bEndOfMessage = buffer[0] == 'E' && buffer[1] == 'N' && buffer[2] == 'D';

                        if (bEndOfMessage)
                        {
                            byte[] tempbuf = new byte[2048];
                            // Bytes after the trailer are moved to the front of buffer and kept
                            // for the next pass.
                            Buffer.BlockCopy(buffer, 3, tempbuf, 0, imagebodyreceived - panoHeaderLen);
                            buffer = tempbuf;
                            oldbufferdatalen = imagebodyreceived - panoHeaderLen;
                        }
                        else
                        {
                            // Without a valid trailer, the frame is dropped; the bytes from the
                            // expected trailer position onward are kept and rescanned for the next
                            // header.
                            oldbufferdatalen = imagebodyreceived - panoHeaderLen + 3;
                        }

                        if (!bEndOfMessage)
                        {
                            memstream.Seek(0, System.IO.SeekOrigin.Begin);
                            memstream.Close();
                            continue;
                        }

                        memstream.Flush();
                        memstream.Seek(0, System.IO.SeekOrigin.Begin);

                        try
                        {

                            // Frames that arrive before the settings packet are decoded nowhere
                            // and skipped.
                            if (bSettingsReceived)
                            {
                                dictMateThreadInfo[strMateThreadName].mCurrentSavedFrameId = dictMateThreadInfo[strMateThreadName].mCurrentFrameId;
                                Bitmap bmp = new Bitmap(memstream);

                                Rectangle rt = new Rectangle(0, 0, bmp.Width, bmp.Height);

                                // Locks the decoded pixels so the raw buffer at Scan0 can be
                                // handed to the stitcher.
                                BitmapData bmpdata = bmp.LockBits(rt, System.Drawing.Imaging.ImageLockMode.ReadOnly, bmp.PixelFormat);

                                if (!bStartMateStitch)
                                {
                                    // The first frame creates a new panorama folder under the
                                    // root; if that fails, the thread returns without finishing
                                    // the session.
                                    if (!dictMateThreadInfo[strMateThreadName].CreateNewPanoramaPath(mRootDir))
                                    {
                                        return;
                                    }
                                    // Stitching is started with the first frame's width, height
                                    // and stride, in RGB 888 format, so later frames are assumed
                                    // to share that layout.
                                    dictMateThreadInfo[strMateThreadName].mStitcherInner.StartPanoramaStitchingByBuffer(bmpdata.Width, bmpdata.Height, bmpdata.Stride, EnumImagePixelFormat.IPF_RGB_888);
                                    bStartMateStitch = true;
                                }

                                if (bStartMateStitch)
                                {
                                    DoPanoramaByBuffer(strMateThreadName, bmpdata.Scan0, dictMateThreadInfo[strMateThreadName].mCurrentSavedFrameId);
                                }

                                bmp.UnlockBits(bmpdata);
                                bmp.Dispose();
                                memstream.Close();
                                memstream.Dispose();
                            }

                        }
                        catch (Exception e)
                        {
                            Console.WriteLine(e.Message);
                        }

                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e.Message);
                        continue;
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                    continue;
                }
            }

            // Reached only when mbAbort is set. waiting is true, so the entry stays for
            // CloseTcpConnect.
            finishInReceive(strMateThreadName, bStartMateStitch, true);

        }

        /// <summary>
        /// Scans buffer for the first "STA" marker and decodes the header after it. Returns
        /// COMMAND_INVALIDE when fewer than 8 bytes are available or no complete header is found.
        /// Reads past the end of the array throw, and the per-index catch continues the scan.
        /// </summary>
        PACKAGE_COMMAND ReadDataFrameHeader(byte[] buffer, int count, ref int nPackageLength, ref int nCurrentFrameID, ref string strPanoramaName, ref int startNum)
        {

            if (count < Math.Min(PACKAGE_STRING_HEADER_LEN, PACKAGE_IMAGE_HEADER_LEN))
            {
                return PACKAGE_COMMAND.COMMAND_INVALIDE;
            }

            for (int i = 0; i < count; i++)
            {
                try
                {
                    if (buffer[i] == 'S' && buffer[i + 1] == 'T' && buffer[i + 2] == 'A')
                    {
                        startNum = i;
                        if (buffer[i + 3] == 1)
                        {
                            // An image header needs 12 bytes from the marker.
                            if (count < i + PACKAGE_IMAGE_HEADER_LEN)
                            {
                                return PACKAGE_COMMAND.COMMAND_INVALIDE;
                            }
                            nCurrentFrameID = GFunction.bytesToInt(buffer, i + 4);
                            int packageLength = GFunction.bytesToInt(buffer, i + 4 + 4);

                            // Accepts only lengths from 1 to 59,999,999 bytes. Any other value
                            // keeps the scan going, as if this marker were not a header.
                            if (packageLength > 0 && packageLength < 60000000)
                            {
                                nPackageLength = packageLength;
                                return PACKAGE_COMMAND.COMMAND_IAMGEDATA;
                            }
                        }
                        else if (buffer[i + 3] == 0)
                        {

                            // For a command packet, the type byte follows the 0 marker. Only the
                            // listed command values are returned; any other value continues the
                            // scan.
                            int ntype = buffer[i + 4];
                            switch (ntype)
                            {
                                case (int)PACKAGE_COMMAND.COMMAND_STITCH_ORIGINAL:
                                    // For an "original image" request, the 17-byte panorama name
                                    // after the type byte is read when the count check passes;
                                    // otherwise the name stays as passed in.
                                    if (count >= i + 4 + 17)
                                    {
                                        byte[] tempBuf = new byte[17];
                                        Array.Copy(buffer, i + 5, tempBuf, 0, 17);
                                        strPanoramaName = Encoding.Default.GetString(tempBuf);
                                    }
                                    return (PACKAGE_COMMAND)ntype;
                                case (int)PACKAGE_COMMAND.COMMAND_STITCH_FINISH:
                                case (int)PACKAGE_COMMAND.COMMAND_STITCH_PREVEW:
                                case (int)PACKAGE_COMMAND.COMMAND_STITCH_CONTINUE:
                                case (int)PACKAGE_COMMAND.COMMAND_STITCH_RESTART:
                                    return (PACKAGE_COMMAND)ntype;
                            }
                        }
                        else if (buffer[i + 3] == 2)
                        {
                            // A settings header gives only the body length; its body is read by
                            // Receive.
                            nPackageLength = GFunction.bytesToInt(buffer, i + 4);
                            return PACKAGE_COMMAND.COMMAND_PANORAMA_SETTING;
                        }

                        // Keeps scanning while more than 8 bytes remain past this position;
                        // otherwise gives up.
                        if (count > i + Math.Min(PACKAGE_STRING_HEADER_LEN, PACKAGE_IMAGE_HEADER_LEN))
                        {
                            continue;
                        }

                        return PACKAGE_COMMAND.COMMAND_INVALIDE;
                    }
                    else if (count > i + Math.Min(PACKAGE_STRING_HEADER_LEN, PACKAGE_IMAGE_HEADER_LEN))
                    {
                        continue;
                    }
                    break;
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                    continue;
                }

            }

            return PACKAGE_COMMAND.COMMAND_INVALIDE;
        }


        /// <summary>
        /// Builds "&lt;panorama folder&gt;\\&lt;host&gt;.jpg", where host is the part of the key
        /// before the first colon.
        /// </summary>
        string GetFileName(string strSendIp)
        {
            string strIp = "";
            int nLastFind = strSendIp.IndexOf(":");

            if (nLastFind >= 0)
            {
                strIp = strSendIp.Substring(0, nLastFind);
            }

            return dictMateThreadInfo[strSendIp].mPanoramaPathName + "\\" + strIp + ".jpg";
        }


        // 重启全景图
        private void restartPanorama(object obj)
        {
            // Closes the current panorama and starts a new one for the same client. Stitching
            // stops and the metadata is reset. The UI reset is posted, then the history update for
            // the old folder. A new folder is created and file-based stitching begins.
            string strMateThreadName = obj as string;

            dictMateThreadInfo[strMateThreadName].mStitcherInner.StopPanoramaStitching();
            // The old folder path is captured before Reset(true), because SavePanoramResult needs
            // it afterwards.
            string outputPanoName = dictMateThreadInfo[strMateThreadName].mPanoramaPathName;
            dictMateThreadInfo[strMateThreadName].Reset(true);
            // Posted asynchronously, so this UI reset runs before the SavePanoramResult update
            // queued after it.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    textBoxAll.Text = "0";
                    textBoxSucceed.Text = "0";
                    textBoxStitchedFPS.Text = "0";
                    textBoxCodeNum.Text = "0";
                    textBoxdecodeCounts.Text = "0";
                    textBoxFPSNum.Text = "0";
                    imagePanoram.Source = null;

                    ReloadLeftListviewPanoramHistroy(mRootDir);

                    tabControlMain.SelectedIndex = 0;
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                }
            }));

            SavePanoramResult(outputPanoName);

            // If a new folder cannot be created, stitching is left stopped.
            if (!dictMateThreadInfo[strMateThreadName].CreateNewPanoramaPath(mRootDir))
            {
                return;
            }

            dictMateThreadInfo[strMateThreadName].mStitcherInner.StartPanoramaStitchingByFile();
        }

        // 进行中断后拼接
        private void DoContinuePanoramaStitch(object obj, FileInfo[] fileList)
        {
            // Re-feeds the most recent saved frames, plus the current temporary frame, to the
            // stitcher. With 25 files, the loop runs from 14 to 25: files 14 to 24, then the temp
            // frame. With 5 files it runs from 0 to 5.
            string strMateThreadName = obj as string;

            int nSuccessfulCount = 0;
            for (int i = Math.Max(1, fileList.Length - 10) - 1; i <= fileList.Length; i++)
            {
                // Each frame is first copied to a side file, so the stitcher reads a copy rather
                // than the original.
                string strTempFilePath = dictMateThreadInfo[strMateThreadName].mTmpFrameFile + "tmp";
                if (i < fileList.Length)
                {
                    File.Copy(fileList[i].FullName, strTempFilePath, true);
                }
                else
                {
                    // The temp frame is copied under mLockTmpFile; when it does not exist, the
                    // final pass is skipped and not counted.
                    lock (dictMateThreadInfo[strMateThreadName].mLockTmpFile)
                    {
                        if (File.Exists(dictMateThreadInfo[strMateThreadName].mTmpFrameFile))
                        {
                            File.Copy(dictMateThreadInfo[strMateThreadName].mTmpFrameFile, strTempFilePath, true);
                        }
                        else
                        {
                            continue;
                        }
                    }
                }
                dictMateThreadInfo[strMateThreadName].mStitcherInner.AppendNewFrameByFile(strTempFilePath);
                ++nSuccessfulCount;
            }

            // Stores the number of frames appended as the success count and marks the panorama
            // active, with the last received frame id as the last package id.
            dictMateThreadInfo[strMateThreadName].mStitchSuccessed = nSuccessfulCount;
            dictMateThreadInfo[strMateThreadName].mLastPanoramaPackageId = dictMateThreadInfo[strMateThreadName].mCurrentFrameId;
            dictMateThreadInfo[strMateThreadName].mPanoramaStatus = 1;
        }

        /// <summary>
        /// Feeds one frame buffer to the stitcher and updates the client's counters. It measures
        /// frames per second over blocks of 10 frames, and pushes the counters to the UI when this
        /// client is selected. Append failures are logged; the frame is still counted, and the
        /// running state keeps its constructed value.
        /// </summary>
        private bool DoPanoramaByBuffer(object obj, IntPtr buf, int nCurrentImageID)
        {
            string strMateThreadName = obj as string;

            try
            {
                dictMateThreadInfo[strMateThreadName].mAllFrames++;

                RunningState state = new RunningState();
                try
                {
                    dictMateThreadInfo[strMateThreadName].mStitcherInner.AppendNewFrameByBuffer(buf);

                    state = dictMateThreadInfo[strMateThreadName].mStitcherInner.GetRunningState();
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                }

                dictMateThreadInfo[strMateThreadName].mStitchedFps = state.stitchRate;
                dictMateThreadInfo[strMateThreadName].mDecodeCount = state.totalDecodeFrameCount;

                // The first frame starts the timing window and shows 0 fps.
                if (dictMateThreadInfo[strMateThreadName].mAllFrames == 1)
                {
                    dictMateThreadInfo[strMateThreadName].mfps = 0;
                    dictMateThreadInfo[strMateThreadName].lastTime = DateTime.Now;
                }

                // Every 10th frame, fps is 10000 divided by the elapsed milliseconds, in integer
                // arithmetic; for example, 10 frames in 2500 ms gives 4.
                if (dictMateThreadInfo[strMateThreadName].mAllFrames % 10 == 0)
                {
                    DateTime tempTime = DateTime.Now;
                    TimeSpan sp = tempTime.Subtract(dictMateThreadInfo[strMateThreadName].lastTime);
                    sp = sp.Duration();
                    double nMilliseconds = sp.TotalMilliseconds;
                    dictMateThreadInfo[strMateThreadName].mfps = 10000 / (int)nMilliseconds;

                    dictMateThreadInfo[strMateThreadName].lastTime = DateTime.Now;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return true;
            }

            dictMateThreadInfo[strMateThreadName].mLastPanoramaPackageId = nCurrentImageID;
            dictMateThreadInfo[strMateThreadName].mPanoramaStatus = 1;

            object[] args = new object[] { dictMateThreadInfo[strMateThreadName].mAllFrames + "", dictMateThreadInfo[strMateThreadName].mStitchSuccessed + "", dictMateThreadInfo[strMateThreadName].mStitchedFps + "", dictMateThreadInfo[strMateThreadName].mDecodeCount + "", dictMateThreadInfo[strMateThreadName].mfps + "" };

            lock (clientIPStringListLock)
            {
                // Counters are shown only for the client selected in the list. The index is read
                // under the same lock that finishInReceive uses to change it.
                if (mClientIPStringList.Count > 0 && mClientIPStringList[mCurrentSelectedClientIndex] == strMateThreadName)
                {
                    Application.Current.Dispatcher.BeginInvoke(new OneShowRealTimeStitchFrameNum(ShowRealTimeStitchFrameNum), args);
                }
            }

            return true;

        }

        long lastTime;

        /// <summary>
        /// File-based variant of DoPanoramaByBuffer. It appends the client's temporary frame file,
        /// updates the same counters and fps, removes the panorama's "tmp" folder afterwards and
        /// posts the counters for the selected client. A missing temp file returns at once, and an
        /// append failure deletes it.
        /// </summary>
        private bool DoPanoramaStitch(object obj, int nCurrentImageID, string specFilePath)
        {
            string strMateThreadName = obj as string;
            string strTempFile = dictMateThreadInfo[strMateThreadName].mTmpFrameFile;

            if (File.Exists(strTempFile))
            {
                FileInfo fileinfo = new FileInfo(strTempFile);

                // The same size as the previous frame file only triggers a console message; the
                // frame is still appended.
                if (fileinfo.Length == lastFileLength)
                {
                    Console.WriteLine("error");
                }

                lastFileLength = fileinfo.Length;

                Console.WriteLine("decode size = " + fileinfo.Length + "   id = " + nCurrentImageID);

                try
                {
                    dictMateThreadInfo[strMateThreadName].mStitcherInner.AppendNewFrameByFile(strTempFile);
                    RunningState state = new RunningState();

                    dictMateThreadInfo[strMateThreadName].mAllFrames++;

                    try
                    {
                        state = dictMateThreadInfo[strMateThreadName].mStitcherInner.GetRunningState();
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e.Message);
                    }

                    dictMateThreadInfo[strMateThreadName].mStitchedFps = state.stitchRate;
                    dictMateThreadInfo[strMateThreadName].mDecodeCount = state.totalDecodeFrameCount;

                    if (dictMateThreadInfo[strMateThreadName].mAllFrames == 1)
                    {
                        dictMateThreadInfo[strMateThreadName].mfps = 0;
                        dictMateThreadInfo[strMateThreadName].lastTime = DateTime.Now;
                    }

                    if (dictMateThreadInfo[strMateThreadName].mAllFrames % 10 == 0)
                    {
                        DateTime tempTime = DateTime.Now;
                        TimeSpan sp = tempTime.Subtract(dictMateThreadInfo[strMateThreadName].lastTime);
                        sp = sp.Duration();
                        double nMilliseconds = sp.TotalMilliseconds;
                        dictMateThreadInfo[strMateThreadName].mfps = 10000 / (int)nMilliseconds;

                        dictMateThreadInfo[strMateThreadName].lastTime = DateTime.Now;
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                    File.Delete(strTempFile);
                    return true;
                }

            }
            else
            {
                return true;
            }

            // The "tmp" folder and its files are deleted after each appended frame.
            DirectoryInfo di = new DirectoryInfo(dictMateThreadInfo[strMateThreadName].mPanoramaPathName + "tmp\\");

            if (di.Exists)
            {
                foreach (FileInfo tempfi in di.GetFiles())
                {
                    tempfi.Delete();
                }
                di.Delete();
            }
            dictMateThreadInfo[strMateThreadName].mLastPanoramaPackageId = nCurrentImageID;
            dictMateThreadInfo[strMateThreadName].mPanoramaStatus = 1;


            object[] args = new object[] { dictMateThreadInfo[strMateThreadName].mAllFrames + "", dictMateThreadInfo[strMateThreadName].mStitchSuccessed + "", dictMateThreadInfo[strMateThreadName].mStitchedFps + "", dictMateThreadInfo[strMateThreadName].mDecodeCount + "", dictMateThreadInfo[strMateThreadName].mfps + "" };

            lock (clientIPStringListLock)
            {
                if (mClientIPStringList.Count > 0 && mClientIPStringList[mCurrentSelectedClientIndex] == strMateThreadName)
                {
                    Application.Current.Dispatcher.BeginInvoke(new OneShowRealTimeStitchFrameNum(ShowRealTimeStitchFrameNum), args);
                }
            }
            return true;

        }

        private delegate void OneShowRuntimeImageDelegate(System.Windows.Controls.Image image, string para1, string para2);

        private delegate void OneShowRealTimeStitchFrameNum(string para1, string para2, string para3, string para4, string para5);

        /// <summary>
        /// Signature used to marshal mineresultCallback's arguments to the UI thread; the order
        /// must match the args array built there.
        /// </summary>
        private delegate void OneShowRealTimePanoramaResultDelegate(System.Windows.Controls.Image image, PanoramaResult para1, string para2, string para3, Bitmap scalebmp);

        /// <summary>
        /// Runs on the UI thread. It shows the scaled preview and barcode list only when the result
        /// belongs to the client selected in the list. The panorama image and scalebmp are disposed
        /// on every path, so callers must not use them afterwards.
        /// </summary>
        private void ShowRealTimePanoramaResult(System.Windows.Controls.Image image, PanoramaResult panoramaResult, string curMetaThreadID, string strCurrentStitchPath, Bitmap scalebmp)
        {
            lock (clientIPStringListLock)
            {
                if (mClientIPStringList.Count == 0)
                {
                    panoramaResult.panoramaImage.Dispose();
                    scalebmp.Dispose();
                    return;
                }

                // A result from another client is discarded, so the display never mixes clients.
                if (mClientIPStringList[mCurrentSelectedClientIndex] != curMetaThreadID)
                {
                    panoramaResult.panoramaImage.Dispose();
                    scalebmp.Dispose();
                    return;
                }
            }

            // The barcodes are converted again on the UI thread; a failure leaves the list null,
            // which ReloadRightListviewBarcodeInfo shows as 0 codes.
            List<GFunction.BarcodeInfo> tempListBarcodeInfo = null;
            try
            {
                if (panoramaResult.barcodes != null)
                {
                    tempListBarcodeInfo = GFunction.LoadBarcodeInfoFromConfig(panoramaResult.barcodes);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }

            image.BeginInit();
            image.Source = GFunction.BitmapToBitmapImage(scalebmp);
            image.EndInit();
            bool bequal = false;
            // The selection is checked again after the image is set, because the lock was released
            // in between.
            lock (clientIPStringListLock)
            {
                if (mClientIPStringList[mCurrentSelectedClientIndex].Equals(curMetaThreadID))
                {
                    bequal = true;
                }
            }
            if (bequal)
            {
                ReloadRightListviewBarcodeInfo(tempListBarcodeInfo);
            }

            panoramaResult.panoramaImage.Dispose();
            scalebmp.Dispose();

            // Forces a collection after each preview to release the large bitmaps promptly.
            GC.Collect();
        }

        /// <summary>
        /// Target of OneShowRealTimeStitchFrameNum; its parameter order matches the args arrays
        /// built in DoPanoramaByBuffer and DoPanoramaStitch.
        /// </summary>
        private void ShowRealTimeStitchFrameNum(string AllFrameNum, string stitchSuccessed, string stitchfps, string decodecount, string fps)
        {
            textBoxAll.Text = AllFrameNum;
            textBoxSucceed.Text = stitchSuccessed;
            textBoxStitchedFPS.Text = stitchfps;
            textBoxdecodeCounts.Text = decodecount;
            textBoxFPSNum.Text = fps;
        }

        /// <summary>
        /// 加载全景浏览中的全景图
        /// </summary>
        private void ReloadLeftListviewPanoramHistroy(string strPanoramItemDir)
        {
            // Lists panorama folders in descending name order and adds each .jpg in a folder's
            // "result" subfolder as a 320-wide thumbnail. It stops as soon as 10 entries exist. A
            // failing folder is logged and skipped; a failing root leaves the list as cleared or
            // partly filled.
            DirectoryInfo Dir = new DirectoryInfo(strPanoramItemDir);

            try
            {
                DirectoryInfo[] dirs = Dir.GetDirectories();
                Array.Sort(dirs, (s1, s2) => s2.Name.CompareTo(s1.Name));

                mListHistroyImageInfo.Clear();
                foreach (DirectoryInfo dir in dirs)
                {
                    try
                    {
                        if (Directory.Exists(dir.FullName + "\\result"))
                        {
                            FileInfo[] files = dir.GetFiles("result\\");

                            if (files != null && files.Length != 0)
                            {
                                foreach (FileInfo file in files)
                                {
                                    if (file.Name.EndsWith(".jpg"))
                                    {
                                        FileInfo jpgInfo = new FileInfo(dir.FullName + "\\result\\" + file.Name);

                                        mListHistroyImageInfo.Add(new GFunction.ImageCell()
                                        {
                                            ImageSource = GFunction.GetBitmapImage(jpgInfo.FullName, (int)jpgInfo.Length, 320),
                                            ImagePath = dir.FullName + "\\result\\" + file.Name,
                                            ImageName = file.Name
                                        });
                                        if (mListHistroyImageInfo.Count == 10)
                                        {
                                            return;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e.Message);
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }

        /// <summary>
        /// Adds a folder's "0.jpg" at the given position, but only when the folder has no
        /// "~run.dat". If the insert brings the list to 10, the last entry is dropped, leaving 9.
        /// </summary>
        private void InsertLeftListviewPanoramaItem(string strPanoramaPath, int index)
        {
            if (!File.Exists(strPanoramaPath + "\\~run.dat") && File.Exists(strPanoramaPath + "\\0.jpg"))
            {

                DirectoryInfo dir = new DirectoryInfo(strPanoramaPath);
                FileInfo jpgInfo = new FileInfo(strPanoramaPath + "\\0.jpg");
                mListHistroyImageInfo.Insert(index, new GFunction.ImageCell()
                {
                    ImageSource = GFunction.GetBitmapImage(jpgInfo.FullName, (int)jpgInfo.Length, 320),
                    ImagePath = dir.FullName + "\\0.jpg",
                    ImageName = dir.Name
                });
                if (mListHistroyImageInfo.Count == 10)
                {
                    mListHistroyImageInfo.RemoveAt(mListHistroyImageInfo.Count - 1);
                }
            }
        }

        /// <summary>
        /// Shows a history panorama in the selected tab. It loads the barcodes from the
        /// "~config&lt;index&gt;.json" beside the image, draws their outlines and fills the barcode
        /// list. A null or missing path blanks the tab and disables deletion.
        /// </summary>
        private void OpenSelectedHistroyPanoramaItem(string panoramaFilePath, string index)
        {
            if (!selectedTab.IsVisible)
            {
                selectedTab.Visibility = Visibility.Visible;
            }


            mHistroyPanoramaBarcodeList = null;

            if (panoramaFilePath == null || !File.Exists(panoramaFilePath))
            {
                imageSelected.Source = null;
                ReloadRightListviewBarcodeInfo(null);
                selectedTab.Header = "Histroy";
                btnDelete.IsEnabled = false;
                return;
            }

            btnDelete.IsEnabled = true;
            string panoramaDir = System.IO.Path.GetDirectoryName(panoramaFilePath);
            panoramaDir = panoramaDir + "\\";

            // The image sits in the folder's "result" subfolder, so the parent of that subfolder
            // names the panorama.
            selectedTab.Header = new DirectoryInfo(panoramaDir).Parent.Name;

            try
            {
                if (File.Exists(panoramaDir + "~config" + index + ".json"))
                {
                    // A missing or unreadable config leaves mHistroyPanoramaBarcodeList null, and
                    // the image is then shown without outlines.
                    List<Dynamsoft.Panorama.BarcodeInfo> barcodeArray = JsonConvert.DeserializeObject<List<Dynamsoft.Panorama.BarcodeInfo>>(File.ReadAllText(panoramaDir + "~config" + index + ".json"));

                    mHistroyPanoramaBarcodeList = GFunction.LoadBarcodeInfoFromConfig(barcodeArray);
                }

            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }

            FileInfo imageInfo = new FileInfo(panoramaFilePath);
            BitmapImage source = GFunction.GetBitmapImage(panoramaFilePath, (int)imageInfo.Length, 0);

            List<System.Drawing.Point[]> tempPointHistroy = new List<System.Drawing.Point[]>();

            if (mHistroyPanoramaBarcodeList != null && mHistroyPanoramaBarcodeList.Count > 0)
            {
                for (int i = 0; i < mHistroyPanoramaBarcodeList.Count; i++)
                {
                    tempPointHistroy.Add(mHistroyPanoramaBarcodeList[i].BarcodeRegionPoints);
                }
                // The outlines are drawn on a bitmap converted from the full-resolution image (the
                // 0 argument, unlike the 320 thumbnails), so the points from the config line up
                // with pixels.
                Bitmap scalebmp = GFunction.BitmapImageToBitmap(source);
                scalebmp = GFunction.DrawClosureLinesInPicture(scalebmp, tempPointHistroy, System.Drawing.Color.Blue, 4, System.Drawing.Drawing2D.DashStyle.Solid);
                imageSelected.Source = GFunction.BitmapToBitmapImage(scalebmp);
                scalebmp.Dispose();
            }
            else
            {
                imageSelected.Source = GFunction.GetBitmapImage(panoramaFilePath, (int)imageInfo.Length, 0);
            }

            ReloadRightListviewBarcodeInfo(mHistroyPanoramaBarcodeList);
        }

        /// <summary>
        /// Clears and refills the right-hand barcode list. A null list shows a count of 0; an empty
        /// list also shows 0, with no rows.
        /// </summary>
        private void ReloadRightListviewBarcodeInfo(List<GFunction.BarcodeInfo> barcodeInfos)
        {
            rightListView.Items.Clear();
            if (barcodeInfos == null)
            {
                textBoxCodeNum.Text = "0";
                return;
            }
            textBoxCodeNum.Text = barcodeInfos.Count + "";
            foreach (GFunction.BarcodeInfo tempbar in barcodeInfos)
            {
                rightListView.Items.Add(tempbar);
            }
        }

        private delegate void OnReloadBarcodeinfoviewDelegate(List<GFunction.BarcodeInfo> barcodeInfos);

        private delegate void OnReloadClientListviewDelegate(List<string> ipLists);

        /// <summary>
        /// Rebuilds the client list view from the shared list, numbering rows from 1. The header
        /// shows the selected client, or "Waiting..." when the list is empty.
        /// </summary>
        private void ReloadClientListview(List<string> ipLists)
        {
            clientListView.Items.Clear();

            if (ipLists == null)
            {
                return;
            }

            for (int i = 0; i < ipLists.Count; i++)
            {
                GFunction.ClientIPInfo tempIpInfo = new GFunction.ClientIPInfo();
                tempIpInfo.IPID = i + 1;
                tempIpInfo.IPString = ipLists[i];
                clientListView.Items.Add(tempIpInfo);
            }

            if (ipLists.Count == 0)
            {
                realTimeTab.Header = "Waiting...";
            }
            else
            {
                realTimeTab.Header = ipLists[mCurrentSelectedClientIndex];
            }
        }

        /// <summary>
        /// Hit-tests a click against the barcode outlines of the history panorama and opens the
        /// popup at the click point. The click is converted to image pixels by the ratio of pixel
        /// width to layout width; for example, 4000 pixels laid out 1000 wide gives 4, so a click
        /// at 250 hits pixel 1000.
        /// </summary>
        private void imageSelected_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            System.Windows.Point pt = e.GetPosition(imageSelected);
            double imageWidth = ((BitmapSource)imageSelected.Source).PixelWidth;
            double factor = imageWidth / imageSelected.ActualWidth;
            System.Drawing.Point locationInImage = new System.Drawing.Point((int)(pt.X * factor), (int)(pt.Y * factor));


            System.Windows.Point Pos1 = imageSelected.TransformToAncestor(selectGrid).Transform(new System.Windows.Point(0, 0));

            double realTimePointerX, realTimePointerY;
            if (mHistroyPanoramaBarcodeList != null)
            {
                foreach (GFunction.BarcodeInfo barcodeInfo in mHistroyPanoramaBarcodeList)
                {
                    if (GFunction.isPointInRect(locationInImage, barcodeInfo.BarcodeRegionPoints))
                    {
                        // The popup position in selectGrid is the image origin plus the click
                        // offset scaled by the current zoom.
                        realTimePointerX = (Pos1.X) + pt.X * sfr.ScaleX;
                        realTimePointerY = (Pos1.Y) + pt.Y * sfr.ScaleY;

                        double tempwidth = popupTips.Width;
                        double tempheight = 50;

                        // If the popup would pass the image's right or bottom edge, it is flipped
                        // to the left of or above the click. Its height is taken as 50.
                        if (realTimePointerX + tempwidth > imageSelected.ActualWidth * sfr.ScaleX + Pos1.X)
                        {
                            realTimePointerX = realTimePointerX - tempwidth;
                        }
                        if (realTimePointerY + tempheight > imageSelected.ActualHeight * sfr.ScaleY + Pos1.Y)
                        {
                            realTimePointerY = realTimePointerY - tempheight;
                        }

                        popupTips.Margin = new System.Windows.Thickness(realTimePointerX, realTimePointerY, 0, 0);
                        popupTips.DataContext = barcodeInfo;
                        ShowPopupTips();
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// One-shot timer that schedules the popup to close; ShowPopupTips replaces it on each
        /// show.
        /// </summary>
        Timer popupTimer;

        /// <summary>
        /// Shows the popup and records the time of this show in ticks. After 2000 ms the timer
        /// posts ClosePopup to the UI thread.
        /// </summary>
        private void ShowPopupTips()
        {
            lastTime = DateTime.Now.Ticks;
            popupTips.Visibility = Visibility.Visible;
            popupTimer = new Timer((state) =>
            {
                popupTips.Dispatcher.BeginInvoke(new OneClosePopupDelegate(ClosePopup), popupTips);
            }, null, 2000, Timeout.Infinite);

        }

        private delegate void OneClosePopupDelegate(StackPanel popup);
        private void ClosePopup(StackPanel popup)
        {

            // 20,000,000 ticks is 2 seconds (a tick is 100 ns). If the popup was shown again less
            // than 2 seconds ago, this call leaves it open and the later timer closes it.
            if (DateTime.Now.Ticks - lastTime >= 20000000)
            {
                popup.Visibility = Visibility.Hidden;
            }
        }

        private void imageSelected_MouseDown(object sender, MouseButtonEventArgs e)
        {
            isMouseLeftButtonDown = true;
            previousMousePoint = e.GetPosition(imageSelected);
        }
        private void imageSelected_MouseLeave(object sender, MouseEventArgs e)
        {
            isMouseLeftButtonDown = false;
        }
        /// <summary>
        /// Pans the zoomed history image by the movement since the press, applying each delta to
        /// the translate transform. Translation is clamped to half the overflow each way. For
        /// example, 1500 displayed in a 1000-wide viewer gives an overflow of 500, so tlt.X stays
        /// within -250 and 250. An image that fits its viewer is not moved on that axis.
        /// </summary>
        private void imageSelected_MouseMove(object sender, MouseEventArgs e)
        {
            if (isMouseLeftButtonDown)
            {

                System.Windows.Point currentMousePoint = e.GetPosition(imageSelected);
                double deltaX = currentMousePoint.X - previousMousePoint.X;
                double deltaY = currentMousePoint.Y - previousMousePoint.Y;

                double imageWidth = sfr.ScaleX * imageSelected.ActualWidth;
                double imageHeight = sfr.ScaleY * imageSelected.ActualHeight;

                if (imageWidth > scrollviewerImageSelected.ActualWidth)
                {
                    double offsetWidth = imageWidth - scrollviewerImageSelected.ActualWidth;
                    if (deltaX > 0)
                    {
                        tlt.X = tlt.X + deltaX < offsetWidth / 2 ? tlt.X + deltaX : offsetWidth / 2;
                    }
                    else if (deltaX < 0)
                    {
                        tlt.X = tlt.X + deltaX > -offsetWidth / 2 ? tlt.X + deltaX : -offsetWidth / 2;
                    }
                }
                if (imageHeight > scrollviewerImageSelected.ActualHeight)
                {
                    double offsetHeight = imageHeight - scrollviewerImageSelected.ActualHeight;

                    if (deltaY > 0)
                    {
                        tlt.Y = tlt.Y + deltaY < offsetHeight / 2 ? tlt.Y + deltaY : offsetHeight / 2;
                    }
                    else if (deltaY < 0)
                    {
                        tlt.Y = tlt.Y + deltaY > -offsetHeight / 2 ? tlt.Y + deltaY : -offsetHeight / 2;
                    }
                }
            }
        }
        private void imageSelected_MouseUp(object sender, MouseButtonEventArgs e)
        {
            isMouseLeftButtonDown = false;
        }
        /// <summary>
        /// Zooms the history image about its centre by Delta/2000 per event; one 120-unit notch
        /// adds 0.06. The scale is capped where the displayed width reaches the source width.
        /// Zooming out to 1 or below resets scale and pan. Otherwise the pan is realigned using the
        /// size before this step.
        /// </summary>
        private void imageSelected_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            double imageHeight = imageSelected.Source.Height;
            double imageWidth = imageSelected.Source.Width;

            System.Windows.Point mousePoint = e.GetPosition(imageSelected);

            System.Windows.Point Pos1 = imageSelected.TransformToAncestor(selectGrid).Transform(new System.Windows.Point(0, 0));

            double realWidth = imageSelected.ActualWidth * sfr.ScaleX;
            double realHeight = imageSelected.ActualHeight * sfr.ScaleY;

            double factor;
            factor = e.Delta / 2000.0;
            sfr.CenterX = imageSelected.ActualWidth / 2;
            sfr.CenterY = imageSelected.ActualHeight / 2;
            sfr.ScaleX = sfr.ScaleX + factor;

            if (sfr.ScaleX * imageSelected.ActualWidth >= imageWidth)
            {
                sfr.ScaleX = imageWidth / imageSelected.ActualWidth;
            }
            sfr.ScaleY = sfr.ScaleX;

            // Zooming out to a scale of 1 or below snaps back to unzoomed, with no pan.
            if (sfr.ScaleX <= 1 && sfr.ScaleY <= 1 && e.Delta < 0)
            {
                sfr.ScaleX = 1;
                sfr.ScaleY = 1;
                tlt.X = 0;
                tlt.Y = 0;
                return;
            }

            if (realWidth >= scrollviewerImageSelected.ActualWidth)
            {
                // If the image's left edge is inside the grid, the translation moves to +half the
                // overflow; if its right edge is inside the viewer, it moves to -half. This keeps
                // the view from exposing blank space.
                if (Pos1.X >= 0)
                {
                    tlt.X = (realWidth - scrollviewerImageSelected.ActualWidth) / 2;
                }
                else if (Pos1.X + realWidth <= scrollviewerImageSelected.ActualWidth)
                {
                    tlt.X = -(realWidth - scrollviewerImageSelected.ActualWidth) / 2;
                }
            }
            if (realHeight >= scrollviewerImageSelected.ActualHeight)
            {
                if (Pos1.Y >= 0)
                {
                    tlt.Y = (realHeight - scrollviewerImageSelected.ActualHeight) / 2;
                }
                else if (Pos1.Y + realHeight <= scrollviewerImageSelected.ActualHeight)
                {
                    tlt.Y = -(realHeight - scrollviewerImageSelected.ActualHeight) / 2;
                }
            }

        }
        /// <summary>
        /// A size change invalidates zoom and pan, so both are reset.
        /// </summary>
        private void imageSelected_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            tlt.X = 0;
            tlt.Y = 0;
            sfr.ScaleX = 1;
            sfr.ScaleY = 1;
        }

        /// <summary>
        /// Deletes the selected history panorama after confirmation. Confirmation is asked only
        /// when the file exists, but the entry is removed from the list either way. After
        /// reloading, the same index is reselected, or the last one if the list got shorter.
        /// </summary>
        private void btnDelete_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            int selectedIndex = listViewHistroy.SelectedIndex;
            if (selectedIndex >= 0)
            {
                string filePath = mListHistroyImageInfo[selectedIndex].ImagePath;

                if (File.Exists(filePath))
                {
                    if (MessageBox.Show(this, "Are you sure you want to delete this Panorama file?", "",
                       MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes) != MessageBoxResult.Yes)
                    {
                        return;
                    }
                }

                string strFileName = mListHistroyImageInfo[selectedIndex].ImageName;
                mListHistroyImageInfo.RemoveAt(selectedIndex);

                FileInfo fileInfo = new FileInfo(filePath);
                fileInfo.Delete();
                ReloadLeftListviewPanoramHistroy(mRootDir);

                if (mListHistroyImageInfo.Count > selectedIndex)
                {
                    listViewHistroy.SelectedIndex = selectedIndex;
                }
                else
                {
                    listViewHistroy.SelectedIndex = mListHistroyImageInfo.Count - 1;
                }
            }
        }


        private void btHideButton_MouseEnter(object sender, MouseEventArgs e)
        {
            ((Button)sender).BorderBrush = System.Windows.Media.Brushes.Gray;
            ((Button)sender).BorderThickness = new Thickness(0.5);
            ((Button)sender).Opacity = 0.5;
        }

        private void btHideButton_MouseLeave(object sender, MouseEventArgs e)
        {
            ((Button)sender).BorderBrush = null;
            ((Button)sender).BorderThickness = new Thickness(0);
            ((Button)sender).Opacity = 1;
        }

        /// <summary>
        /// Toggles one of three side panels based on the name prefix of the clicked button. A
        /// collapsed panel shrinks to 1 pixel and is hidden, and the paired button swaps in so it
        /// can be reopened. Reopening restores fixed sizes of 200, 200 and 250.
        /// </summary>
        private void btHideButton_Click(object sender, RoutedEventArgs e)
        {

            if (((Button)sender).Name.StartsWith("btBottom"))
            {
                mHidePanels[HIDE_TYPE.HIDE_BOTTOM] = !mHidePanels[HIDE_TYPE.HIDE_BOTTOM];
                if (mHidePanels[HIDE_TYPE.HIDE_BOTTOM])
                {
                    bottomPanel.Height = 1;
                    bottomPanel.Visibility = Visibility.Hidden;
                    btBottom.Visibility = Visibility.Collapsed;
                    btBottom2.Visibility = Visibility.Visible;
                }
                else
                {
                    bottomPanel.Height = 200;
                    bottomPanel.Visibility = Visibility.Visible;
                    btBottom.Visibility = Visibility.Visible;
                    btBottom2.Visibility = Visibility.Collapsed;
                }
            }
            else if (((Button)sender).Name.StartsWith("btLeft"))
            {
                mHidePanels[HIDE_TYPE.HIDE_LEFT] = !mHidePanels[HIDE_TYPE.HIDE_LEFT];
                if (mHidePanels[HIDE_TYPE.HIDE_LEFT])
                {
                    leftPanel.Width = 1;
                    leftPanel.Visibility = Visibility.Hidden;
                    btLeft.Visibility = Visibility.Collapsed;
                    btLeft2.Visibility = Visibility.Visible;
                }
                else
                {
                    leftPanel.Width = 200;
                    leftPanel.Visibility = Visibility.Visible;
                    btLeft.Visibility = Visibility.Visible;
                    btLeft2.Visibility = Visibility.Collapsed;
                }
            }
            else if (((Button)sender).Name.StartsWith("btRight"))
            {
                mHidePanels[HIDE_TYPE.HIDE_RIGHT] = !mHidePanels[HIDE_TYPE.HIDE_RIGHT];
                if (mHidePanels[HIDE_TYPE.HIDE_RIGHT])
                {
                    rightListView.Width = 1;
                    rightListView.Visibility = Visibility.Hidden;
                    btRight.Visibility = Visibility.Collapsed;
                    btRight2.Visibility = Visibility.Visible;
                }
                else
                {
                    rightListView.Width = 250;
                    rightListView.Visibility = Visibility.Visible;
                    btRight.Visibility = Visibility.Visible;
                    btRight2.Visibility = Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Server buttons change state only when binding succeeded. Settings stay disabled while
        /// the server runs, because createTcpConnect reads settings.json only at start.
        /// </summary>
        private void btnStartServer_Click(object sender, RoutedEventArgs e)
        {
            if (createTcpConnect())
            {
                btnStartServer.IsEnabled = false;
                btnCloseServer.IsEnabled = true;
                btnSettings.IsEnabled = false;
            }
        }

        /// <summary>
        /// Stops the server synchronously on the UI thread, so the window waits for every receive
        /// thread to be joined.
        /// </summary>
        private void btnCloseServer_Click(object sender, RoutedEventArgs e)
        {
            CloseTcpConnect();
            btnStartServer.IsEnabled = true;
            btnCloseServer.IsEnabled = false;
            btnSettings.IsEnabled = true;
            ReloadRightListviewBarcodeInfo(null);

        }

        private void btnSettings_Click(object sender, RoutedEventArgs e)
        {
            Settings subWindow = new Settings();
            subWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            subWindow.Owner = this;
            subWindow.ShowDialog();
        }

        /// <summary>
        /// On the real-time tab, shows the barcodes of the client named in the tab header, from its
        /// "~config.json", under its stitcher lock. On the history tab, reopens the selected
        /// history item with the same underscore suffix rule as the list handler.
        /// </summary>
        private void tabControlMain_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            switch (tabControlMain.SelectedIndex)
            {
                case 0:
                    ReloadRightListviewBarcodeInfo(null);

                    // The header holds either a client key or "Waiting..."; only a key present in
                    // the dictionary loads barcodes.
                    if (dictMateThreadInfo.ContainsKey(realTimeTab.Header as string))
                    {
                        lock (dictMateThreadInfo[realTimeTab.Header as string].mStitcherLock)
                        {

                            if (File.Exists(dictMateThreadInfo[realTimeTab.Header as string].mPanoramaPathName + "~config.json"))
                            {
                                List<GFunction.BarcodeInfo> tempBarcodes = GFunction.LoadBarcodeInfoFromConfig(JsonConvert.DeserializeObject<List<Dynamsoft.Panorama.BarcodeInfo>>(File.ReadAllText(dictMateThreadInfo[realTimeTab.Header as string].mPanoramaPathName + "~config.json")));
                                ReloadRightListviewBarcodeInfo(tempBarcodes);
                            }
                        }
                    }


                    break;
                case 1:
                    string specFileName = "_0";
                    string imagePath = null;

                    int selectedIndex = listViewHistroy.SelectedIndex;
                    if (selectedIndex >= 0)
                    {
                        imagePath = mListHistroyImageInfo[selectedIndex].ImagePath;
                        string strFileName = mListHistroyImageInfo[selectedIndex].ImageName;
                        int nFind = strFileName.IndexOf("_");
                        int nLastFind = strFileName.IndexOf(".jpg");
                        if (nFind >= 0)
                        {
                            specFileName = strFileName.Substring(nFind, nLastFind - nFind);
                        }
                    }

                    OpenSelectedHistroyPanoramaItem(imagePath, specFileName);

                    break;
            }

        }

        /// <summary>
        /// One-time setup. It clears the hide-button borders, seeds the three panel flags, binds
        /// the history collection, reads the panorama root from settings.json and loads the history
        /// list.
        /// </summary>
        private void InitElement()
        {

            btBottom2.BorderBrush = btLeft2.BorderBrush = btRight2.BorderBrush = btBottom.BorderBrush = btLeft.BorderBrush = btRight.BorderBrush = null;
            btBottom2.BorderThickness = btLeft2.BorderThickness = btRight2.BorderThickness = btBottom.BorderThickness = btLeft.BorderThickness = btRight.BorderThickness = new Thickness(0);
            mHidePanels.Add(HIDE_TYPE.HIDE_LEFT, false);
            mHidePanels.Add(HIDE_TYPE.HIDE_RIGHT, false);
            mHidePanels.Add(HIDE_TYPE.HIDE_BOTTOM, false);

            btnStartServer.IsEnabled = true;
            btnCloseServer.IsEnabled = false;

            mListHistroyImageInfo = new ObservableCollection<GFunction.ImageCell>();
            listViewHistroy.ItemsSource = mListHistroyImageInfo;

            if (File.Exists("settings.json"))
            {
                string serverData = File.ReadAllText("settings.json");
                if (serverData != null && serverData.Length > 0)
                {
                    SettingsValue setting = JsonConvert.DeserializeObject<SettingsValue>(serverData);
                    mRootDir = setting.panoramaRootDir + "\\";
                }
            }
            ReloadLeftListviewPanoramHistroy(mRootDir);
        }



        /// <summary>
        /// Resets the counters and preview and reloads history, on the UI thread. Invoke blocks the
        /// caller until that is done; StartListen calls this while holding clientIPStringListLock.
        /// </summary>
        public void RefreshUI()
        {
            DirectoryInfo root = new DirectoryInfo(mRootDir);

            Application.Current.Dispatcher.Invoke(new Action(() =>
            {

                try
                {
                    textBoxAll.Text = "0";
                    textBoxSucceed.Text = "0";
                    textBoxStitchedFPS.Text = "0";
                    textBoxdecodeCounts.Text = "0";
                    textBoxFPSNum.Text = "0";
                    textBoxCodeNum.Text = "0";
                    imagePanoram.Source = null;

                    ReloadLeftListviewPanoramHistroy(mRootDir);

                    if (dictMateThreadInfo.Count == 0)
                    {
                        realTimeTab.Header = "Waiting...";
                    }

                    tabControlMain.SelectedIndex = 0;
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                }
            }));

        }

        /// <summary>
        /// Called with the folder of a finished panorama. It posts a reset of the counters and
        /// preview to the UI thread, and inserts the folder at the top of history when the list is
        /// empty or its first entry's name sorts before the folder name. The list is then reloaded
        /// with the previous selection kept, or the last row chosen if the list got shorter.
        /// </summary>
        public void SavePanoramResult(string strPanoramaPath)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {

                try
                {
                    textBoxSucceed.Text = "0";
                    textBoxAll.Text = "0";
                    textBoxStitchedFPS.Text = "0";
                    textBoxCodeNum.Text = "0";
                    textBoxdecodeCounts.Text = "0";
                    textBoxFPSNum.Text = "0";
                    imagePanoram.Source = null;

                    if (tabControlMain.SelectedIndex == 0)
                    {
                        ReloadRightListviewBarcodeInfo(null);
                    }

                    if (mListHistroyImageInfo.Count == 0 || (mListHistroyImageInfo.Count > 0 && mListHistroyImageInfo[0].ImageName.CompareTo(new DirectoryInfo(strPanoramaPath).Name) < 0))
                    {
                        InsertLeftListviewPanoramaItem(strPanoramaPath, 0);
                    }

                    int tempIndex = listViewHistroy.SelectedIndex;
                    ReloadLeftListviewPanoramHistroy(mRootDir);
                    if (mListHistroyImageInfo.Count > tempIndex)
                    {
                        listViewHistroy.SelectedIndex = tempIndex;
                    }
                    else
                    {
                        listViewHistroy.SelectedIndex = mListHistroyImageInfo.Count - 1;
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                }
            }));
        }

        protected override void OnClosed(EventArgs e)
        {
            // Closes every other window of the application, such as an open previewer or settings
            // dialog, along with the main window.
            foreach (Window win in Application.Current.Windows)
            {
                if (win != this)
                {
                    win.Close();
                }
            }
            base.OnClosed(e);
        }

        /// <summary>
        /// A click on a history thumbnail switches to the history tab; a double click also opens
        /// that image in the modal previewer.
        /// </summary>
        private void leftViewitem_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (tabControlMain.SelectedIndex != 1)
            {
                tabControlMain.SelectedIndex = 1;
            }

            if (e.ClickCount == 2)
            {
                OpenImagePreviewer(((GFunction.ImageCell)((FrameworkElement)sender).DataContext).ImagePath);
            }
        }


    }
}
