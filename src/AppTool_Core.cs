/*
 * Supplies shared helpers: the program folder path, a timestamped line log kept under the data
 * folder, and a guarded way to post work onto a control's UI thread. Log derives its folder from
 * GetRootFolder, creates it on demand, and swallows every exception so logging never throws into
 * its caller.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace QuarkQlip
{
    public static partial class AppTool
    {
        /// <summary>
        /// One lock shared by every Log call, so appends from several threads in this process do
        /// not interleave.
        /// </summary>
        private static readonly object _logLock = new object();

        /// <summary>
        /// [メソッド] プログラム本体のフォルダ（末尾の区切り文字なし）
        /// </summary>
        public static string GetRootFolder()
        {
            // Trailing slashes are removed so callers can join with "\\" + name without doubling
            // the separator.
            return AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
        }

        /// <summary>
        /// [メソッド] データフォルダのログファイルへ日時付きで 1 行追記（例外は外へ出さない）
        /// </summary>
        public static void Log(string message)
        {
            try
            {
                string dir = GetRootFolder() + "\\QuarkQlip-Data";
                FileManager.CheckExistDirectoryAndCreate(dir);
                string line = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fff") + " " + message + Environment.NewLine;
                // Only the file append is inside the lock; building the line happens outside it.
                lock (_logLock)
                {
                    File.AppendAllText(dir + "\\QuarkQlip-Log.txt", line, Encoding.UTF8);
                }
            }
            catch { }
        }

        /// <summary>
        /// [クラス] UI スレッドへの安全な委譲
        /// </summary>
        public static class UiThread
        {
            public static void SafeBeginInvoke(Control target, Action a)
            {
                try
                {
                    // 破棄済み・ハンドル未作成のコントロールには投げない
                    if (target == null || target.IsDisposed || !target.IsHandleCreated) return;
                    // BeginInvoke queues the action and returns at once; the catches cover a
                    // control destroyed between the checks and this call.
                    target.BeginInvoke(a);
                }
                catch (ObjectDisposedException) { }
                catch (InvalidOperationException) { }
            }
        }
    }
}
