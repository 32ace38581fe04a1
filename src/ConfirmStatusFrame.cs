/*
 * Shows a borderless, topmost dark panel with a message, holds it opaque for about half a second,
 * then fades it out over another half second and hides it. DoFade runs on the calling thread and
 * blocks it, calling Application.DoEvents between sleeps so the window still paints. The form is
 * hidden, not closed, so it can be shown again. ConfirmShortcutKeyFrame passes no owner, so its
 * message is centred on the primary screen's working area.
 */
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace QuarkQlip
{
    /// <summary>
    /// [ConfirmStatusFrame クラスの定義]　メッセージを最前面に表示し、フェードアウトして閉じる確認用フレーム
    /// </summary>
    public class ConfirmStatusFrame : Form
    {
        private readonly Label labelMessage;

        public ConfirmStatusFrame()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            BackColor = Color.FromArgb(40, 40, 40);
            Size = new Size(460, 160);

            labelMessage = new Label();
            labelMessage.Dock = DockStyle.Fill;
            labelMessage.TextAlign = ContentAlignment.MiddleCenter;
            labelMessage.ForeColor = Color.White;
            labelMessage.Font = new Font("Meiryo", 14f);
            Controls.Add(labelMessage);
        }

        /// <summary>
        /// [メソッド] メッセージを表示してフェードアウト（消えてから戻る、約 1 秒）
        /// </summary>
        public void DoFade(string message, Form owner = null)
        {
            labelMessage.Text = message;
            if (StartPosition == FormStartPosition.Manual)
            {
                // オーナーがあればその中央、無ければ画面の中央
                Rectangle area = (owner != null && !owner.IsDisposed) ? owner.Bounds : Screen.PrimaryScreen.WorkingArea;
                // With an owner at (100, 100) sized 800×600, the 460×160 frame lands at (270,
                // 320).
                Location = new Point(area.Left + (area.Width - Width) / 2, area.Top + (area.Height - Height) / 2);
            }
            Opacity = 1.0;
            Show();
            // Refresh paints the label at once, before the loop blocks the thread.
            Refresh();
            for (int i = 0; i < 10; i++)
            {
                Application.DoEvents();
                Thread.Sleep(50);
            }
            for (int i = 10; i > 0; i--)
            {
                // Opacity steps through 1.0, 0.9 … 0.1; Hide then removes the window.
                Opacity = i / 10.0;
                Application.DoEvents();
                Thread.Sleep(50);
            }
            Hide();
        }
    }

    /// <summary>
    /// [ConfirmShortcutKeyFrame クラスの定義]　ショートカット操作の確認用フレーム（同じフェード表示）
    /// </summary>
    public class ConfirmShortcutKeyFrame : ConfirmStatusFrame
    {
        public void ShowMessage(string message)
        {
            DoFade(message);
        }
    }
}
