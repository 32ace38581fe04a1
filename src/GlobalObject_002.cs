/*
 * Holds the application's settings in one shared instance and saves them to an XML file. Saving
 * uses reflection over the public instance properties of SerializeVar_002: each becomes an element
 * named after the property, under a Settings root, with its value formatted in the invariant
 * culture. Reading is passed on whole to AppTool.BackupUtility.Read_002. The save writes a .tmp
 * file first, can copy the old file to .bak, deletes the old file and moves the .tmp into its
 * place. Any failure is logged and a fading status message is shown, so no exception reaches the
 * caller.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Xml.Linq;

namespace QuarkQlip
{
    /// <summary>
    /// [GlobalObject_002 クラスの定義]　設定値（QuarkQlip-MainData.xml）の保持と読み書き
    /// </summary>
    public class GlobalObject_002
    {
        /// <summary>
        /// Created when the type initializes; every caller that uses Instance shares this one
        /// object.
        /// </summary>
        public static GlobalObject_002 Instance { get; } = new GlobalObject_002();

        // データフォルダ（QuarkQlip-Data）と設定ファイルのパス
        public static string DataPath;
        /// <summary>
        /// Both paths are static fields with no initializer here, so they stay null until they are
        /// assigned.
        /// </summary>
        public static string SysFileName;

        /// <summary>
        /// Settable, so a loaded object can replace it; Write_and_Backup_002 reads whichever
        /// instance is current when it is called.
        /// </summary>
        public SerializeVar_002 SerializeVar { get; set; } = new SerializeVar_002();

        public SystemData SystemData { get; } = new SystemData();

        /// <summary>
        /// [メソッド] XML設定ファイルの読み込み
        /// </summary>
        public void Read_002(string filename)
        {
            // This class does no parsing itself; what is read and where it is stored is decided
            // inside AppTool.BackupUtility.
            AppTool.BackupUtility.Read_002(filename);
        }

        /// <summary>
        /// [メソッド] XML設定ファイルの書き込み（.tmp に書いてから差し替え、前回分は .bak に残す）
        /// </summary>
        public void Write_and_Backup_002(string filename, bool backupFlag)
        {
            try
            {
                var root = new XElement("Settings");
                // A property added to SerializeVar_002 is saved with no other change, and renaming
                // a property renames its XML element.
                foreach (var prop in typeof(SerializeVar_002).GetProperties(BindingFlags.Public | BindingFlags.Instance))
                {
                    // With the invariant culture a bool is written as "True" or "False" and an int
                    // such as 14 as "14", whatever the user's locale.
                    root.Add(new XElement(prop.Name, Convert.ToString(prop.GetValue(SerializeVar), CultureInfo.InvariantCulture)));
                }
                string tmp = filename + ".tmp";
                // The new content goes to the .tmp file first, so a failure while writing leaves
                // the existing settings file untouched.
                new XDocument(root).Save(tmp);
                if (File.Exists(filename))
                {
                    // The copy overwrites, so only the most recent previous file is kept as .bak.
                    if (backupFlag) File.Copy(filename, filename + ".bak", true);
                    // The old file is deleted before the move because File.Move fails when the
                    // target already exists.
                    File.Delete(filename);
                }
                File.Move(tmp, filename);
            }
            catch (Exception ex)
            {
                AppTool.Log("Write_and_Backup_002 失敗: " + ex.GetType().Name + " / " + ex.Message);
                try
                {
                    // The inner catch swallows any error from showing the notice itself, so a
                    // failed save never throws to the caller.
                    using (var csf = new ConfirmStatusFrame())
                        csf.DoFade("設定ファイルの保存に失敗しました。");
                }
                catch { }
            }
        }
    }

    /// <summary>
    /// [SerializeVar_002 クラスの定義]　XML に保存する設定項目（要素名 = プロパティ名）
    /// </summary>
    public class SerializeVar_002
    {
        // バックアップ対象
        public bool cbBackUp_EditTextBox_Flag { get; set; }
        public bool cbBackUp_ClipboardHistory_Flag { get; set; }
        public bool cbBackUp_LicenseCode_Flag { get; set; }
        public bool cbBackUp_QuarkScript_BOT_DIC_Flag { get; set; }

        // 音声ガイド
        public bool chkAllFormDisabledSpeak { get; set; }
        public bool Form_Main_SystemEvents_SessionEnding_FLG { get; set; }
        public bool chkLong_FormMainEnabledSpeak { get; set; }
        public bool chkShort_FormMainEnabledSpeak { get; set; }
        public bool chkLong_ON_TimerEnabledSpeak { get; set; }
        public bool chkShort_ON_TimerEnabledSpeak { get; set; }
        public bool chkLong_ON_OFF_MusicEnabledSpeak { get; set; }
        public bool chkShort_ON_OFF_MusicEnabledSpeak { get; set; }
        public bool chkLong_FormBlackEnabledSpeak { get; set; }
        public bool chkShort_FormBlackEnabledSpeak { get; set; }

        // 編集用メモ
        public bool checkBoxGoogle_Flag { get; set; }
        public bool checkBoxBing_Flag { get; set; }
        public bool cdFormEditText_AutoSave_Flag { get; set; }
        public bool cbFormEditText_FastTextEditing_Always_On { get; set; }
        public bool FormEditText_FastTextEditing_Mode { get; set; }
        public int FormEditTextFontSize { get; set; }
    }

    /// <summary>
    /// [SystemData クラスの定義]　実行時のシステム情報
    /// </summary>
    public class SystemData
    {
    }
}
