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
            }
            catch (Exception ex)
            {
                AppTool.Log("【エラー発生個所】FormMain_Load - " + ex.Message);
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
