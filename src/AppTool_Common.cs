/*
 * Provides independent static helpers nested in AppTool for line-ending conversion, file-name
 * sanitizing, invariant-culture date formatting and parsing, and a modal prompt for a file name.
 * DateTimeHelper.Format and FileNameInputDialog.Show both pass their final string through
 * FileNameHelper.SanitizeFileName, so what they return can be used directly as a file name.
 * LineEndingConverter detects the current line-ending style before it decides whether to rewrite
 * anything. The helpers keep no state between calls.
 */
using System;
using System.Drawing;
using System.Dynamic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Policy;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Unicode;
using System.Windows.Forms;
using Encoding = System.Text.Encoding;
using MessageBox = System.Windows.MessageBox;
using Microsoft.Win32;
using static QuarkQlip.AppTool;
using System.Text.Json;
using System.Linq.Expressions;


namespace QuarkQlip
{
    /// <summary>
    /// [AppTool_Common クラスの定義]　何処からでも使用できるグローバルツール集
    /// </summary>
    public static partial class AppTool

    {
        /// <summary>
        /// Recognizes only the target names "windows", "macos" and "linux"; any other value leaves
        /// the text unchanged.
        /// </summary>
        public static class LineEndingConverter
        {

            public static string convertToTargetLineEnding(string text, string targetOS)
            {
                // Detection can run before the empty check because detectLineEnding handles null
                // and empty input itself by returning "unknown".
                string currentLineEnding = detectLineEnding(text);

                // Null or empty input returns string.Empty, never null.
                if (!string.IsNullOrEmpty(text) && (text.Length >= 1))
                {
                    // The shortcut trusts only the detected style. Text containing any "\r\n"
                    // counts as windows, so mixed input such as "a\r\nb\nc" with target "windows"
                    // comes back unchanged, lone "\n" included.
                    if (currentLineEnding == targetOS)
                    {
                        // 現在の改行コードが目標の改行コードと同じ場合はテキストをそのまま返す
                        return text;
                    }
                    else
                    {

                        // 現在の改行コードが目標の改行コードと異なる場合はテキストを変換
                        if (targetOS == "windows")
                        {
                            // The "\r\n" alternative is listed first so that a CRLF pair is
                            // replaced as one break: "a\r\nb" stays "a\r\nb" instead of becoming
                            // "a\r\n\r\nb".
                            return System.Text.RegularExpressions.Regex.Replace(text, "\\r\\n|\\r|\\n", "\r\n");

                        }
                        else if (targetOS == "macos")
                        {
                            // Every break becomes a lone CR, so "a\r\nb\nc" turns into "a\rb\rc".
                            return System.Text.RegularExpressions.Regex.Replace(text, "\\r\\n|\\r|\\n", "\r");

                        }
                        else if (targetOS == "linux")
                        {
                            return System.Text.RegularExpressions.Regex.Replace(text, "\\r\\n|\\r|\\n", "\n");

                        }
                        else
                        {
                            return text;
                        }
                    }
                }
                else
                {
                    return string.Empty;
                }
            }

            /// <summary>
            /// Checks in priority order CRLF, CR, LF and reports the first style found anywhere in
            /// the text; text with no break character reports "unknown".
            /// </summary>
            private static string detectLineEnding(string text)
            {
                if (string.IsNullOrEmpty(text))
                {
                    return "unknown";
                }
                if (text.Contains("\r\n"))
                {
                    return "windows";
                }
                else if (text.Contains("\r"))
                {
                    return "macos";
                }
                else if (text.Contains("\n"))
                {
                    return "linux";
                }
                else
                {
                    return "unknown"; // 改行コードが含まれていない場合
                }
            }
        }

        // ファイル名用の文字のみに変換
        public static class FileNameHelper
        {
            /// <summary>指定した fileName に含まれる、ファイル名として不正な文字をすべて "_" に置き換える</summary>
            /// <param name="fileName">置き換え対象のファイル名</param>
            public static string SanitizeFileName(string fileName)
            {
                if (fileName == null)
                    throw new ArgumentNullException("fileName");

                // Each invalid character is replaced across the whole builder. On Windows the set
                // includes ':', '/' and '\\', so "a/b:c" becomes "a_b_c". Empty input returns an
                // empty string.
                char[] invalidChars = Path.GetInvalidFileNameChars();
                System.Text.StringBuilder sb = new StringBuilder(fileName);

                foreach (char c in invalidChars)
                {
                    sb.Replace(c, '_');
                }

                return sb.ToString();

            }

        }

        public static class DateTimeHelper
        {

            /// <summary>
            /// [日付と時刻を指定した format で文字列に変換する]
            /// </summary>
            /// <param name="date">変換対象の DateTime</param>
            /// <param name="format">出力する .NET の format 文字列</param>
            public static string Format(DateTime date, string format)
            {
                // Null and empty format both throw ArgumentNullException. Because the result is
                // sanitized, separators produced by the format can change: "HH:mm:ss" gives a
                // result such as "12_30_05" instead of "12:30:05".
                if (string.IsNullOrEmpty(format))
                    throw new ArgumentNullException("format");

                // 指定された format で変換 
                string formatted = date.ToString(format, CultureInfo.InvariantCulture);

                // 返す前にファイル名として使えない文字を "_" に置き換える
                return FileNameHelper.SanitizeFileName(formatted);

            }

            /// <summary>
            /// 指定されたフォーマットで解析するメソッド
            /// </summary>
            public static DateTime ParseExact(string dateText, string format)
            {
                if (string.IsNullOrEmpty(dateText))
                    throw new ArgumentNullException("dateText");
                if (string.IsNullOrEmpty(format))
                    throw new ArgumentNullException("format");

                // The invariant culture keeps separators and month names independent of the user's
                // locale. With DateTimeStyles.None the text must match the format exactly, with no
                // surrounding whitespace, or FormatException is thrown.
                return DateTime.ParseExact(
                    dateText,
                    format,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None
                );
            }

            // 必要なら例外を投げずに試す
            public static bool TryParseExact(string dateText, string format, out DateTime result)
            {
                // Unlike the framework method, empty or null arguments still throw here instead of
                // returning false; only a format mismatch returns false.
                if (string.IsNullOrEmpty(dateText))
                    throw new ArgumentNullException("dateText");
                if (string.IsNullOrEmpty(format))
                    throw new ArgumentNullException("format");

                return DateTime.TryParseExact(
                    dateText,
                    format,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out result
                );
            }

        }




        /// <summary>
        /// [クラス] 保存先ファイル名を入力してもらうためのフォームを TOP MOST で表示
        /// ユーザーが入力ボックスにテキストを入力して、ダイアログを閉じる
        /// </summary>
        public static class FileNameInputDialog
        {

            /// <summary>
            /// Builds a fresh dialog on each call. The using blocks dispose the form and its font
            /// once ShowDialog returns, after the text box has been read. Returns null on cancel,
            /// when the window is closed, or when the trimmed input is empty.
            /// </summary>
            public static string Show(IWin32Window owner, string title, string initialName = "")
            {
                using (Form form = new Form())
                using (Font font = new Font("Meiryo", 16f))
                {
                    form.Text = title;
                    form.FormBorderStyle = FormBorderStyle.FixedDialog;
                    form.StartPosition = FormStartPosition.CenterParent;
                    form.MaximizeBox = false;
                    form.MinimizeBox = false;
                    form.TopMost = true;
                    form.ClientSize = new Size(800, 240);
                    form.Font = font;

                    Label label = new Label();
                    label.Text = "ファイル名：";
                    label.AutoSize = true;
                    label.Location = new Point(20, 30);
                    form.Controls.Add(label);

                    TextBox textBox = new TextBox();
                    textBox.Text = initialName;
                    textBox.Location = new Point(180, 24);
                    textBox.Width = 600;
                    form.Controls.Add(textBox);

                    Button okBtn = new Button();
                    okBtn.Text = "OK";
                    // Clicking a button that has a DialogResult closes the modal dialog with that
                    // result; AcceptButton and CancelButton below map Enter and Esc to the same
                    // two buttons.
                    okBtn.DialogResult = DialogResult.OK;
                    okBtn.Location = new Point(440, 120);
                    okBtn.Width = 160;
                    okBtn.Height = 50;
                    form.Controls.Add(okBtn);

                    Button cancelBtn = new Button();
                    cancelBtn.Text = "キャンセル";
                    cancelBtn.DialogResult = DialogResult.Cancel;
                    cancelBtn.Location = new Point(620, 120);
                    cancelBtn.Width = 160;
                    cancelBtn.Height = 50;
                    form.Controls.Add(cancelBtn);

                    form.AcceptButton = okBtn;
                    form.CancelButton = cancelBtn;

                    if (form.ShowDialog(owner) == DialogResult.OK)
                    {
                        string fn = textBox.Text.Trim();
                        if (string.IsNullOrEmpty(fn)) return null;
                        // The extension is taken from initialName and added when it is missing.
                        // With initialName "memo.txt", input "report" returns "report.txt", while
                        // "report.TXT" is kept as typed because the comparison ignores case.
                        string ext = Path.GetExtension(initialName ?? string.Empty);
                        if (!string.IsNullOrEmpty(ext) && !fn.EndsWith(ext, StringComparison.OrdinalIgnoreCase)) fn += ext;
                        // Sanitizing runs last, so both the appended extension and the typed text
                        // are checked; with the example above, "a:b" returns "a_b.txt".
                        return FileNameHelper.SanitizeFileName(fn);
                    }
                    return null;
                }
            }

            /// <summary>
            /// Uses the first open form as the owner, or no owner when the application has no form
            /// open.
            /// </summary>
            public static string Show(string title, string initialName = "")
                => Show(Application.OpenForms.Count > 0 ? Application.OpenForms[0] : null, title, initialName);

        }

    }
}
