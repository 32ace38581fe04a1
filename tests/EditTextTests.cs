/*
 * Tests the virtualised line view of FormEditText. The tests load generated lines and draw the
 * visible part into an offscreen bitmap through the private DrawVisibleLines.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Xunit;

namespace QuarkQlip.Tests
{
    /// <summary>
    /// 編集用メモの行表示コントロール（WinForms 部分なので mono でも動く）
    /// </summary>
    public class EditTextTests
    {
        /// <summary>
        /// Builds count lines named prefix plus index, each with a null font and black colour.
        /// </summary>
        private static List<(string, Font, Color)> Lines(string prefix, int count)
        {
            var lines = new List<(string, Font, Color)>();
            for (int i = 0; i < count; i++) lines.Add((prefix + i, null, Color.Black));
            return lines;
        }

        private static Bitmap Draw(FormEditText.OptimizedVirtualizedRichTextBox box)
        {
            var bmp = new Bitmap(box.Width, box.Height);
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);
                TestUtil.Invoke(box, "DrawVisibleLines", g);
            }
            return bmp;
        }

        [Fact]
        public void VirtualizedLines_ScrollReachesTheLastLineAndNewLinesAreDrawnFresh()
        {
            using (var box = new FormEditText.OptimizedVirtualizedRichTextBox { Size = new Size(200, 100) })
            using (var fresh = new FormEditText.OptimizedVirtualizedRichTextBox { Size = new Size(200, 100) })
            {
                box.SetLines(Lines("line", 50));
                var bar = TestUtil.Private<VScrollBar>(box, "vScrollBar");
                // Maximum - LargeChange + 1 is the highest value a user can scroll to. At that
                // value the last visible line must be index 49 of the 50 lines.
                bar.Value = bar.Maximum - bar.LargeChange + 1;   // スクロールバーで届く一番下
                Assert.Equal(49, (int)TestUtil.Invoke(box, "GetLastVisibleLine"));

                bar.Value = 0;
                // The first set of lines is drawn before being replaced. The replacement blank
                // lines must then draw exactly like a box that never held text, checked on every
                // second pixel, so nothing of the old text may remain.
                Draw(box).Dispose();
                box.SetLines(Lines("", 50));
                fresh.SetLines(Lines("", 50));
                using (var drawn = Draw(box))
                using (var expected = Draw(fresh))
                {
                    for (int x = 0; x < drawn.Width; x += 2)
                        for (int y = 0; y < drawn.Height; y += 2)
                            Assert.Equal(expected.GetPixel(x, y), drawn.GetPixel(x, y));
                }
            }
        }
    }
}
