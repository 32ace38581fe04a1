using System;
using System.Windows.Forms;

namespace QuarkQlip
{
    /// <summary>
    /// [FormMain クラスの定義]　ランチャ画面
    /// </summary>
    public partial class FormMain : Form
    {
        private static FormMain _instance;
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

        public FormMain()
        {
            InitializeComponent();
            Icon = QuarkQlip.Properties.Resources.QuarkQlipIcon_002;
        }

        private void FormMain_Load(object sender, EventArgs e)
        {
            try
            {
                //設定ファイルからデータを読み込む
                GlobalObject_002.DataPath = AppTool.GetRootFolder() + @"\QuarkQlip-Data";
                FileManager.CheckExistDirectoryAndCreate(GlobalObject_002.DataPath);
                GlobalObject_002.SysFileName = GlobalObject_002.DataPath + @"\QuarkQlip-MainData.xml";
                GlobalObject_002.Instance.Read_002(GlobalObject_002.SysFileName);
                chkAllFormDisabledSpeak.Checked = GlobalObject_002.Instance.SerializeVar.chkAllFormDisabledSpeak;
            }
            catch (Exception ex)
            {
                AppTool.Log("【エラー発生個所】FormMain_Load - " + ex.Message);
            }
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
