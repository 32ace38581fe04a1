/*
 * Reduces a bitmap to a 64-bit average hash: the image is drawn at 8×8, each pixel is converted to
 * gray, and one bit is set for every pixel at or above the mean.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;

namespace QuarkQlip
{
    public static class ImageFingerprint
    {
        // 8×8平均ハッシュ
        public static ulong ComputeAverageHash(Bitmap src)
        {
            using var thumb = new Bitmap(8, 8);
            using (var g = Graphics.FromImage(thumb))
            {
                g.CompositingQuality = CompositingQuality.HighSpeed;
                g.InterpolationMode = InterpolationMode.Low;
                g.DrawImage(src, 0, 0, 8, 8);
            }
            var gray = new byte[64];
            int k = 0;
            for (int y = 0; y < 8; y++)
                for (int x = 0; x < 8; x++)
                {
                    var c = thumb.GetPixel(x, y);
                    gray[k++] = (byte)((c.R * 299 + c.G * 587 + c.B * 114) / 1000);
                }
            double avg = gray.Average(b => b);
            ulong bits = 0UL;
            // Bit i is pixel x + 8y in row order; a uniform image has every gray equal to the
            // mean, so all 64 bits are set.
            for (int i = 0; i < gray.Length; i++) if (gray[i] >= avg) bits |= (1UL << i);
            return bits;
        }
    }
}
