/*
 * Tests for the speech guide forms that check spoken text by reading what the speech path writes
 * to the console, with lines such as "text=..." and a voice label. Each test gets fresh saved
 * settings and console capture from the constructor, and Dispose restores the console, disposes
 * the singleton forms and wipes the data again. Several tests drive private button and menu
 * handlers through reflection. Asynchronous speech is awaited by pumping Windows messages instead
 * of blocking, so UI-thread callbacks can complete.
 */
using System;
using System.IO;
using System.Linq;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace QuarkQlip.Tests
{
    public class SpeechTests : IDisposable
    {
        /// <summary>
        /// Collects every line the speech code writes to Console, so assertions can search the
        /// spoken text.
        /// </summary>
        private readonly StringWriter _speechOut = new StringWriter();
        /// <summary>
        /// Field initializers run before the constructor body, so this holds the real console
        /// writer before the constructor redirects output, and Dispose can put it back.
        /// </summary>
        private readonly TextWriter _stdout = Console.Out;

        public SpeechTests()
        {
            // Settings are reset before output is captured, so every test starts with a new
            // settings object and no data folder on disk.
            TestUtil.ResetData();
            Console.SetOut(_speechOut);
        }

        public void Dispose()
        {
            Console.SetOut(_stdout);
            // The guide window is disposed before playback is cancelled, and the settings form is
            // disposed only after that cancel.
            FormEnabledSpeak.Instance.Dispose();
            FormSpeakSetting.Instance.TemporarilyCancelPlayback();   // 話し途中の完了通知を次のテストへ持ち越さない
            FormSpeakSetting.Instance.Dispose();
            FormMain.Instance.Dispose();
            TestUtil.ResetData();
        }

        [Fact]
        public void SpeakMessage_SpeaksTwiceThenRefusesTheSameTextAndRefusesBlankText()
        {
            var form = FormSpeakSetting.Instance;

            // Repeat rule as traced here: the first and second identical calls speak, the third
            // identical call returns false, passing true speaks it anyway, and whitespace-only
            // text is refused.
            Assert.True(form.SpeakMessage("テスト音声", false));
            Assert.Contains("text=テスト音声", _speechOut.ToString());
            Assert.Contains("Male/Adult", _speechOut.ToString());
            Assert.True(form.IsPlaybackCompleted);
            Assert.True(form.SpeakMessage("テスト音声", false));
            Assert.False(form.SpeakMessage("テスト音声", false));
            Assert.True(form.SpeakMessage("テスト音声", true));
            Assert.False(form.SpeakMessage("   ", false));
        }

        [Fact]
        public void PauseButton_EndsTheGuidesWaitAndResumeSpeaksTheGuideAgain()
        {
            var form = FormSpeakSetting.Instance;
            var guide = FormEnabledSpeak.Instance;

            // The guide is started without awaiting, and then the private pause handler runs; the
            // pending task must finish within 2000 ms even though the pause announcement is still
            // playing.
            Task<bool> first = form.SpeakMessageAsync("一つ目の長いガイドです", true);
            TestUtil.Invoke(guide, "btnStop_001_Click", null, EventArgs.Empty);
            Assert.True(TestUtil.PumpUntil(() => first.IsCompleted, 2000));
            Assert.False(form.IsPlaybackCompleted);   // 一時停止の読み上げはまだ続いている

            // The pause announcement must finish before resume; resume then speaks the guide
            // again, so exactly two output lines carry its text.
            Assert.True(TestUtil.PumpUntil(() => form.IsPlaybackCompleted));
            TestUtil.Invoke(guide, "btnResume_001_Click", null, EventArgs.Empty);
            Assert.True(TestUtil.PumpUntil(() => _speechOut.ToString().Split('\n').Count(l => l.Contains("text=一つ目の長いガイドです")) == 2, 3000));
        }

        [Fact]
        public void SpeakSmallWindow_ShowsBesideItsOwnerAndHides()
        {
            var owner = FormMain.Instance;
            owner.Show();
            owner.Location = new Point(100, 120);

            FormSpeakSetting.Instance.ShowSpeakSmallWindow(owner);

            var small = FormEnabledSpeak_Smalll.Instance;
            Assert.True(small.Visible);
            // With the owner at (100, 120), the small window is expected at (130, 150), which is
            // an offset of 30 on both axes.
            Assert.Equal(new Point(130, 150), small.Location);
            FormSpeakSetting.Instance.HideSpeakSmallWindow();
            Assert.False(small.Visible);
        }

        [Fact]
        public void GuideCheckBoxes_AreSavedAndComeBackInANewWindow()
        {
            FormMain.Instance.Show();
            TestUtil.Invoke(FormMain.Instance, "btnEnabledSpeak_Click", null, EventArgs.Empty);
            // Checking the box is expected to write the XML data file at once, so the file is read
            // straight after the assignment.
            FormEnabledSpeak.Instance.chkLong_FormMainEnabledSpeak.Checked = true;
            Assert.Contains("<chkLong_FormMainEnabledSpeak>True</chkLong_FormMainEnabledSpeak>",
                File.ReadAllText(Path.Combine(TestUtil.DataFolder, "QuarkQlip-MainData.xml")));

            FormEnabledSpeak.Instance.Dispose();
            // The in-memory settings are replaced with a blank object, so the checked state seen
            // in the recreated window has to come back from the saved file.
            GlobalObject_002.Instance.SerializeVar = new SerializeVar_002();
            FormEnabledSpeak.Instance.AdjustFormSize(1);

            Assert.True(FormEnabledSpeak.Instance.chkLong_FormMainEnabledSpeak.Checked);
            Assert.False(FormEnabledSpeak.Instance.chkShort_FormMainEnabledSpeak.Checked);
        }

        [Fact]
        public void DisableAllCheckBox_SilencesAndGreysTheGuideButtonsThenReleaseSpeaks()
        {
            var main = FormMain.Instance;
            main.Show();
            TestUtil.Invoke(main, "btnEnabledSpeak_Click", null, EventArgs.Empty);
            var stop = TestUtil.Private<Button>(FormEnabledSpeak.Instance, "btnStop_001");
            var disableAll = TestUtil.Private<CheckBox>(main, "chkAllFormDisabledSpeak");

            disableAll.Checked = true;

            // Turning on disable-all greys the stop button, sets and saves the flag, and makes an
            // asynchronous speak request finish at once with false and print nothing.
            Assert.Equal(Color.Gray, stop.BackColor);
            Assert.True(GlobalObject_002.Instance.SerializeVar.chkAllFormDisabledSpeak);
            Assert.Contains("<chkAllFormDisabledSpeak>True</chkAllFormDisabledSpeak>",
                File.ReadAllText(Path.Combine(TestUtil.DataFolder, "QuarkQlip-MainData.xml")));
            Task<bool> refused = FormSpeakSetting.Instance.SpeakMessageAsync("無効中", true);
            Assert.True(refused.IsCompleted);
            Assert.False(refused.Result);
            Assert.DoesNotContain("無効中", _speechOut.ToString());

            // Unchecking restores the white button and speaks a release notice, which is awaited
            // with the default 10-second pump.
            disableAll.Checked = false;

            Assert.Equal(Color.White, stop.BackColor);
            Assert.True(TestUtil.PumpUntil(() => _speechOut.ToString().Contains("text=音声ガイドの無効化を解除しました")));
        }

        [Fact]
        public void SpeechGuideText_IgnoresControlLabelsAndRetrievesThePreviousText()
        {
            FormSpeakSetting.SetSpeechGuideText("最初のガイド");
            // A control label is not stored as guide text, so the first text stays current.
            // Retrieve returns the previous text only after the current text is cleared, and it
            // returns empty while the disable-all flag is set.
            FormSpeakSetting.SetSpeechGuideText("音声ガイド【一時停止】");
            Assert.Equal("最初のガイド", FormSpeakSetting.GetSpeechGuideText());
            // 再生中（本文が現在のテキスト）は再開するものが無い
            Assert.Equal("", FormSpeakSetting.RetrieveSpeechGuideText());

            FormSpeakSetting.SetSpeechGuideText("");
            Assert.Equal("最初のガイド", FormSpeakSetting.RetrieveSpeechGuideText());

            GlobalObject_002.Instance.SerializeVar.chkAllFormDisabledSpeak = true;
            Assert.Equal("", FormSpeakSetting.RetrieveSpeechGuideText());
        }
    }
}
