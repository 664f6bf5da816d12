/*
 * Tests the file jobs of WxPayManager. Each test instance points every Path entry of setting.ini
 * at a new temporary folder and sets every MaxTime watermark to yesterday at midnight. A test then
 * writes a media file named with today's date and runs a job. It checks that a 300x300 JPEG
 * thumbnail appears in the matching folder and that the watermark has moved to today at midnight.
 * Video thumbnails depend on ffmpeg being installed at /usr/bin/ffmpeg.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using CalroLix;
using ZHWYKJ.Tool;
using Xunit;

namespace WeChartDataService.Tests
{
    public class FileTests : JobTest
    {
        /// <summary>
        /// xunit builds a new instance for each test, so each test gets its own folder; the
        /// trailing "/" is needed because the paths below are built by concatenation.
        /// </summary>
        private string root = Path.Combine(Path.GetTempPath(), "wechart-files-" + Guid.NewGuid().ToString("N")) + "/";
        private string month = DateTime.Now.ToString("yyyyMM");
        private string day = DateTime.Now.ToString("yyyyMMdd");
        private iniFile ini = new iniFile(Path.Combine(Dir, "setting.ini"));

        public FileTests()
        {
            foreach (string key in new[] { "FileBranchPath", "FileChanpinPath", "FileAllInfoPath", "FileGardenPath", "FileProductPath", "ImageGardenProductPath", "ImageSPPath", "ImageRefundPath", "ImageEvelatePath" })
            {
                ini.SetValue("Path", key, root + key + "/");
            }
            foreach (string key in new[] { "MaxTimeBranch", "MaxTimeChanPin", "MaxTimeAllInfo", "MaxTimeGarden", "MaxTimeProduct", "MaxTimeImageGardenProduct", "MaxTimeImageSP", "MaxTimeImageRefund", "MaxTimeImageEvelate" })
            {
                // Yesterday at 00:00:00, so files dated today are newer than every watermark.
                ini.SetValue("Path", key, DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd 00:00:00"));
            }
            ini.SetValue("Path", "FfmpegPath", "/usr/bin/ffmpeg");
        }

        [Fact]
        public void CatchImageMakesAThumbnailOfANewVideo()
        {
            // The thumbnail is expected under SuoLueImg with the same month folder and name, but
            // with .jpg instead of .mp4.
            string video = root + "FileBranchPath/AddVideo/" + month + "/" + day + "_0601.mp4";
            Directory.CreateDirectory(Path.GetDirectoryName(video));
            // Generates a one-second 640x360 test-pattern clip; -y overwrites any earlier file.
            Process.Start("/usr/bin/ffmpeg", "-loglevel error -f lavfi -i testsrc=duration=1:size=640x360:rate=10 -y " + video).WaitForExit();

            manager.CatchImage();

            string image = root + "FileBranchPath/SuoLueImg/" + month + "/" + day + "_0601.jpg";
            // Polls up to 100 times at 200 ms, about 20 seconds, because the test does not assume
            // the thumbnail exists when CatchImage returns.
            for (int i = 0; i < 100 && !File.Exists(image); i++)
            {
                Thread.Sleep(200);
            }
            Thread.Sleep(500);
            using (Image thumbnail = Image.FromFile(image))
            {
                // The 640x360 source comes out exactly 300x300, so the thumbnail does not keep the
                // aspect ratio.
                Assert.Equal(new Size(300, 300), thumbnail.Size);
            }
            Assert.Equal(DateTime.Now.ToString("yyyy-MM-dd 00:00:00"), new SettingManager().MaxTimeBranch);
        }

        [Fact]
        public void SetImageCutMakesThumbnailsOfNewImages()
        {
            string product = root + "ImageGardenProductPath/ProductImage/" + month + "/" + day + "_a.png";
            // Product images sit in a month folder (yyyyMM), SP images in a day folder (yyyyMMdd);
            // their thumbnails keep the same layout under the Cut folders.
            string sp = root + "ImageSPPath/SP_Images/" + day + "/" + day + "_b.png";
            foreach (string file in new[] { product, sp })
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                using (Bitmap image = new Bitmap(640, 480))
                {
                    image.Save(file, ImageFormat.Png);
                }
            }

            // One call handles both folders, so both watermarks are checked below.
            manager.SetImageCut();

            foreach (string thumbnail in new[] { root + "ImageGardenProductPath/ProductImageCut/" + month + "/" + day + "_a.jpg", root + "ImageSPPath/SP_ImagesCut/" + day + "/" + day + "_b.jpg" })
            {
                using (Image image = Image.FromFile(thumbnail))
                {
                    Assert.Equal(new Size(300, 300), image.Size);
                }
            }
            SettingManager setting = new SettingManager();
            Assert.Equal(DateTime.Now.ToString("yyyy-MM-dd 00:00:00"), setting.MaxTimeImageGardenProduct);
            Assert.Equal(DateTime.Now.ToString("yyyy-MM-dd 00:00:00"), setting.MaxTimeImageSP);
        }
    }
}
