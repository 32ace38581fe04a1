/*
 * A small fixed tool window whose one centered label announces that the voice guide is playing.
 * Instance builds the window lazily and builds a fresh one whenever the stored window is missing
 * or disposed, so callers can close it and still ask for it again.
 */
using System.Drawing;
using System.Windows.Forms;

namespace QuarkQlip
{
    /// <summary>
    /// [FormEnabledSpeak_Smalll クラスの定義]　音声ガイド再生中を知らせる小画面
    /// </summary>
    public class FormEnabledSpeak_Smalll : Form
    {
        private static FormEnabledSpeak_Smalll _instance;
        public static FormEnabledSpeak_Smalll Instance
        {
            get
            {
                // _instanceがnullまたは破棄されている場合に新しいインスタンスを作成する仕組み
                if (_instance == null || _instance.IsDisposed)
                {
                    _instance = new FormEnabledSpeak_Smalll();
                }
                return _instance;
            }
            set
            {
                _instance = value;
            }
        }

        public FormEnabledSpeak_Smalll()
        {
            Icon = QuarkQlip.Properties.Resources.SafetyHeadphones_ICON;
            Text = "音声ガイド";
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            ShowInTaskbar = false;
            ClientSize = new Size(220, 50);

            Label labelSpeak = new Label();
            // Filling the client area lets the centered text sit in the middle of the 220 by 50
            // area.
            labelSpeak.Dock = DockStyle.Fill;
            labelSpeak.TextAlign = ContentAlignment.MiddleCenter;
            labelSpeak.Font = new Font("メイリオ", 12F);
            labelSpeak.Text = "🔊 音声ガイド再生中…";
            Controls.Add(labelSpeak);
        }
    }
}
