/*
 * Checks GlobalObject_002 settings persistence against an XML file in a per-test temp folder. The
 * settings object is a shared singleton, so Dispose replaces it with a fresh SerializeVar_002 and
 * deletes the folder.
 */
using System;
using System.IO;
using Xunit;

namespace QuarkQlip.Tests
{
    public class SettingsTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "qq-settings-" + Guid.NewGuid().ToString("N"));
        private readonly string _file;

        public SettingsTests()
        {
            Directory.CreateDirectory(_dir);
            _file = Path.Combine(_dir, "QuarkQlip-MainData.xml");
        }

        public void Dispose()
        {
            GlobalObject_002.Instance.SerializeVar = new SerializeVar_002();
            try { Directory.Delete(_dir, true); } catch { }
        }

        [Fact]
        public void WriteAndRead_RoundTripsTheSpeechCheckBoxesAndTheFontSize()
        {
            var g = GlobalObject_002.Instance;
            g.SerializeVar.chkAllFormDisabledSpeak = true;
            g.SerializeVar.chkShort_FormBlackEnabledSpeak = true;
            g.SerializeVar.FormEditTextFontSize = 18;
            // Every write in these tests passes true.
            g.Write_and_Backup_002(_file, true);

            // A fresh object ensures the asserted values come from the file, not from memory. A
            // box that was never set must read back as false.
            g.SerializeVar = new SerializeVar_002();
            g.Read_002(_file);

            Assert.True(g.SerializeVar.chkAllFormDisabledSpeak);
            Assert.True(g.SerializeVar.chkShort_FormBlackEnabledSpeak);
            Assert.False(g.SerializeVar.chkLong_FormBlackEnabledSpeak);
            Assert.Equal(18, g.SerializeVar.FormEditTextFontSize);
        }

        [Fact]
        public void Read_FallsBackToTheBackupWhenTheMainFileIsBroken()
        {
            var g = GlobalObject_002.Instance;
            g.SerializeVar.FormEditTextFontSize = 12;
            g.Write_and_Backup_002(_file, true);
            g.SerializeVar.FormEditTextFontSize = 20;
            // The second write keeps the previous file as .bak, so the backup holds font size 12
            // while the main file holds 20.
            g.Write_and_Backup_002(_file, true);
            Assert.True(File.Exists(_file + ".bak"));
            // Corrupting the main file must make reading fall back to the backup, which gives 12.
            File.WriteAllText(_file, "<Settings><broken");

            g.SerializeVar = new SerializeVar_002();
            g.Read_002(_file);

            Assert.Equal(12, g.SerializeVar.FormEditTextFontSize);
        }

        [Fact]
        public void Read_LooseValuesAndUnknownTextKeepTheRules()
        {
            // Both the word 有効 and "on" must read as true, including the flag nested under Backup.
            // A font size written with a thousands separator is rejected, so the earlier 7 is
            // kept.
            File.WriteAllText(_file,
                "<Root><Settings><chkAllFormDisabledSpeak>有効</chkAllFormDisabledSpeak>" +
                "<FormEditTextFontSize>1,000</FormEditTextFontSize>" +
                "<Backup><cbBackUp_EditTextBox_Flag>on</cbBackUp_EditTextBox_Flag></Backup></Settings></Root>");
            var g = GlobalObject_002.Instance;
            g.SerializeVar.FormEditTextFontSize = 7;

            g.Read_002(_file);

            Assert.True(g.SerializeVar.chkAllFormDisabledSpeak);
            Assert.True(g.SerializeVar.cbBackUp_EditTextBox_Flag);
            Assert.Equal(7, g.SerializeVar.FormEditTextFontSize);
        }
    }
}
