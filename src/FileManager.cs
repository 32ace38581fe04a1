using System.IO;

namespace QuarkQlip
{
    /// <summary>
    /// [FileManager クラスの定義]　フォルダ・ファイル操作
    /// </summary>
    public static class FileManager
    {
        /// <summary>
        /// [メソッド] フォルダが無ければ作成
        /// </summary>
        public static void CheckExistDirectoryAndCreate(string path)
        {
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
        }
    }
}
