/*
 * Keeps the edited text in one of two editors stacked over the designer's hidden RichTextBox: a
 * WPF emoji rich text box hosted in an ElementHost, and a Scintilla control for fast plain-text
 * editing. The caption of buttonFastTextEditing names the mode to switch to, and
 * FastTextEditingActive reads that caption to decide which editor is live. Reading text, setting
 * text, undo, redo and copying all route through it. Switching modes moves only plain text, so WPF
 * formatting does not survive a round trip. While the WPF editor is empty, a label lies over it to
 * take drops, and text files are saved and loaded as UTF-8 under QuarkQlip-Data folders.
 */
using ScintillaNET;
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Forms.Integration;
using Button = System.Windows.Forms.Button;
using DataFormats = System.Windows.DataFormats;
using Label = System.Windows.Forms.Label;
using RichTextBox = System.Windows.Controls.RichTextBox;
using TextBox = System.Windows.Forms.TextBox;

namespace QuarkQlip
{
    public partial class FormEditText : System.Windows.Forms.Form, ISearchTarget
    {
        // Scintilla へ直接送るメッセージ
        private const int SCI_SETCODEPAGE = 2037;
        /// <summary>
        /// 65001 is the Windows code page number for UTF-8, the value that goes with
        /// SCI_SETCODEPAGE.
        /// </summary>
        private const int SC_CP_UTF8 = 65001;
        private const int SCI_SETTECHNOLOGY = 2630;
        // 検索の強調に使うインジケータ番号（0～7 はレキサー用）
        private const int IND_HL = 8;
        // 強調色のアルファ値
        private const int HL_ALPHA = 0xA0;

        // 編集エリア：WPF（カラー絵文字）と Scintilla（高速テキスト編集）
        private ElementHost elementHostEmoji;
        /// <summary>
        /// Editor for colour-emoji mode, shown at startup; it lives inside elementHostEmoji.
        /// </summary>
        private Emoji.Wpf.RichTextBox wpfRtb;
        /// <summary>
        /// Editor for fast text mode; it is visible only while that mode is active.
        /// </summary>
        private Scintilla sci;
        /// <summary>
        /// Overlay placed over the WPF editor while it has no text.
        /// </summary>
        private Label labelDummyDrop;

        // F2 のインライン入力
        private TextBox inlineTextBox;
        private TextPointer Keep_LastCaret;
        private TextRange selectedRange;
        private System.Windows.Point clickedPoint;
        private bool isImeComposing = false;
        private bool isTextConfirmed = false;

        private bool _sciIndicatorReady = false;
        private bool buttonFastTextEditing_Enabled = true;
        private bool Read_002_Flag = false;
        private bool wpfRtb_INIT_Flag = false;
        private bool labelDummyDrop_INIT_Flag = false;
        /// <summary>
        /// Resize layout is skipped while this is false, because it relies on
        /// richTextBox_For_Edit_Location and Size holding the designer's values.
        /// </summary>
        private bool _rtbInitCaptured = false;
        /// <summary>
        /// Restarted on every WPF text change and stopped on close; while it is null, text changes
        /// start no delayed recount.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _debounceTimer_002;
        /// <summary>
        /// Its X is used as the left margin, doubled in Resize to make the side margins symmetric,
        /// and its Y as the top offset of the editing area.
        /// </summary>
        private System.Drawing.Point richTextBox_For_Edit_Location;
        private System.Drawing.Size richTextBox_For_Edit_Size;
        private string Keep_Clipboard_Text = "";

        /// <summary>
        /// Win32 hook chaining, which passes a hook event on to the next hook in the chain; used by
        /// KeyHookCallback.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);

        public FormEditText()
        {
            // Must run first, because the new editors copy richTextBox_For_Edit's Location and
            // Size.
            InitializeComponent();

            // デザイン上の RichTextBox の位置に、WPF の編集エリアと Scintilla を重ねる
            wpfRtb = new Emoji.Wpf.RichTextBox();
            wpfRtb.AcceptsTab = true;
            wpfRtb.VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto;
            elementHostEmoji = new ElementHost();
            elementHostEmoji.Location = richTextBox_For_Edit.Location;
            elementHostEmoji.Size = richTextBox_For_Edit.Size;
            elementHostEmoji.Child = wpfRtb;

            sci = new Scintilla();
            sci.Location = richTextBox_For_Edit.Location;
            sci.Size = richTextBox_For_Edit.Size;
            // Starts hidden, so the WPF editor is the first one shown.
            sci.Visible = false;

            labelDummyDrop = new Label();
            labelDummyDrop.Name = "labelDummyDrop";

            // The designer box stays only as a layout placeholder.
            richTextBox_For_Edit.Visible = false;
            // In WinForms, controls added earlier sit in front, so the drop label covers the WPF
            // host, and the host covers Scintilla where both are visible.
            Controls.Add(labelDummyDrop);
            Controls.Add(elementHostEmoji);
            Controls.Add(sci);
            // Lets the form's KeyDown see keys before the focused WinForms control, Scintilla
            // included.
            KeyPreview = true;

            // アクティブになった編集画面を検索・置換の対象にする
            Activated += (s, e) => SearchRouter.Target = this;
        }

        #region ボタン・フォームのイベント

        /// <summary>
        /// [コピー ＆ セット] 本文をクリップボードへコピーして閉じる（呼出元へ貼り付けられる状態にする）
        /// </summary>
        private void buttonSave_Click(object sender, EventArgs e)
        {
            // CopyAllToClipboard returns false for empty text or a failed copy, so the form stays
            // open in those cases.
            if (CopyAllToClipboard()) Close();
        }

        /// <summary>
        /// [クリップボードにコピー] 本文をクリップボードへコピー
        /// </summary>
        private void buttonCopyClipboard_Click(object sender, EventArgs e)
        {
            CopyAllToClipboard();
        }

        /// <summary>
        /// [保存] ファイル名を聞いて QuarkQlip-Data\EditTextFile へ保存
        /// </summary>
        private void buttonSaveFile_Click(object sender, EventArgs e)
        {
            try
            {
                // The suggested name is the current time with hyphens in place of colons, which
                // Windows does not allow in file names.
                string name = AppTool.FileNameInputDialog.Show(this, "保存",
                    AppTool.DateTimeHelper.Format(DateTime.Now, "yyyy.MM.dd HH-mm-ss") + ".txt");
                // Null means the dialog was cancelled.
                if (name == null) return;
                SaveTextFile(EditTextFolder("EditTextFile"), name);
                using (var stat = new ConfirmStatusFrame())
                {
                    stat.DoFade("保存しました。", this);
                }
            }
            catch (Exception ex)
            {
                Console.Beep();
                AppTool.Log("【エラー発生個所】buttonSaveFile_Click - " + ex.Message);
            }
        }

        /// <summary>
        /// [読み込む] QuarkQlip-Data\EditTextFile のファイルを読み込む
        /// </summary>
        private void buttonLoad_Click(object sender, EventArgs e)
        {
            try
            {
                using (var dialog = new System.Windows.Forms.OpenFileDialog())
                {
                    // EditTextFolder creates the folder if it is missing, so the dialog always
                    // opens on an existing directory.
                    dialog.InitialDirectory = EditTextFolder("EditTextFile");
                    dialog.Filter = "テキストファイル (*.txt)|*.txt|すべてのファイル (*.*)|*.*";
                    if (dialog.ShowDialog(this) != System.Windows.Forms.DialogResult.OK) return;
                    // Goes into whichever editor is active, replacing its content.
                    SetEditorText(File.ReadAllText(dialog.FileName, Encoding.UTF8));
                }
            }
            catch (Exception ex)
            {
                Console.Beep();
                AppTool.Log("【エラー発生個所】buttonLoad_Click - " + ex.Message);
            }
        }

        /// <summary>
        /// [呼出元に張り付く] 呼出元ウィンドウのキャレットの位置へ移動
        /// </summary>
        private void btnFindTarget_Click(object sender, EventArgs e)
        {
            try
            {
                // An empty point means the caret position could not be found.
                System.Drawing.Point caret = CaretHelper.GetCaretScreenPosition(Keep_hwndFore);
                if (caret == System.Drawing.Point.Empty)
                {
                    using (var stat = new ConfirmStatusFrame())
                    {
                        stat.DoFade("呼出元のキャレット位置を\n取得できませんでした。", this);
                    }
                    return;
                }
                // キャレットの少し下に置き、画面からはみ出さないようにする
                Rectangle area = System.Windows.Forms.Screen.FromPoint(caret).WorkingArea;
                // Clamps into the working area; for example, with area 0..1920, Width 400 and
                // caret.X 1800, x = min(1800, 1520) = 1520.
                int x = Math.Max(area.Left, Math.Min(caret.X, area.Right - Width));
                // Places the form 20 px below the caret and pulls it up when it would run past the
                // bottom edge.
                int y = Math.Max(area.Top, Math.Min(caret.Y + 20, area.Bottom - Height));
                // Without Manual, the Location set next could be overridden by the start-position
                // rule.
                StartPosition = System.Windows.Forms.FormStartPosition.Manual;
                Location = new System.Drawing.Point(x, y);
                TopMost = true;
            }
            catch (Exception ex)
            {
                Console.Beep();
                AppTool.Log("【エラー発生個所】btnFindTarget_Click - " + ex.Message);
            }
        }

        /// <summary>
        /// 文字サイズのつまみ操作中はサイズを表示（反映は ValueChanged、保存は MouseUp）
        /// </summary>
        private void trackBarFontSize_Scroll(object sender, EventArgs e)
        {
            label2.Text = "文字サイズ：" + trackBarFontSize.Value;
        }

        /// <summary>
        /// [高速テキスト編集 へ / カラー絵文字編集 へ] 編集エリアを切り替える（ボタンは切替先を示す）
        /// </summary>
        private void buttonFastTextEditing_Click(object sender, EventArgs e)
        {
            // A guard flag that blocks switching while it is false.
            if (!buttonFastTextEditing_Enabled) return;
            // The caption "高速テキスト編集 へ" means the WPF editor is active now, so true asks to switch
            // to Scintilla.
            SwitchEditingMode(buttonFastTextEditing.Text == "高速テキスト編集 へ");
        }

        /// <summary>
        /// 起動時に高速テキスト編集へ切り替える（メッセージ表示付き）
        /// </summary>
        private void First_buttonFastTextEditing_Click(string message, bool showMessage)
        {
            // Always targets fast mode, whatever the current caption says.
            SwitchEditingMode(true);
            if (showMessage)
            {
                using (var stat = new ConfirmStatusFrame())
                {
                    stat.DoFade(message, this);
                }
            }
        }

        private void SwitchEditingMode(bool toFastTextEditing)
        {
            try
            {
                if (toFastTextEditing)
                {
                    // Only plain text with line breaks is carried over; WPF formatting and runs
                    // are dropped.
                    sci.Text = ExtractTextWithEmojis(wpfRtb.Document);
                    sci.Visible = true;
                    elementHostEmoji.Visible = false;
                    labelDummyDrop.Visible = false;
                    buttonFastTextEditing.Text = "カラー絵文字編集 へ";
                }
                else
                {
                    // The WPF document is rebuilt from plain text, so any earlier formatting is
                    // lost.
                    SetWpfText(sci.Text);
                    elementHostEmoji.Visible = true;
                    sci.Visible = false;
                    // The overlay comes back only when the carried text is empty.
                    labelDummyDrop.Visible = IsWpfEmpty();
                    buttonFastTextEditing.Text = "高速テキスト編集 へ";
                }
                // Stored in the in-memory settings object only; this method does not write the
                // settings file.
                GlobalObject_002.Instance.SerializeVar.FormEditText_FastTextEditing_Mode = toFastTextEditing;

                // 引用（＞）の追加・削除は高速テキスト編集でのみ使える
                StyleButton(buttonAddBlockQuote, toFastTextEditing);
                buttonAddBlockQuote.Enabled = toFastTextEditing;
                StyleButton(buttonRemoveBlockQuote, toFastTextEditing);
                buttonRemoveBlockQuote.Enabled = toFastTextEditing;

                // The count source has changed editor, so it is recomputed at once rather than
                // waiting for the debounce.
                labelStrCount_Click(this, EventArgs.Empty);
                // Each editor has its own undo history, so button states must be read again from
                // the newly active one.
                UpdateUndoRedoButtons();
            }
            catch (Exception ex)
            {
                Console.Beep();
                AppTool.Log("【エラー発生個所】SwitchEditingMode - " + ex.Message);
            }
        }

        /// <summary>
        /// [クリア] 本文を消す
        /// </summary>
        private void buttonClear_Click(object sender, EventArgs e)
        {
            // Goes through SetEditorText so the count, the overlay and the undo buttons are
            // refreshed as well.
            SetEditorText("");
        }

        private void cdFormEditText_AutoSave_CheckedChanged(object sender, EventArgs e)
        {
            // Updates memory only; the settings file is written by the Click handler.
            GlobalObject_002.Instance.SerializeVar.cdFormEditText_AutoSave_Flag = cdFormEditText_AutoSave.Checked;
        }

        /// <summary>
        /// [閉じる時に自動保存] 利用者が切り替えた時だけ設定ファイルへ保存
        /// </summary>
        private void cdFormEditText_AutoSave_Click(object sender, EventArgs e)
        {
            // Writes the whole settings object, which at this point already holds the new flag
            // from CheckedChanged.
            GlobalObject_002.Instance.Write_and_Backup_002(GlobalObject_002.SysFileName, true);
        }

        /// <summary>
        /// [左端に ＞ を追加] 選択行（選択が無ければ全行）の行頭に "> " を付ける
        /// </summary>
        private void buttonAddBlockQuote_Click(object sender, EventArgs e)
        {
            // Applies to every line in the range, empty ones included, so a blank line becomes ">
            // ".
            EditSelectedLines(line => "> " + line);
        }

        /// <summary>
        /// [左端の ＞ を削除] 選択行（選択が無ければ全行）の行頭の "> "（または ">"）を取る
        /// </summary>
        private void buttonRemoveBlockQuote_Click(object sender, EventArgs e)
        {
            // Removes one level per click: ">> a" does not start with "> ", so only its first '>'
            // goes and "> a" remains.
            EditSelectedLines(line => line.StartsWith("> ") ? line.Substring(2) : line.StartsWith(">") ? line.Substring(1) : line);
        }

        /// <summary>
        /// Rewrites whole lines in Scintilla. The range is the lines touched by the selection, or
        /// the full text when nothing is selected. The result is swapped in through the target
        /// range and then selected. Example: in "ab\ncd\nef", selecting 4..5 gives from 3 and to 5,
        /// so only "cd" is edited.
        /// </summary>
        private void EditSelectedLines(Func<string, string> edit)
        {
            try
            {
                string text = sci.Text;
                int selStart = Math.Min(sci.SelectionStart, sci.SelectionEnd);
                int selEnd = Math.Max(sci.SelectionStart, sci.SelectionEnd);
                int from = 0, to = text.Length;
                if (selEnd > selStart)
                {
                    // 選択範囲を含む行全体
                    from = text.LastIndexOf('\n', Math.Max(0, selStart - 1)) + 1;
                    // LastIndexOf checks only index 0 here, so a leading '\n' would push from to
                    // 1; forcing 0 keeps the first line.
                    if (selStart == 0) from = 0;
                    // Starting at selEnd-1 means a selection that ends just after a newline does
                    // not pull in the next line. Selecting "cd\n" (3..6) in the example still
                    // stops at index 5.
                    int nl = text.IndexOf('\n', Math.Max(selStart, selEnd - 1));
                    to = nl < 0 ? text.Length : nl;
                }
                // Splits on '\n' only, so a '\r' from CRLF stays at the end of each line; prefixes
                // and removals act only at line starts, so it is kept.
                var lines = text.Substring(from, to - from).Split('\n');
                string edited = string.Join("\n", lines.Select(l => edit(l)));
                // Replaces the range through Scintilla's target instead of assigning Text, so the
                // rest of the document and its history are left alone.
                sci.TargetStart = from;
                sci.TargetEnd = to;
                sci.ReplaceTarget(edited);
                // Selects the edited block, with the anchor at its start and the caret at its end.
                sci.SetSelection(from + edited.Length, from);
                UpdateUndoRedoButtons();
            }
            catch (Exception ex)
            {
                Console.Beep();
                AppTool.Log("【エラー発生個所】EditSelectedLines - " + ex.Message);
            }
        }

        /// <summary>
        /// [文字数] クリックで数え直す
        /// </summary>
        private void labelStrCount_Click(object sender, EventArgs e)
        {
            // The length is counted by TwitterTextUtil's tweet-length rules, not by a raw
            // character count.
            labelStrCount.Text = $"文字数：{TwitterTextUtil.CountTweetLength(CurrentText())}";
        }

        private void buttonEmojiPicker_Click(object sender, EventArgs e)
        {
            FormMain.Instance.InvokeShortcutAction("FormEmojiPicker", buttonEmojiPicker.Text);
        }

        private void buttonUserDictionary_Click(object sender, EventArgs e)
        {
            FormMain.Instance.InvokeShortcutAction("FormUserDictionary", buttonUserDictionary.Text);
        }

        private void buttonUndo_Click(object sender, EventArgs e)
        {
            // Acts on the active editor only; the other editor's history is untouched.
            if (FastTextEditingActive) sci.Undo(); else wpfRtb.Undo();
            UpdateUndoRedoButtons();
        }

        private void buttonRedo_Click(object sender, EventArgs e)
        {
            if (FastTextEditingActive) sci.Redo(); else wpfRtb.Redo();
            UpdateUndoRedoButtons();
        }

        /// <summary>
        /// 閉じる時：自動保存が有効なら QuarkQlip-Data\EditTextFile-AutoSave へ保存
        /// </summary>
        private void FormEditText_FormClosing(object sender, System.Windows.Forms.FormClosingEventArgs e)
        {
            try
            {
                // Removes any open F2 inline box before the text is read.
                RemoveInlineTextBox();
                // Whitespace-only text is not saved.
                if (cdFormEditText_AutoSave.Checked && !string.IsNullOrWhiteSpace(CurrentText()))
                {
                    SaveTextFile(EditTextFolder("EditTextFile-AutoSave"),
                        AppTool.DateTimeHelper.Format(DateTime.Now, "yyyy.MM.dd HH-mm-ss") + ".txt");
                }
            }
            catch (Exception ex)
            {
                Console.Beep();
                AppTool.Log("【エラー発生個所】FormEditText_FormClosing - " + ex.Message);
            }
        }

        private void FormEditText_FormClosed(object sender, System.Windows.Forms.FormClosedEventArgs e)
        {
            // Stops the debounce timer so it does not tick after the form is closed.
            _debounceTimer_002?.Stop();
        }

        /// <summary>
        /// サイズが変わったらインライン入力をフォーム内に収める
        /// </summary>
        private void FormEditText_SizeChanged(object sender, EventArgs e)
        {
            AdjustTextBoxPosition();
        }

        /// <summary>
        /// 操作パネルを下端に、編集エリアをその上いっぱいに広げる
        /// </summary>
        private void FormEditText_Resize(object sender, EventArgs e)
        {
            // Skips layout while minimized, when the client area has no usable size.
            if (!_rtbInitCaptured || WindowState == System.Windows.Forms.FormWindowState.Minimized) return;
            // Keeps the panel 7 px above the bottom edge.
            groupBoxPanel.Top = ClientSize.Height - groupBoxPanel.Height - 7;
            // Example: client 800x600, editor at (12,12), panel height 80 puts the panel top at
            // 513 and gives 776 x 495. Each side is at least 100 px.
            var size = new System.Drawing.Size(
                Math.Max(100, ClientSize.Width - richTextBox_For_Edit_Location.X * 2),
                Math.Max(100, groupBoxPanel.Top - richTextBox_For_Edit_Location.Y - 6));
            elementHostEmoji.Size = size;
            sci.Size = size;
            // The overlay must match the editor size or it would stop covering it.
            labelDummyDrop.Size = size;
        }

        /// <summary>
        /// Ctrl+F で検索・置換ウィンドウを開く
        /// </summary>
        private void FormEditText_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
        {
            if (e.Control && e.KeyCode == System.Windows.Forms.Keys.F)
            {
                SearchRouter.Target = this;
                FormSearchTarget.Instance.Show();
                FormSearchTarget.Instance.Activate();
                e.Handled = true;
            }
        }

        /// <summary>
        /// WPF の編集エリアのキーは KeyDown に来ないので、ここで Ctrl+F を受ける（処理済みなら KeyDown は来ない）
        /// </summary>
        protected override bool ProcessCmdKey(ref System.Windows.Forms.Message msg, System.Windows.Forms.Keys keyData)
        {
            // Passes the key to the same handler used by KeyDown; when it is handled, true stops
            // further processing, and other keys go on to the base class.
            var e = new System.Windows.Forms.KeyEventArgs(keyData);
            FormEditText_KeyDown(this, e);
            return e.Handled || base.ProcessCmdKey(ref msg, keyData);
        }

        #endregion

        #region 補助

        // ボタンは切替先を示すので、"カラー絵文字編集 へ" なら Scintilla で編集中
        private bool FastTextEditingActive => buttonFastTextEditing.Text == "カラー絵文字編集 へ";

        private static string EditTextFolder(string name)
        {
            // Built from the app root folder, then created if missing on each call.
            string dir = AppTool.GetRootFolder() + "\\QuarkQlip-Data\\" + name;
            FileManager.CheckExistDirectoryAndCreate(dir);
            return dir;
        }

        private void SaveTextFile(string folder, string fileName)
        {
            // Overwrites a file of the same name. Encoding.UTF8 writes a byte-order mark at the
            // start.
            File.WriteAllText(folder + "\\" + fileName, CurrentText(), Encoding.UTF8);
        }

        // 表示中の編集エリアの本文
        private string CurrentText()
        {
            // The WPF side goes through the same line-break-aware extraction that is used when
            // switching modes.
            return FastTextEditingActive ? sci.Text : ExtractTextWithEmojis(wpfRtb.Document);
        }

        private void SetEditorText(string text)
        {
            // The overlay concerns only the WPF editor, so Scintilla needs just the text.
            if (FastTextEditingActive)
            {
                sci.Text = text;
            }
            else
            {
                SetWpfText(text);
                labelDummyDrop.Visible = IsWpfEmpty();
            }
            labelStrCount_Click(this, EventArgs.Empty);
            UpdateUndoRedoButtons();
        }

        private void SetWpfText(string text)
        {
            // Replacing the full document range with plain text drops all formatting; null becomes
            // empty.
            new TextRange(wpfRtb.Document.ContentStart, wpfRtb.Document.ContentEnd).Text = text ?? "";
            // Setting Text rebuilds the paragraphs with default margins, so the margins are reset
            // again.
            ApplyManualMargin();
        }

        private bool CopyAllToClipboard()
        {
            try
            {
                if (FastTextEditingActive)
                {
                    // Returns false without touching the clipboard, so [コピー ＆ セット] leaves the form
                    // open.
                    if (sci.TextLength == 0) return false;
                    // Scintilla text goes out as plain text only.
                    System.Windows.Clipboard.SetText(sci.Text);
                }
                else
                {
                    if (IsWpfEmpty()) return false;
                    // The whole WPF document is copied with its formats through
                    // CopyRangeToClipboard.
                    CopyRichTextWithEmojisToClipboard(wpfRtb, new TextRange(wpfRtb.Document.ContentStart, wpfRtb.Document.ContentEnd));
                }
                return true;
            }
            catch (Exception ex)
            {
                Console.Beep();
                AppTool.Log("【エラー発生個所】CopyAllToClipboard - " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// 貼り付け：XAML パッケージ（絵文字・書式込み）があればそれを、無ければテキストを選択位置へ
        /// </summary>
        private void OnPasteExecuted(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            try
            {
                var selection = wpfRtb.Selection;
                // The XAML package is preferred because it keeps emoji and formatting; plain text
                // is the fallback.
                if (System.Windows.Clipboard.ContainsData(DataFormats.XamlPackage)
                    && System.Windows.Clipboard.GetData(DataFormats.XamlPackage) is byte[] package)
                {
                    using (var stream = new MemoryStream(package))
                    {
                        selection.Load(stream, DataFormats.XamlPackage);
                    }
                }
                else if (System.Windows.Clipboard.ContainsText())
                {
                    // When the clipboard holds neither format, the selection is left unchanged.
                    selection.Text = System.Windows.Clipboard.GetText();
                }
                // Moves the caret past the inserted content so typing continues after it.
                wpfRtb.CaretPosition = selection.End;
                MergeAdjacentRuns();
                ApplyManualMargin();
            }
            catch (Exception ex)
            {
                Console.Beep();
                AppTool.Log("【エラー発生個所】OnPasteExecuted - " + ex.Message);
            }
            // Set even after a failure, so the default WPF paste never runs a second time.
            e.Handled = true;
        }

        /// <summary>
        /// 範囲を絵文字込みでクリップボードへ（XAML パッケージ・RTF・テキスト）
        /// </summary>
        private void CopyRichTextWithEmojisToClipboard(RichTextBox rtb, TextRange range)
        {
            // An empty range is a no-op, and the clipboard keeps its old content.
            if (rtb == null || range == null || range.IsEmpty) return;
            CopyRangeToClipboard(range.Start, range.End);
        }

        private string ExtractTextWithEmojis(FlowDocument doc)
        {
            return GetPlainTextWithLineBreaks(doc.ContentStart, doc.ContentEnd);
        }

        private string ExtractSelectedTextWithEmojis(RichTextBox rtb, TextRange range)
        {
            if (rtb == null || range == null) return string.Empty;
            return GetPlainTextWithLineBreaks(range.Start, range.End);
        }

        /// <summary>
        /// インライン入力では Tab を打てないため、"\t" の表記をタブに戻す
        /// </summary>
        private static string DecodeIndent(string text)
        {
            // The two characters backslash and t become a tab, so "\tfoo" typed inline becomes a
            // tab followed by "foo".
            return (text ?? string.Empty).Replace("\\t", "\t");
        }

        private void UpdateUndoRedoButtons()
        {
            // Reads the active editor's own undo history.
            bool canUndo = FastTextEditingActive ? sci.CanUndo : wpfRtb.CanUndo;
            bool canRedo = FastTextEditingActive ? sci.CanRedo : wpfRtb.CanRedo;
            buttonUndo.Enabled = canUndo;
            StyleButton(buttonUndo, canUndo);
            buttonRedo.Enabled = canRedo;
            StyleButton(buttonRedo, canRedo);
        }

        /// <summary>
        /// 同じ書式で隣り合う Run を 1 つにまとめる（貼り付け等で細切れになった文書の正規化）
        /// </summary>
        private void MergeAdjacentRuns()
        {
            // Only top-level paragraphs are visited; blocks of other kinds are left as they are.
            foreach (var paragraph in wpfRtb.Document.Blocks.OfType<Paragraph>())
            {
                Inline inline = paragraph.Inlines.FirstInline;
                while (inline != null)
                {
                    if (inline is Run run && inline.NextInline is Run next && SameFormat(run, next))
                    {
                        run.Text += next.Text;
                        paragraph.Inlines.Remove(next);
                        // The loop does not advance after a merge, so the grown run is compared
                        // with its new neighbour; three same-format runs A, B, C end up as one.
                        continue;
                    }
                    inline = inline.NextInline;
                }
            }
        }

        private static bool SameFormat(Run a, Run b)
        {
            return Equals(a.FontFamily, b.FontFamily) && a.FontSize == b.FontSize
                && a.FontWeight == b.FontWeight && a.FontStyle == b.FontStyle
                && Equals(a.Foreground, b.Foreground) && Equals(a.Background, b.Background)
                && Equals(a.TextDecorations, b.TextDecorations);
        }

        /// <summary>
        /// 本文が変わったら、文字数の計算を 1.5 秒後に（デバウンス）
        /// </summary>
        private void InitializeDebounce()
        {
            wpfRtb.TextChanged += (s, e) =>
            {
                // The overlay is shown only while the WPF editor is visible and empty.
                labelDummyDrop.Visible = IsWpfEmpty() && !FastTextEditingActive;
                if (_debounceTimer_002 == null) return;
                // Stop and then Start resets the interval, so each change pushes the recount
                // further out.
                _debounceTimer_002.Stop();
                _debounceTimer_002.Start();
            };
        }

        private void ApplyFontSize(int size)
        {
            // The WPF size is in device-independent units of 1/96 inch.
            wpfRtb.FontSize = size;
            // WPF の単位（1/96 インチ）をポイントへ
            sci.Font = new Font(sci.Font.FontFamily, size * 0.75f);
        }

        private void OnFontSizeChanged(object sender, EventArgs e)
        {
            ApplyFontSize(trackBarFontSize.Value);
        }

        private void OnFontSizeChangeCompleted(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            // Runs only on mouse-up, so dragging the thumb does not write the settings file at
            // every step.
            GlobalObject_002.Instance.SerializeVar.FormEditTextFontSize = trackBarFontSize.Value;
            // The new font size is written to the settings file in one write per release.
            GlobalObject_002.Instance.Write_and_Backup_002(GlobalObject_002.SysFileName, true);
        }

        /// <summary>
        /// 本文が空の間だけ編集エリアに重ねる案内ラベル（テキストやファイルのドロップを受ける）
        /// </summary>
        private void labelDummyDrop_INIT()
        {
            // Uses the same bounds as the WPF host so the overlay covers it exactly.
            labelDummyDrop.Location = elementHostEmoji.Location;
            labelDummyDrop.Size = elementHostEmoji.Size;
            labelDummyDrop.BackColor = System.Drawing.Color.White;
            labelDummyDrop.ForeColor = System.Drawing.Color.Gray;
            labelDummyDrop.Font = new Font("メイリオ", 14.25F);
            labelDummyDrop.TextAlign = ContentAlignment.MiddleCenter;
            labelDummyDrop.Text = "ここに入力、またはテキスト・ファイルをドロップ";
            labelDummyDrop.AllowDrop = true;
            // Clicking hides the overlay and focuses the WPF editor, so typing goes there.
            labelDummyDrop.Click += (s, e) =>
            {
                labelDummyDrop.Visible = false;
                wpfRtb.Focus();
            };
            labelDummyDrop.DragEnter += (s, e) =>
            {
                bool ok = e.Data.GetDataPresent(System.Windows.Forms.DataFormats.UnicodeText)
                       || e.Data.GetDataPresent(System.Windows.Forms.DataFormats.FileDrop);
                // Offers Copy only for Unicode text or files; anything else is refused.
                e.Effect = ok ? System.Windows.Forms.DragDropEffects.Copy : System.Windows.Forms.DragDropEffects.None;
            };
            labelDummyDrop.DragDrop += (s, e) =>
            {
                try
                {
                    // Files take priority over text, and only the first dropped file is read, as
                    // UTF-8.
                    if (e.Data.GetData(System.Windows.Forms.DataFormats.FileDrop) is string[] files && files.Length > 0)
                        SetEditorText(File.ReadAllText(files[0], Encoding.UTF8));
                    else if (e.Data.GetData(System.Windows.Forms.DataFormats.UnicodeText) is string text)
                        SetEditorText(text);
                }
                catch (Exception ex)
                {
                    Console.Beep();
                    AppTool.Log("【エラー発生個所】labelDummyDrop_DragDrop - " + ex.Message);
                }
            };
        }

        private bool IsWpfEmpty()
        {
            // Text that is only whitespace counts as empty.
            return string.IsNullOrWhiteSpace(new TextRange(wpfRtb.Document.ContentStart, wpfRtb.Document.ContentEnd).Text);
        }

        private static void StyleButton(Button button, bool enabled)
        {
            // Colours mirror the enabled state, since the buttons use custom back colours.
            button.BackColor = enabled ? System.Drawing.Color.White : System.Drawing.Color.Gray;
            button.ForeColor = enabled ? System.Drawing.Color.Black : System.Drawing.Color.DarkGray;
        }

        /// <summary>
        /// 段落の余白を 0 にして、行間が空かないようにする（文書の内側余白は少しだけ）
        /// </summary>
        private void ApplyManualMargin()
        {
            // The document keeps a 6 px inner padding while every paragraph margin is set to zero.
            wpfRtb.Document.PagePadding = new Thickness(6);
            foreach (var paragraph in wpfRtb.Document.Blocks.OfType<Paragraph>())
            {
                paragraph.Margin = new Thickness(0);
            }
        }

        /// <summary>
        /// キーボードフックの受け口：何もせず次のフックへ渡す
        /// </summary>
        private static IntPtr KeyHookCallback(int nCode, IntPtr wParam, IntPtr lParam)
        {
            // Passes every event on unchanged and returns whatever the next hook returns.
            return CallNextHookEx(keyHookID, nCode, wParam, lParam);
        }

        #endregion
    }
}
