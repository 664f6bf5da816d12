/*
 * Scales an image file to exactly width by height, stretching it without keeping its aspect ratio,
 * and saves the result as JPEG whatever the extension of thumbnailPath.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace ZHWYKJ.Tool
{
    public static class PictureCut
    {
        public static void MakeThumbnail(string originalImagePath, string thumbnailPath, int width, int height)
        {
            using (Image original = Image.FromFile(originalImagePath))
            using (Bitmap thumbnail = new Bitmap(width, height))
            {
                using (Graphics g = Graphics.FromImage(thumbnail))
                {
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.DrawImage(original, new Rectangle(0, 0, width, height));
                }
                // Save runs after the Graphics is disposed, so the drawing is finished.
                // Image.FromFile keeps the source file locked until disposal, so thumbnailPath
                // must not be the original's path.
                thumbnail.Save(thumbnailPath, ImageFormat.Jpeg);
            }
        }
    }
}
