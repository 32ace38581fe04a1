/*
 * Presents and persists the per-screen voice-guide settings: four group boxes (launcher, alarm,
 * music, black screen) each hold a long/short checkbox pair plus pause and resume buttons. Every
 * checkbox change is copied into GlobalObject_002.Instance.SerializeVar and written to
 * QuarkQlip-MainData.xml at once, and hiding the window writes it again. Callers reach the single
 * shared window through Instance and pick what to show with AdjustFormSize: modes 1–4 shrink the
 * window onto one group, and 99 shows all four. The pause and resume buttons forward speech to
 * FormSpeakSetting.Instance, and they are styled gray with an extra beep handler when the global
 * all-speech-disabled flag is set.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace QuarkQlip
{
    public partial class FormEnabledSpeak : Form
    {
        /// <summary>
        /// Backing field for Instance; replaced whenever the previous window was disposed.
        /// </summary>
        private static FormEnabledSpeak _instance;

        /// <summary>
        /// Lazily created shared window, so every caller sees the same checkboxes and mode; the
        /// setter lets outside code swap or clear it.
        /// </summary>
        public static FormEnabledSpeak Instance
        {
            get
            {
                // A disposed form cannot be shown again, so a fresh one is built in that case as
                // well as on first use.
                if (_instance == null || _instance.IsDisposed)
                {
                    _instance = new FormEnabledSpeak();
                }
                return _instance;
            }
            set { _instance = value; }
        }


        /// <summary>
        /// Captured once from the global object when this form is constructed.
        /// </summary>
        private SystemData sys = GlobalObject_002.Instance.SystemData;

        /// <summary>
        /// Last mode passed to AdjustFormSize; 99 means the full four-group view.
        /// </summary>
        public int keep_FormMode = 99;
        /// <summary>
        /// Last mode passed to ShowFormEnabledSpeakAsync, kept separately from keep_FormMode.
        /// </summary>
        int keepFormMode = 99;
        public FormEnabledSpeak()
        {
            InitializeComponent();
            // The window starts centered; ShowFormEnabledSpeakAsync later switches StartPosition
            // to Manual so its clamped Location is kept.
            this.FormBorderStyle = FormBorderStyle.FixedSingle; // サイズ変更不可に設定
            this.MaximizeBox = false; // 最大化ボタンを無効にする
            this.MinimizeBox = false; // 最小化ボタンを無効にする（オプション）
            this.WindowState = FormWindowState.Normal;
            this.StartPosition = FormStartPosition.CenterScreen;
        }


        /// <summary>
        /// Entry point for showing the window: 1–4 select one group box, 99 shows the whole form,
        /// and any other value only records the mode and leaves the window as it is.
        /// </summary>
        public void AdjustFormSize(int FormMode)
        {
            keep_FormMode = FormMode;
            GroupBox groupBox = null;

            switch (FormMode)
            {
                case 1:
                    groupBox = this.groupBox1;
                    break;
                case 2:
                    groupBox = this.groupBox2;
                    break;
                case 3:
                    groupBox = this.groupBox3;
                    break;
                case 4:
                    groupBox = this.groupBox4;
                    break;
                case 99:
                    // 535x755 is the outer size that fits all four 505-wide group boxes stacked
                    // down to y=676 plus borders.
                    Size = new Size(535, 755);
                    PerformLayout();
                    this.TopMost = true;
                    // The form is made visible before Screen.FromControl so the working area is
                    // taken from the monitor the window is actually on.
                    this.Visible = true;
                    Rectangle screen99 = System.Windows.Forms.Screen.FromControl(this).WorkingArea;
                    // Clamps the window into the working area. Example: right edge 1920, Width
                    // 535, X 1500 gives 2035 > 1920, so X becomes 1385. Left and top checks run
                    // after right and bottom, so they win when the window is larger than the
                    // screen.
                    if (Location.X + Width > screen99.Right)
                    {
                        Location = new Point(screen99.Right - Width, Location.Y);
                    }
                    if (Location.X < screen99.Left)
                    {
                        Location = new Point(screen99.Left, Location.Y);
                    }
                    if (Location.Y + Height > screen99.Bottom)
                    {
                        Location = new Point(Location.X, screen99.Bottom - Height);
                    }
                    if (Location.Y < screen99.Top)
                    {
                        Location = new Point(Location.X, screen99.Top);
                    }
                    // Refreshes all eight checkboxes from SerializeVar; each box whose value
                    // changes raises CheckedChanged and therefore a save.
                    VarPramToObject(99);
                    break;
            }


            if (groupBox != null)
            {
                // The full size is set first so every group box sits at its designer position
                // before ShowFormEnabledSpeakAsync shrinks the window around one of them.
                Size = new Size(535, 755);
                VarPramToObject(99);
                // The returned task and flag are not used by this caller.
                ShowFormEnabledSpeakAsync(groupBox, FormMode);
            }
        }


        /// <summary>
        /// Re-reads the settings file, shrinks the window to the chosen group, clamps it on screen,
        /// scrolls to that group, and returns whether either checkbox of that group is checked.
        /// </summary>
        private async Task<bool> ShowFormEnabledSpeakAsync(GroupBox groupBox, int FormMode)
        {
            keepFormMode = FormMode;

            //設定ファイルからデータを読み込む用途。
            GlobalObject_002.DataPath = AppTool.GetRootFolder() + @"\QuarkQlip-Data";
            // Creates the data folder if needed so the read below has a valid directory.
            FileManager.CheckExistDirectoryAndCreate(GlobalObject_002.DataPath);
            GlobalObject_002.SysFileName = GlobalObject_002.DataPath + @"\QuarkQlip-MainData.xml";
            // Reloads the shared settings from disk after the checkboxes were filled by
            // AdjustFormSize; the boxes are not refreshed again here.
            GlobalObject_002.Instance.Read_002(GlobalObject_002.SysFileName);


            this.StartPosition = FormStartPosition.Manual;

            // Adds 55 pixels of margin to the group size: a 505x144 group gives a 560x199 window.
            this.Size = new System.Drawing.Size(groupBox.Width + 55, groupBox.Height + 55);

            // With the window smaller than its contents, AutoScroll provides scroll bars so the
            // other groups stay reachable.
            this.AutoScroll = true;
            this.TopMost = true;

            this.Visible = true;
            Rectangle screen = System.Windows.Forms.Screen.FromControl(this).WorkingArea;

            // Same working-area clamp as in mode 99, applied to the smaller window.
            if (Location.X + Width > screen.Right)
            {
                Location = new Point(screen.Right - Width, Location.Y);
            }
            if (Location.X < screen.Left)
            {
                Location = new Point(screen.Left, Location.Y);
            }
            if (Location.Y + Height > screen.Bottom)
            {
                Location = new Point(Location.X, screen.Bottom - Height);
            }
            if (Location.Y < screen.Top)
            {
                Location = new Point(Location.X, screen.Top);
            }


            // Positive coordinates scroll the client area so the chosen group box's top-left
            // corner comes into view.
            this.AutoScrollPosition = new Point(groupBox.Left, groupBox.Top);

            return CheckAndSetSpeakFlag(FormMode);
        }



        // 共通化された処理を含むメソッド
        private bool CheckAndSetSpeakFlag(int FormMode)
        {
            bool chkSpeak = false;
            if (FormMode == 1 || FormMode == 99)
            {
                chkSpeak = chkLong_FormMainEnabledSpeak.Checked || chkShort_FormMainEnabledSpeak.Checked;
            }
            else if (FormMode == 2 || FormMode == 99)
            {
                chkSpeak = chkLong_ON_TimerEnabledSpeak.Checked || chkShort_ON_TimerEnabledSpeak.Checked;
            }
            else if (FormMode == 3 || FormMode == 99)
            {
                chkSpeak = chkLong_ON_OFF_MusicEnabledSpeak.Checked || chkShort_ON_OFF_MusicEnabledSpeak.Checked;
            }
            else if (FormMode == 4 || FormMode == 99)
            {
                chkSpeak = chkLong_FormBlackEnabledSpeak.Checked || chkShort_FormBlackEnabledSpeak.Checked;
            }
            return chkSpeak;
        }

        /// <summary>
        /// Copies checkbox states into SerializeVar for one group, or for all four with 99; it does
        /// not write the file.
        /// </summary>
        private void ObjectToVarPram(int FormMode)
        {
            // オブジェクト読み込みするデータ。
            if (FormMode == 1 || FormMode == 99)
            {
                GlobalObject_002.Instance.SerializeVar.chkLong_FormMainEnabledSpeak = chkLong_FormMainEnabledSpeak.Checked;
                GlobalObject_002.Instance.SerializeVar.chkShort_FormMainEnabledSpeak = chkShort_FormMainEnabledSpeak.Checked;
            }
            if (FormMode == 2 || FormMode == 99)
            {
                GlobalObject_002.Instance.SerializeVar.chkLong_ON_TimerEnabledSpeak = chkLong_ON_TimerEnabledSpeak.Checked;
                GlobalObject_002.Instance.SerializeVar.chkShort_ON_TimerEnabledSpeak = chkShort_ON_TimerEnabledSpeak.Checked;
            }
            if (FormMode == 3 || FormMode == 99)
            {
                GlobalObject_002.Instance.SerializeVar.chkLong_ON_OFF_MusicEnabledSpeak = chkLong_ON_OFF_MusicEnabledSpeak.Checked;
                GlobalObject_002.Instance.SerializeVar.chkShort_ON_OFF_MusicEnabledSpeak = chkShort_ON_OFF_MusicEnabledSpeak.Checked;
            }

            if (FormMode == 4 || FormMode == 99)
            {
                GlobalObject_002.Instance.SerializeVar.chkLong_FormBlackEnabledSpeak = chkLong_FormBlackEnabledSpeak.Checked;
                GlobalObject_002.Instance.SerializeVar.chkShort_FormBlackEnabledSpeak = chkShort_FormBlackEnabledSpeak.Checked;
            }
        }

        /// <summary>
        /// Reverse of ObjectToVarPram: pushes SerializeVar values into the checkboxes for one
        /// group, or all with 99. Assigning Checked raises CheckedChanged only when the value
        /// differs, and each such handler saves the file.
        /// </summary>
        private void VarPramToObject(int FormMode)
        {
            if (FormMode == 1 || FormMode == 99)
            {
                chkLong_FormMainEnabledSpeak.Checked = GlobalObject_002.Instance.SerializeVar.chkLong_FormMainEnabledSpeak;
                chkShort_FormMainEnabledSpeak.Checked = GlobalObject_002.Instance.SerializeVar.chkShort_FormMainEnabledSpeak;
            }
            if (FormMode == 2 || FormMode == 99)
            {
                chkLong_ON_TimerEnabledSpeak.Checked = GlobalObject_002.Instance.SerializeVar.chkLong_ON_TimerEnabledSpeak;
                chkShort_ON_TimerEnabledSpeak.Checked = GlobalObject_002.Instance.SerializeVar.chkShort_ON_TimerEnabledSpeak;
            }
            if (FormMode == 3 || FormMode == 99)
            {
                chkLong_ON_OFF_MusicEnabledSpeak.Checked = GlobalObject_002.Instance.SerializeVar.chkLong_ON_OFF_MusicEnabledSpeak;
                chkShort_ON_OFF_MusicEnabledSpeak.Checked = GlobalObject_002.Instance.SerializeVar.chkShort_ON_OFF_MusicEnabledSpeak;
            }
            if (FormMode == 4 || FormMode == 99)
            {
                chkLong_FormBlackEnabledSpeak.Checked = GlobalObject_002.Instance.SerializeVar.chkLong_FormBlackEnabledSpeak;
                chkShort_FormBlackEnabledSpeak.Checked = GlobalObject_002.Instance.SerializeVar.chkShort_FormBlackEnabledSpeak;
            }

        }






        #region

        /// <summary>
        /// Fills the checkboxes and styles all eight buttons by the global disable flag; the
        /// buttons are never actually disabled, only recolored.
        /// </summary>
        private void FormEnabledSpeak_Load(object sender, EventArgs e)
        {
            VarPramToObject(99);

            // グローバル設定で全てのスピークを停止する状態である場合は全てのボタンを灰色で無効にする。
            if (GlobalObject_002.Instance.SerializeVar.chkAllFormDisabledSpeak)
            {
                SetButtonDisabledAppearance(btnStop_001);
                SetButtonDisabledAppearance(btnStop_002);
                SetButtonDisabledAppearance(btnStop_003);
                SetButtonDisabledAppearance(btnStop_004);

                SetButtonDisabledAppearance(btnResume_001);
                SetButtonDisabledAppearance(btnResume_002);
                SetButtonDisabledAppearance(btnResume_003);
                SetButtonDisabledAppearance(btnResume_004);
            }
            else
            {
                SetButtonEnabledAppearance(btnStop_001);
                SetButtonEnabledAppearance(btnStop_002);
                SetButtonEnabledAppearance(btnStop_003);
                SetButtonEnabledAppearance(btnStop_004);

                SetButtonEnabledAppearance(btnResume_001);
                SetButtonEnabledAppearance(btnResume_002);
                SetButtonEnabledAppearance(btnResume_003);
                SetButtonEnabledAppearance(btnResume_004);
            }
        }
        /// <summary>
        /// Public counterpart for other screens to gray all eight buttons when the global flag is
        /// switched on while this form exists.
        /// </summary>
        public void SetButtonDisabledAppearance()
        {
            SetButtonDisabledAppearance(btnStop_001);
            SetButtonDisabledAppearance(btnStop_002);
            SetButtonDisabledAppearance(btnStop_003);
            SetButtonDisabledAppearance(btnStop_004);

            SetButtonDisabledAppearance(btnResume_001);
            SetButtonDisabledAppearance(btnResume_002);
            SetButtonDisabledAppearance(btnResume_003);
            SetButtonDisabledAppearance(btnResume_004);
        }
        /// <summary>
        /// Public counterpart that restores the normal look of all eight buttons.
        /// </summary>
        public void SetButtonEnabledAppearance()
        {
            SetButtonEnabledAppearance(btnStop_001);
            SetButtonEnabledAppearance(btnStop_002);
            SetButtonEnabledAppearance(btnStop_003);
            SetButtonEnabledAppearance(btnStop_004);

            SetButtonEnabledAppearance(btnResume_001);
            SetButtonEnabledAppearance(btnResume_002);
            SetButtonEnabledAppearance(btnResume_003);
            SetButtonEnabledAppearance(btnResume_004);
        }
        /// <summary>
        /// Keeps the button enabled so the click still fires; the gray look plus Button_BeepOnClick
        /// explains the refusal. The designer click handler stays attached too. Each call adds
        /// another subscription, so two calls make one click beep twice until the enabled variant
        /// is called as often.
        /// </summary>
        public void SetButtonDisabledAppearance(Button button)
        {
            button.Enabled = true;
            button.BackColor = System.Drawing.Color.Gray;
            button.ForeColor = System.Drawing.Color.DarkGray;
            button.FlatStyle = FlatStyle.Flat;
            button.Click += Button_BeepOnClick;
        }
        /// <summary>
        /// Removing a handler that was never added has no effect, so this is harmless on a button
        /// that was not grayed.
        /// </summary>
        public void SetButtonEnabledAppearance(Button button)
        {
            button.Enabled = true;
            button.BackColor = System.Drawing.Color.White;
            button.ForeColor = System.Drawing.Color.Black;
            button.FlatStyle = FlatStyle.Standard;
            button.Click -= Button_BeepOnClick;
        }
        /// <summary>
        /// Beeps and shows a fading notice that the launcher's "disable all voice guides" option is
        /// active; the frame is disposed once DoFade returns.
        /// </summary>
        private void Button_BeepOnClick(object sender, EventArgs e)
        {
            Console.Beep();
            ConfirmStatusFrame formConfirmStatus = new ConfirmStatusFrame();
            formConfirmStatus.DoFade("ランチャ画面にて、「 すべての音声ガイドを無効化する 」を実行中の 為、使用できません", null);
            formConfirmStatus.Dispose();
        }
        #endregion
        #region

        /// <summary>
        /// Each checkbox handler mirrors its own state into SerializeVar and writes the settings
        /// file immediately, so one click means one file write with backup.
        /// </summary>
        private void chkLong_FormMainEnabledSpeak_CheckedChanged(object sender, EventArgs e)
        {
            GlobalObject_002.Instance.SerializeVar.chkLong_FormMainEnabledSpeak = chkLong_FormMainEnabledSpeak.Checked;
            SaveData();
        }

        private void chkShort_FormMainEnabledSpeak_CheckedChanged(object sender, EventArgs e)
        {
            GlobalObject_002.Instance.SerializeVar.chkShort_FormMainEnabledSpeak = chkShort_FormMainEnabledSpeak.Checked;
            SaveData();
        }



        /// <summary>
        /// Alarm-screen pair, same pattern as the launcher pair above.
        /// </summary>
        private void chkLong_ON_TimerEnabledSpeak_CheckedChanged(object sender, EventArgs e)
        {
            GlobalObject_002.Instance.SerializeVar.chkLong_ON_TimerEnabledSpeak = chkLong_ON_TimerEnabledSpeak.Checked;
            SaveData();
        }
        private void chkShort_ON_TimerEnabledSpeak_CheckedChanged(object sender, EventArgs e)
        {
            GlobalObject_002.Instance.SerializeVar.chkShort_ON_TimerEnabledSpeak = chkShort_ON_TimerEnabledSpeak.Checked;
            SaveData();
        }

        /// <summary>
        /// Music-screen pair, same pattern.
        /// </summary>
        private void chkLong_ON_OFF_MusicEnabledSpeak_CheckedChanged(object sender, EventArgs e)
        {
            GlobalObject_002.Instance.SerializeVar.chkLong_ON_OFF_MusicEnabledSpeak = chkLong_ON_OFF_MusicEnabledSpeak.Checked;
            SaveData();
        }
        private void chkShort_ON_OFF_MusicEnabledSpeak_CheckedChanged(object sender, EventArgs e)
        {
            GlobalObject_002.Instance.SerializeVar.chkShort_ON_OFF_MusicEnabledSpeak = chkShort_ON_OFF_MusicEnabledSpeak.Checked;
            SaveData();
        }


        /// <summary>
        /// Black-screen pair, same pattern.
        /// </summary>
        private void chkLong_FormBlackEnabledSpeak_CheckedChanged(object sender, EventArgs e)
        {
            GlobalObject_002.Instance.SerializeVar.chkLong_FormBlackEnabledSpeak = chkLong_FormBlackEnabledSpeak.Checked;
            SaveData();
        }

        private void chkShort_FormBlackEnabledSpeak_CheckedChanged(object sender, EventArgs e)
        {
            GlobalObject_002.Instance.SerializeVar.chkShort_FormBlackEnabledSpeak = chkShort_FormBlackEnabledSpeak.Checked;
            SaveData();
        }

        #endregion

        /// <summary>
        /// Hiding the window persists the settings; showing it reloads the checkboxes from
        /// SerializeVar, which may have changed elsewhere meanwhile.
        /// </summary>
        private void FormEnabledSpeak_VisibleChanged(object sender, EventArgs e)
        {
            if (this.Visible == false)
            {
                SaveData();
            }
            else
            {
                VarPramToObject(99);

            }
        }

        /// <summary>
        /// Rebuilds the same data path used when reading and writes the shared settings with the
        /// backup flag set; the folder is created if it is absent.
        /// </summary>
        private void SaveData()
        {
            GlobalObject_002.DataPath = AppTool.GetRootFolder() + @"\QuarkQlip-Data";
            FileManager.CheckExistDirectoryAndCreate(GlobalObject_002.DataPath);
            GlobalObject_002.SysFileName = GlobalObject_002.DataPath + @"\QuarkQlip-MainData.xml";
            GlobalObject_002.Instance.Write_and_Backup_002(GlobalObject_002.SysFileName, true);
        }



        /// <summary>
        /// Undoes any maximize by restoring the full 535x755 size and the normal state.
        /// </summary>
        private void FormEnabledSpeak_SizeChanged(object sender, EventArgs e)
        {
            if (this.WindowState == FormWindowState.Maximized)
            {
                this.Size = new System.Drawing.Size(535, 755);
                this.WindowState = FormWindowState.Normal;
            }
        }

        /// <summary>
        /// A user close sets Visible to false, which runs the hide branch of VisibleChanged and
        /// saves the settings; other close reasons fall through untouched.
        /// </summary>
        private async void FormEnabledSpeak_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing)
            {
                // Xボタンが押された場合の処理

                Visible = false;
            }
        }
        #region イベントハンドラー
        /// <summary>
        /// The four pause buttons speak the same fixed pause phrase through FormSpeakSetting, and
        /// only while that window exists and is not disposed; otherwise the click does nothing.
        /// </summary>
        private async void btnStop_001_Click(object sender, EventArgs e)
        {
            if (FormSpeakSetting.Instance != null && !FormSpeakSetting.Instance.IsDisposed)
            {
                string text = "音声ガイド【一時停止】";
                await FormSpeakSetting.Instance.SpeakMessageAsync(text, true, null);
            }
        }

        private async void btnStop_002_Click(object sender, EventArgs e)
        {
            if (FormSpeakSetting.Instance != null && !FormSpeakSetting.Instance.IsDisposed)
            {
                string text = "音声ガイド【一時停止】";
                await FormSpeakSetting.Instance.SpeakMessageAsync(text, true, null);
            }
        }

        private async void btnStop_003_Click(object sender, EventArgs e)
        {

            if (FormSpeakSetting.Instance != null && !FormSpeakSetting.Instance.IsDisposed)
            {
                string text = "音声ガイド【一時停止】";
                await FormSpeakSetting.Instance.SpeakMessageAsync(text, true, null);
            }
        }

        private async void btnStop_004_Click(object sender, EventArgs e)
        {
            if (FormSpeakSetting.Instance != null && !FormSpeakSetting.Instance.IsDisposed)
            {
                string text = "音声ガイド【一時停止】";
                await FormSpeakSetting.Instance.SpeakMessageAsync(text, true, null);
            }

        }

        /// <summary>
        /// The four resume buttons fetch the current guide text from FormSpeakSetting and speak it,
        /// under the same existence check as the pause buttons.
        /// </summary>
        private async void btnResume_001_Click(object sender, EventArgs e)
        {
            if (FormSpeakSetting.Instance != null && !FormSpeakSetting.Instance.IsDisposed)
            {
                string text = FormSpeakSetting.RetrieveSpeechGuideText();
                // 引数が空文字列の場合はスキップ
                if (!string.IsNullOrEmpty(text))
                {
                    await FormSpeakSetting.Instance.SpeakMessageAsync(text, true, null);
                }
            }
        }

        private async void btnResume_003_Click(object sender, EventArgs e)
        {
            if (FormSpeakSetting.Instance != null && !FormSpeakSetting.Instance.IsDisposed)
            {
                string text = FormSpeakSetting.RetrieveSpeechGuideText();
                // 引数が空文字列の場合はスキップ
                if (!string.IsNullOrEmpty(text))
                {
                    await FormSpeakSetting.Instance.SpeakMessageAsync(text, true, null);
                }

            }
        }

        private async void btnResume_002_Click(object sender, EventArgs e)
        {
            if (FormSpeakSetting.Instance != null && !FormSpeakSetting.Instance.IsDisposed)
            {
                string text = FormSpeakSetting.RetrieveSpeechGuideText();
                // 引数が空文字列の場合はスキップ
                if (!string.IsNullOrEmpty(text))
                {
                    await FormSpeakSetting.Instance.SpeakMessageAsync(text, true, null);
                }
            }
        }

        private async void btnResume_004_Click(object sender, EventArgs e)
        {
            if (FormSpeakSetting.Instance != null && !FormSpeakSetting.Instance.IsDisposed)
            {
                string text = FormSpeakSetting.RetrieveSpeechGuideText();
                // 引数が空文字列の場合はスキップ
                if (!string.IsNullOrEmpty(text))
                {
                    await FormSpeakSetting.Instance.SpeakMessageAsync(text, true, null);
                }

            }
        }
        #endregion
    }
}
