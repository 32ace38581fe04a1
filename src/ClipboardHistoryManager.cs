/*
 * Saves each clipboard capture as its own file in the history folder, text as UTF-8 and images as
 * PNG, and returns the new path. Both savers get their path from NewEntryPath, which creates the
 * folder if needed and names the file from the current time; the viewer sorts these names in
 * descending order to list the newest entry first.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;

namespace QuarkQlip
{
    /// <summary>
    /// [ClipboardHistoryManager クラスの定義]　クリップボード履歴ファイルの保存
    /// 履歴は QuarkQlip-Data\ClipboardHistory\yyyy.MM.dd HH-mm-ss-fff.txt / .png
    /// </summary>
    public static class ClipboardHistoryManager
    {
        public static string HistoryFolder => AppTool.GetRootFolder() + "\\QuarkQlip-Data\\ClipboardHistory";

        /// <summary>
        /// [メソッド] テキストの履歴ファイルを作成してパスを返す
        /// </summary>
        public static string SaveTextEntry(string text)
        {
            string path = NewEntryPath(".txt");
            File.WriteAllText(path, text, Encoding.UTF8);
            return path;
        }

        /// <summary>
        /// [メソッド] 画像の履歴ファイル（PNG）を作成してパスを返す
        /// </summary>
        public static string SaveImageEntry(Image image)
        {
            string path = NewEntryPath(".png");
            using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write))
            {
                // FileMode.Create truncates any existing file with the same name before the PNG is
                // written.
                image.Save(fs, ImageFormat.Png);
            }
            return path;
        }

        private static string NewEntryPath(string extension)
        {
            FileManager.CheckExistDirectoryAndCreate(HistoryFolder);
            return HistoryFolder + "\\" + AppTool.DateTimeHelper.Format(DateTime.Now, "yyyy.MM.dd HH-mm-ss-fff") + extension;
        }
    }
}
