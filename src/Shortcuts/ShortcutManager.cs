/*
 * Holds the running table from command key to one or more binding strings. The table is built by
 * copying DefaultShortcutTable and overlaying the non-empty entries read from AppShortcuts.json in
 * the QuarkQlip-Data folder. The static constructor loads the file once and starts a
 * FileSystemWatcher; later writes to that file rebuild the table on a background thread, and
 * ApplyShortcutOverrides rebuilds it from a caller's map. Each rebuild replaces ShortcutTable with
 * a new dictionary and then raises ShortcutsChanged. The same binding strings become UI captions
 * through FormatBindingForCaption and NormalizeKeysForLabel, and a trailing RAW(mods=..,vk=..)
 * part can be split off or hidden.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace QuarkQlip.Shortcuts
{
    /// <summary>
    /// 起動中の QuarkQlip に設定（⌨カスタマイズ）を反映する最小マネージャ。
    /// - ソースは <see cref="ShortcutTable"/> が唯一の真実
    /// - 既定値は <see cref="DefaultShortcutTable"/>
    /// - 上書きは QuarkQlip-Data\AppShortcuts.json に保存
    /// </summary>
    internal static class ShortcutManager
    {
        /// <summary>
        /// Set once by StartWatcher and held in this static field for the life of the process; it
        /// stays null if the watcher could not be created.
        /// </summary>
        private static FileSystemWatcher? _watcher;
        private static readonly object _reloadLock = new();
        /// <summary>
        /// Time of the last file notification that DebouncedReload accepted, read and written only
        /// under _reloadLock; MinValue lets the first notification pass.
        /// </summary>
        private static DateTime _lastReloadUtc = DateTime.MinValue;

        // 元の文字列から RAW(...) を切り出す用
        private static readonly Regex RxRawSpecTrailing =
            new Regex(@"\|\s*RAW\(\s*mods\s*=\s*(0x[0-9A-Fa-f]+|\d+)\s*,\s*vk\s*=\s*(0x[0-9A-Fa-f]+|\d+)\s*\)\s*$",
                      RegexOptions.Compiled);

        /// <summary>
        /// Matches a string that is nothing but the RAW part, while the trailing variant above
        /// needs a '|' before it; both capture mods and then vk, each as decimal or 0x-prefixed
        /// hex.
        /// </summary>
        private static readonly Regex RxRawSpecOnly =
            new Regex(@"^\s*RAW\(\s*mods\s*=\s*(0x[0-9A-Fa-f]+|\d+)\s*,\s*vk\s*=\s*(0x[0-9A-Fa-f]+|\d+)\s*\)\s*$",
                      RegexOptions.Compiled);

        /// <summary>
        /// 既定ショートカット表（変更しない）
        /// </summary>
        public static readonly Dictionary<string, string[]> DefaultShortcutTable =
            new(StringComparer.OrdinalIgnoreCase)
            {
                ["FormEmojiPicker"] = new[] { "Ctrl+UP" },
                ["FormUserDictionary"] = new[] { "Ctrl+DOWN" },
                ["FormEditText"] = new[] { "Ctrl+LEFT" },
                ["FormQuarkScript"] = new[] { "Ctrl+RIGHT" },
                ["FormQuarkScript_Core"] = new[] { "Ctrl+F1" },
                ["FormClipboardHistoryViewer"] = new[] { "Ctrl+Q+Q" },
                ["CoverFlowForm"] = new[] { "Ctrl+SPACE" },
                ["SnippingTool_Func"] = new[] { "Ctrl+F11" },
                ["Screenshots_Func"] = new[] { "Ctrl+F12" },
                ["FormMicrosoftImeDictionary"] = new[] { "Ctrl+D+D" },
                ["ExcelToday"] = new[] { "Ctrl+;" },
                ["ExcelCurTime"] = new[] { "Ctrl+:" },
                ["CoverFlowForm_Hide"] = new[] { "ESC" }
            };

        // JSON は従来どおりここに保存（フォールバックを含む列挙用の既定パス）
        private static string DataPath => Path.Combine(AppTool.GetRootFolder(), "QuarkQlip-Data");
        /// <summary>
        /// Both paths are recomputed from AppTool.GetRootFolder() on every access.
        /// </summary>
        private static string FilePath => Path.Combine(DataPath, "AppShortcuts.json");

        /// <summary>
        /// 変更通知
        /// </summary>
        public static event Action? ShortcutsChanged;

        /// <summary>
        /// 実行中の唯一のショートカット表
        /// </summary>
        public static IReadOnlyDictionary<string, string[]> ShortcutTable { get; private set; } = DefaultShortcutTable;

        /// <summary>
        /// Runs after the static field initializers, so DefaultShortcutTable and the initial
        /// ShortcutTable (the default dictionary itself) are already set; any exception from folder
        /// creation or loading is swallowed, leaving the defaults in force and no watcher.
        /// </summary>
        static ShortcutManager()
        {
            try
            {
                // Created first because the FileSystemWatcher constructor throws for a directory
                // that does not exist.
                Directory.CreateDirectory(DataPath);
                InitializeFromDisk();
                StartWatcher();
            }
            catch { }
        }

        // ① コマンドキー → UI表示用ラベル
        public static string GetDisplayLabel(string commandKey)
        {
            // A blank key, an unknown key and a key bound to an empty array all yield the same
            // placeholder label.
            if (string.IsNullOrWhiteSpace(commandKey))
                return "未設定";

            if (!ShortcutTable.TryGetValue(commandKey, out var binds) || binds == null || binds.Length == 0)
                return "未設定";

            // Each binding is formatted separately and blank results are dropped; for example
            // ["Ctrl+Q+Q"] gives "Ctrl + qq", and two bindings are shown as "first / second".
            var parts = new List<string>();
            foreach (var b in binds)
            {
                var f = FormatBindingForCaption(b);
                if (!string.IsNullOrWhiteSpace(f)) parts.Add(f);
            }
            return parts.Count > 0 ? string.Join(" / ", parts) : "未設定";
        }

        // ② 単一文字列 → 表示用ラベル
        public static string FormatSingleBindingForCaption(string binding) => FormatBindingForCaption(binding);

        // ③ 内部：ショートカット文字列を表示用に整形（RAW は除去）
        private static string? FormatBindingForCaption(string binding)
        {
            if (string.IsNullOrWhiteSpace(binding)) return null;

            // 表示用：RAW(...) は隠す（例: "Ctrl + Shift + 1 | RAW(mods=2,vk=0x31)" → "Ctrl + Shift + 1"）
            binding = StripRawForCaption(binding);
            if (string.IsNullOrWhiteSpace(binding)) return null;

            // 区切り: + または 連続スペース
            var toks = Regex.Split(binding.Trim(), @"\s*\+\s*|\s+")
                            .Where(t => !string.IsNullOrWhiteSpace(t))
                            .Select(NormalizeToken)
                            .ToArray();
            if (toks.Length == 0) return null;

            var mods = new List<string>();   // Ctrl / Shift / Alt / Win
            var funcs = new List<string>();  // F1..F24
            var rest = new List<string>();   // 文字, Space, ↑ など

            // Tokens are sorted into buckets by kind, so modifiers and function keys move to the
            // front whatever the input order: "Q+Ctrl" gives "Ctrl + q".
            foreach (var t in toks)
            {
                if (IsModifier(t)) mods.Add(t);
                else if (IsFunctionKey(t)) funcs.Add(t.ToUpperInvariant());
                else rest.Add(t);
            }

            // caption の基盤は「修飾 + F-キー」
            string caption = mods.Count > 0 ? string.Join(" + ", mods) : string.Empty;
            if (funcs.Count > 0)
                caption = string.IsNullOrEmpty(caption) ? string.Join(" + ", funcs) : caption + " + " + string.Join(" + ", funcs);

            // 残り（文字, スペースなど）は "+" で連結せず、一つの「接尾辞」として結合する
            // 例: { "q", "q" } → "qq"、{ "Space" } → "Space"
            string suffix = string.Empty;
            if (rest.Count > 0)
            {
                // Only a remainder made entirely of Space tokens is space-separated, since plain
                // concatenation would read "SpaceSpace"; a mixed remainder such as {Space, q}
                // concatenates to "Spaceq".
                if (rest.All(x => string.Equals(x, "Space", StringComparison.OrdinalIgnoreCase)))
                {
                    suffix = string.Join(" ", rest);
                }
                else
                {
                    suffix = string.Concat(rest);
                }
            }

            // A binding with no modifier or function key, such as "ESC", returns the suffix alone;
            // the result is null only when nothing survived formatting.
            if (string.IsNullOrEmpty(caption)) return string.IsNullOrEmpty(suffix) ? null : suffix;
            return string.IsNullOrEmpty(suffix) ? caption : caption + " + " + suffix;
        }

        private static bool IsModifier(string t) =>
            t.Equals("Ctrl", StringComparison.OrdinalIgnoreCase) ||
            t.Equals("Control", StringComparison.OrdinalIgnoreCase) ||
            t.Equals("Shift", StringComparison.OrdinalIgnoreCase) ||
            t.Equals("Alt", StringComparison.OrdinalIgnoreCase) ||
            t.Equals("Win", StringComparison.OrdinalIgnoreCase) ||
            t.Equals("Windows", StringComparison.OrdinalIgnoreCase);

        private static bool IsFunctionKey(string t)
        {
            // The first character must be ASCII 'F' or the full-width 'Ｆ' or 'ｆ', and the rest
            // must parse to 1..24: "F12" passes, while "F25" and a bare "F" do not.
            if (t.Length < 2) return false;
            char c = t[0];
            if (c != 'F' && c != 'ｆ' && c != 'Ｆ') return false;
            return int.TryParse(t.Substring(1), out int n) && n >= 1 && n <= 24;
        }

        private static string NormalizeToken(string t)
        {
            t = t.Trim();

            // Maps synonyms to a single spelling so that bucketing and captions agree: "control"
            // becomes "Ctrl", "Escape" becomes "ESC", arrow names become arrow glyphs and the
            // space words become "Space".
            switch (t.ToUpperInvariant())
            {
                case "CONTROL": return "Ctrl";
                case "WINDOWS": return "Win";
                case "ESCAPE":
                case "ESC": return "ESC";

                // 矢印
                case "UP": return "↑";
                case "DOWN": return "↓";
                case "LEFT": return "←";
                case "RIGHT": return "→";

                // スペース（半角/全角/日本語）
                case "SPACE":
                case "SPACEBAR":
                case "　":
                case "スペース":
                    return "Space";
            }

            // 英字: 小文字化（"P" → "p"）
            if (t.Length == 1 && char.IsLetter(t[0])) return t.ToLowerInvariant();

            // F1..F24: ファンクションは大文字正規化
            if (IsFunctionKey(t)) return "F" + t.Substring(1);

            // Digits, symbols and other multi-letter names pass through unchanged, e.g. ";" or
            // "Tab".
            return t; // %, 1, 2, 3... はそのまま
        }

        /// <summary>
        /// 与えられた上書きを ShortcutTable にマージし、必要なら JSON に保存し、変更を通知する。
        /// </summary>
        public static void ApplyShortcutOverrides(Dictionary<string, string[]>? overridesMap, bool persist)
        {
            // A null map means re-read the file, so ApplyShortcutOverrides(null, false) behaves
            // like InitializeFromDisk, and with persist true it writes the file's own content
            // back.
            overridesMap ??= LoadShortcutOverridesOrEmpty();

            // Always starts from a fresh copy of the defaults, so a command absent from the
            // overrides falls back to its default rather than keeping an earlier override.
            var table = new Dictionary<string, string[]>(DefaultShortcutTable, StringComparer.OrdinalIgnoreCase);
            if (overridesMap != null)
            {
                foreach (var kv in overridesMap)
                {
                    if (string.IsNullOrWhiteSpace(kv.Key)) continue;
                    // Blank keys and null or empty arrays are skipped, so an override cannot
                    // unbind a command; that command keeps its default.
                    if (kv.Value == null || kv.Value.Length == 0) continue;
                    table[kv.Key] = kv.Value;
                }
            }

            // The previous dictionary is never mutated, so readers that already hold it keep a
            // consistent view.
            ShortcutTable = table;

            // Saves the map as given, including any entries skipped above; the write may also wake
            // the file watcher, which reloads the same content and raises ShortcutsChanged again.
            if (persist)
                SaveShortcutOverrides(overridesMap);

            // Raised synchronously on the caller's thread after the swap, so handlers already see
            // the new table.
            ShortcutsChanged?.Invoke();
        }

        public static void SaveShortcutOverrides(IDictionary<string, string[]> overridesMap)
        {
            // Replaces the whole file with indented JSON of the map, and a null map writes an
            // empty object; IO exceptions propagate to the caller.
            Directory.CreateDirectory(DataPath);
            var json = JsonSerializer.Serialize(overridesMap ?? new Dictionary<string, string[]>(),
                                                new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(FilePath, json, Encoding.UTF8);
        }

        public static Dictionary<string, string[]> LoadShortcutOverridesOrEmpty(bool throwOnError = false)
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    var json = File.ReadAllText(FilePath, Encoding.UTF8);
                    var map = JsonSerializer.Deserialize<Dictionary<string, string[]>>(json);
                    // A file containing JSON null deserializes to null and falls through to the
                    // empty map. Copying into the case-insensitive dictionary throws when two keys
                    // differ only in case, and that is handled like any other read failure.
                    if (map != null)
                        return new Dictionary<string, string[]>(map, StringComparer.OrdinalIgnoreCase);
                }
            }
            catch when (!throwOnError) { }

            // A missing, unreadable or malformed file all end here as an empty map, so the
            // defaults apply. With throwOnError an unreadable or malformed file throws instead.
            return new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Performs the same merge as ApplyShortcutOverrides without saving. When it runs from the
        /// static constructor no handler can be subscribed yet, because subscribing to the event
        /// triggers that constructor first, so the event does nothing there.
        /// </summary>
        public static void InitializeFromDisk()
        {
            var overrides = LoadShortcutOverridesOrEmpty();
            var table = new Dictionary<string, string[]>(DefaultShortcutTable, StringComparer.OrdinalIgnoreCase);
            foreach (var kv in overrides)
            {
                if (string.IsNullOrWhiteSpace(kv.Key)) continue;
                if (kv.Value == null || kv.Value.Length == 0) continue;
                table[kv.Key] = kv.Value;
            }
            ShortcutTable = table;
            ShortcutsChanged?.Invoke();
        }

        // 手動通知が必要な場合（ファイル以外の経由でテーブルを差し替えた後など）に呼ぶ
        public static void NotifyUi() => ShortcutsChanged?.Invoke();

        private static void StartWatcher()
        {
            try
            {
                // Watches only AppShortcuts.json. Deleted is not handled, so removing the file
                // leaves the current table in place until the next change.
                _watcher = new FileSystemWatcher(DataPath, Path.GetFileName(FilePath))
                {
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite
                };
                _watcher.Changed += (_, __) => DebouncedReload();
                _watcher.Created += (_, __) => DebouncedReload();
                _watcher.Renamed += (_, __) => DebouncedReload();
                // Enabled last so that every handler is attached before any event can arrive;
                // FileSystemWatcher raises these events on thread-pool threads.
                _watcher.EnableRaisingEvents = true;
            }
            catch { }
        }

        /// <summary>
        /// The lock guards only the timestamp; each accepted notification starts its own background
        /// thread after the lock is released.
        /// </summary>
        private static void DebouncedReload()
        {
            // 200ms 以内の連続通知は無視（エディタ等の保存で複数通知が来やすい）
            lock (_reloadLock)
            {
                var now = DateTime.UtcNow;
                if ((now - _lastReloadUtc).TotalMilliseconds < 200)
                    return;
                // Stamped before the reload runs, so the 200 ms window counts from the time of the
                // notification, not from the end of the reload.
                _lastReloadUtc = now;
            }

            // 別スレッド再読み込み（保存完了直後の読み込み競合を回避）
            new System.Threading.Thread(() =>
            {
                // 書き込み終了待ち
                System.Threading.Thread.Sleep(120);

                // 軽いリトライ
                for (int i = 0; i < 5; i++)
                {
                    // Up to 5 attempts, 100 ms apart. A file still being written (locked or not yet
                    // valid JSON) throws here and is read again; after 5 failures the current table
                    // stays. An exception from a ShortcutsChanged handler also lands in this catch
                    // and handlers may run again.
                    try
                    {
                        var overrides = LoadShortcutOverridesOrEmpty(true);
                        var table = new Dictionary<string, string[]>(DefaultShortcutTable, StringComparer.OrdinalIgnoreCase);
                        foreach (var kv in overrides)
                        {
                            if (string.IsNullOrWhiteSpace(kv.Key)) continue;
                            if (kv.Value == null || kv.Value.Length == 0) continue;
                            table[kv.Key] = kv.Value;
                        }
                        ShortcutTable = table;
                        // Raised on this background thread, so handlers that touch controls have
                        // to marshal to the UI thread themselves.
                        ShortcutsChanged?.Invoke();
                        break;
                    }
                    catch
                    {
                        System.Threading.Thread.Sleep(100);
                    }
                }
            })
            { IsBackground = true }.Start();
        }

        // 内部：" | RAW(mods=..,vk=..)" を表示部と数値に分解する
        internal static bool TryExtractRaw(string binding, out string displayPart, out uint mods, out uint vk)
        {
            // On failure displayPart is the unchanged input, and mods and vk are 0.
            displayPart = binding;
            mods = 0; vk = 0;
            if (string.IsNullOrWhiteSpace(binding)) return false;

            // "Display | RAW(mods=0x2,vk=0x31)"
            var m = RxRawSpecTrailing.Match(binding);
            if (m.Success)
            {
                // Example: "Ctrl+A | RAW(mods=0x2,vk=65)" gives displayPart "Ctrl+A", mods 2 and
                // vk 65.
                displayPart = binding.Substring(0, m.Index).Trim();
                mods = ParseUInt(m.Groups[1].Value);
                vk = ParseUInt(m.Groups[2].Value);
                return true;
            }

            // "RAW(mods=0x2,vk=0x31)"
            var m2 = RxRawSpecOnly.Match(binding.Trim());
            if (m2.Success)
            {
                // The bare form carries no display text, so displayPart is empty rather than the
                // input.
                displayPart = string.Empty;
                mods = ParseUInt(m2.Groups[1].Value);
                vk = ParseUInt(m2.Groups[2].Value);
                return true;
            }

            return false;
        }

        // 内部：キャプション用の RAW トリム（" | RAW(...)" を削除）
        internal static string StripRawForCaption(string binding)
        {
            // Only the trailing "| RAW(...)" form is removed; a string that is nothing but
            // RAW(...) is returned unchanged.
            if (string.IsNullOrWhiteSpace(binding)) return binding;
            var m = RxRawSpecTrailing.Match(binding);
            if (m.Success)
                return binding.Substring(0, m.Index).Trim();
            return binding;
        }

        /// <summary>
        /// The regex admits only digits, but a value above uint.MaxValue makes Convert.ToUInt32
        /// throw OverflowException, which escapes TryExtractRaw.
        /// </summary>
        private static uint ParseUInt(string s)
        {
            // "0x31" / "49" どちらも対応
            if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                return Convert.ToUInt32(s.Substring(2), 16);
            return Convert.ToUInt32(s, 10);
        }

        /// <summary>
        /// JIS/歴史的記号・互換文字をUI表記に正規化。キャプションは「Ctrl + Shift + p」のように出力。
        /// </summary>
        public static string NormalizeKeysForLabel(string raw)
        {
            // Null, empty or whitespace-only input is returned as it is.
            if (string.IsNullOrWhiteSpace(raw)) return raw;

            // { NFKC, 全角スペース変換, 区切り正規化 }
            string s = raw.Normalize(System.Text.NormalizationForm.FormKC)
                          .Replace("　", " ")
                          .Trim();
            s = Regex.Replace(s, @"\s*\+\s*", "+"); // 「Ctrl + P」「Ctrl ＋ P」→「Ctrl+P」

            // 単語キーワード（日本語含む）の軽い吸収
            s = s.Replace("スペース", "SPACE"); // => 後段で "Space" に集約

            // NFKC has already turned the full-width '＋' into '+', so splitting on '+' covers both
            // forms; empty pieces from "++" are dropped.
            var parts = s.Split(new[] { '+' }, StringSplitOptions.RemoveEmptyEntries);

            var mods = new List<string>();
            var tailTokens = new List<string>(); // 末尾側（順序保持）

            foreach (var raw0 in parts)
            {
                var p = raw0.Trim();
                var up = p.ToUpperInvariant();

                // Modifiers are collected in input order wherever they appear and placed before
                // every other key; repeats are kept.
                if (up is "CTRL" or "CONTROL") { mods.Add("Ctrl"); continue; }
                if (up is "SHIFT") { mods.Add("Shift"); continue; }
                if (up is "ALT") { mods.Add("Alt"); continue; }
                if (up is "WIN" or "WINDOWS" or "LWIN" or "RWIN") { mods.Add("Win"); continue; }

                // 数字段の全角は前段で NFKC で半角化済み
                tailTokens.Add(p); // 元の大文字小文字/記号は保持（後でトークナイズ）
            }

            // tailTokens の正規化（F番 / 文字 / 矢印 / スペースなど）
            // まず「分割表示しない」パターンを評価
            if (tailTokens.Count == 1 && MapSingleSpecialTail(tailTokens[0], out var single))
                return (mods.Count > 0 ? string.Join(" + ", mods) + " + " : "") + single;

            // それ以外は詰め処理（英字連続 → 1トークン）
            var sb = new StringBuilder();
            // Remaining keys are concatenated without separators: "Ctrl+Shift+P" gives "Ctrl +
            // Shift + p", "Ctrl+Q+Q" gives "Ctrl + qq" and "Ctrl+UP" gives "Ctrl + u".
            foreach (var tok in tailTokens)
                sb.Append(CompactTailToken(tok));

            string tail = sb.ToString();
            return (mods.Count > 0 ? string.Join(" + ", mods) + " + " : "") + tail;

            // 内部関数
            static bool MapSingleSpecialTail(string token, out string? text)
            {
                // Accepts F followed by one or two digits, so F0 through F99 pass, and also the
                // Space words. Only when such a key is the sole non-modifier does it keep this
                // form, e.g. "Ctrl+F5" gives "Ctrl + F5".
                var t = token.Normalize(System.Text.NormalizationForm.FormKC).ToUpperInvariant();

                // F1..F24
                if (Regex.IsMatch(t, @"^F\d{1,2}$"))
                {
                    text = t; // 正規化済み大文字
                    return true;
                }

                // Space
                if (t is "SPACE" or "SPACEBAR")
                {
                    text = "Space";
                    return true;
                }

                text = null;
                return false;
            }

            // Arrow glyphs become U/D/L/R first and then, as single letters, lowercase to u/d/l/r,
            // the same result as the words UP/DOWN/LEFT/RIGHT; any other word is lowercased, e.g.
            // "Esc" becomes "esc".
            static string CompactTailToken(string token)
            {
                // NFKC & 矢印記号を正規化
                var t = token.Normalize(System.Text.NormalizationForm.FormKC)
                             .Replace("↑", "U").Replace("↓", "D").Replace("←", "L").Replace("→", "R")
                             .ToUpperInvariant();

                // 矢印
                if (t == "UP") return "u";
                if (t is "DOWN") return "d";
                if (t is "LEFT") return "l";
                if (t is "RIGHT") return "r";

                // Space
                if (t is "SPACE" or "SPACEBAR") return "Space";

                // F1..F24
                if (Regex.IsMatch(t, @"^F\d{1,2}$"))
                    return t; // 例: "F5"

                // 1文字英字 → 小文字に圧縮
                if (t.Length == 1 && t[0] >= 'A' && t[0] <= 'Z')
                    return char.ToLowerInvariant(t[0]).ToString();

                // 単語キーはスペース無しで結合
                return t.ToLowerInvariant();
            }
        }
    }
}
