/*
 * Launcher window that opens the editing memo, the clipboard history viewer and the cover flow,
 * switches voice guide settings and backs up the data folder. On load it reads the settings file
 * and then starts clipboardTimer, which polls the clipboard every 100 ms. Each tick compares the
 * clipboard text, or an average hash of its image, with what it saw last. New content is saved to
 * the history and passed to an open cover flow and a visible viewer. Global hotkeys arrive through
 * WndProc, and key sequences typed on the launcher arrive through KeyDown; both are dispatched to
 * InvokeShortcutAction.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using QuarkQlip.Shortcuts;

namespace QuarkQlip
{
    /// <summary>
    /// [FormMain クラスの定義]　ランチャ画面
    /// </summary>
    public partial class FormMain : Form
    {
        private static FormMain _instance;
        /// <summary>
        /// The getter creates the form on first use and again after it is disposed. The setter
        /// replaces the stored form without disposing the old one.
        /// </summary>
        public static FormMain Instance
        {
            get
            {
                // _instanceがnullまたは破棄されている場合に新しいインスタンスを作成する仕組み
                if (_instance == null || _instance.IsDisposed)
                {
                    _instance = new FormMain();
                }
                return _instance;
            }
            set
            {
                _instance = value;
            }
        }

        // カバーフローからのコピー中は履歴に記録しない
        public bool By_CopySelectedCardToClipboard_Flag = false;
        public bool FormUndoPanel_DialogResult_Undo = false;

        // カバーフローで最後に選択したカードのキー（次回表示時に選択を復元）
        public string LastSelectedCoverFlowKey { get; set; }

        // クリップボード監視：最後に見た内容
        private bool _clipboardWatchStarted = false;
        /// <summary>
        /// Text seen on the previous tick. It is null when the clipboard held no text then, so
        /// copying the same text again after an image or an empty clipboard counts as new.
        /// </summary>
        private string _lastClipboardText;
        /// <summary>
        /// Average hash of the image seen on the previous tick, or null when there was no image.
        /// </summary>
        private ulong? _lastClipboardImageHash;
        /// <summary>
        /// Message of the last logged tick error. A successful tick clears it.
        /// </summary>
        private string _lastClipboardError;

        // 編集用メモ（WPF を使う画面）
        private Form _formEditText;

        // グローバルホットキー
        private ShortcutGlobalHotkeyManager _hotkeyManager;

        /// <summary>
        /// Used by KeepCallerWindow to record the window that is in front before the memo is shown.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        public FormMain()
        {
            InitializeComponent();
            Icon = QuarkQlip.Properties.Resources.QuarkQlipIcon_002;

            // ボタンのショートカット表示、グローバルホットキー、ランチャ上のキー入力（Ctrl+Q+Q など）
            ShortcutUi.Attach(this);
            // The manager is built with this form and receives its messages in WndProc.
            _hotkeyManager = new ShortcutGlobalHotkeyManager(this);
        }

        /// <summary>
        /// When the manager reports that it handled a message, the base procedure is skipped. The
        /// null check covers messages that arrive before the constructor assigns the manager.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            // WM_HOTKEY はホットキー管理へ渡す
            if (_hotkeyManager != null && _hotkeyManager.HandleWndProc(ref m)) return;
            base.WndProc(ref m);
        }

        private void FormMain_KeyDown(object sender, KeyEventArgs e)
        {
            // KeyPreview is set in the designer, so keys reach this handler even when a button has
            // focus. The matcher gets the key and the Ctrl and Shift state, and it calls
            // InvokeShortcutAction when a sequence completes; a true result marks the key as
            // handled.
            if (ShortcutSequentialHotkeyMatcher.ProcessKey(e.KeyCode, e.Control, e.Shift, InvokeShortcutAction))
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// [メソッド] ショートカットの動作キーに対応する画面を開く
        /// この版に無い機能は「使用できません」と知らせる
        /// </summary>
        public bool InvokeShortcutAction(string actionKey, string caption)
        {
            try
            {
                // The four known keys open or hide their window and return true. For example,
                // "CoverFlowForm_Hide" hides the cover flow. Any other key falls through, is
                // logged and is reported with its caption, and the method returns false.
                switch (actionKey)
                {
                    case "FormEditText":
                        ShowEditText();
                        return true;
                    case "FormClipboardHistoryViewer":
                        ShowClipboardHistoryViewer();
                        return true;
                    case "CoverFlowForm":
                        ShowCoverFlowForm();
                        return true;
                    case "CoverFlowForm_Hide":
                        HideCoverFlowForm();
                        return true;
                }
                AppTool.Log("InvokeShortcutAction: この版には無い機能です: " + actionKey);
                // The status frame is disposed once DoFade returns.
                using (var stat = new ConfirmStatusFrame())
                {
                    stat.DoFade("「" + caption + "」は\nこの版では使用できません。", this);
                }
            }
            catch (Exception ex)
            {
                Console.Beep();
                AppTool.Log("【エラー発生個所】InvokeShortcutAction - " + ex.Message);
            }
            return false;
        }

        private void FormMain_Load(object sender, EventArgs e)
        {
            try
            {
                //設定ファイルからデータを読み込む
                GlobalObject_002.DataPath = AppTool.GetRootFolder() + @"\QuarkQlip-Data";
                // The data folder is created before its settings file is read.
                FileManager.CheckExistDirectoryAndCreate(GlobalObject_002.DataPath);
                GlobalObject_002.SysFileName = GlobalObject_002.DataPath + @"\QuarkQlip-MainData.xml";
                GlobalObject_002.Instance.Read_002(GlobalObject_002.SysFileName);
                // Assigning Checked raises CheckedChanged when the value differs from the current
                // one. A saved true therefore runs the disable handler, which writes the settings
                // file back and cancels playback.
                chkAllFormDisabledSpeak.Checked = GlobalObject_002.Instance.SerializeVar.chkAllFormDisabledSpeak;

                // クリップボードの監視を開始
                clipboardTimer.Start();
            }
            catch (Exception ex)
            {
                AppTool.Log("【エラー発生個所】FormMain_Load - " + ex.Message);
            }
        }

        /// <summary>
        /// クリップボード監視：新しいテキスト・画像を履歴ファイルに保存し、表示中のカバーフローとビューアへ渡す
        /// </summary>
        private void clipboardTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                string text = null;
                Image image = null;
                ulong? imageHash = null;
                // Text is checked first, so content holding both text and an image is treated as
                // text.
                if (Clipboard.ContainsText())
                {
                    text = Clipboard.GetText();
                }
                else if (Clipboard.ContainsImage())
                {
                    image = Clipboard.GetImage();
                    if (image != null)
                    {
                        // The hash is computed on a Bitmap copy that is disposed right away. The
                        // original image is kept for saving.
                        using (var bmp = new Bitmap(image))
                        {
                            imageHash = ImageFingerprint.ComputeAverageHash(bmp);
                        }
                    }
                }

                // For example, "abc" after "abc" is not a change, and an image whose hash matches
                // the last one is not a change either. The last values are updated on every tick,
                // changed or not.
                bool changed = (text != null && text != _lastClipboardText)
                            || (imageHash != null && imageHash != _lastClipboardImageHash);
                _lastClipboardText = text;
                _lastClipboardImageHash = imageHash;

                // 起動時の内容と、カバーフロー自身のコピーは記録しない
                if (changed && _clipboardWatchStarted && !By_CopySelectedCardToClipboard_Flag)
                {
                    // The cover flow is read from the viewer's field, which ShowCoverFlowForm
                    // sets. It gets entries only while it exists and is not disposed.
                    CoverFlowForm coverFlowForm = FormClipboardHistoryViewer.Instance._coverFlowForm;
                    // Empty text saves nothing, even when it counts as changed.
                    if (text != null && text.Length > 0)
                    {
                        string path = ClipboardHistoryManager.SaveTextEntry(text);
                        if (coverFlowForm != null && !coverFlowForm.IsDisposed) coverFlowForm.AddNewTextEntry((null, text, "テキスト", path));
                    }
                    else if (image != null)
                    {
                        string path = ClipboardHistoryManager.SaveImageEntry(image);
                        // The cover flow gets its own Bitmap copy because this tick disposes image
                        // at its end.
                        if (coverFlowForm != null && !coverFlowForm.IsDisposed) coverFlowForm.AddNewImageEntry((new Bitmap(image), "", "画像", path));
                    }
                    // The viewer reloads only while it is visible. A hidden viewer picks up new
                    // entries when ShowClipboardHistoryViewer calls Text_and_Image_Update.
                    if (FormClipboardHistoryViewer.Instance.Visible) FormClipboardHistoryViewer.Instance.Text_and_Image_Update();
                }
                _clipboardWatchStarted = true;
                _lastClipboardError = null;
                image?.Dispose();
            }
            catch (Exception ex)
            {
                // 読めない内容が残っている間は同じエラーを繰り返し記録しない
                if (ex.Message != _lastClipboardError) AppTool.Log("【エラー発生個所】clipboardTimer_Tick - " + ex.Message);
                _lastClipboardError = ex.Message;
            }
        }

        /// <summary>
        /// [編集用メモ] ボタン
        /// </summary>
        private void btnEditTextBox_Click(object sender, EventArgs e)
        {
            ShowEditText();
        }

        /// <summary>
        /// [メソッド] 編集用メモを表示（開けない時は記録して知らせる）
        /// </summary>
        public void ShowEditText()
        {
            try
            {
                // The memo is created once and reused until it is disposed.
                if (_formEditText == null || _formEditText.IsDisposed)
                {
                    _formEditText = CreateFormEditText();
                }
                // The caller is recorded before Show and Activate, while the caller is still the
                // foreground window; afterwards the memo would be in front.
                KeepCallerWindow();
                _formEditText.Show();
                _formEditText.Activate();
            }
            catch (Exception ex)
            {
                Console.Beep();
                AppTool.Log("【エラー発生個所】ShowEditText - " + ex.GetType().Name + " / " + ex.Message);
                using (var stat = new ConfirmStatusFrame())
                {
                    stat.DoFade("編集用メモを開けませんでした。", this);
                }
            }
        }

        // WPF を使う画面の生成は別メソッドにして、WPF が無い環境での失敗を呼出元の try で受ける
        private static Form CreateFormEditText()
        {
            return new FormEditText();
        }

        // 呼出元（前面のウィンドウ）を覚えておき、編集用メモの [呼出元に張り付く] で使う
        private static void KeepCallerWindow()
        {
            FormEditText.Keep_hwndFore = GetForegroundWindow();
        }

        /// <summary>
        /// [クリップボード履歴] ボタン
        /// </summary>
        private void btnClipboardHistory_Click(object sender, EventArgs e)
        {
            ShowClipboardHistoryViewer();
        }

        /// <summary>
        /// [履歴カバーフロー] ボタン
        /// </summary>
        private void btnCoverFlowForm_Click(object sender, EventArgs e)
        {
            ShowCoverFlowForm();
        }

        /// <summary>
        /// [メソッド] クリップボード履歴ビューアを表示
        /// </summary>
        public void ShowClipboardHistoryViewer()
        {
            try
            {
                FormClipboardHistoryViewer viewer = FormClipboardHistoryViewer.Instance;
                // The viewer is refreshed after Show, so it lists the current history files.
                viewer.Show();
                viewer.Text_and_Image_Update();
                viewer.Activate();
            }
            catch (Exception ex)
            {
                Console.Beep();
                AppTool.Log("【エラー発生個所】ShowClipboardHistoryViewer - " + ex.Message);
            }
        }

        /// <summary>
        /// [メソッド] 履歴カバーフローを表示（表示済みなら最新の履歴に更新）して、前回の選択を復元
        /// </summary>
        public void ShowCoverFlowForm()
        {
            try
            {
                FormClipboardHistoryViewer viewer = FormClipboardHistoryViewer.Instance;
                // Entries are reloaded on every call, so an existing cover flow also shows the
                // latest history.
                var entries = viewer.LoadClipboardHistoryEntries();
                CoverFlowForm coverFlowForm = viewer._coverFlowForm;
                if (coverFlowForm == null || coverFlowForm.IsDisposed)
                {
                    coverFlowForm = new CoverFlowForm(entries);
                    // The new form is stored both in CoverFlowForm.Instance and in the viewer's
                    // field, and the tick and HideCoverFlowForm read the field.
                    CoverFlowForm.Instance = coverFlowForm;
                    viewer._coverFlowForm = coverFlowForm;
                }
                else
                {
                    coverFlowForm.UpdateEntries(entries);
                }
                coverFlowForm.Show();
                // The selection is restored after Show, using the key kept from the last
                // selection, which may be null before any selection.
                coverFlowForm.RequestRestoreSelectionByKey(LastSelectedCoverFlowKey, true);
                coverFlowForm.Activate();
            }
            catch (Exception ex)
            {
                Console.Beep();
                AppTool.Log("【エラー発生個所】ShowCoverFlowForm - " + ex.Message);
            }
        }

        /// <summary>
        /// [メソッド] 履歴カバーフローを隠す
        /// </summary>
        public void HideCoverFlowForm()
        {
            CoverFlowForm coverFlowForm = FormClipboardHistoryViewer.Instance._coverFlowForm;
            // Hiding keeps the form alive, so the next ShowCoverFlowForm reuses it. Nothing
            // happens if it was never created.
            if (coverFlowForm != null && !coverFlowForm.IsDisposed) coverFlowForm.Hide();
        }

        /// <summary>
        /// [音声機能：設定] ボタン
        /// </summary>
        private void btnSpeakSetting_Click(object sender, EventArgs e)
        {
            try
            {
                FormSpeakSetting.Instance.Show();
                FormSpeakSetting.Instance.Activate();
            }
            catch (Exception ex)
            {
                Console.Beep();
                AppTool.Log("【エラー発生個所】btnSpeakSetting_Click - " + ex.Message);
            }
        }

        /// <summary>
        /// [音声ガイド] ボタン：ランチャ画面の音声ガイド設定を表示
        /// </summary>
        private void btnEnabledSpeak_Click(object sender, EventArgs e)
        {
            try
            {
                FormEnabledSpeak.Instance.AdjustFormSize(1);
            }
            catch (Exception ex)
            {
                Console.Beep();
                AppTool.Log("【エラー発生個所】btnEnabledSpeak_Click - " + ex.Message);
            }
        }

        /// <summary>
        /// [すべての音声ガイドを無効化する] チェックボックス：設定を保存し、再生中の音声を止め、
        /// 音声ガイド画面のボタンを灰色にする（解除時は元に戻して解除を知らせる）
        /// </summary>
        private async void chkAllFormDisabledSpeak_CheckedChanged(object sender, EventArgs e)
        {
            try
            {
                // The setting is saved before any appearance change, so it persists even when a
                // later step throws.
                GlobalObject_002.Instance.SerializeVar.chkAllFormDisabledSpeak = chkAllFormDisabledSpeak.Checked;
                GlobalObject_002.Instance.Write_and_Backup_002(GlobalObject_002.SysFileName, true);

                // 音声ガイド画面が表示済みの時だけ見た目を切り替える（未表示なら Load で反映される）
                FormEnabledSpeak formEnabledSpeak = FormEnabledSpeak.Instance;
                if (chkAllFormDisabledSpeak.Checked)
                {
                    FormSpeakSetting.Instance.TemporarilyCancelPlayback();
                    if (formEnabledSpeak.IsHandleCreated) formEnabledSpeak.SetButtonDisabledAppearance();
                }
                else
                {
                    if (formEnabledSpeak.IsHandleCreated) formEnabledSpeak.SetButtonEnabledAppearance();
                    // This is an async void handler, so an exception from the awaited speech is
                    // caught only by this try block.
                    await FormSpeakSetting.Instance.SpeakMessageAsync("音声ガイドの無効化を解除しました", true);
                }
            }
            catch (Exception ex)
            {
                Console.Beep();
                AppTool.Log("【エラー発生個所】chkAllFormDisabledSpeak_CheckedChanged - " + ex.Message);
            }
        }

        /// <summary>
        /// [バックアップ] ボタン：保存先フォルダを選んで、データフォルダのテキストファイルをバックアップ
        /// </summary>
        private void btnBackup_Click(object sender, EventArgs e)
        {
            try
            {
                using (var dialog = new FolderBrowserDialog())
                {
                    dialog.Description = "バックアップ先のフォルダを選択してください";
                    // Cancelling the dialog returns without a backup, and the using block still
                    // disposes the dialog.
                    if (dialog.ShowDialog(this) != DialogResult.OK) return;
                    AppTool.BackupUtility.BackupTextFiles_002(GlobalObject_002.DataPath, dialog.SelectedPath);
                }
            }
            catch (Exception ex)
            {
                Console.Beep();
                AppTool.Log("【エラー発生個所】btnBackup_Click - " + ex.Message);
            }
        }
    }
}
