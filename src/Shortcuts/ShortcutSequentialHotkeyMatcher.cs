/*
 * Turns single key presses, with their Ctrl and Shift state, into command keys from
 * ShortcutManager.ShortcutTable, including two-key sequences such as "Ctrl+Q+Q". A first key that
 * only begins sequences is held in _pending with a Stopwatch time. The next plain key either
 * completes a sequence, or the held key's own command fires and the new key is judged afresh. The
 * table is searched on every call, so reloaded bindings take effect at once. Firing goes through
 * the caller's delegate, which receives the command key and a display label; all state is static
 * and unsynchronized, shared by every caller.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;

namespace QuarkQlip.Shortcuts
{
    /// <summary>
    /// シーケンシャル共通キーへの対応（都度解決版）。
    /// 例: Q→Q を "Ctrl+Q+Q" に当てる等。
    /// 初キーが他シーケンスのプレフィックスになっている場合は、初キーを保留して 2 キー目を待つ。
    /// </summary>
    internal static class ShortcutSequentialHotkeyMatcher
    {
        /// <summary>
        /// Monotonic clock for the age of the pending key, unaffected by changes to the system
        /// time.
        /// </summary>
        private static readonly Stopwatch _sw = Stopwatch.StartNew();

        /// <summary>
        /// 現在のショートカット表からパターン文字列 → 動作キーに解決する。
        /// 該当が無ければ false（actionKey は null）を返す。
        /// </summary>
        private static bool TryResolveAction(string pattern, out string? actionKey)
        {
            // Both sides pass through Normalize, so "Ctrl + Q + Q" in the table equals the built
            // pattern "Ctrl+Q+Q". When several commands share a binding, the first one enumerated
            // wins; entries with a RAW(...) suffix keep it and never match.
            pattern = Normalize(pattern);
            foreach (var kv in ShortcutManager.ShortcutTable)
            {
                var arr = kv.Value;
                if (arr == null) continue;

                if (arr.Any(p => string.Equals(Normalize(p), pattern, StringComparison.OrdinalIgnoreCase)))
                {
                    actionKey = kv.Key;
                    return true;
                }
            }
            actionKey = null;
            return false;
        }

        // 2キー入力の猶予
        private const int WindowMs = 450;

        static List<string> _buffer = new List<string>();
        static Pending? _pending;
        private static int _lastTicks;

        /// <summary>
        /// The first key of a possible sequence; a later key pairs with it only if it carries the
        /// same Ctrl and Shift state. Ticks holds _sw milliseconds, not DateTime ticks.
        /// </summary>
        private struct Pending
        {
            public bool Ctrl, Shift;
            public string K1Token;   // 初キー
            public string K1Ui;      // UI表記
            public long Ticks;       // 入力時刻
        }

        private const int SequenceTimeoutMs = 250;

        /// <summary>
        /// キー1つを取り込み、必要に応じて 2 キー確定 or 単独発火する。
        /// 戻り値: ペンディング登録時は true、発火時は fire の戻り値、それ以外は false。
        /// </summary>
        public static bool ProcessKey(Keys vk, bool ctrl, bool shift, Func<string, string, bool> fire)
        {
            // 平文キーか（UI表記を含む）
            if (!TryGetPlainKey(vk, out var token, out var ui))
            {
                // A non-plain key ends any sequence: the held key fires its own command if it
                // timed out or is no longer a prefix, and is otherwise discarded without firing.
                ResolvePendingIfTimeoutOrNoPair(fire);
                _pending = null;
                return false;
            }

            // タイムアウト/非プレフクス確認
            ResolvePendingIfTimeoutOrNoPair(fire);

            // 直前が「単独的（＝プレフクス用＝初キー）」なら、2キー確定を試みる
            if (_pending is { } p && p.Ctrl == ctrl && p.Shift == shift &&
                ((_sw.ElapsedMilliseconds - p.Ticks) <= WindowMs))
            {
                // 2キー一致（例: A → P → "Ctrl+A+P"）を優先
                if (TryResolveAction(BuildPattern(ctrl, shift, p.K1Token, token), out var twoKeyAction))
                {
                    // Example with the default table: Ctrl+Q is held, and Ctrl+Q again within 450
                    // ms builds "Ctrl+Q+Q", which resolves to FormClipboardHistoryViewer with the
                    // label "Ctrl + qq".
                    string twoKeysUi = BuildLabel(ctrl, shift, p.K1Ui, ui);
                    _pending = null;
                    return fire(twoKeyAction, twoKeysUi);
                }
                else
                {
                    // 2 キーにならなかった → 初キー単独は実行完了に
                    if (TryResolveAction(BuildPattern(p.Ctrl, p.Shift, p.K1Token, null), out var oneKeyAction))
                    {
                        string oneKeyUi = BuildLabel(p.Ctrl, p.Shift, p.K1Ui, null);
                        // The held key's command fires here, but its delegate result is ignored;
                        // the return value reflects only the current key.
                        fire(oneKeyAction, oneKeyUi);
                    }

                    // 今のキーで "プレフィクス扱い" か単独送信か、を改めて解決
                    bool hasPrefix = HasAnyPairPrefix(ctrl, shift, token);
                    bool hasSingleAssignment = HasSingleAssignment(ctrl, shift, token);

                    // Only a pure prefix is held. A key that is also bound on its own fires
                    // immediately below and is never held, so sequences starting with it cannot be
                    // completed.
                    if (hasPrefix && !hasSingleAssignment)
                    {
                        // clean に「単独未確定」として保持
                        _pending = new Pending
                        {
                            Ctrl = ctrl,
                            Shift = shift,
                            K1Token = token,
                            K1Ui = ui,
                            Ticks = _sw.ElapsedMilliseconds
                        };
                        return true;
                    }

                    if (hasSingleAssignment)
                    {
                        // 今のキーも単独でコマンドがあるなら、（プレフィクス有無関係なく）今の命令を今発射
                        if (TryResolveAction(BuildPattern(ctrl, shift, token, null), out var currentAction))
                        {
                            string currentUi = BuildLabel(ctrl, shift, ui, null);
                            _pending = null;
                            return fire(currentAction, currentUi);
                        }
                        // 安全側：発火できないなら丸ごと捨てる
                        _pending = null;
                        return false;
                    }

                    // どちらでもない → コマンド無しキーは捨てる
                    _pending = null;
                    return false;
                }
            }

            // ペンディングが未設定 OR タイムアウト後 → 今のキーを「初キー」として一旦ペンディング登録
            bool willBePrefix = HasAnyPairPrefix(ctrl, shift, token);
            // Reached with no pending key, or with one pressed under different Ctrl/Shift state;
            // that key is replaced or cleared here without firing.
            bool willBeSingle = HasSingleAssignment(ctrl, shift, token);

            if (willBePrefix && !willBeSingle)
            {
                // 完全にプレフィクス用なので保留
                _pending = new Pending
                {
                    Ctrl = ctrl,
                    Shift = shift,
                    K1Token = token,
                    K1Ui = ui,
                    Ticks = _sw.ElapsedMilliseconds
                };
                return true;
            }

            if (willBeSingle)
            {
                // 単独で登録されている → そのまま実行
                if (TryResolveAction(BuildPattern(ctrl, shift, token, null), out var single))
                {
                    string singleUi = BuildLabel(ctrl, shift, ui, null);
                    _pending = null;
                    return fire(single, singleUi);
                }
                _pending = null;
                return false;
            }

            // どちらにも該当しない（どうせ割当が無い）
            _pending = null;
            // False here and in the other no-command paths means no command fired for this key.
            return false;
        }

        /// <summary>
        /// Always emits Ctrl before Shift and uppercases the keys, e.g. (true, true, "a", "up")
        /// gives "Ctrl+Shift+A+UP"; table entries written in another modifier order, or with Alt or
        /// Win, never match.
        /// </summary>
        private static string BuildPattern(bool ctrl, bool shift, string k1, string? k2 = null)
        {
            // フォーマットに依存させないため明示
            var list = new List<string>(4);
            if (ctrl) list.Add("Ctrl");
            if (shift) list.Add("Shift");
            if (!string.IsNullOrEmpty(k1)) list.Add(k1.ToUpperInvariant());
            if (!string.IsNullOrEmpty(k2)) list.Add(k2.ToUpperInvariant());
            return string.Join("+", list);
        }

        /// <summary>
        /// 「初キー + 別キー」が **シーケンシャル共通キー** として登録されているか
        /// 例: optionA: "Ctrl+A+B", optionB: "Ctrl+A+C" → "A" は true
        /// </summary>
        private static bool HasAnyPairPrefix(bool ctrl, bool shift, string firstTokenUpper)
        {
            // The trailing '+' requires a second key after the first, so "Ctrl+Q" alone is not a
            // prefix; with the default table "Ctrl+Q+" matches the normalized "CTRL+Q+Q", compared
            // case-insensitively.
            string prefix = BuildPattern(ctrl, shift, firstTokenUpper.ToUpperInvariant(), null) + "+";
            foreach (var kv in ShortcutManager.ShortcutTable)
            {
                var arr = kv.Value;
                if (arr == null) continue;
                for (int i = 0; i < arr.Length; i++)
                {
                    var s = Normalize(arr[i]);
                    if (s.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return true;
                }
            }
            return false;
        }

        private static bool HasSingleAssignment(bool ctrl, bool shift, string firstTokenUpper)
        {
            if (TryResolveAction(BuildPattern(ctrl, shift, firstTokenUpper, null), out _))
                return true;

            return false;
        }

        /// <summary>
        /// Letters give an uppercase token for matching and a lowercase label (Keys.Q gives "Q" and
        /// "q"). Top-row and numpad digits produce the same token, so both trigger the same
        /// bindings; any other key returns false.
        /// </summary>
        private static bool TryGetPlainKey(Keys vk, out string? token, out string? ui)
        {
            token = null;
            ui = null;

            // a〜z（token は大文字 1 文字）
            if (vk >= Keys.A && vk <= Keys.Z)
            {
                char u = (char)('A' + (vk - Keys.A));
                token = u.ToString();
                ui = char.ToLowerInvariant(u).ToString();
                return true;
            }

            // 0〜9
            if (vk >= Keys.D0 && vk <= Keys.D9)
            {
                char c = (char)('0' + (vk - Keys.D0));
                token = ui = c.ToString();
                return true;
            }
            if (vk >= Keys.NumPad0 && vk <= Keys.NumPad9)
            {
                char c = (char)('0' + (vk - Keys.NumPad0));
                token = ui = c.ToString();
                return true;
            }

            // 矢印・Space
            switch (vk)
            {
                case Keys.Left:
                    token = "LEFT";
                    ui = "←";
                    return true;
                case Keys.Right:
                    token = "RIGHT";
                    ui = "→";
                    return true;
                case Keys.Up:
                    token = "UP";
                    ui = "↑";
                    return true;
                case Keys.Down:
                    token = "DOWN";
                    ui = "↓";
                    return true;
                case Keys.Space:
                    token = "SPACE";
                    ui = "Space";
                    return true;
            }
            return false;
        }

        private static string Normalize(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return "";

            // Removes every ASCII and full-width space, turns the full-width '＋' into '+' and
            // uppercases the result: "Ctrl ＋ Shift + p" becomes "CTRL+SHIFT+P".
            string s = raw
                .Replace("＋", "+")
                .Replace("　", " ")
                .Replace(" ", ""); // 見た目用スペースは除去（単独 '+' キーは区別保持）

            return s.ToUpperInvariant();
        }

        /// <summary>
        /// 表示/比較用のラベルを生成（修飾付き/1〜2 キー時）
        /// </summary>
        private static string BuildLabel(bool ctrl, bool shift, string ui1, string? ui2)
        {
            string mods = (ctrl && shift ? "Ctrl + Shift + " :
                           ctrl ? "Ctrl + " :
                           shift ? "Shift + " : "");
            if (!string.IsNullOrEmpty(ui2))
            {
                // 1文字同士ならつなげて表示
                bool isOneChar1 = ui1 != null && ui1.Length == 1;
                bool isOneChar2 = ui2 != null && ui2.Length == 1;
                // Two one-character keys are joined directly ("q", "q" gives "Ctrl + qq");
                // otherwise they are separated ("Space", "q" gives "Ctrl + Space + q").
                return mods + (isOneChar1 && isOneChar2
                    ? ui1 + ui2
                    : ui1 + " + " + ui2);
            }
            return mods + ui1;
        }

        /// <summary>
        /// ※シーケンスが timeout した状態、または他のプレフクス比較も不要だと判断できたとき
        /// 短い方（自分）を今ここで実行する。
        /// </summary>
        private static void ResolvePendingIfTimeoutOrNoPair(Func<string, string, bool> fire)
        {
            // Nothing runs on a timer: a held key is checked only when the next ProcessKey call
            // arrives, and it fires late if that call comes after the 450 ms window.
            if (!(_pending is { } p)) return;

            bool timeout = (_sw.ElapsedMilliseconds - p.Ticks) > WindowMs;
            // Also covers a table reload that removed every sequence starting with the held key.
            bool noMoreInterestAsPrefix = !HasAnyPairPrefix(p.Ctrl, p.Shift, p.K1Token);

            if (timeout || noMoreInterestAsPrefix)
            {
                if (TryResolveAction(BuildPattern(p.Ctrl, p.Shift, p.K1Token, null), out var act))
                {
                    string uiLabel = BuildLabel(p.Ctrl, p.Shift, p.K1Ui, null);
                    fire(act, uiLabel);  // 正しい単独コマンドを即実行
                }
                // Cleared whether or not a command fired.
                _pending = null;
            }
        }
    }
}
