/*
 * Collects cards the user picks while a compose session is active and writes them to the clipboard
 * as one entry. Begin starts a session, AddFromCard appends distinct cards, and then either
 * CommitToClipboard or Cancel ends it. All three routes go through ClearBuffer, which disposes
 * buffered images and deactivates the session. A commit made only of images becomes a single
 * vertically stacked bitmap. Anything else becomes text, with image cards shown by their title.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Clipboard = System.Windows.Forms.Clipboard;
using Image = System.Drawing.Image;

namespace QuarkQlip
{
    /// <summary>
    /// 選択合成モード中のバッファ管理と確定処理。
    /// </summary>
    internal sealed class SelectionComposer
    {
        /// <summary>
        /// The Image field is a clone that the buffer owns; ClearBuffer disposes it.
        /// </summary>
        private struct Item
        {
            public string FilePath;
            public string Title;
            public string Text;
            public Image Image;
            public DateTime Time;

            public bool IsImage => Image != null;
            public bool IsText => !string.IsNullOrEmpty(Text);
        }

        private readonly List<Item> _buffer = new List<Item>();
        public bool IsActive { get; private set; }

        private ComposeMode _mode;

        public void Begin(ComposeMode mode)
        {
            _mode = mode;
            // ClearBuffer resets IsActive to false, so the flag must be set after it, not before.
            ClearBuffer();
            IsActive = true;
        }

        public void Cancel()
        {
            ClearBuffer();
        }

        /// <summary>
        /// 現在のカードからバッファへ追加（同一内容は無視）。
        /// </summary>
        public int? AddFromCard(CoverFlowCard card)
        {
            if (!IsActive || card == null) return null;

            string path = card.FilePath;
            string title = card.TitleLabel?.Text ?? string.Empty;
            // Text is captured only from a visible overlay; a visible overlay with null text
            // becomes "" and so still counts as non-text.
            string text = (card.TextOverlayLabel != null && card.TextOverlayLabel.Visible)
                ? (card.TextOverlayLabel.Text ?? "")
                : null;

            Image img = null;
            if (card.ThumbnailPictureBox != null && card.ThumbnailPictureBox.Visible && card.ThumbnailPictureBox.Image != null)
            {
                // WinForms.Image を丸ごとクローンして保持
                img = (Image)card.ThumbnailPictureBox.Image.Clone();
            }

            // Cards whose file name carries no timestamp get DateTime.MinValue and sort first in
            // OldToNew order.
            DateTime time = ParseTimestampFromFileName(path) ?? DateTime.MinValue;

            var key = path + "|" + title + "|" + (text ?? "") + "|" + (img?.Size.ToString() ?? "");
            // Compares against every buffered item by path, title, text and image size. Two
            // different images of equal size with the same path, title and text therefore count as
            // duplicates.
            if (_buffer.Any(x => (x.FilePath + "|" + x.Title + "|" + x.Text + "|" + (x.Image?.Size.ToString() ?? "")) == key))
                return null;

            _buffer.Add(new Item
            {
                FilePath = path,
                Title = title,
                Text = text,
                Image = img,
                Time = time
            });

            // The returned count is the buffer size after adding, e.g. 3 for the third distinct
            // card.
            return _buffer.Count;
        }

        /// <summary>
        /// クリップボードへ確定（画像のみなら縦結合画像、テキストを含めば連結テキスト）。
        /// </summary>
        public void CommitToClipboard()
        {
            // Committing outside a session, or with nothing buffered, still ends the session.
            if (!IsActive || _buffer.Count == 0)
            {
                ClearBuffer();
                return;
            }

            IEnumerable<Item> seq = _buffer;
            if (_mode == ComposeMode.OldToNew)
            {
                // OrderBy is stable, so items with equal times keep the order they were added in.
                seq = seq.OrderBy(x => x.Time);
            }
            // NewToOld はカード順（左=新しい）そのまま

            var list = seq.ToList();

            bool anyImage = list.Any(x => x.IsImage);
            bool anyText = list.Any(x => x.IsText);

            // テキストと画像を1つのエントリに結合しない。
            // 画像のみの場合は画像として確定し、
            // テキストを含む場合はテキストとして確定する。
            try
            {
                if (anyImage && !anyText)
                {
                    using (var merged = MergeImagesVertically(
                        list.Where(x => x.IsImage)
                            .Select(x => x.Image)
                            .ToList()))
                    {
                        if (merged != null)
                        {
                            // A clone goes to the clipboard because the using block disposes the
                            // merged bitmap; the early return still runs the finally block.
                            Clipboard.SetImage((Image)merged.Clone());
                        }
                        return;
                    }
                }

                // ここに来た時点で、テキストが1つ以上含まれる。
                // 画像はタイトル表記としてテキストに含める。
                string joined = BuildJoinedText(list);
                if (!string.IsNullOrEmpty(joined))
                {
                    Clipboard.SetText(joined);
                }
            }
            finally
            {
                ClearBuffer();
            }
        }

        private void ClearBuffer()
        {
            foreach (var it in _buffer)
            {
                it.Image?.Dispose();
            }
            _buffer.Clear();
            IsActive = false;
        }

        private static DateTime? ParseTimestampFromFileName(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            var nameNoExt = Path.GetFileNameWithoutExtension(path);
            // Expects a four-digit year, two-digit month and day separated by dots, a space, then
            // hour, minute and second plus a three-digit millisecond, all separated by hyphens.
            var m = Regex.Match(nameNoExt, @"^(\d{4})\.(\d{2})\.(\d{2}) (\d{2})-(\d{2})-(\d{2})-(\d{3})$");
            if (!m.Success) return null;

            if (int.TryParse(m.Groups[1].Value, out int y) &&
                int.TryParse(m.Groups[2].Value, out int mo) &&
                int.TryParse(m.Groups[3].Value, out int d) &&
                int.TryParse(m.Groups[4].Value, out int h) &&
                int.TryParse(m.Groups[5].Value, out int mi) &&
                int.TryParse(m.Groups[6].Value, out int s) &&
                int.TryParse(m.Groups[7].Value, out int ms))
            {
                // The regex only checks digits, so impossible values such as month 13 make the
                // DateTime constructor throw; that case becomes null.
                try
                {
                    return new DateTime(y, mo, d, h, mi, s, ms);
                }
                catch
                {
                    return null;
                }
            }
            return null;
        }

        /// <summary>
        /// 指定された順序でテキストを連結する。
        /// 画像は "[画像: タイトル]" 形式で含める。
        /// </summary>
        private static string BuildJoinedText(List<Item> list)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < list.Count; i++)
            {
                var it = list[i];

                // 画像はメタデータ文字列として連結（混在時用）
                if (it.IsText)
                {
                    sb.Append(it.Text);
                }
                else if (it.IsImage)
                {
                    sb.Append("[画像: " + it.Title + "]");
                }

                // Two AppendLine calls leave one empty line between items, e.g. "a", blank line,
                // "b".
                if (i != list.Count - 1)
                    sb.AppendLine().AppendLine();
            }
            return sb.ToString();
        }

        /// <summary>
        /// 指定された順序で画像を縦方向に結合（高さ合計）。
        /// </summary>
        private static Bitmap MergeImagesVertically(List<Image> images)
        {
            if (images == null || images.Count == 0) return null;

            // Width is the widest image and height the sum. For example, 100x50 and 80x30 give
            // 100x80, with the second image drawn at y=50 and a white strip to its right.
            int width = images.Max(i => i.Width);
            int height = images.Sum(i => i.Height);
            var merged = new Bitmap(width, height);

            using (var g = Graphics.FromImage(merged))
            {
                g.Clear(System.Drawing.Color.White);
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;

                int y = 0;
                foreach (var img in images)
                {
                    // Each image is drawn at its own size, left-aligned, so nothing is scaled.
                    g.DrawImage(img, new System.Drawing.Rectangle(0, y, img.Width, img.Height));
                    y += img.Height;
                }
            }

            // The caller owns and must dispose the returned bitmap.
            return merged;
        }
    }
}
