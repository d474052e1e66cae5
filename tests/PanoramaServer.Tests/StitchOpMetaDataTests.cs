/*
 * Tests StitchOpMetaData's session files in a fresh temporary folder: each test instance creates a
 * unique directory, has the session create its panorama path there, and deletes the whole tree
 * afterwards. One test checks that SaveTmp writes the image and barcode files only as far as the
 * result carries them; the other checks that Reset clears the session's state and removes the tmp
 * folder only when asked.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using Dynamsoft.Panorama;
using Xunit;

namespace PanoramaServer.Tests
{
    public class StitchOpMetaDataTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every fact, so the Guid gives each test its own folder
        /// and no files are shared between tests.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
        readonly StitchOpMetaData session = new StitchOpMetaData();

        public StitchOpMetaDataTests()
        {
            Directory.CreateDirectory(root);
            Assert.True(session.CreateNewPanoramaPath(root));
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        [Fact]
        public void SaveTmpWritesTheImageAndKeepsTheBarcodeFileInStepWithIt()
        {
            string path = session.mPanoramaPathName;
            List<Dynamsoft.Panorama.BarcodeInfo> barcodes = new List<Dynamsoft.Panorama.BarcodeInfo> { new Dynamsoft.Panorama.BarcodeInfo { barcodeText = "A" } };

            // Barcodes without an image are expected to write neither file.
            session.SaveTmp(new PanoramaResult { barcodes = barcodes }, "127.0.0.1:5000");
            Assert.False(File.Exists(path + "127.0.0.1.jpg"));
            Assert.False(File.Exists(path + "~config.json"));

            using (Bitmap image = new Bitmap(40, 20))
            {
                session.SaveTmp(new PanoramaResult { panoramaImage = image, barcodes = barcodes }, "127.0.0.1:5000");
                Assert.True(File.Exists(path + "127.0.0.1.jpg"));
                Assert.True(File.Exists(path + "~config.json"));

                // With barcodes null, the image stays and ~config.json is expected to be removed,
                // so the barcode file follows the latest result.
                session.SaveTmp(new PanoramaResult { panoramaImage = image }, "127.0.0.1:5000");
                Assert.True(File.Exists(path + "127.0.0.1.jpg"));
                Assert.False(File.Exists(path + "~config.json"));
            }
        }

        [Fact]
        public void ResetRemovesTheTmpFolderOnlyWhenAsked()
        {
            string path = session.mPanoramaPathName;
            Directory.CreateDirectory(path + "tmp\\");
            File.WriteAllText(path + "tmp\\1.jpg", "frame");

            session.Reset(false);
            Assert.True(Directory.Exists(path + "tmp\\"));
            Assert.False(File.Exists(path + "~run.dat"));
            Assert.Equal("", session.mPanoramaPathName);
            Assert.Equal(-1, session.mCurrentSavedFrameId);

            // Reset(false) emptied the path, so it is restored to let Reset(true) find the tmp
            // folder.
            session.mPanoramaPathName = path;
            session.Reset(true);
            Assert.False(Directory.Exists(path + "tmp\\"));
        }
    }
}
