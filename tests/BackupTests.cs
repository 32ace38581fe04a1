/*
 * Exercises BackupUtility against a throwaway folder tree under the temp directory. Each test
 * writes files beneath src, runs the backup or the text detection, and checks what reached dst.
 * The GUID in the folder name keeps runs apart, and Dispose removes the folder while swallowing
 * any delete error. Backup options are read from the shared GlobalObject_002 settings, so a test
 * sets the flags before calling.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace QuarkQlip.Tests
{
    public class BackupTests : IDisposable
    {
        private readonly string _work = Path.Combine(Path.GetTempPath(), "qq-backup-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            try { Directory.Delete(_work, true); } catch { }
        }

        /// <summary>
        /// Creates any missing parent folders first, so nested relative paths such as sub/note.dat
        /// work. Returns the full path for use by the detection tests.
        /// </summary>
        private string Write(string relative, byte[] data)
        {
            string path = Path.Combine(_work, "src", relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, data);
            return path;
        }

        [Fact]
        public void BackupTextFiles_CopiesTextFilesWithSubfoldersAndHonoursTheOptions()
        {
            Write("memo.txt", Encoding.UTF8.GetBytes("hello"));
            // This file has no known extension, so it can only be kept because its bytes look like
            // text.
            Write(Path.Combine("sub", "note.dat"), Encoding.UTF8.GetBytes("plain text without a known extension"));
            Write(Path.Combine("EditTextFile", "draft.txt"), Encoding.UTF8.GetBytes("draft"));
            Write(Path.Combine("ClipboardHistory", "2025.01.01 00-00-00-000.txt"), Encoding.UTF8.GetBytes("clip"));
            Write("LicenseCode.txt", Encoding.UTF8.GetBytes("code"));
            // The file starts with the PNG signature bytes, so content detection must reject it.
            Write("picture.bin", new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0 });

            // These flags gate whole folders and single files: EditTextFile off, ClipboardHistory
            // on, LicenseCode.txt off.
            var opt = GlobalObject_002.Instance.SerializeVar;
            opt.cbBackUp_EditTextBox_Flag = false;
            opt.cbBackUp_ClipboardHistory_Flag = true;
            opt.cbBackUp_LicenseCode_Flag = false;

            string dst = Path.Combine(_work, "dst");
            AppTool.BackupUtility.BackupTextFiles_002(Path.Combine(_work, "src"), dst);

            Assert.Equal("hello", File.ReadAllText(Path.Combine(dst, "memo.txt")));
            Assert.True(File.Exists(Path.Combine(dst, "sub", "note.dat")));
            Assert.True(File.Exists(Path.Combine(dst, "ClipboardHistory", "2025.01.01 00-00-00-000.txt")));
            // The whole EditTextFile subfolder must be absent, not just its file.
            Assert.False(Directory.Exists(Path.Combine(dst, "EditTextFile")));
            Assert.False(File.Exists(Path.Combine(dst, "LicenseCode.txt")));
            Assert.False(File.Exists(Path.Combine(dst, "picture.bin")));
        }

        [Fact]
        public void BackupTextFiles_RefusesADestinationInsideTheSource()
        {
            Write("memo.txt", Encoding.UTF8.GetBytes("hello"));
            string inside = Path.Combine(_work, "src", "bak");

            // Copying into a folder under the source would put the output inside its own input.
            // The call is expected to do nothing and not even create the destination.
            AppTool.BackupUtility.BackupTextFiles_002(Path.Combine(_work, "src"), inside);

            Assert.False(Directory.Exists(inside));
        }

        /// <summary>
        /// Known extensions decide by name alone, even for control bytes. Other files are judged by
        /// content: empty counts as text, a ZIP signature does not, and UTF-16LE is accepted with
        /// or without a BOM.
        /// </summary>
        [Theory]
        [InlineData("a.TXT", new byte[] { 0x00, 0x01, 0x02 }, true)]             // 既知の拡張子は中身を見ない
        [InlineData("empty.dat", new byte[0], true)]                             // 空ファイル
        [InlineData("zip.dat", new byte[] { 0x50, 0x4B, 0x03, 0x04, 0x41 }, false)] // バイナリのシグネチャ
        [InlineData("bom.dat", new byte[] { 0xFF, 0xFE, 0x41, 0x00 }, true)]     // UTF-16LE BOM
        [InlineData("u16.dat", new byte[] { 0x41, 0x00, 0x42, 0x00 }, true)]     // BOM なし UTF-16LE
        public void IsTextFile_DetectionRules(string name, byte[] data, bool expected)
        {
            string path = Write(name, data);
            Assert.Equal(expected, AppTool.BackupUtility.IsTextFile(path));
        }

        [Fact]
        public void IsTextFile_MissingFileIsNotText()
        {
            // A missing path gives false rather than an exception.
            Assert.False(AppTool.BackupUtility.IsTextFile(Path.Combine(_work, "none.txt")));
        }
    }
}
