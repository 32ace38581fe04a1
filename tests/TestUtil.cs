/*
 * Shared test helpers that reach non-public members by reflection, wait on a condition while
 * letting the WinForms message loop run, and remove the on-disk data between tests.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace QuarkQlip.Tests
{
    /// <summary>
    /// テスト用の小道具：非公開フィールドの取得、メッセージを回しながらの待機、データフォルダの片付け
    /// </summary>
    internal static class TestUtil
    {
        /// <summary>
        /// Looks up an instance field by name, whether it is public or not, and casts its value to
        /// T.
        /// </summary>
        public static T Private<T>(object target, string name)
            => (T)target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).GetValue(target);

        public static object Invoke(object target, string method, params object[] args)
            => target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).Invoke(target, args);

        /// <summary>
        /// Checks the condition first and returns true at once if it already holds. Otherwise it
        /// processes pending messages and sleeps 20 ms per round, returning false once elapsed time
        /// passes the timeout.
        /// </summary>
        public static bool PumpUntil(Func<bool> done, int timeoutMs = 10000)
        {
            var sw = Stopwatch.StartNew();
            while (!done())
            {
                if (sw.ElapsedMilliseconds > timeoutMs) return false;
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return true;
        }

        public static string DataFolder => Path.Combine(AppTool.GetRootFolder(), "QuarkQlip-Data");

        public static void ResetData()
        {
            GlobalObject_002.Instance.SerializeVar = new SerializeVar_002();
            // The recursive delete swallows every exception, so a missing folder is not an error.
            try { Directory.Delete(DataFolder, true); } catch { }
        }
    }
}
