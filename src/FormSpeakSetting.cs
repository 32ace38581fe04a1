/*
 * A speech-guide settings form, reached as a singleton, that reads messages aloud through a
 * SpeechSynthesizer whose voice comes from the gender and age combo boxes. Two speak paths share
 * one flow: stop earlier speech, count the message, pick a voice, start SpeakAsync, record the
 * text as the guide text, then wait. SpeakMessageAsync awaits the SpeakCompleted event for the
 * current prompt, while SpeakMessage blocks, polling a static flag that Synthesizer_SpeakCompleted
 * sets. A small companion window is shown over an owner form and hidden when speech ends, is
 * skipped or is disabled by a global setting. Static fields keep the current and previous guide
 * text across all instances.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Speech.Synthesis;
using QuarkQlip;
using System.Threading;


namespace QuarkQlip
{
    public partial class FormSpeakSetting : Form
    {
        private SpeechSynthesizer synthesizer;
        /// <summary>
        /// Counts every speak request per message text, including requests that are then skipped;
        /// it is never cleared, so it only resets when a new instance is created.
        /// </summary>
        private Dictionary<string, int> messageCount;
        /// <summary>
        /// With 2, the first and second requests for "A" are spoken (counts 1 and 2); the third
        /// (count 3) is skipped unless the caller forces it.
        /// </summary>
        private const int MAX_COUNT = 2;
        private static string speechGuideText = "";
        private static string previousSpeechGuideText = "";
        /// <summary>
        /// Static, so it is shared by every instance; SpeakMessage polls it and the completion
        /// handler, the cancel paths and the disabled paths set it to true.
        /// </summary>
        private static bool isPlaybackCompleted;

        private static FormSpeakSetting _instance;
        public static FormSpeakSetting Instance
        {
            // A closed form is disposed, so the next access builds a fresh form with new counts
            // and default voice selections.
            get
            {
                // _instanceがnullまたは破棄されている場合に新しいインスタンスを作成する仕組み
                if (_instance == null || _instance.IsDisposed)
                {
                    _instance = new FormSpeakSetting();
                }
                return _instance;
            }
            // Assigning null just makes the next get create a new form.
            set
            {
                _instance = value;
            }
        }

        /// <summary>
        /// 音声再生フラグの取得
        /// </summary>
        public bool IsPlaybackCompleted
        {
            get { return isPlaybackCompleted; }
        }

        /// <summary>
        /// 音声再生中フラグの設定
        /// </summary>
        /// <param name="SetFlg"></param>
        public void SetPlaybackCompleted(bool SetFlg)
        {
            isPlaybackCompleted = SetFlg;
        }



        /// <summary>
        /// InitializeComponent must run first because it creates the combo boxes; the
        /// SpeakCompleted subscription needs the synthesizer made in InitializeSpeechSynthesizer.
        /// </summary>
        public FormSpeakSetting()
        {
            InitializeComponent();
            InitializeSpeechSynthesizer();
            InitializeComboBoxes();

            // フォームのデフォルトの表示位置
            this.FormBorderStyle = FormBorderStyle.FixedSingle; // フォームのサイズを変更不可に設定
            this.MaximizeBox = false; // 最大化ボタンを非表示に設定
            this.MinimizeBox = false; // 最小化ボタンを非表示に設定
            this.WindowState = FormWindowState.Normal; // ウィンドウの状態を通常に設定
            this.StartPosition = FormStartPosition.CenterScreen;

            synthesizer.SpeakCompleted += Synthesizer_SpeakCompleted;

        }


        /// <summary>
        /// 音声ガイド(小画面)の実行
        /// </summary>
        /// <param name="owner"></param>
        public void ShowSpeakSmallWindow(Form owner = null)
        {
            // A null argument keeps the stored owner; Form.ActiveForm is used as a fallback but is
            // not stored.
            _speakOwner = owner ?? _speakOwner;
            Form targetOwner = _speakOwner ?? Form.ActiveForm;
            if (targetOwner == null) return;

            FormEnabledSpeak_Smalll ff_small = FormEnabledSpeak_Smalll.Instance;
            if (ff_small == null || ff_small.IsDisposed)
            {
                ff_small = new FormEnabledSpeak_Smalll();
            }
            ff_small.StartPosition = FormStartPosition.Manual;
            // Places the small window 30 pixels right of and below the owner's top-left corner.
            ff_small.Location = new Point(targetOwner.Location.X + 30, targetOwner.Location.Y + 30);
            ff_small.Owner = targetOwner;
            ff_small.TopMost = true;
            // Show is called only while the window is hidden; a visible one is just raised.
            if (!ff_small.Visible)
            {
                ff_small.Show(targetOwner);
            }
            else
            {
                ff_small.BringToFront();
            }
        }

        /// <summary>
        /// Every path ends with _speakOwner null, so a later speak call without an owner argument
        /// will not show the small window.
        /// </summary>
        public void HideSpeakSmallWindow(Form owner = null)
        {
            if (owner != null) _speakOwner = owner;

            FormEnabledSpeak_Smalll ff_small = FormEnabledSpeak_Smalll.Instance;
            if (ff_small == null || ff_small.IsDisposed)
            {
                _speakOwner = null;
                return;
            }
            ff_small.Hide();
            // Detaching the owner and TopMost stops the hidden window from staying tied to the
            // owner form.
            ff_small.Owner = null;
            ff_small.TopMost = false;
            _speakOwner = null;
        }


        private void InitializeSpeechSynthesizer()
        {
            synthesizer = new SpeechSynthesizer();
            messageCount = new Dictionary<string, int>();
        }
        private void InitializeComboBoxes()
        {
            // These strings must match the literals compared when choosing a voice; setting
            // SelectedIndex (Male, Adult) keeps SelectedItem non-null there.
            comboBoxGender.Items.AddRange(new object[] { "Male", "Female" });
            comboBoxAge.Items.AddRange(new object[] { "Child", "Teen", "Adult", "Senior" });

            comboBoxGender.SelectedIndex = 0;
            comboBoxAge.SelectedIndex = 2;
        }
        private void buttonSpeak_Click(object sender, EventArgs e)
        {
            // Because the flag is false, clicking a third time with the same text reports that
            // playback did not complete; the click blocks until speech ends or the wait runs out.
            string message = textBoxMessage.Text;

            // 音声ガイドの実行
            bool bSpeak = SpeakMessage(message, false);
            if (bSpeak == true)
            {
                MessageBox.Show("音声再生が完了しました。");
            }
            else
            {
                MessageBox.Show("音声再生が完了しませんでした。");
            }

        }


        /// <summary>
        /// Status strings are ignored, so they never replace the stored text. Otherwise the current
        /// text moves to previous: setting "A" then "" leaves current "" and previous "A".
        /// </summary>
        public static void SetSpeechGuideText(string text)
        {
            if (text != "音声ガイドOFF" && text != "OFF" && text != "音声ガイド【クリア】" && text != "音声ガイド【一時停止】" && text != "音声ガイドの無効化を解除しました")
            {
                FormSpeakSetting.previousSpeechGuideText = FormSpeakSetting.speechGuideText;
                FormSpeakSetting.speechGuideText = text;
            }
        }
        /// <summary>
        /// Returns the previous text only when the current one is empty or a status string and
        /// speech is not globally disabled; otherwise "". While "A" is being spoken this gives "";
        /// after it completes it gives "A".
        /// </summary>
        public static string RetrieveSpeechGuideText()
        {
            if (string.IsNullOrEmpty(speechGuideText)
                || speechGuideText == "音声ガイドOFF"
                || speechGuideText == "音声ガイド【一時停止】"
                || speechGuideText == "OFF"
                || speechGuideText == "音声ガイド【クリア】"
                || speechGuideText == "音声ガイドの無効化を解除しました"
            )
            {
                if (GlobalObject_002.Instance.SerializeVar.chkAllFormDisabledSpeak == true)
                {
                    return "";
                } else {
                    return FormSpeakSetting.previousSpeechGuideText;
                }


            } else {
                return "";
            }
        }

        /// <summary>
        /// Only the current text is reset; the previous text is kept.
        /// </summary>
        public static void ClearSpeechGuideText()
        {
            FormSpeakSetting.speechGuideText = "";
        }

        public static string GetSpeechGuideText()
        {
            return FormSpeakSetting.speechGuideText;
        }

        /// <summary>
        /// The form the small window is placed over; HideSpeakSmallWindow resets it to null.
        /// </summary>
        private Form _speakOwner;
        private Prompt _currentPrompt; // いま話している発話（取り消された前の発話の完了と区別する）

        /// <summary>
        /// 【OFF】音声ガイドスピード用
        /// メッセージを受け取り、無効化設定も加味してメッセージを再生
        /// </summary>
        /// <param name="message"></param>
        /// <param name="alwaysSpeakFlag"></param>
        /// <returns></returns>
        public async Task<bool> SpeakMessageAsync(string message, bool alwaysSpeakFlag = false, Form owner = null)
        {
            // The owner is saved before the early returns so those returns can also hide the
            // window.
            if (owner != null) _speakOwner = owner;
            if (GlobalObject_002.Instance.SerializeVar.chkAllFormDisabledSpeak == true)
            {
                // Setting the flag to true lets a blocked SpeakMessage poll end at once.
                synthesizer.SpeakAsyncCancelAll();
                isPlaybackCompleted = true;
                if (_speakOwner != null) HideSpeakSmallWindow(_speakOwner);
                return false;
            }

            // Blank messages return before counting, so they never use up a message's limit.
            if (string.IsNullOrWhiteSpace(message))
            {
                if (_speakOwner != null) HideSpeakSmallWindow(_speakOwner);
                return false;
            }

            if (_speakOwner != null) ShowSpeakSmallWindow(_speakOwner);

            if (!messageCount.ContainsKey(message))
            {
                messageCount[message] = 0;
            }

            messageCount[message]++;

            if (messageCount[message] <= MAX_COUNT || alwaysSpeakFlag)
            {
                //音声再生中に音声再生が重なって(被って)しまうのを防ぐ
                _currentPrompt = null; // 取り消す発話の完了を今の発話と取り違えない
                // Since _currentPrompt was set to null first, the SpeakCompleted raised for
                // prompts cancelled here matches no prompt and is ignored.
                synthesizer.SpeakAsyncCancelAll();

                synthesizer.Volume = 100;

                // Any item other than "Male" selects Female; an unmatched age string leaves Adult.
                VoiceGender gender = (comboBoxGender.SelectedItem.ToString() == "Male") ? VoiceGender.Male : VoiceGender.Female;
                VoiceAge age = VoiceAge.Adult;
                switch (comboBoxAge.SelectedItem.ToString())
                {
                    case "Child":
                        age = VoiceAge.Child;
                        break;
                    case "Teen":
                        age = VoiceAge.Teen;
                        break;
                    case "Adult":
                        age = VoiceAge.Adult;
                        break;
                    case "Senior":
                        age = VoiceAge.Senior;
                        break;
                }

                // SelectVoiceByHints picks the installed voice closest to these hints for
                // Japanese.
                synthesizer.SelectVoiceByHints(gender, age, 0, new CultureInfo("ja-JP"));
                // Reset before SpeakAsync so a poll cannot see a true left over from earlier
                // speech.
                isPlaybackCompleted = false; // フラグをリセット

                // SpeakAsync returns at once; the stored Prompt is how both completion handlers
                // tell this utterance apart.
                _currentPrompt = synthesizer.SpeakAsync(message);
                // The guide text is set while speaking; on completion it is replaced by "", moving
                // this message to previous.
                FormSpeakSetting.SetSpeechGuideText(message);

                // 音声再生の完了を待機
                await WaitForPlaybackCompletionAsync();

                // True is returned once SpeakCompleted fires for this prompt, whether it finished
                // or was cancelled.
                return true;
            }
            else
            {
                if (_speakOwner != null) HideSpeakSmallWindow(_speakOwner);
                return false;
            }
        }

        /// <summary>
        /// The handler is attached after SpeakAsync and ends on the SpeakCompleted of the prompt
        /// just spoken, finished or cancelled. Unlike WaitForPlaybackCompletion, this wait has no
        /// timeout.
        /// </summary>
        private Task WaitForPlaybackCompletionAsync()
        {
            // The handler ignores events for other prompts and unsubscribes itself before
            // SetResult, so the task completes at most once.
            var tcs = new TaskCompletionSource<bool>();
            var prompt = _currentPrompt;

            EventHandler<SpeakCompletedEventArgs> handler = null;
            handler = (sender, args) =>
            {
                if (args.Prompt != prompt) return;
                // イベントが発生したら、ハンドラを削除して待機を終了
                synthesizer.SpeakCompleted -= handler;
                tcs.SetResult(true);
            };

            // イベントハンドラを登録
            synthesizer.SpeakCompleted += handler;

            return tcs.Task;
        }
        /// <summary>
        /// 【ON】音声ガイドスピード用
        /// メッセージを受け取り、無効化設定も加味してメッセージを再生
        /// 再生の完了は SpeakCompleted += Synthesizer_SpeakCompleted; で立てるフラグを待機して判定
        /// </summary>
        /// <param name="message"></param>
        /// <param name="always_speak_flag"></param>
        /// <returns></returns>
        public bool SpeakMessage(string message, bool always_speak_flag)
        {
            // Unlike the async version, this takes no owner and never shows the small window; it
            // only hides one tied to a stored owner.
            if (GlobalObject_002.Instance.SerializeVar.chkAllFormDisabledSpeak == true)
            {
                synthesizer.SpeakAsyncCancelAll();
                isPlaybackCompleted = true;
                if (_speakOwner != null) HideSpeakSmallWindow(_speakOwner);
                return false;
            }

            if (string.IsNullOrWhiteSpace(message))
            {
                // Unlike the async version, a blank message returns without hiding the small
                // window.
                return false;
            }

            if (!messageCount.ContainsKey(message))
            {
                messageCount[message] = 0;
            }

            messageCount[message]++;

            // Same counting rule as the async version: a request past MAX_COUNT is skipped unless
            // forced.
            if (messageCount[message] <= MAX_COUNT || always_speak_flag)
            {
                //音声再生中に音声再生が重なって(被ってしまう)防ぐ
                _currentPrompt = null; // 取り消す発話の完了を今の発話と取り違えない
                synthesizer.SpeakAsyncCancelAll();

                synthesizer.Volume = 100;

                VoiceGender gender = (comboBoxGender.SelectedItem.ToString() == "Male") ? VoiceGender.Male : VoiceGender.Female;
                VoiceAge age = VoiceAge.Adult;
                switch (comboBoxAge.SelectedItem.ToString())
                {
                    case "Child":
                        age = VoiceAge.Child;
                        break;
                    case "Teen":
                        age = VoiceAge.Teen;
                        break;
                    case "Adult":
                        age = VoiceAge.Adult;
                        break;
                    case "Senior":
                        age = VoiceAge.Senior;
                        break;
                }

                synthesizer.SelectVoiceByHints(gender, age, 0, new CultureInfo("ja-JP"));

                isPlaybackCompleted = false;
                _currentPrompt = synthesizer.SpeakAsync(message);
                FormSpeakSetting.SetSpeechGuideText(message);
                // 音声再生の完了を待機
                return WaitForPlaybackCompletion();
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// Runs alongside any handler added by WaitForPlaybackCompletionAsync; it sets the flag
        /// polled by WaitForPlaybackCompletion and clears the guide text through
        /// SetSpeechGuideText("").
        /// </summary>
        private void Synthesizer_SpeakCompleted(object sender, SpeakCompletedEventArgs e)
        {
            // 新しい発話に取り消された前の発話の完了は無視する
            if (e.Prompt != _currentPrompt) return;
            isPlaybackCompleted = true;
            FormSpeakSetting.SetSpeechGuideText("");
            if (_speakOwner != null) HideSpeakSmallWindow(_speakOwner);
        }
        /// <summary>
        /// The flag is checked every 100 ms for up to 10000 ms, about 100 checks. On timeout this
        /// returns false, even though speech may still be running. Messages are pumped while
        /// waiting, so a completion posted to this (UI) thread can arrive.
        /// </summary>
        private bool WaitForPlaybackCompletion()
        {
            // 音声再生の完了を待機するためのループ
            // isPlaybackCompleted フラグが true になるまでループ　最大で 10 秒間待機する
            int timeout = 10000;
            int elapsedTime = 0;
            int pollingInterval = 100;

            // Only sleep time is added to elapsedTime, so time spent inside DoEvents makes the
            // real wait longer than 10 seconds.
            while (elapsedTime < timeout)
            {
                if (isPlaybackCompleted)
                    return true;

                // DoEvents runs other queued UI events during the wait, including clicks that may
                // start a new speak call.
                Application.DoEvents();
                Thread.Sleep(pollingInterval);
                elapsedTime += pollingInterval;
            }

            return false;
        }

        /// <summary>
        /// Clears the current guide text but keeps the previous one; the null check skips all steps
        /// when no synthesizer exists.
        /// </summary>
        public void TemporarilyCancelPlayback()
        {
            if (synthesizer != null)
            {
                synthesizer.SpeakAsyncCancelAll();
                isPlaybackCompleted = true;
                FormSpeakSetting.ClearSpeechGuideText();
                if (_speakOwner != null) HideSpeakSmallWindow(_speakOwner);
            }

        }

        private void FormSpeakSetting_Load(object sender, EventArgs e)
        {

        }

        private void FormSpeakSetting_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (GlobalObject_002.Instance.SerializeVar.Form_Main_SystemEvents_SessionEnding_FLG == true)
            {

            }
        }
    }
}
