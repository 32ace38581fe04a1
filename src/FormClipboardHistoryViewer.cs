/*
 * Displays the clipboard history folder as a list of entries on the left and the selected entry's
 * text or image on the right. A single lazily created instance is reached through Instance, and a
 * close by the user only hides it, so the same instance is reused. On Load and on each
 * Text_and_Image_Update call, the entries are reloaded from disk, the list is rebuilt, and the
 * previous selection is restored by file path. ShowEntry switches between the picture box and the
 * text box depending on whether the entry holds an image.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace QuarkQlip
{
    /// <summary>
    /// [FormClipboardHistoryViewer クラスの定義]　クリップボード履歴の一覧と内容の表示
    /// </summary>
    public class FormClipboardHistoryViewer : Form
    {
        private static FormClipboardHistoryViewer _instance;
        public static FormClipboardHistoryViewer Instance
        {
            get
            {
                // _instanceがnullまたは破棄されている場合に新しいインスタンスを作成する仕組み
                if (_instance == null || _instance.IsDisposed)
                {
                    // A disposed form cannot be shown again, so a fresh one replaces it; the
                    // FormClosing handler keeps user closes from disposing it.
                    _instance = new FormClipboardHistoryViewer();
                }
                return _instance;
            }
            set
            {
                _instance = value;
            }
        }

        // 表示中のカバーフロー
        public CoverFlowForm _coverFlowForm;

        private readonly ListBox listBoxHistory;
        private readonly TextBox textBoxContent;
        private readonly PictureBox pictureBoxContent;
        /// <summary>
        /// Kept index-aligned with listBoxHistory.Items; the form owns the bitmaps in it and
        /// disposes them on each reload.
        /// </summary>
        private List<(Image image, string text, string title, string filePath)> _entries = new List<(Image, string, string, string)>();

        public FormClipboardHistoryViewer()
        {
            Icon = QuarkQlip.Properties.Resources.QuarkQlipIcon_002;
            Text = "クリップボード履歴";
            ClientSize = new Size(900, 520);
            Font = new Font("メイリオ", 11F);

            listBoxHistory = new ListBox();
            listBoxHistory.Dock = DockStyle.Left;
            listBoxHistory.Width = 330;
            listBoxHistory.SelectedIndexChanged += listBoxHistory_SelectedIndexChanged;

            textBoxContent = new TextBox();
            textBoxContent.Dock = DockStyle.Fill;
            textBoxContent.Multiline = true;
            textBoxContent.ReadOnly = true;
            textBoxContent.ScrollBars = ScrollBars.Both;

            pictureBoxContent = new PictureBox();
            pictureBoxContent.Dock = DockStyle.Fill;
            pictureBoxContent.SizeMode = PictureBoxSizeMode.Zoom;
            pictureBoxContent.Visible = false;

            // Docking is laid out from the last-added control back, so the list, added last,
            // claims the left edge first and the two Fill controls share the rest.
            Controls.Add(textBoxContent);
            Controls.Add(pictureBoxContent);
            Controls.Add(listBoxHistory);

            Load += (s, e) => Text_and_Image_Update();
            FormClosing += FormClipboardHistoryViewer_FormClosing;
        }

        /// <summary>
        /// [メソッド] 履歴フォルダのテキスト・画像を新しい順に読み込む
        /// 画像はファイルをロックしないようにコピーして保持する（カードからファイルを削除するため）
        /// </summary>
        public List<(Image image, string text, string title, string filePath)> LoadClipboardHistoryEntries()
        {
            var entries = new List<(Image image, string text, string title, string filePath)>();
            try
            {
                FileManager.CheckExistDirectoryAndCreate(ClipboardHistoryManager.HistoryFolder);
                var files = Directory.GetFiles(ClipboardHistoryManager.HistoryFolder)
                    .OrderByDescending(f => Path.GetFileName(f), StringComparer.Ordinal);
                foreach (var file in files)
                {
                    // Files with any other extension are skipped.
                    string ext = Path.GetExtension(file).ToLowerInvariant();
                    if (ext == ".txt")
                    {
                        entries.Add((null, File.ReadAllText(file), "テキスト", file));
                    }
                    else if (ext == ".png")
                    {
                        // Image.FromStream needs its stream open for the image's life, so the
                        // pixels are copied into a new Bitmap and the stream and file are
                        // released.
                        using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        using (var img = Image.FromStream(fs))
                        {
                            entries.Add((new Bitmap(img), null, "画像", file));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Entries read before the failure are still returned.
                AppTool.Log("【エラー発生個所】LoadClipboardHistoryEntries - " + ex.Message);
            }
            return entries;
        }

        /// <summary>
        /// [メソッド] 履歴の一覧と選択中の内容を読み込み直す
        /// </summary>
        public void Text_and_Image_Update()
        {
            try
            {
                // The selected path is read before _entries is replaced, since the index is only
                // valid against the old list.
                string selectedPath = listBoxHistory.SelectedIndex >= 0 ? _entries[listBoxHistory.SelectedIndex].filePath : null;
                foreach (var entry in _entries) entry.image?.Dispose();
                _entries = LoadClipboardHistoryEntries();

                listBoxHistory.BeginUpdate();
                listBoxHistory.Items.Clear();
                foreach (var entry in _entries)
                {
                    listBoxHistory.Items.Add(Path.GetFileNameWithoutExtension(entry.filePath) + "  " + entry.title);
                }
                listBoxHistory.EndUpdate();

                int index = _entries.FindIndex(en => en.filePath == selectedPath);
                // If the selected file is gone, the newest entry (index 0) is chosen; with no
                // entries the index stays -1 and the content pane shows empty text.
                if (index < 0 && _entries.Count > 0) index = 0;
                listBoxHistory.SelectedIndex = index;
                ShowEntry(index);
            }
            catch (Exception ex)
            {
                AppTool.Log("【エラー発生個所】Text_and_Image_Update - " + ex.Message);
            }
        }

        private void listBoxHistory_SelectedIndexChanged(object sender, EventArgs e)
        {
            ShowEntry(listBoxHistory.SelectedIndex);
        }

        private void ShowEntry(int index)
        {
            // The default tuple has a null image and null text, so an out-of-range index shows an
            // empty text box.
            var entry = (index >= 0 && index < _entries.Count) ? _entries[index] : default;
            bool isImage = entry.image != null;
            pictureBoxContent.Image = entry.image;
            pictureBoxContent.Visible = isImage;
            textBoxContent.Text = entry.text ?? "";
            textBoxContent.Visible = !isImage;
        }

        private void FormClipboardHistoryViewer_FormClosing(object sender, FormClosingEventArgs e)
        {
            // ×ボタンでは破棄せずに隠す
            if (e.CloseReason == CloseReason.UserClosing)
            {
                // Only user closes are cancelled; other close reasons let the form close and be
                // disposed.
                e.Cancel = true;
                Hide();
            }
        }
    }
}
