/*
 * Holds the designer layout of the FormEditText window plus nested helper types. RichTextViewModel
 * splits a WPF rich text box into one FlowDocument per line. OptimizedVirtualizedRichTextBox draws
 * only the visible lines of a supplied list from a bitmap cache through an off-screen buffer.
 * Static handles, a hook delegate and Win32 structs carry GUI-thread and low-level keyboard hook
 * data. The find helpers test whether the current Sci or WPF selection equals the query, and bring
 * in word-boundary checks only when whole-word search is on.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Documents;
using System.Windows.Forms;
using FontFamily = System.Windows.Media.FontFamily;

namespace QuarkQlip
{
    public partial class FormEditText : Form
    {
        /// <summary>
        /// The set is static and shared across instances, and adding the same handle twice has no
        /// effect.
        /// </summary>
        public static readonly HashSet<IntPtr> OpenHandles = new HashSet<IntPtr>();

        /// <summary>
        /// Builds and wires the designer layout: most buttons, the font-size track bar and the
        /// labels live in groupBoxPanel below the editor, and layout is suspended until every
        /// control is configured so it is computed once.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(FormEditText));
            this.richTextBox_For_Edit = new RichTextBox();
            this.buttonSave = new Button();
            this.groupBoxPanel = new GroupBox();
            this.buttonSaveFile = new Button();
            this.btnFindTarget = new Button();
            this.trackBarFontSize = new TrackBar();
            this.label2 = new Label();
            this.buttonFastTextEditing = new Button();
            this.buttonClear = new Button();
            this.cdFormEditText_AutoSave = new CheckBox();
            this.buttonRemoveBlockQuote = new Button();
            this.labelStrCount = new Label();
            this.buttonAddBlockQuote = new Button();
            this.buttonEmojiPicker = new Button();
            this.buttonUserDictionary = new Button();
            this.buttonRedo = new Button();
            this.buttonUndo = new Button();
            this.buttonCancel = new Button();
            this.buttonCopyClipboard = new Button();
            this.buttonLoad = new Button();
            this.groupBoxPanel.SuspendLayout();
            ((ISupportInitialize)(this.trackBarFontSize)).BeginInit();
            this.SuspendLayout();
            // 
            // richTextBox_For_Edit
            // 
            this.richTextBox_For_Edit.Location = new Point(12, 12);
            this.richTextBox_For_Edit.Name = "richTextBox_For_Edit";
            this.richTextBox_For_Edit.Size = new Size(986, 493);
            this.richTextBox_For_Edit.TabIndex = 0;
            this.richTextBox_For_Edit.Text = "";
            // 
            // buttonSave
            // 
            this.buttonSave.Font = new Font("メイリオ", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(128)));
            this.buttonSave.ForeColor = Color.Black;
            this.buttonSave.Location = new Point(293, 137);
            this.buttonSave.Name = "buttonSave";
            this.buttonSave.Size = new Size(204, 46);
            this.buttonSave.TabIndex = 1;
            this.buttonSave.Text = "コピー ＆ セット";
            this.buttonSave.UseVisualStyleBackColor = true;
            this.buttonSave.Click += new EventHandler(this.buttonSave_Click);
            // 
            // groupBoxPanel
            // 
            this.groupBoxPanel.Controls.Add(this.buttonSaveFile);
            this.groupBoxPanel.Controls.Add(this.btnFindTarget);
            this.groupBoxPanel.Controls.Add(this.trackBarFontSize);
            this.groupBoxPanel.Controls.Add(this.label2);
            this.groupBoxPanel.Controls.Add(this.buttonFastTextEditing);
            this.groupBoxPanel.Controls.Add(this.buttonClear);
            this.groupBoxPanel.Controls.Add(this.cdFormEditText_AutoSave);
            this.groupBoxPanel.Controls.Add(this.buttonRemoveBlockQuote);
            this.groupBoxPanel.Controls.Add(this.labelStrCount);
            this.groupBoxPanel.Controls.Add(this.buttonAddBlockQuote);
            this.groupBoxPanel.Controls.Add(this.buttonEmojiPicker);
            this.groupBoxPanel.Controls.Add(this.buttonUserDictionary);
            this.groupBoxPanel.Controls.Add(this.buttonRedo);
            this.groupBoxPanel.Controls.Add(this.buttonUndo);
            this.groupBoxPanel.Controls.Add(this.buttonSave);
            this.groupBoxPanel.Location = new Point(12, 511);
            this.groupBoxPanel.Name = "groupBoxPanel";
            this.groupBoxPanel.Size = new Size(986, 203);
            this.groupBoxPanel.TabIndex = 2;
            this.groupBoxPanel.TabStop = false;
            // 
            // buttonSaveFile
            // 
            this.buttonSaveFile.Font = new Font("メイリオ", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(128)));
            this.buttonSaveFile.ForeColor = Color.Black;
            this.buttonSaveFile.Location = new Point(152, 137);
            this.buttonSaveFile.Name = "buttonSaveFile";
            this.buttonSaveFile.Size = new Size(132, 46);
            this.buttonSaveFile.TabIndex = 11;
            this.buttonSaveFile.Text = "保存";
            this.buttonSaveFile.UseVisualStyleBackColor = true;
            this.buttonSaveFile.Click += new EventHandler(this.buttonSaveFile_Click);
            // 
            // btnFindTarget
            // 
            this.btnFindTarget.Font = new Font("メイリオ", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(128)));
            this.btnFindTarget.ForeColor = Color.Black;
            this.btnFindTarget.Location = new Point(488, 20);
            this.btnFindTarget.Name = "btnFindTarget";
            this.btnFindTarget.Size = new Size(219, 45);
            this.btnFindTarget.TabIndex = 10;
            this.btnFindTarget.Text = "呼出元に張り付く";
            this.btnFindTarget.UseVisualStyleBackColor = true;
            this.btnFindTarget.Click += new EventHandler(this.btnFindTarget_Click);
            // 
            // trackBarFontSize
            // 
            this.trackBarFontSize.Location = new Point(841, 18);
            this.trackBarFontSize.Name = "trackBarFontSize";
            this.trackBarFontSize.Size = new Size(139, 45);
            this.trackBarFontSize.TabIndex = 6;
            this.trackBarFontSize.Scroll += new EventHandler(this.trackBarFontSize_Scroll);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.BackColor = Color.Transparent;
            this.label2.Font = new Font("メイリオ", 14.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(128)));
            this.label2.Location = new Point(714, 24);
            this.label2.Name = "label2";
            this.label2.Size = new Size(126, 28);
            this.label2.TabIndex = 7;
            this.label2.Text = "文字サイズ：";
            // 
            // buttonFastTextEditing
            // 
            this.buttonFastTextEditing.Font = new Font("メイリオ", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(128)));
            this.buttonFastTextEditing.ForeColor = Color.Black;
            this.buttonFastTextEditing.Location = new Point(721, 84);
            this.buttonFastTextEditing.Name = "buttonFastTextEditing";
            this.buttonFastTextEditing.Size = new Size(253, 46);
            this.buttonFastTextEditing.TabIndex = 2;
            this.buttonFastTextEditing.Text = "高速テキスト編集 へ";
            this.buttonFastTextEditing.UseVisualStyleBackColor = true;
            this.buttonFastTextEditing.Click += new EventHandler(this.buttonFastTextEditing_Click);
            // 
            // buttonClear
            // 
            this.buttonClear.Font = new Font("メイリオ", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(128)));
            this.buttonClear.ForeColor = Color.Black;
            this.buttonClear.Location = new Point(11, 137);
            this.buttonClear.Name = "buttonClear";
            this.buttonClear.Size = new Size(132, 46);
            this.buttonClear.TabIndex = 2;
            this.buttonClear.Text = "クリア ";
            this.buttonClear.UseVisualStyleBackColor = true;
            this.buttonClear.Click += new EventHandler(this.buttonClear_Click);
            // 
            // cdFormEditText_AutoSave
            // 
            this.cdFormEditText_AutoSave.AutoSize = true;
            this.cdFormEditText_AutoSave.Font = new Font("メイリオ", 14.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(128)));
            this.cdFormEditText_AutoSave.Location = new Point(233, 26);
            this.cdFormEditText_AutoSave.Name = "cdFormEditText_AutoSave";
            this.cdFormEditText_AutoSave.Size = new Size(202, 32);
            this.cdFormEditText_AutoSave.TabIndex = 5;
            this.cdFormEditText_AutoSave.Text = "閉じる時に自動保存";
            this.cdFormEditText_AutoSave.UseVisualStyleBackColor = true;
            this.cdFormEditText_AutoSave.CheckedChanged += new EventHandler(this.cdFormEditText_AutoSave_CheckedChanged);
            this.cdFormEditText_AutoSave.Click += new EventHandler(this.cdFormEditText_AutoSave_Click);
            // 
            // buttonRemoveBlockQuote
            // 
            this.buttonRemoveBlockQuote.Font = new Font("メイリオ", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(128)));
            this.buttonRemoveBlockQuote.ForeColor = Color.Black;
            this.buttonRemoveBlockQuote.Location = new Point(507, 84);
            this.buttonRemoveBlockQuote.Name = "buttonRemoveBlockQuote";
            this.buttonRemoveBlockQuote.Size = new Size(205, 46);
            this.buttonRemoveBlockQuote.TabIndex = 4;
            this.buttonRemoveBlockQuote.Text = "左端の ＞ を削除";
            this.buttonRemoveBlockQuote.UseVisualStyleBackColor = true;
            this.buttonRemoveBlockQuote.Click += new EventHandler(this.buttonRemoveBlockQuote_Click);
            // 
            // labelStrCount
            // 
            this.labelStrCount.AutoSize = true;
            this.labelStrCount.BackColor = Color.Transparent;
            this.labelStrCount.Font = new Font("メイリオ", 14.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(128)));
            this.labelStrCount.Location = new Point(7, 28);
            this.labelStrCount.Name = "labelStrCount";
            this.labelStrCount.Size = new Size(202, 28);
            this.labelStrCount.TabIndex = 3;
            this.labelStrCount.Text = "文字数：スタンバイ中";
            this.labelStrCount.Click += new EventHandler(this.labelStrCount_Click);
            // 
            // buttonAddBlockQuote
            // 
            this.buttonAddBlockQuote.Font = new Font("メイリオ", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(128)));
            this.buttonAddBlockQuote.ForeColor = Color.Black;
            this.buttonAddBlockQuote.Location = new Point(293, 84);
            this.buttonAddBlockQuote.Name = "buttonAddBlockQuote";
            this.buttonAddBlockQuote.Size = new Size(204, 46);
            this.buttonAddBlockQuote.TabIndex = 2;
            this.buttonAddBlockQuote.Text = "左端に ＞ を追加";
            this.buttonAddBlockQuote.UseVisualStyleBackColor = true;
            this.buttonAddBlockQuote.Click += new EventHandler(this.buttonAddBlockQuote_Click);
            // 
            // buttonEmojiPicker
            // 
            this.buttonEmojiPicker.Font = new Font("メイリオ", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(128)));
            this.buttonEmojiPicker.ForeColor = Color.Black;
            this.buttonEmojiPicker.Location = new Point(721, 137);
            this.buttonEmojiPicker.Name = "buttonEmojiPicker";
            this.buttonEmojiPicker.Size = new Size(253, 46);
            this.buttonEmojiPicker.TabIndex = 2;
            this.buttonEmojiPicker.Text = "絵文字ピッカー✨";
            this.buttonEmojiPicker.UseVisualStyleBackColor = true;
            this.buttonEmojiPicker.Click += new EventHandler(this.buttonEmojiPicker_Click);
            // 
            // buttonUserDictionary
            // 
            this.buttonUserDictionary.Font = new Font("メイリオ", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(128)));
            this.buttonUserDictionary.ForeColor = Color.Black;
            this.buttonUserDictionary.Location = new Point(507, 137);
            this.buttonUserDictionary.Name = "buttonUserDictionary";
            this.buttonUserDictionary.Size = new Size(205, 46);
            this.buttonUserDictionary.TabIndex = 2;
            this.buttonUserDictionary.Text = "ユーザ辞書📕";
            this.buttonUserDictionary.UseVisualStyleBackColor = true;
            this.buttonUserDictionary.Click += new EventHandler(this.buttonUserDictionary_Click);
            // 
            // buttonRedo
            // 
            this.buttonRedo.Font = new Font("メイリオ", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(128)));
            this.buttonRedo.ForeColor = Color.Black;
            this.buttonRedo.Location = new Point(152, 84);
            this.buttonRedo.Name = "buttonRedo";
            this.buttonRedo.Size = new Size(132, 46);
            this.buttonRedo.TabIndex = 2;
            this.buttonRedo.Text = "REDO";
            this.buttonRedo.UseVisualStyleBackColor = true;
            this.buttonRedo.Click += new EventHandler(this.buttonRedo_Click);
            // 
            // buttonUndo
            // 
            this.buttonUndo.Font = new Font("メイリオ", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(128)));
            this.buttonUndo.ForeColor = Color.Black;
            this.buttonUndo.Location = new Point(11, 84);
            this.buttonUndo.Name = "buttonUndo";
            this.buttonUndo.Size = new Size(132, 46);
            this.buttonUndo.TabIndex = 2;
            this.buttonUndo.Text = "UNDO";
            this.buttonUndo.UseVisualStyleBackColor = true;
            this.buttonUndo.Click += new EventHandler(this.buttonUndo_Click);
            // 
            // buttonCancel
            // 
            this.buttonCancel.Font = new Font("メイリオ", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(128)));
            this.buttonCancel.ForeColor = Color.Black;
            this.buttonCancel.Location = new Point(164, 984);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new Size(132, 46);
            this.buttonCancel.TabIndex = 2;
            this.buttonCancel.Text = "閉じる";
            this.buttonCancel.UseVisualStyleBackColor = true;
            // 
            // buttonCopyClipboard
            // 
            this.buttonCopyClipboard.Font = new Font("メイリオ", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(128)));
            this.buttonCopyClipboard.ForeColor = Color.Black;
            this.buttonCopyClipboard.Location = new Point(305, 984);
            this.buttonCopyClipboard.Name = "buttonCopyClipboard";
            this.buttonCopyClipboard.Size = new Size(253, 46);
            this.buttonCopyClipboard.TabIndex = 2;
            this.buttonCopyClipboard.Text = "クリップボードにコピー";
            this.buttonCopyClipboard.UseVisualStyleBackColor = true;
            this.buttonCopyClipboard.Click += new EventHandler(this.buttonCopyClipboard_Click);
            // 
            // buttonLoad
            // 
            this.buttonLoad.Font = new Font("メイリオ", 14.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(128)));
            this.buttonLoad.ForeColor = Color.Black;
            this.buttonLoad.Location = new Point(24, 983);
            this.buttonLoad.Name = "buttonLoad";
            this.buttonLoad.Size = new Size(132, 46);
            this.buttonLoad.TabIndex = 2;
            this.buttonLoad.Text = "読み込む";
            this.buttonLoad.UseVisualStyleBackColor = true;
            this.buttonLoad.Click += new EventHandler(this.buttonLoad_Click);
            // 
            // FormEditText
            // 
            this.AutoScaleDimensions = new SizeF(6F, 12F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = Color.DimGray;
            this.ClientSize = new Size(1013, 721);
            this.Controls.Add(this.groupBoxPanel);
            this.Controls.Add(this.richTextBox_For_Edit);
            this.Controls.Add(this.buttonLoad);
            this.Controls.Add(this.buttonCopyClipboard);
            this.Controls.Add(this.buttonCancel);
            this.ForeColor = Color.White;
            this.Icon = ((Icon)(resources.GetObject("$this.Icon")));
            this.Name = "FormEditText";
            this.Text = "編集用メモ";
            this.FormClosing += new FormClosingEventHandler(this.FormEditText_FormClosing);
            this.FormClosed += new FormClosedEventHandler(this.FormEditText_FormClosed);
            this.Load += new EventHandler(this.FormEditText_Load);
            this.SizeChanged += new EventHandler(this.FormEditText_SizeChanged);
            this.KeyDown += new KeyEventHandler(this.FormEditText_KeyDown);
            this.Resize += new EventHandler(this.FormEditText_Resize);
            this.groupBoxPanel.ResumeLayout(false);
            this.groupBoxPanel.PerformLayout();
            ((ISupportInitialize)(this.trackBarFontSize)).EndInit();
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Splits the plain text of an Emoji.Wpf.RichTextBox into one FlowDocument per line; the
        /// source formatting is not carried over, since only TextRange.Text is read.
        /// </summary>
        public class RichTextViewModel
        {
            public ObservableCollection<ParagraphViewModel> Paragraphs { get; } = new ObservableCollection<ParagraphViewModel>();
            public RichTextViewModel(Emoji.Wpf.RichTextBox sourceRtb)
            {
                TextRange range = new TextRange(sourceRtb.Document.ContentStart, sourceRtb.Document.ContentEnd);
                // Splitting only on '\n' leaves any '\r' at the end of each line. An empty
                // document still yields one empty paragraph.
                var lines = range.Text.Split('\n');
                foreach (var line in lines)
                {
                    // Every line gets the same font family and size 12, whatever the source used.
                    Paragraphs.Add(new ParagraphViewModel(line, new FontFamily("Segoe UI Emoji"), 12));
                }
            }
            public class ParagraphViewModel
            {
                public FlowDocument Document { get; }
                public double LineHeight { get; }
                public ParagraphViewModel(string text, FontFamily fontFamily, double fontSize)
                {
                    Document = new FlowDocument(new Paragraph(new Run(text)))
                    {
                        FontFamily = fontFamily,
                        FontSize = fontSize
                    };
                    // For example, size 12 gives 18.
                    LineHeight = fontSize * 1.5; // 仮想化の計算用
                }
            }
        }
        /// <summary>
        /// Draws a list of (text, font, colour) lines by rendering each visible line once into a
        /// bitmap cache and copying the cached bitmaps through an off-screen buffer, so only
        /// visible lines cost drawing work. Content comes from SetLines; until then the list is
        /// empty and nothing is drawn.
        /// </summary>
        public class OptimizedVirtualizedRichTextBox : System.Windows.Forms.UserControl
        {
            private int lineHeight = 0;
            private List<(string Text, Font LineFont, Color color)> lines = new List<(string, Font, Color)>();
            /// <summary>
            /// Maps a line index to its rendered bitmap; entries are created on demand when drawn
            /// and evicted by CleanupCache.
            /// </summary>
            private Dictionary<int, RenderedLine> renderedCache = new Dictionary<int, RenderedLine>();
            private VScrollBar vScrollBar;
            private BufferedGraphicsContext graphicsContext;
            private BufferedGraphics bufferedGraphics;
            /// <summary>
            /// This is an eviction threshold, not a hard cap: the cache can stay above it while
            /// more than this many lines are visible.
            /// </summary>
            private const int CACHE_SIZE = 100;

            public OptimizedVirtualizedRichTextBox()
            {
                // Double bufferingを有効化
                SetStyle(ControlStyles.UserPaint |
                        ControlStyles.AllPaintingInWmPaint |
                        ControlStyles.OptimizedDoubleBuffer, true);




                // This is measured once from the font at construction.
                lineHeight = (int)Font.GetHeight();
                // 垂直スクロールバー
                vScrollBar = new VScrollBar
                {
                    Dock = DockStyle.Right,
                    Minimum = 0,
                };
                // Scrolling only invalidates; OnPaint derives the visible range from
                // vScrollBar.Value.
                vScrollBar.Scroll += (s, e) => Invalidate();
                Controls.Add(vScrollBar);

                // バッファリンググラフィック
                graphicsContext = BufferedGraphicsManager.Current;
                UpdateBufferedGraphics();

                // リサイズ時に再作成
                this.SizeChanged += (s, e) => UpdateBufferedGraphics();
            }


            private void UpdateBufferedGraphics()
            {
                // Every resize allocates a new buffer, so the old one is released first.
                if (bufferedGraphics != null)
                    bufferedGraphics.Dispose();

                using (var target = this.CreateGraphics())
                {
                    // The buffer covers DisplayRectangle and OnPaint renders all of it, so it is
                    // rebuilt whenever the size changes.
                    bufferedGraphics = graphicsContext.Allocate(
                        target,
                        this.DisplayRectangle
                    );
                }
            }

            protected override void Dispose(bool disposing)
            {
                // 行ビットマップのキャッシュと描画バッファを解放
                if (disposing)
                {
                    foreach (var cached in renderedCache.Values) cached.Bitmap.Dispose();
                    renderedCache.Clear();
                    bufferedGraphics?.Dispose();
                }
                base.Dispose(disposing);
            }
        
        protected override void OnPaint(PaintEventArgs e)
        {
            if (bufferedGraphics == null)
                UpdateBufferedGraphics();

            // バッファに描画
            var g = bufferedGraphics.Graphics;
            // The whole buffer is cleared on each paint so rows left over from an earlier scroll
            // position do not show.
            g.Clear(BackColor);
            DrawVisibleLines(g);

            // バッファを画面に出力
            bufferedGraphics.Render(e.Graphics);
        }

            private void DrawVisibleLines(Graphics g)
            {
                int firstVisibleLine = GetFirstVisibleLine();
                int lastVisibleLine = GetLastVisibleLine();

                for (int i = firstVisibleLine; i <= lastVisibleLine; i++)
                {
                    if (!renderedCache.ContainsKey(i))
                    {
                        RenderLineToCache(i);
                    }

                    // Checked again because RenderLineToCache adds nothing for an index outside
                    // the line list.
                    if (renderedCache.ContainsKey(i))
                    {
                        var renderedLine = renderedCache[i];
                        int yPos = (i - firstVisibleLine) * lineHeight;
                        g.DrawImage(renderedLine.Bitmap, 0, yPos);
                    }
                }

                CleanupCache(firstVisibleLine, lastVisibleLine);
            }

            private void RenderLineToCache(int lineIndex)
            {
                if (lineIndex < 0 || lineIndex >= lines.Count) return;

                var (text, font, color) = lines[lineIndex];

                // Each bitmap takes the control width at render time and keeps it until the entry
                // is evicted or SetLines clears the cache.
                var bitmap = new Bitmap(Width, lineHeight);
                using (var g = Graphics.FromImage(bitmap))
                {
                    g.Clear(BackColor);

                    using (var brush = new SolidBrush(color))
                    {
                        // Text starts 5 px from the left; a null font falls back to the control's
                        // Font.
                        g.DrawString(text, font ?? Font, brush, 5, 0);
                    }
                }

                renderedCache[lineIndex] = new RenderedLine
                {
                    Bitmap = bitmap,
                    LineIndex = lineIndex
                };
            }

            private void CleanupCache(int visibleStart, int visibleEnd)
            {
                // Nothing is evicted until the cache holds more than CACHE_SIZE bitmaps.
                if (renderedCache.Count <= CACHE_SIZE)
                    return;

                var keysToRemove = new List<int>();
                // Keys are collected first because removing from a Dictionary while enumerating it
                // throws.
                foreach (var kvp in renderedCache)
                {
                    // Lines within 10 of the visible range are kept. Visible 50..80 keeps 40..90.
                    if (kvp.Key < visibleStart - 10 || kvp.Key > visibleEnd + 10)
                    {
                        keysToRemove.Add(kvp.Key);
                    }
                }

                foreach (var key in keysToRemove)
                {
                    // Each cached bitmap owns GDI memory, so it is disposed before its entry is
                    // dropped.
                    renderedCache[key].Bitmap.Dispose();
                    renderedCache.Remove(key);
                }
            }

            private int GetFirstVisibleLine()
            {
                // Scroll values are in pixels, so lineHeight must be above zero.
                return vScrollBar.Value / lineHeight;
            }

            private int GetLastVisibleLine()
            {
                var lastLineIndex = lines.Count - 1;
                // The +1 covers a partly shown line at the bottom. The Min clamps it to the last
                // index, and an empty list gives -1, so the draw loop does not run.
                var calculatedLastVisibleLine = (vScrollBar.Value + Height) / lineHeight + 1;
                return Math.Min(calculatedLastVisibleLine, lastLineIndex);
            }

            public void SetLines(List<(string, Font, Color)> sourceLines)
            {
                // The caller's list object is stored as it is, not copied.
                lines = sourceLines;
                // 前の内容の行ビットマップは使えないので捨てる
                foreach (var cached in renderedCache.Values) cached.Bitmap.Dispose();
                renderedCache.Clear();
                vScrollBar.Minimum = 0;
                // The scroll range is in pixels, not lines: the last pixel of the content, never
                // below 0. The bar reaches Maximum - LargeChange + 1, so with LargeChange as the
                // visible height the last line can be shown. For example, 200 lines at 15 px in a
                // 500 px control give 2999, reachable up to 2500.
                vScrollBar.Maximum = Math.Max(0, lines.Count * lineHeight - 1);
                // With LargeChange set to the control height, a page click scrolls one screenful.
                vScrollBar.LargeChange = Height;
                Invalidate();
            }

            /// <summary>
            /// Pairs a cached bitmap with the line index it was drawn for.
            /// </summary>
            private class RenderedLine
            {
                public Bitmap Bitmap { get; set; }
                public int LineIndex { get; set; }
            }

        }
        static IntPtr keyHookID = IntPtr.Zero;
        /// <summary>
        /// Matches the Win32 low-level keyboard hook procedure: the hook code, the message
        /// identifier, and a pointer to a KBDLLHOOKSTRUCT.
        /// </summary>
        private delegate IntPtr LowLevelKeyboardProc(int nCode, IntPtr wParam, IntPtr lParam);
        /// <summary>
        /// The static field keeps this delegate reachable, because a delegate handed to native code
        /// must not be collected while it is in use.
        /// </summary>
        private static LowLevelKeyboardProc procDelegate = KeyHookCallback;



        /// <summary>
        /// Static window handles shared by every FormEditText instance.
        /// </summary>
        public static IntPtr Keep_hwndFore = IntPtr.Zero;
        public static IntPtr Keep_hWndChild = IntPtr.Zero;
        //==========================
        static readonly object _hookGate = new object();
        /// <summary>
        /// A static list of WPF Blocks shared by all instances.
        /// </summary>
        static readonly List<Block> _cache = new List<Block>();

        /// <summary>
        /// The field order follows the Win32 layout. C# structs are sequential by default, so the
        /// fields must not be reordered.
        /// </summary>
        public struct GUITHREADINFO
        {
            /// <summary>
            /// cbSize must hold the struct's byte size, for example from Marshal.SizeOf, before the
            /// struct is passed to GetGUIThreadInfo.
            /// </summary>
            public uint cbSize;
            public uint flags;
            public IntPtr hwndActive;
            public IntPtr hwndFocus;
            public IntPtr hwndCapture;
            public IntPtr hwndMenuOwner;
            public IntPtr hwndMoveSize;
            public IntPtr hwndCaret;
            public RECT rcCaret;
        }
        /// <summary>
        /// Four 32-bit edges in Win32 order, as nested in GUITHREADINFO.rcCaret.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }
        /// <summary>
        /// Lays out the data that lParam points to in a low-level keyboard hook, so it can be read
        /// with Marshal.PtrToStructure.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct KBDLLHOOKSTRUCT
        {
            public uint vkCode;
            public uint scanCode;
            public uint flags;
            public uint time;
            public IntPtr dwExtraInfo;
        }

        /// <summary>
        /// This is used only in managed code and never marshalled, so Auto layout is allowed. It is
        /// passed by ref to avoid copies.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct FindState
        {
            public FormEditText owner;
            public bool caseSensitive;
            public string query;
            public bool wholeWord;
        }

        [StructLayout(LayoutKind.Auto)]
        private struct WpfDocState
        {
            public FlowDocument doc;
        }


        /// <summary>
        /// Matches when the Sci selection equals the query under the chosen case rule, and for
        /// whole-word search also when SciWordBoundaryOK accepts the selected span. A selection
        /// "Cat" matches the query "cat" only when caseSensitive is false.
        /// </summary>
        private bool IsSciSelectionMatch(ref FindState find)
        {
            // Sci は string で選択文字列が取れるので簡易一致（CS/WW対応）
            string selected = SciSelectedText();
            var cmp = find.caseSensitive ? StringComparison.CurrentCulture : StringComparison.CurrentCultureIgnoreCase;
            if (!string.Equals(selected, find.query, cmp)) return false;
            if (!find.wholeWord) return true;
            // The selection end can come before its start, so the range is normalised.
            int start = Math.Min(sci.SelectionStart, sci.SelectionEnd);
            int len = Math.Abs(sci.SelectionEnd - sci.SelectionStart);
            return SciWordBoundaryOK(start, len);
        }

        /// <summary>
        /// Same test for the WPF box; in whole-word mode the selection start is mapped onto the
        /// flat text from WpfBuildIndex, and the query span is checked there.
        /// </summary>
        bool IsWpfSelectionMatch(ref FindState find, ref WpfDocState state)
        {
            // A missing or empty selection never matches, even for an empty query.
            if (wpfRtb.Selection == null || wpfRtb.Selection.IsEmpty) return false;
            string selected = wpfRtb.Selection.Text ?? "";
            var cmp = find.caseSensitive ? StringComparison.CurrentCulture : StringComparison.CurrentCultureIgnoreCase;
            if (!string.Equals(selected, find.query, cmp)) return false;
            if (!find.wholeWord) return true;
            // The flat index is rebuilt on every call, and only when whole-word matching is
            // requested.
            string flatText = WpfBuildIndex(state.doc, out List<TextPointer> pointers);
            var start = wpfRtb.Selection.Start;
            int index = -1;
            // This finds the first index at or after the selection start. If no index qualifies it
            // stays -1 and the match fails.
            for (int i = 0; i < pointers.Count; i++) if (pointers[i].CompareTo(start) >= 0) { index = i; break; }
            // The bounds test keeps WordBoundaryOK inside the text: index 8 with a query of length
            // 5 needs a flat text of at least 13 characters.
            return index >= 0 && index + find.query.Length <= flatText.Length && WordBoundaryOK(flatText, index, find.query.Length);
        }

        // Regex for hex sequences as chars (4 to 6 digits, case insensitive)
        private static readonly System.Text.RegularExpressions.Regex CodepointRegex = new System.Text.RegularExpressions.Regex(@"([0-9A-Fa-f]{4,6})", System.Text.RegularExpressions.RegexOptions.Compiled);

        private sealed class WpfRange
        {
            public TextPointer S, E;      // 該当文字列の開始・終了モデル位置
            public int StartIndex;          // インデックス中の開始
            public int Length;              // 文字数（Textベース）
        }
    }
}
