/*
 * Copies the text files of a folder tree into a backup folder with the same relative layout, and
 * loads an XML settings file into GlobalObject_002.Instance.SerializeVar. Both public entry points
 * catch every exception, log it through AppTool.Log and report through a ConfirmStatusFrame
 * instead of throwing. The backup reads its folder-exclusion flags from the same SerializeVar
 * object that Read_002 fills, so the loaded settings decide which folders are skipped. A chain of
 * tests, from cheap to costly, decides whether a file is text, and all reads go through a
 * shared-mode open that retries while a file is locked. Settings are mapped by reflection from
 * element names onto writable properties with matching names.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Policy;
using System.Text;
using System.Text.Unicode;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using System.Xml.XPath;
using TextBox = System.Windows.Forms.TextBox;


namespace QuarkQlip
{
    public static partial class AppTool
    {
        //【AppToolSpecial】バックアップユーティリティ関連

        public static partial class BackupUtility
        {
            /// <summary>
            /// [メソッド] テキストファイルのみをバックアップ
            /// </summary>
            /// <param name="sourceDir">バックアップ元フォルダ</param>
            /// <param name="backupDir">バックアップ先フォルダ</param>
            public static void BackupTextFiles_002(string sourceDir, string backupDir)
            {
                // Any unexpected exception ends the whole backup with a beep and a log entry;
                // files already copied stay in place.
                try
                {
                    // Counts only files actually copied, not those skipped or failed.
                    int n = 0;
                    if (string.IsNullOrWhiteSpace(sourceDir) || string.IsNullOrWhiteSpace(backupDir))
                    {
                        AppTool.Log("BackupTextFiles_002: sourceDir/backupDir が不正です。");
                        return;
                    }
                    var src = Path.GetFullPath(sourceDir);
                    var dst = Path.GetFullPath(backupDir);
                    // Full paths with a trailing separator make the prefix test below compare
                    // whole folder names: "C:\Data\" is not a prefix of "C:\Data2\", whereas
                    // "C:\Data" would be.
                    src = EnsureTrailingSeparator(src);
                    dst = EnsureTrailingSeparator(dst);
                    if (!Directory.Exists(src))
                    {
                        using (var f = new ConfirmStatusFrame())
                        {
                            f.DoFade("バックアップ元フォルダが見つかりません。");
                        }
                        AppTool.Log("BackupTextFiles_002: source not found: " + src);
                        return;
                    }
                    // 自己コピー防止（バックアップ先がソース配下なら中止）
                    if (dst.StartsWith(src, StringComparison.OrdinalIgnoreCase))
                    {
                        // Reached when the destination equals the source or lies below it; copying
                        // there would add backup files into the tree being walked.
                        using (var f = new ConfirmStatusFrame())
                        {
                            f.DoFade("バックアップ先がバックアップ元\nの配下（または同一）です。\n場所を変更してください。");
                        }
                        AppTool.Log("BackupTextFiles_002: invalid backupDest (inside source). src=" + src + ", bak=" + dst);
                        return;
                    }
                    FileManager.CheckExistDirectoryAndCreate(dst);

                    //ファイルコピー
                    foreach (var file in Directory.EnumerateFiles(src, "*", SearchOption.AllDirectories))
                    {
                        // テキスト判定（拡張子・MIME・本体計測）
                        if (IsTextFile(file))
                        {
                            // The guard keeps Substring in range. Enumerated paths start with src,
                            // so the remainder is the relative path: "C:\Data\sub\a.txt" gives
                            // "sub\a.txt".
                            if (file.Length > src.Length)
                            {
                                //コピーするファイルの作成
                                string targetFile = file.Substring(src.Length);

                                // Fetched for each file, but it is the same settings object every
                                // time.
                                var opt = GlobalObject_002.Instance.SerializeVar;

                                // EditTextFile [ 入力テキスト ]  を除外　
                                if (!opt.cbBackUp_EditTextBox_Flag)
                                {
                                    // ContainsDirSegment tests folder names only. A file under
                                    // "EditTextFile\" is skipped, while a root file named
                                    // "EditTextFile.txt" is still copied.
                                    if (ContainsDirSegment(targetFile, "EditTextFile") || ContainsDirSegment(targetFile, "EditTextFile-AutoSave")) continue;
                                }

                                // ClipboardHistory [ 履歴ログファイル ]  を除外　
                                if (!opt.cbBackUp_ClipboardHistory_Flag)
                                {
                                    if (ContainsDirSegment(targetFile, "ClipboardHistory")) continue;
                                }


                                // LicenseCode  を除外　
                                if (!opt.cbBackUp_LicenseCode_Flag)
                                {
                                    // Unlike the other filters, this is a case-sensitive substring
                                    // test over the whole relative path, file name included, so
                                    // "LicenseCode.txt" and "oldLicenseCodes\x.txt" are both
                                    // skipped.
                                    if (targetFile.Contains("LicenseCode")) continue;
                                }

                                // Quark-Script フォルダを除外　
                                if (!opt.cbBackUp_QuarkScript_BOT_DIC_Flag)
                                {
                                    if (ContainsDirSegment(targetFile, "Quark-Script")) continue;
                                }


                                //拡張バックアッップ対象ファイルの作成
                                string backupFile = System.IO.Path.Combine(dst, targetFile);

                                // Creates the mirrored folder before copying. CopyShared creates
                                // it again, which does nothing when the folder already exists.
                                string destinationDirectory = System.IO.Path.GetDirectoryName(backupFile);
                                if (!string.IsNullOrEmpty(destinationDirectory) && !Directory.Exists(destinationDirectory))
                                {
                                    Directory.CreateDirectory(destinationDirectory);
                                }

                                // ★ 排他でも通る共有コピー
                                try
                                {
                                    // Each copy has its own catch, so one locked or unreadable
                                    // file is logged and the walk continues; n grows only on
                                    // success.
                                    CopyShared(file, backupFile);
                                    n++;
                                }
                                catch (System.Exception ex)
                                {
                                    AppTool.Log($"BackupTextFiles_002: copy failed: {file} -> {backupFile} / {ex.Message}");
                                }
                            }
                        }
                    }
                    // The summary is shown even when no file was copied.
                    using (var f = new ConfirmStatusFrame())
                    {
                        f.DoFade(n.ToString() + " 件のテキストファイル\nを処理しました！");
                    }


                }
                catch (Exception ex)
                {
                    Console.Beep();
                    // エラーをログに記録
                    AppTool.Log("【エラー発生個所】BackupTextFiles_002 - " + ex.Message);
                }
            }


            /// <summary>
            /// The set is case-insensitive, so ".TXT" and ".Json" match; a listed extension alone
            /// marks a file as text without reading it.
            /// </summary>
            private static readonly HashSet<string> TextExts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                ".txt",".text",".log",".ini",".cfg",".conf",".md",".markdown",
                ".json",".jsonl",".xml",".html",".htm",".css",".js",".ts",
                ".csv",".tsv",".yml",".yaml",".properties",".bat",".cmd",
                ".ps1",".cs",".java",".py",".rb",".php",".sh",".sql"
            };

            /// <summary>
            /// Returns false for empty paths and missing files. Otherwise it tries, in order, the
            /// extension, the MIME type, then the first bytes of content, and stops at the first
            /// decisive answer.
            /// </summary>
            public static bool IsTextFile(string filePath)
            {
                if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath)) return false;

                // 1) 拡張子で即判定
                string ext = Path.GetExtension(filePath);
                if (!string.IsNullOrEmpty(ext) && TextExts.Contains(ext)) return true;

                // 2) MIME から判定（拡張子不明時の保険）
                string mime = GetMimeFromFile(filePath);
                // GetMimeMapping maps by extension only. Unknown extensions give
                // "application/octet-stream", which none of the tests below accept, so such files
                // fall through to the content checks.
                if (!string.IsNullOrEmpty(mime))
                {
                    if (mime.StartsWith("text/", StringComparison.OrdinalIgnoreCase)
                     || EqualsI(mime, "application/xml")
                     || EqualsI(mime, "application/json")
                     || EqualsI(mime, "application/javascript")
                     || EqualsI(mime, "application/x-yaml")
                     || EqualsI(mime, "text/yaml")
                     || EqualsI(mime, "application/x-sh")
                     || EqualsI(mime, "application/x-shellscript"))
                        return true;
                }

                // 3) 必要時のみ・先頭数KBを“共有読込”で軽く計測
                using (var fs = OpenReadSharedWithRetry(filePath))
                {
                    if (fs.Length == 0) return true; // 空ファイルはテキスト扱い

                    // Reads at most 8 KB; the cast is in range because the value never exceeds
                    // 8192.
                    int toRead = (int)Math.Min(fs.Length, 8192);
                    var buf = new byte[toRead];
                    // Read may return fewer bytes than requested, so every later test uses n, not
                    // buf.Length. Binary signatures are checked first, so a PNG or ZIP header is
                    // rejected before any BOM or decoding test runs.
                    int n = fs.Read(buf, 0, toRead);

                    // --- バイナリ頻出シグネチャは即不採用 ---
                    if (HasKnownBinarySignature(buf, n)) return false;

                    // --- BOM による強い根拠 ---
                    if (HasUtf8Bom(buf, n) || HasUtf16LEBom(buf, n) || HasUtf16BEBom(buf, n) ||
                        HasUtf32LEBom(buf, n) || HasUtf32BEBom(buf, n))
                        return true;

                    // 先頭8KBの軽ヒューリスティック
                    if (LooksLikeUtf16LE(buf, n) || LooksLikeUtf16BE(buf, n)) return true;

                    // --- 厳密デコード可能なら即「テキスト寄り」 ---
                    // UTF-8 厳密（DecoderFallback.Exception）
                    if (CanDecodeStrict(buf, n, Encoding.UTF8)) return true;

                    // CP932 厳密（DecoderFallback.Exception）
                    try
                    {
                        // Reached only when strict UTF-8 decoding failed, which includes the case
                        // of a multi-byte UTF-8 character cut off at the 8 KB boundary. Where code
                        // page 932 is unavailable, GetEncoding throws and the catch falls through
                        // to the ratio test.
                        var cp932 = Encoding.GetEncoding(932,
                            EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);
                        if (CanDecodeStrict(buf, n, cp932)) return true;
                    }
                    catch { /* CP932 非対応環境でもスルー */ }

                    // --- 最後の保険：制御文字比率（ヌル/制御文字が少なければテキスト寄り）---
                    int control = 0;
                    for (int i = 0; i < n; i++)
                    {
                        byte b = buf[i];
                        // Counts bytes below 0x09 (including NUL) and bytes 0x0E–0x1F; tab, LF,
                        // VT, FF and CR are allowed, and bytes from 0x20 up are never counted.
                        if ((b < 0x09) || (b > 0x0D && b < 0x20)) control++;
                    }
                    // An integer percentage below 2 means text: with n = 8192, 163 control bytes
                    // give 16300/8192 = 1 (text), but 164 give 2 (binary). Math.Max avoids
                    // dividing by zero when Read returned nothing.
                    return (control * 100 / Math.Max(n, 1)) < 2;
                }
            }

            // ==== バイナリ/テキスト判定用の小道具（private static で）====

            private static bool EqualsI(string a, string b)
                => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

            // 末尾に区切り文字が無ければ付ける
            private static string EnsureTrailingSeparator(string path)
                => path.EndsWith(Path.DirectorySeparatorChar.ToString()) || path.EndsWith(Path.AltDirectorySeparatorChar.ToString())
                    ? path : path + Path.DirectorySeparatorChar;

            // 相対パスのフォルダ部分（ファイル名は除く）に name と同じ名前があるか（大文字小文字無視）
            private static bool ContainsDirSegment(string relativePath, string name)
            {
                var segments = relativePath.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
                // The last segment is the file name and is left out. A bare "a.txt" gives one
                // segment and Take(0), so it never matches; an empty path gives Take(-1), which is
                // empty.
                return segments.Take(segments.Length - 1).Any(s => EqualsI(s, name));
            }

            // 拡張子から MIME を取得（取得できなければ null）
            private static string GetMimeFromFile(string path)
            {
                // Any exception from the lookup becomes null, which IsTextFile treats as no MIME
                // evidence.
                try { return System.Web.MimeMapping.GetMimeMapping(path); }
                catch { return null; }
            }

            // Private static methods/functions
            private static bool HasUtf8Bom(byte[] b, int n) =>
                n >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF;

            /// <summary>
            /// A UTF-32LE BOM also satisfies this test; both lead to true in IsTextFile, so the
            /// overlap has no effect.
            /// </summary>
            private static bool HasUtf16LEBom(byte[] b, int n) =>
                n >= 2 && b[0] == 0xFF && b[1] == 0xFE;

            private static bool HasUtf16BEBom(byte[] b, int n) =>
                n >= 2 && b[0] == 0xFE && b[1] == 0xFF;

            private static bool HasUtf32LEBom(byte[] b, int n) =>
                n >= 4 && b[0] == 0xFF && b[1] == 0xFE && b[2] == 0x00 && b[3] == 0x00;

            private static bool HasUtf32BEBom(byte[] b, int n) =>
                n >= 4 && b[0] == 0x00 && b[1] == 0x00 && b[2] == 0xFE && b[3] == 0xFF;

            // UTF-16LE/BE は BOM なしでもテキストの可能性があるので軽く検査
            private static bool LooksLikeUtf16LE(byte[] buf, int len)
            {
                // 奇数 index に 0 が多ければ UTF-16LE っぽい（ASCII主体の時）
                int zerosAtEvenIndex = 0, evenChecked = 0;
                // Counts byte pairs with a nonzero first byte and a zero second byte, the pattern
                // of ASCII in UTF-16LE. "AB" as 41 00 42 00 gives 2 of 2 pairs, which is above
                // half, so the result is true. A trailing odd byte is ignored.
                for (int i = 0; i + 1 < len; i += 2)
                {
                    evenChecked++;
                    if (buf[i + 1] == 0x00 && buf[i] != 0x00) zerosAtEvenIndex++;
                }
                return evenChecked > 0 && zerosAtEvenIndex > (evenChecked / 2);
            }

            private static bool LooksLikeUtf16BE(byte[] buf, int len)
            {
                // Mirror of the LE test: a zero first byte and a nonzero second byte, as in 00 41
                // 00 42.
                int zerosAtOddIndex = 0, checkedCount = 0;
                for (int i = 0; i + 1 < len; i += 2)
                {
                    checkedCount++;
                    if (buf[i] == 0x00 && buf[i + 1] != 0x00) zerosAtOddIndex++;
                }
                return checkedCount > 0 && zerosAtOddIndex > (checkedCount / 2);
            }
            /// <summary>
            /// CanDecodeStrict :
            /// 厳密デコード成功判定
            /// </summary>
            private static bool CanDecodeStrict(byte[] buf, int len, Encoding enc)
            {
                try
                {
                    // The encoding is rebuilt from its code page with exception fallbacks because
                    // Encoding.UTF8 itself substitutes U+FFFD for invalid bytes and would accept
                    // any input.
                    var dec = Encoding.GetEncoding(enc.CodePage,
                        EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);
                    _ = dec.GetString(buf, 0, len); // Exception フォールバックなので例外=不成立
                    return true;
                }
                catch { return false; }
            }

            /// <summary>
            /// HasKnownBinarySignature :
            /// 代表的なバイナリシグネチャ（先頭バイト列）→ 代表的バイナリを早期除外
            /// </summary>
            private static bool HasKnownBinarySignature(byte[] b, int n)
            {
                // Local helper that reads b and n from the enclosing call; a signature longer than
                // the bytes read never matches.
                bool StartsWith(byte[] sig)
                {
                    if (n < sig.Length) return false;
                    for (int i = 0; i < sig.Length; i++) if (b[i] != sig[i]) return false;
                    return true;
                }

                // Any single match rejects the file, so the order of the checks does not matter;
                // the ZIP header also covers Office Open XML documents.
                return
                    StartsWith(new byte[] { 0x4D, 0x5A }) ||                    // EXE/DLL "MZ"
                    StartsWith(new byte[] { 0x89, 0x50, 0x4E, 0x47 }) ||         // PNG
                    StartsWith(new byte[] { 0xFF, 0xD8, 0xFF }) ||              // JPEG
                    StartsWith(new byte[] { 0x47, 0x49, 0x46, 0x38 }) ||        // GIF "GIF8"
                    StartsWith(new byte[] { 0x25, 0x50, 0x44, 0x46 }) ||        // PDF "%PDF"
                    StartsWith(new byte[] { 0x50, 0x4B, 0x03, 0x04 }) ||        // ZIP/DOCX/XLSX
                    StartsWith(new byte[] { 0x52, 0x61, 0x72, 0x21 }) ||        // RAR
                    StartsWith(new byte[] { 0x37, 0x7A, 0xBC, 0xAF, 0x27, 0x1C }) || // 7z
                    StartsWith(new byte[] { 0x1F, 0x8B });                       // GZIP
            }


            // Private static methods/functions
            // 1. 読み取り共有＋リトライ（非排他ロック対応）
            private static FileStream OpenReadSharedWithRetry(string path, int retries = 20, int waitMs = 50)
            {
                // Tries up to retries times and sleeps waitMs after each IOException. With the
                // defaults that is 20 × 50 ms, about one second, before a final attempt whose
                // exception reaches the caller. FileNotFoundException is also an IOException, so a
                // missing file is retried too; UnauthorizedAccessException is not, and it escapes
                // at once.
                for (int i = 0; i < retries; i++)
                {
                    // The share flags let the file open while other processes hold it open for
                    // writing or deletion, provided their own share mode allows reading.
                    try
                    {
                        // 読み取りは共有可（他プロセスの書き込みを許可）
                        return new FileStream(
                            path,
                            FileMode.Open,
                            FileAccess.Read,
                            FileShare.Read | FileShare.Write | FileShare.Delete
                        );
                    }
                    // 排他ロック中（HRESULT 0x80070020）対策
                    catch (System.IO.IOException ex) when (ex.HResult == unchecked((int)0x80070020))
                    {
                        Thread.Sleep(waitMs);
                    }
                    // その他の IOException もリトライ
                    catch (System.IO.IOException)
                    {
                        Thread.Sleep(waitMs);
                    }
                }
                // 最後の一発（ここで例外を投げる）
                return new FileStream(
                    path,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read | FileShare.Write | FileShare.Delete
                );
            }

            // 2. 共有読込で安全にロードしてからXDocumentへ
            private static XDocument SafeLoadXml(string path)
            {
                // XDocument.Load reads the whole stream, so the file handle is released as soon as
                // the document is built.
                using (var fs = OpenReadSharedWithRetry(path))
                {
                    // LoadOptionsは必要に応じて調整可
                    return XDocument.Load(fs, LoadOptions.PreserveWhitespace | LoadOptions.SetLineInfo);
                }
            }
            // 3. 保険付きロード：本体→.bak→.tmp
            private static XDocument SafeLoadXmlWithFallback(string path)
            {
                // Tries the file, then path + ".bak", then path + ".tmp". Failures of the two
                // fallbacks are discarded; only the main file's exception is kept, as the inner
                // exception of the final IOException.
                Exception last = null;
                try { return SafeLoadXml(path); }
                catch (Exception e0) { last = e0; }

                { 
                    var bak = path + ".bak";
                    if (File.Exists(bak))
                    {
                        try { return SafeLoadXml(bak); } catch { }
                    }
                }

                {
                    var tmp = path + ".tmp";
                    if (File.Exists(tmp))
                    {
                        try { return SafeLoadXml(tmp); } catch { }
                    }
                }

                // 全部ダメなら最後に強い例外に変換して投げる
                throw new IOException("設定XMLの読み込みに失敗しました（本体/バックアップ/一時いずれもNG）: " + path, last);
            }

            // ==== 型変換ヘルパー ====
            // bool を「true/false」以外も許容して判定（有/無、1/0、on/off、yes/no、有効/無効、チェック/未チェック）
            private static bool ParseBoolLoose(string s, bool defaultValue)
            {
                // Blank input returns defaultValue, and so do words that match neither list.
                if (string.IsNullOrWhiteSpace(s)) return defaultValue;
                // Lower-casing with the invariant culture lets "YES" or "On" match; the Japanese
                // words are not affected by it.
                s = s.Trim().ToLowerInvariant();

                // 肯定
                if (s == "true" || s == "1" || s == "on" || s == "yes" || s == "y" ||
                    s == "有" || s == "有効" || s == "チェック" || s == "enabled" || s == "enable" || s == "ok")
                    return true;

                // 否定
                if (s == "false" || s == "0" || s == "off" || s == "no" || s == "n" ||
                    s == "無" || s == "無効" || s == "未チェック" || s == "disabled" || s == "disable" || s == "ng")
                    return false;

                // .NET標準で解釈できるものは解釈
                if (bool.TryParse(s, out var b)) return b;

                return defaultValue;
            }

            /// <summary>
            /// Null, blank, non-numeric or out-of-range text returns defaultValue.
            /// </summary>
            private static int ParseIntOrDefault(string s, int defaultValue)
                => int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : defaultValue;

            // 子要素取得（見つからなければ既定値）
            private static string ReadStr(XElement parent, string name, string defaultValue = "")
                => parent.Element(name)?.Value?.Trim() ?? defaultValue;

            /// <summary>
            /// A missing element passes null, which ParseBoolLoose turns into defaultValue.
            /// </summary>
            private static bool ReadBool(XElement parent, string name, bool defaultValue = false)
                => ParseBoolLoose(parent.Element(name)?.Value, defaultValue);

            private static int ReadInt(XElement parent, string name, int defaultValue = 0)
                => ParseIntOrDefault(parent.Element(name)?.Value, defaultValue);


            /// <summary>
            /// ☆ コピー（他プロセスが全共有で開いていても続行） 
            /// </summary>
            private static void CopyShared(string src, string dst)
            {
                // The destination uses FileMode.Create, so an earlier backup of the same file is
                // overwritten, and FileShare.None keeps other processes out while it is written.
                using (var sfs = OpenReadSharedWithRetry(src))                  // FileShare.ReadWriteDelete で開く
                {
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(dst));
                    using (var dfs = new FileStream(dst, FileMode.Create, FileAccess.Write, FileShare.None))
                        sfs.CopyTo(dfs);
                }
            }

            /// <summary>
            /// [ メソッド ] XML設定ファイルの読み込み
            /// </summary>
            /// <param name="filename">対象のファイル名</param>
            public static void Read_002(string filename)
            {
                // Errors never propagate: they are logged and reported in a status frame, and a
                // failure of the status frame itself is swallowed.
                try
                {
                    if (string.IsNullOrWhiteSpace(filename))
                    {
                        AppTool.Log("Read_002: filename が空です。");
                        return;
                    }
                    // Loading proceeds when any of the file, its .bak or its .tmp exists, which
                    // matches the fallback order used by SafeLoadXmlWithFallback.
                    if (!(File.Exists(filename) || File.Exists(filename + ".bak") || File.Exists(filename + ".tmp")))
                    {
                        AppTool.Log("Read_002: 設定ファイルが見つかりません: " + filename);
                        return;
                    }

                    // 設定ファイルの読込をフルスクラッチ(共有読み取り＋.bak/.tmp フォールバック)版
                    var doc = SafeLoadXmlWithFallback(filename);

                    // A document without a root throws here and lands in the catch below, leaving
                    // the settings untouched.
                    var root = doc.Root ?? throw new InvalidDataException("XML Root が見つかりません。");

                    // 互換性：旧スキーマでは <Settings> → 直下に項目、Backup は別階層
                    // まずは Settings ノードを対象にする（無ければ Root を対象にする）
                    var settingsNode = root.Name.LocalName.Equals("Settings", StringComparison.OrdinalIgnoreCase)
                        ? root
                        : root.Element("Settings") ?? root;

                    // Backup は Settings ノード直下から探す
                    XElement backupNode = settingsNode.Element("Backup");

                    // The settings node above is the root when the root is named Settings in any
                    // case, else its child named exactly Settings, else the root itself; Backup is
                    // found by exact name under that node. Values are written straight into the
                    // shared instance, so a failure midway leaves the earlier properties already
                    // changed.
                    var obj = GlobalObject_002.Instance.SerializeVar;

                    // ここが肝：XML要素の各値（ Value から文字列トリム ）をプロパティに変換して反映
                    ApplyElementsToObject(settingsNode, obj);

                    // Backup values are applied after the settings node, so a property present in
                    // both ends up with the Backup value.
                    if (backupNode != null)
                    {
                        // Backup 側も同じ SerializeVar に反映
                        ApplyElementsToObject(backupNode, obj);
                    }

                }
                catch (Exception ex)
                {
                    AppTool.Log("Read_002 失敗: " + ex.GetType().Name + " / " + ex.Message);
                    try
                    {
                        using (var csf = new ConfirmStatusFrame())
                            csf.DoFade("設定ファイルの読込に失敗しました。");
                    }
                    catch { }
                }
            }

            /// <summary>
            /// [メソッド] XML の要素を、指定オブジェクトの「書き込み可能プロパティ」に反映
            /// XML要素名はプロパティ名と同名（大文字小文字無視）で記述されている前提
            /// 子に XmlElement を持つプロパティは再帰的に潜る
            /// </summary>
            private static void ApplyElementsToObject(XElement node, object obj)
            {
                // For each public writable instance property, finds the first child element with
                // the same name, ignoring case. Simple types are converted from text; other types
                // are filled recursively. Properties without a matching element, and values that
                // fail to convert, keep their current value.
                if (node == null || obj == null) return;
                System.Type t = obj.GetType();
                foreach (var prop in t.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanWrite))
                {
                    // 子要素を同名(大/小文字無視)で取得
                    var child = FindElementCI(node, prop.Name);
                    if (!IsSimpleType(prop.PropertyType))
                    {
                        // 再帰：子が存在するときのみ潜る
                        if (child != null)
                        {
                            // The existing value is reused, so nested properties not present in
                            // the XML keep their values. Only a null value is replaced by a new
                            // instance, which needs a public parameterless constructor; otherwise
                            // Activator throws and Read_002 logs the failure.
                            var nested = prop.GetValue(obj) ?? Activator.CreateInstance(prop.PropertyType);
                            if (nested != null)
                            {
                                ApplyElementsToObject(child, nested);
                                // Writing back is needed when a new instance was created, and for
                                // struct properties, where GetValue returned a boxed copy that now
                                // holds the changes.
                                prop.SetValue(obj, nested);
                            }
                        }
                    }
                    else
                    {
                        // 値の反映
                        if (child != null)
                        {
                            if (TryChangeType(child.Value?.Trim(), prop.PropertyType, out var converted))
                            {
                                prop.SetValue(obj, converted);
                            }
                        }
                    }
                }

            }

            /// <summary>
            /// Only direct children are searched; when names differ only in case, the first match
            /// in document order wins.
            /// </summary>
            private static XElement FindElementCI(XElement parent, string name)
                // 同名の子要素を大文字小文字無視で1件取得
                => parent.Elements().FirstOrDefault(e => string.Equals(e.Name.LocalName, name, StringComparison.OrdinalIgnoreCase));
            

            /// <summary>
            ///  ★文字列から直接変換できる単純型かどうかを判定
            /// </summary>
            private static bool IsSimpleType(System.Type t)
            {
                // Nullable<T> is judged by its underlying type, so int? counts as simple.
                if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Nullable<>))
                    t = Nullable.GetUnderlyingType(t);

                // Types listed here are converted by TryChangeType; anything else, including
                // classes and arrays other than byte[], is treated as nested and walked by
                // ApplyElementsToObject.
                return t.IsPrimitive || t.IsEnum
                    || t == typeof(string) || t == typeof(decimal) || t == typeof(DateTime) || t == typeof(TimeSpan)
                    || t == typeof(Guid) || t == typeof(float) || t == typeof(double) || t == typeof(byte[])
                    || t == typeof(bool) || t == typeof(sbyte) || t == typeof(byte) || t == typeof(short) || t == typeof(ushort)
                    || t == typeof(int) || t == typeof(uint) || t == typeof(long) || t == typeof(ulong);
            }
            /// <summary>
            /// Returns false without setting a value whenever the text cannot be converted, so the
            /// caller leaves the property unchanged; exceptions inside are caught and also give
            /// false.
            /// </summary>
            private static bool TryChangeType(string s, System.Type targetType, out object result)
            {
                result = null;

                // Nullable<T>は内部型に落として処理する
                bool isNullable = false;
                if (targetType.IsGenericType && targetType.GetGenericTypeDefinition() == typeof(Nullable<>))
                {
                    targetType = Nullable.GetUnderlyingType(targetType);
                    isNullable = true;
                }

                // 空文字は null にしたい場合の判定
                if (string.IsNullOrWhiteSpace(s))
                {
                    // Blank text sets a Nullable property to null. For any other type, string
                    // included, it returns false and the old value stays.
                    if (isNullable) { result = null; return true; }
                    return false;
                }

                try
                {
                    if (targetType == typeof(string))
                    {
                        result = s; return true;
                    }
                    if (targetType == typeof(bool))
                    {
                        // Unrecognized words become false rather than failing: "maybe" sets the
                        // property to false.
                        result = ParseBoolLoose(s, defaultValue: false); return true;
                    }
                    if (targetType.IsEnum)
                    {
                        // "1"/"0"/名前の両方を許容（大文字小文字無視）
                        if (long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var numeric))
                        {
                            // Numeric text is handled first, so "2" gives the value 2 even when no
                            // member has it; other text is parsed by member name, ignoring case.
                            result = Enum.ToObject(targetType, numeric);
                            return true;
                        }
                        try
                        {
                            result = Enum.Parse(targetType, s, ignoreCase: true);
                            return true;
                        }
                        catch { return false; }
                    }
                    // Tries the invariant culture with round-trip kind first, so ISO 8601 text
                    // keeps its UTC or offset kind; locale-formatted text is then tried with the
                    // current culture as a fallback.
                    if (targetType == typeof(DateTime))
                    {
                        // まずは InvariantCulture の RoundTrip で挑戦、ダメなら現在のカルチャで
                        if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var dtInv)
                            || DateTime.TryParse(s, CultureInfo.CurrentCulture, DateTimeStyles.None, out dtInv))
                        {
                            result = dtInv; return true;
                        }
                        return false;
                    }
                    if (targetType == typeof(TimeSpan))
                    {
                        if (TimeSpan.TryParse(s, CultureInfo.InvariantCulture, out var ts) ||
                            TimeSpan.TryParse(s, CultureInfo.CurrentCulture, out ts))
                        {
                            result = ts; return true;
                        }
                        return false;
                    }
                    if (targetType == typeof(Guid))
                    {
                        if (Guid.TryParse(s, out var g)) { result = g; return true; }
                        return false;
                    }
                    // Integer types parse with the invariant culture and reject overflow: "300"
                    // fails for byte, and the property keeps its value.
                    if (targetType == typeof(int))
                    {
                        if (int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v)) { result = v; return true; }
                        return false;
                    }
                    if (targetType == typeof(long))
                    {
                        if (long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v)) { result = v; return true; }
                        return false;
                    }
                    if (targetType == typeof(short))
                    {
                        if (short.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v)) { result = v; return true; }
                        return false;
                    }
                    if (targetType == typeof(byte))
                    {
                        if (byte.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v)) { result = v; return true; }
                        return false;
                    }
                    if (targetType == typeof(double))
                    {
                        // Float styles with thousands separators accept "1,234.5", which is read
                        // as 1234.5 under the invariant culture.
                        if (double.TryParse(s, NumberStyles.Float | NumberStyles.AllowThousands | NumberStyles.AllowExponent,
                                            CultureInfo.InvariantCulture, out var v)) { result = v; return true; }
                        return false;
                    }
                    if (targetType == typeof(float))
                    {
                        if (float.TryParse(s, NumberStyles.Float | NumberStyles.AllowThousands | NumberStyles.AllowExponent,
                                           CultureInfo.InvariantCulture, out var v)) { result = v; return true; }
                        return false;
                    }
                    if (targetType == typeof(decimal))
                    {
                        // NumberStyles.Number accepts thousands separators and a decimal point but
                        // not an exponent.
                        if (decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out var v)) { result = v; return true; }
                        return false;
                    }

                    // それ以外は最後の保険で ChangeType
                    result = Convert.ChangeType(s, targetType, CultureInfo.InvariantCulture);
                    return true;
                }
                catch
                {
                    // Catches failures from every branch, including Convert.ChangeType for the
                    // remaining simple types such as uint, ulong, sbyte and ushort, where bad or
                    // overflowing text throws.
                    result = null;
                    return false;
                }
            }

        }
    }
}
