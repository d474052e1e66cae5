/*
 * Holds the state of one panorama stitching session: its socket, worker thread, PanoramaStitcher,
 * output directory, frame ids and success, failure and duplicate counters. CreateNewPanoramaPath
 * must run first, since SaveTmp, Save and Reset build every file path from mPanoramaPathName.
 * SaveTmp and Save write the stitched image and its barcode JSON under mStitcherLock. Release
 * shuts the session down in order: abort flag, socket, thread join, stitcher, then Reset. Abort
 * and operation status are each read and written under their own lock.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Net.Sockets;
using Dynamsoft.Panorama;
using Newtonsoft.Json;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;

namespace PanoramaServer
{
    class StitchOpMetaData
    {
        public StitchOpMetaData()
        {

            // Only these fields are set here; counters and ids keep their zero defaults until
            // Reset, which also sets mCurrentSavedFrameId to -1.
            mbAbort = false;
            mSocket = null;
            mStitcherInner = null;
            mPanoramaStatus = -1;
            mStitcherLock = new object();
            mReleaseLock = new object();
            mLockTmpFile = new object();
            mLockFrameId = new object();
        }

        /// <summary>
        /// Backing store for mbAbort; every access also goes through the property's lock.
        /// </summary>
        private volatile bool m_bAbort;

        private object mlocker = new object();

        public bool mbAbort
        {
            get
            {
                lock (mlocker)
                {
                    return m_bAbort;
                }
            }
            set
            {
                lock (mlocker)
                {
                    m_bAbort = value;
                }
            }
        }

        public Socket mSocket { get; set; }

        public PanoramaStitcher mStitcherInner { get; set; }

        public int mPanoramaStatus { get; set; }

        public string mPanoramaPathName { get; set; }

        //用于应答控制状态--
        private volatile int OpStatus;
        private object mlockerStatus = new object();
        public int mOpStatus
        {
            get
            {
                lock (mlockerStatus)
                {
                    return OpStatus;
                }
            }
            set
            {
                lock (mlockerStatus)
                {
                    OpStatus = value;
                }
            }
        }

        public Thread mThreadHandler { get; set; }

        /// <summary>
        /// mStitcherLock serializes SaveTmp and Save; mReleaseLock guards the socket and stitcher
        /// teardown in Release.
        /// </summary>
        public object mStitcherLock;
        public object mReleaseLock;

        public int mStitchSuccessed { get; set; }

        public int mStitchFailed { get; set; }

        public int mDuplicated { get; set; }

        public int mStitchedFps { get; set; }

        public int mDecodeCount { get; set; }

        public DateTime lastTime { get; set; }
        public int mfps { get; set; }

        public int mAllFrames { get; set; }

        public System.Int32 mLastPanoramaPackageId { get; set; }

        public System.Int32 mCurrentFrameId { get; set; }

        public System.Int32 mCurrentSavedFrameId { get; set; }

        public object mLockTmpFile;
        public string mTmpFrameFile { get; set; }

        public object mLockFrameId;

        public bool CreateNewPanoramaPath( string rootDir)
        {
            DateTime today = DateTime.Now;
            // The directory name is rootDir followed by the year, two-digit month, day, hour,
            // minute and second and three-digit milliseconds, ending in a backslash, so rootDir
            // must itself end in a separator. Two calls in the same millisecond yield the same
            // path.
            string pathName = rootDir + today.Year + today.Month.ToString("00") + today.Day.ToString("00")
                + today.Hour.ToString("00") + today.Minute.ToString("00") + today.Second.ToString("00") +
                today.Millisecond.ToString("000") + "\\";


            // CreateDirectory returns the directory even when it already exists; a false Exists
            // result makes the method return false without setting the session path.
            DirectoryInfo dirInfo = Directory.CreateDirectory(pathName);

            if (!dirInfo.Exists)
            {
                return false;
            }

            //这个标志存在则服务在运行，标志不存在则服务关闭
            this.mPanoramaPathName = pathName;
            // The working frame file ~temp.jpg lives inside the session directory and is deleted
            // by Reset.
            this.mTmpFrameFile = this.mPanoramaPathName + "~temp.jpg";


            if (!File.Exists(mPanoramaPathName + "~run.dat"))
            {
                File.Create(mPanoramaPathName + "~run.dat").Close();
            }

            return true;
        }

        /// <summary>
        /// Removes the tmp subfolder, deleting its files first because DirectoryInfo.Delete without
        /// recursion needs an empty folder, then the run flag and the temp frame, and then clears
        /// paths, ids and counters. A failing deletion skips the remaining deletions, but the field
        /// resets below still run.
        /// </summary>
        public void Reset(bool bDeleteTmpDir = true)
        {
            this.mbAbort = false;


            try
            {
                if (bDeleteTmpDir)
                {
                    //删除tmp
                    DirectoryInfo tmpDirInfo = new DirectoryInfo(this.mPanoramaPathName + "tmp\\");
                    if (tmpDirInfo.Exists)
                    {

                        FileInfo[] files = tmpDirInfo.GetFiles();
                        foreach (FileInfo file in files)
                        {
                            file.Delete();
                        }
                        tmpDirInfo.Delete();
                    }
                }

                //删除标志
                if (File.Exists(this.mPanoramaPathName + "~run.dat"))
                {
                    File.Delete(this.mPanoramaPathName + "~run.dat");
                }

                //删除temp文件
                if (File.Exists(this.mTmpFrameFile))
                {
                    File.Delete(this.mTmpFrameFile);
                }

            }
            catch (System.Exception ex)
            {
                Console.WriteLine(ex.Message);
            }




            this.mPanoramaPathName = "";
            this.mPanoramaStatus = -1;
            this.mOpStatus = 0;
            this.mLastPanoramaPackageId = 0;
            this.mCurrentFrameId = 0;
            this.mTmpFrameFile = "";
            this.mCurrentSavedFrameId = -1;

            this.mStitchFailed = 0;
            this.mDuplicated = 0;
            this.mStitchSuccessed = 0;

            this.mAllFrames = 0;

        }

        /// <summary>
        /// Writes the latest panorama as &lt;ip&gt;.jpg in the session directory, overwriting the
        /// previous one. ~config.json is kept in step: rewritten with the serialized barcodes, or
        /// deleted when there are none so it never describes an older image. Does nothing when the
        /// result has no image.
        /// </summary>
        public void SaveTmp(PanoramaResult panoramaResult, string ip)
        {
            if (panoramaResult.panoramaImage != null)
            {
                lock (mStitcherLock)
                {

                    // Drops a port suffix so the file name is the host alone: "host:8090" becomes
                    // "host".
                    int portIndex = ip.IndexOf(":");
                    if (portIndex >= 0)
                    {
                        ip = ip.Substring(0, portIndex);
                    }

                    Bitmap bitmap = panoramaResult.panoramaImage;

                    bitmap.Save(mPanoramaPathName + ip + ".jpg", ImageFormat.Jpeg);

                    if(panoramaResult.barcodes != null)
                    {
                        string barcodes = JsonConvert.SerializeObject(panoramaResult.barcodes);

                        FileStream fs = new FileStream(mPanoramaPathName + "~config.json", FileMode.Create, FileAccess.Write);

                        byte[] buf = Encoding.UTF8.GetBytes(barcodes);

                        fs.Write(buf, 0, buf.Length);

                        fs.Flush();

                        fs.Close();
                    }
                    else
                    {
                        if ( File.Exists(mPanoramaPathName + "~config.json"))
                        {
                            File.Delete(mPanoramaPathName + "~config.json");
                        }
                    }

                }


            }

        }

        /// <summary>
        /// Unlike SaveTmp, keeps every result: the image goes to
        /// result\&lt;ip&gt;_&lt;index&gt;.jpg and the barcodes to
        /// result\~config_&lt;index&gt;.json, so distinct indexes never overwrite each other. With
        /// no barcodes, no JSON is written for that index.
        /// </summary>
        public void Save(PanoramaResult panoramaResult, string ip, int index)
        {
            if (panoramaResult.panoramaImage != null)
            {
                lock (mStitcherLock)
                {

                    int portIndex = ip.IndexOf(":");
                    if (portIndex >= 0)
                    {
                        ip = ip.Substring(0, portIndex);
                    }

                    // The result folder is created on first use.
                    if (!Directory.Exists(mPanoramaPathName + "result\\"))
                    {
                        Directory.CreateDirectory(mPanoramaPathName + "result\\");
                    }


                    Bitmap bitmap = panoramaResult.panoramaImage;



                    bitmap.Save(mPanoramaPathName + "result\\" + ip + "_" + index + ".jpg", ImageFormat.Jpeg);


                    if (panoramaResult.barcodes != null)
                    {
                        string barcodes = JsonConvert.SerializeObject(panoramaResult.barcodes);

                        FileStream fs = new FileStream(mPanoramaPathName + "result\\~config_" + index + ".json", FileMode.Create, FileAccess.Write);

                        byte[] buf = Encoding.UTF8.GetBytes(barcodes);

                        fs.Write(buf, 0, buf.Length);

                        fs.Flush();

                        fs.Close();
                    }

                }


            }

        }

        public void Release( int timeout = Timeout.Infinite)
        {
            // The abort flag is raised before anything is torn down, so code reading mbAbort
            // during the wait below already sees it.
            mbAbort = true;

            lock (mReleaseLock)
            {
                if (this.mSocket != null)
                {
             
                    mSocket.Close();
                    mSocket = null;

                }
            }

            if (this.mThreadHandler != null)
            {
                // Join has no time limit, so Release blocks until the thread ends; the stitcher is
                // stopped only after that, in a second lock section.
                this.mThreadHandler.Join();
                this.mThreadHandler = null;
            }


            lock (mReleaseLock)
            {

                if (this.mStitcherInner != null)
                {
                    this.mStitcherInner.StopPanoramaStitching();
                    this.mStitcherInner.Release();
                    this.mStitcherInner = null;
                }

          }

            // Reset runs last, after the thread has ended, and removes the session's temporary
            // files and clears its counters.
            this.Reset();

        }
    }
}
