        /*
         * Registers system-wide hotkeys on a window from the shortcut table and turns the
         * resulting WM_HOTKEY messages into action calls on FormMain. RebindAll parses each
         * binding string either as a two-key sequence or as a single combo. A sequence is Ctrl or
         * Ctrl+Shift with F1..F12, followed by a second F key. Single combos pass through a
         * whitelist, and every needed combo is registered with the OS under a hash-derived id.
         * HandleWndProc receives window messages and maps the id back to a combo. A combo that
         * starts a sequence opens a timed pending state, and the next hotkey either completes that
         * sequence or first fires the pending single action. Handle creation and ShortcutsChanged
         * trigger a rebind, while handle destruction and Dispose unregister everything.
         */
        using System;
        using System.Collections.Generic;
        using System.Linq;
        using System.Runtime.InteropServices;
        using System.Text;
        using System.Text.RegularExpressions;
        using System.Windows.Forms;
        using static QuarkQlip.ClipboardHistoryManager;




namespace QuarkQlip.Shortcuts
{
    /// <summary>
    /// Global hotkeys with pre-registration input control.
    /// • Immediate handling (WM_HOTKEY)
    /// • "Ctrl+F1 → F2/F3/F4" accepted as sequential shortcuts
    /// • UI-assigned sequences (Ctrl+F1, F4, etc.) also registered
    /// • Correct single-combo fire when within sequence timeout
    /// </summary>
    internal sealed class ShortcutGlobalHotkeyManager : IDisposable
    {
        // ====== Windows API ======
        private const int WM_HOTKEY = 0x0312;
        /// <summary>
        /// Modifier flags for RegisterHotKey, combined bitwise; Ctrl+Shift is 0x0006.
        /// </summary>
        private const uint MOD_ALT = 0x0001;
        private const uint MOD_CONTROL = 0x0002;
        private const uint MOD_SHIFT = 0x0004;
        private const uint MOD_WIN = 0x0008;

        /// <summary>
        /// SetLastError lets failures be read with Marshal.GetLastWin32Error right after the call.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        // ====== State ======
        private readonly Control _window;
        /// <summary>
        /// Only combos the OS accepted end up here, keyed by their registration id, so
        /// HandleWndProc ignores ids it never registered and UnregisterAll releases just these.
        /// </summary>
        private readonly Dictionary<int, (uint mods, uint vk)> _idToCombo = new();
        /// <summary>
        /// Action per single combo; where bindings collide, the first one seen during RebindAll
        /// wins.
        /// </summary>
        private readonly Dictionary<(uint mods, uint vk), string> _singleAction = new();
        /// <summary>
        /// Caption shown with the action, parallel to _singleAction and filled with it.
        /// </summary>
        private readonly Dictionary<(uint mods, uint vk), string> _singleLabel = new();
        /// <summary>
        /// Parsed two-key sequences. Several may share a first key, and then all of them become
        /// pending candidates.
        /// </summary>
        private readonly List<SeqDef> _sequences = new();
        /// <summary>
        /// Set of combos to register. It holds single combos plus both keys of each sequence, so
        /// the second key of a sequence also produces WM_HOTKEY.
        /// </summary>
        private readonly HashSet<(uint mods, uint vk)> _registeredCombos = new();

        // ====== Control input (sequence) ======
        private bool _pendingActive = false;
        /// <summary>
        /// UTC time the first key of the pending sequence arrived; elapsed time is measured against
        /// it. It is only read while _pendingActive is true.
        /// </summary>
        private DateTime _pendingStarted = DateTime.MinValue;
        private (uint mods, uint vk) _pendingFirst;
        /// <summary>
        /// Set when the sequence's first key is also bound alone, so that action can still fire if
        /// no second key follows.
        /// </summary>
        private string? _pendingFirstSingleAction; // If first key is combo AND exists as single
        private string? _pendingFirstSingleLabel;
        /// <summary>
        /// Sequences whose first key matched the pending press; the second key is searched only
        /// among these.
        /// </summary>
        private List<SeqDef>? _pendingCandidates; // Candidates starting with first key
        /// <summary>
        /// Created on first use and reused; it ticks on the UI thread, so the pending state is
        /// touched from a single thread.
        /// </summary>
        private System.Windows.Forms.Timer? _pendingTimer;

        // ====== Action whitelist (all global) ======
        private static readonly HashSet<string> AlwaysGlobalActions = new(StringComparer.OrdinalIgnoreCase)
        {
            // Existing tools (open/close on main thread)
            "FormEmojiPicker",
            "FormUserDictionary",
            "FormEditText",
            "FormQuarkScript",
            "FormQuarkScript_Core",
            "FormClipboardHistoryViewer",
            "CoverFlowForm",

            // Screenshots / Snipping (support Invoke)
            "SnippingTool_Func",
            "Screenshots_Func",
            "FormMicrosoftImeDictionary",
            "ExcelToday",
            "ExcelCurTime"
        };

        // ====== Constructor ======
        public ShortcutGlobalHotkeyManager(Control window)
        {
            // Hotkeys belong to this window's handle, so the manager cannot work without it.
            _window = window ?? throw new ArgumentNullException(nameof(window));

            // Auto-unregister when handle destroyed
            _window.HandleDestroyed += (_, __) => UnregisterAll();

            // Bind immediately if handle exists, and again whenever the handle is (re)created
            if (_window.IsHandleCreated)
            {
                // If the handle already exists, HandleCreated will not fire for it, so the first
                // binding happens here.
                RebindAll(ShortcutManager.ShortcutTable);
            }
            _window.HandleCreated += (_, __) =>
            {
                // A recreated handle loses its OS registrations, so every new handle is bound
                // again from the current table.
                RebindAll(ShortcutManager.ShortcutTable);
            };

            // ★ Recalc/rebind all shortcuts when the mapping changes
            ShortcutManager.ShortcutsChanged += OnShortcutsChanged;
        }

        /// <summary>
        /// Runs whenever ShortcutManager reports a changed mapping. The event may arrive off the UI
        /// thread, so the rebind is marshalled to the window's thread.
        /// </summary>
        private void OnShortcutsChanged()
        {
            void Do()
            {
                // Always rebuild from the latest mapping
                RebindAll(ShortcutManager.ShortcutTable);
            }

            // A disposed window has no handle to register on, so the change is dropped.
            if (_window == null || _window.IsDisposed) return;

            // If handle exists, invoke to UI thread
            if (_window.IsHandleCreated)
            {
                if (_window.InvokeRequired)
                {
                    // Exceptions from BeginInvoke are swallowed, which covers the handle going
                    // away between the check and the call.
                    try { _window.BeginInvoke(new Action(Do)); } catch { }
                }
                else
                {
                    Do();
                }
            }
            else
            {
                // Before handle creation, HandleCreated handler will see latest table and call RebindAll
            }
        }

        // ====== Disposal ======
        public void Dispose()
        {
            // Releases OS registrations first; then it detaches the timer and the static event,
            // which would otherwise keep this instance reachable.
            UnregisterAll();
            if (_pendingTimer != null)
            {
                _pendingTimer.Tick -= OnPendingTick;
                _pendingTimer.Dispose();
            }
            ShortcutManager.ShortcutsChanged -= OnShortcutsChanged;
        }

        // ====== Rebind ======
        /// <summary>Unregister then re-register all from current table.</summary>
        public void RebindAll(IReadOnlyDictionary<string, string[]> table)
        {
            // A null table leaves the current registrations untouched.
            if (table == null) return;

            // Unregister existing
            UnregisterAll();

            _singleAction.Clear();
            _singleLabel.Clear();
            _sequences.Clear();
            _registeredCombos.Clear();

            foreach (var kv in table)
            {
                var actionKey = kv.Key;
                var bindings = kv.Value;
                // Actions with no bindings are skipped and so never get a hotkey.
                if (bindings == null || bindings.Length == 0) continue;

                foreach (var raw in bindings)
                {
                    if (string.IsNullOrWhiteSpace(raw)) continue;

                    // Each raw binding is reduced to its caption text and normalized before either
                    // parser sees it.
                    var src = ShortcutManager.StripRawForCaption(raw);
                    src = NormalizeForParse(src);

                    // Try sequence first
                    if (TryParseSequence(src, out var m1, out var vk1, out var vk2, out var seqLabel))
                    {
                        // Sequences are limited to Ctrl or Ctrl+Shift over F1..F12; the regex
                        // already allows only this shape, so this is a second guard.
                        if (!IsCtrlOrCtrlShift(m1) || !IsFKey(vk1) || !IsFKey(vk2))
                            continue;

                        // All sequences get the same 350 ms window. For example, Ctrl+F1 followed
                        // by Ctrl+F4 within 350 ms fires this action.
                        _sequences.Add(new SeqDef
                        {
                            Mods = m1,
                            Vk1 = vk1,
                            Vk2 = vk2,
                            ActionKey = actionKey,
                            Label = seqLabel,
                            TimeoutMs = 350 // AutoHotkey-like timeout
                        });

                        // Both keys are registered with the same modifiers, so the second key only
                        // reaches the handler while Ctrl (and Shift, if used) is still held.
                        _registeredCombos.Add((m1, vk1));
                        _registeredCombos.Add((m1, vk2));
                        continue;
                    }

                    // Regular single combo
                    if (TryParsePattern(src, out var mods, out var vk))
                    {
                        // Singles outside the whitelist must be Ctrl or Ctrl+Shift with F1..F12,
                        // or they are never registered.
                        if (!ShouldRegisterGlobally(actionKey, mods, vk)) continue;

                        var key = (mods, vk);

                        // Only first action for exact same combo -- avoid overwriting
                        if (!_singleAction.ContainsKey(key))
                        {
                            _singleAction[key] = actionKey;
                            _singleLabel[key] =
                                ShortcutManager.FormatSingleBindingForCaption(src) ?? src;
                        }

                        // Added even when another action already owns the combo; the set keeps a
                        // single entry.
                        _registeredCombos.Add(key);
                    }
                }
            }

            // Register hotkeys with the OS
            foreach (var combo in _registeredCombos)
            {
                // The id depends only on modifiers and key. For example, Ctrl+F1 hashes the text
                // "HK_2-70", so the same combo gets the same id on every rebind.
                var id = StableIdFrom($"HK_{combo.mods:X}-{combo.vk:X}");
                bool ok = false;

                try
                {
                    // Combos already taken by another program or otherwise rejected return false
                    // here.
                    ok = RegisterHotKey(_window.Handle, id, combo.mods, combo.vk);
                }
                catch { ok = false; }

                if (ok)
                {
                    // Only successful ids are mapped, so a failed combo never fires and is never
                    // unregistered.
                    _idToCombo[id] = combo;
                }
                else
                {
                    // Some combos/vks may fail; they are skipped
                    Marshal.GetLastWin32Error();
                }
            }
        }

        /// <summary>Unregister everything known.</summary>
        public void UnregisterAll()
        {
            // Iterates a copy of the keys because the dictionary is cleared after the loop.
            foreach (var id in _idToCombo.Keys.ToArray())
            {
                try
                {
                    UnregisterHotKey(_window.Handle, id);
                }
                catch
                {
                    // The failure is only logged; the id is still dropped from the map below.
                    int err = Marshal.GetLastWin32Error();
                    AppTool.Log($"[Hotkey] Unregister failed (id={id}, err={err})");
                }
            }
            // All parsed tables are emptied too, so after this call no combo resolves until
            // RebindAll runs again.
            _idToCombo.Clear();
            _singleAction.Clear();
            _singleLabel.Clear();
            _sequences.Clear();
            _registeredCombos.Clear();
            // A sequence half-entered before unregistering is abandoned without firing its single
            // action.
            CancelPending();
        }

        // ====== Message handling ======
        public bool HandleWndProc(ref Message m)
        {
            // Returning false tells the caller the message was not a hotkey, so it should be
            // processed normally.
            if (m.Msg != WM_HOTKEY) return false;

            // For WM_HOTKEY, WParam carries the id passed to RegisterHotKey.
            var id = m.WParam.ToInt32();
            // Unknown ids are still reported as handled.
            if (!_idToCombo.TryGetValue(id, out var combo)) return true;

            // If a pending sequence exists, check if this completes it first
            if (_pendingActive)
            {
                // The completing key must carry the same modifiers as the first key, and the first
                // matching candidate in definition order wins.
                var pending = _pendingCandidates?.FirstOrDefault(d => d.Mods == combo.mods && d.Vk2 == combo.vk);
                if (pending != null && pending.ActionKey != null)
                {
                    // The elapsed time is rechecked because a timer tick may not yet have cleared
                    // a pending state that has already expired.
                    var elapsed = (DateTime.UtcNow - _pendingStarted).TotalMilliseconds;
                    if (elapsed <= pending.TimeoutMs)
                    {
                        // Pending is cleared before invoking so that the action cannot see or
                        // re-fire the first key's single binding.
                        CancelPending();
                        FormMain.Instance?.InvokeShortcutAction(pending.ActionKey, pending.Label);
                        return true;
                    }
                }

                // Otherwise, fire pending single (e.g., Ctrl+F1) and then evaluate current
                FirePendingSingleIfAny();
            }

            // Does this key start a sequence? (e.g., Ctrl+F1)
            var starts = _sequences.Where(d => d.Mods == combo.mods && d.Vk1 == combo.vk).ToList();
            // A sequence start takes priority over that combo's own single action, which waits for
            // the timeout or the next key.
            if (starts.Count > 0)
            {
                _pendingActive = true;
                _pendingStarted = DateTime.UtcNow;
                _pendingFirst = combo;
                _pendingCandidates = starts;

                // Is this combo directly assigned as a single?
                _pendingFirstSingleAction = _singleAction.TryGetValue(combo, out var sa) ? sa : null;
                // A missing label falls back to the caption "HOTKEY".
                _pendingFirstSingleLabel = _singleLabel.TryGetValue(combo, out var sl) ? sl : "HOTKEY";

                // Start timeout based on smallest timeout among candidates
                var timeout = starts.Min(c => c.TimeoutMs);
                StartPendingTimer(timeout);
                return true;
            }

            // Normal single hotkey
            if (_singleAction.TryGetValue(combo, out var action))
            {
                // Combos registered only as a sequence's second key have no single action; pressed
                // outside a pending sequence, they are consumed and nothing fires.
                var caption = _singleLabel.TryGetValue(combo, out var lab) ? lab : "HOTKEY";
                FormMain.Instance?.InvokeShortcutAction(action, caption);
            }
            return true;
        }

        // ====== Timer/Pending utilities ======
        private void StartPendingTimer(int timeoutMs)
        {
            // Created lazily on the first sequence start and kept for later ones.
            if (_pendingTimer == null)
            {
                _pendingTimer = new System.Windows.Forms.Timer();
            }
            // Stopping before setting Interval restarts the countdown from this press.
            _pendingTimer.Stop();
            // Floors the interval at 50 ms so a tiny timeout cannot make the timer spin.
            _pendingTimer.Interval = Math.Max(50, timeoutMs);
            // Removing before adding keeps exactly one Tick subscription however often this runs.
            _pendingTimer.Tick -= OnPendingTick;
            _pendingTimer.Tick += OnPendingTick;
            _pendingTimer.Start();
        }

        /// <summary>
        /// Fires the pending single once the timeout has passed. If a tick arrives just under 350
        /// ms, firing waits for a later tick.
        /// </summary>
        private void OnPendingTick(object? sender, EventArgs e)
        {
            // Guards against a tick queued before CancelPending stopped the timer.
            if (!_pendingActive) return;

            var elapsed = (DateTime.UtcNow - _pendingStarted).TotalMilliseconds;
            // The timeout is read from the first candidate; if none exists, 350 ms is used.
            if (elapsed > (_pendingCandidates?.FirstOrDefault()?.TimeoutMs ?? 350))
            {
                FirePendingSingleIfAny();
            }
        }

        /// <summary>
        /// The first key's single action runs at most once per pending state, whether triggered by
        /// the timer or by a non-completing key.
        /// </summary>
        private void FirePendingSingleIfAny()
        {
            try
            {
                if (_pendingActive && !string.IsNullOrEmpty(_pendingFirstSingleAction))
                {
                    var cap = string.IsNullOrEmpty(_pendingFirstSingleLabel) ? "HOTKEY" : _pendingFirstSingleLabel!;
                    FormMain.Instance?.InvokeShortcutAction(_pendingFirstSingleAction!, cap);
                }
            }
            finally
            {
                // In finally so the pending state is cleared even if the action throws, and a
                // stuck sequence cannot swallow later keys.
                CancelPending();
            }
        }

        /// <summary>
        /// _pendingFirst and _pendingStarted are left as they are; they are only read while
        /// _pendingActive is true.
        /// </summary>
        private void CancelPending()
        {
            _pendingTimer?.Stop();
            _pendingActive = false;
            _pendingCandidates = null;
            _pendingFirstSingleAction = null;
            _pendingFirstSingleLabel = null;
        }

        // ====== Whitelist / Parser ======
        private static bool ShouldRegisterGlobally(string actionKey, uint mods, uint vk)
        {
            // Whitelisted actions are registered with any modifiers and key, including Alt, Win or
            // letters.
            if (AlwaysGlobalActions.Contains(actionKey)) return true;

            // Others: function key + Ctrl (optionally Shift) only
            bool baseIsF = IsFKey(vk);
            bool singleMods = (mods & MOD_CONTROL) != 0; // At least Ctrl
            bool noOverHeavyMods = (mods & ~(MOD_CONTROL | MOD_SHIFT)) == 0; // No Alt/Win

            // For example, Ctrl+Shift+F3 passes, while Ctrl+Alt+F3, Ctrl+A and Ctrl+F13 do not.
            return baseIsF && singleMods && noOverHeavyMods;
        }

        /// <summary>
        /// 0x70..0x7B are the Windows virtual-key codes for F1..F12.
        /// </summary>
        private static bool IsFKey(uint vk) => vk >= 0x70 && vk <= 0x7B; // F1..F12
        private static bool IsCtrlOrCtrlShift(uint mods) =>
            (mods & MOD_CONTROL) != 0 && (mods & ~(MOD_CONTROL | MOD_SHIFT)) == 0;

        /// <summary>
        /// Parses "Mod+Mod+Key" into RegisterHotKey modifiers and a virtual-key code. Every token
        /// but the last must be a modifier, and matching ignores case.
        /// </summary>
        private static bool TryParsePattern(string src, out uint mods, out uint vk)
        {
            mods = 0; vk = 0;
            if (string.IsNullOrWhiteSpace(src)) return false;

            // 1) Try to extract raw VK code: "F1(0x80)"
            if (ShortcutManager.TryExtractRaw(src, out _, out var rawMods, out var rawVk))
            {
                // A raw code found by ShortcutManager is used as is, ahead of the text parsing
                // below.
                mods = rawMods;
                vk = rawVk;
                return true;
            }

            // 2) General formats (Ctrl+Shift+F1, etc.)
            var parts = src.Split(new[] { '+' }, StringSplitOptions.RemoveEmptyEntries).Select(t => t.Trim().ToUpperInvariant()).ToArray();
            // Removing empty entries makes a string of only '+' characters yield no parts.
            if (parts.Length == 0) return false;

            // Build modifiers from all parts except the last one
            for (int i = 0; i < parts.Length - 1; i++)
            {
                var token = parts[i];
                switch (token)
                {
                    case "CTRL": mods |= MOD_CONTROL; break;
                    case "SHIFT": mods |= MOD_SHIFT; break;
                    case "ALT": mods |= MOD_ALT; break;
                    case "WIN": mods |= MOD_WIN; break;
                    // For example, "Ctrl+Shift" fails here: "SHIFT" is the last token, so it is
                    // not read as a modifier, and it is not a valid key either.
                    default:
                        // Not modifiers but middle tokens -> invalid format
                        return false;
                }
            }

            // Last part determines the VK key
            var baseKey = parts[parts.Length - 1];
            // A lone "F" has length 1, so it falls through and becomes the letter F (0x46).
            if (baseKey.Length >= 2 && baseKey[0] == 'F' && int.TryParse(baseKey.Substring(1), out int fNum))
            {
                // F13..F24 continue the same run of codes; for example, F13 gives 0x7C.
                if (fNum >= 1 && fNum <= 24)
                    vk = (uint)(0x70 + (fNum - 1)); // F1..F24
                else
                    return false;

                return true;
            }

            switch (baseKey)
            {
                case "SPACE": vk = 0x20; return true;
                case "ESC": vk = 0x1B; return true;
                case "UP": vk = 0x26; return true;
                case "DOWN": vk = 0x28; return true;
                case "LEFT": vk = 0x25; return true;
                case "RIGHT": vk = 0x27; return true;
                default:
                    // Single letters and digits map to their uppercase ASCII codes; for example,
                    // "ctrl+a" gives vk 0x41.
                    if (baseKey.Length == 1)
                    {
                        char c = baseKey[0];
                        if (c >= 'A' && c <= 'Z') { vk = 0x41u + (uint)(c - 'A'); return true; }
                        if (c >= '0' && c <= '9') { vk = 0x30u + (uint)(c - '0'); return true; }
                    }
                    break;
            }

            return false;
        }

        /// <summary>Parse “Ctrl+F1 / F4”, “Ctrl+Shift+F1 → F2”, etc.</summary>
        private static bool TryParseSequence(string src, out uint mods, out uint vk1, out uint vk2, out string? label)
        {
            // Outputs are zeroed first so that callers see defined values even when parsing fails.
            mods = 0; vk1 = 0; vk2 = 0; label = null;
            if (string.IsNullOrWhiteSpace(src)) return false;

            // Separator: space / comma / arrow / '+'
            var m = Regex.Match(NormalizeForParse(src),
                @"^(?i)CTRL(?<shift>\+SHIFT)?\+F(?<n1>1[0-2]|[1-9])\s*(?:[ ,→\+])\s*F(?<n2>1[0-2]|[1-9])$");

            if (!m.Success) return false;

            bool shift = m.Groups["shift"].Success;
            int n1 = int.Parse(m.Groups["n1"].Value);
            int n2 = int.Parse(m.Groups["n2"].Value);

            // For example, "Ctrl+Shift+F1 F2" gives mods 0x0006, vk1 0x70 and vk2 0x71.
            mods = MOD_CONTROL | (shift ? MOD_SHIFT : 0);
            vk1 = (uint)(0x70 + (n1 - 1));
            vk2 = (uint)(0x70 + (n2 - 1));
            // The label is rebuilt from the numbers, so every spelling of a sequence gets the same
            // caption.
            label = (shift ? "Ctrl + Shift + " : "Ctrl + ") + $"F{n1} F{n2}";

            return true;
        }

        /// <summary>Normalize for parsing (tolerate ＋ full-width plus, spaces, etc.)</summary>
        private static string NormalizeForParse(string s)
        {
            // Both null and empty input become empty, which both parsers reject.
            if (string.IsNullOrEmpty(s)) return string.Empty;
            // FormKC folds full-width characters into their ASCII forms; any normalization error
            // leaves the string unchanged.
            try { s = s.Normalize(NormalizationForm.FormKC); } catch { }
            // The ideographic space becomes a normal space before trimming, so it is removed like
            // any other whitespace.
            s = s.Replace('\u3000', ' ').Replace('＋', '+').Trim();

            // ★ Remove spaces around + and keep the token version
            // Sequence separators (space, comma, arrow) survive the squeeze, e.g. "Ctrl + F1, F4"
            // gives "Ctrl+F1, F4".
            return string.Join("+", s.Split(new[] { '+' }, StringSplitOptions.RemoveEmptyEntries)
                                     .Select(t => t.Trim()));
        }


        /// <summary>
        /// Get a stable, positive HotkeyID (8192+) from a string key.
        /// For same input, returns same result regardless of locale.
        /// </summary>
        private static int StableIdFrom(string key)
        {
            // unchecked lets the multiply wrap around modulo 2^32 without an overflow exception.
            unchecked
            {
                // This is an FNV-1a hash over the string's UTF-16 chars. Unlike
                // string.GetHashCode, it gives the same value on every run.
                uint hash = 2166136261u;
                foreach (char ch in key)
                {
                    hash ^= ch;
                    hash *= 16777619u;
                }
                // Masking to 14 bits keeps the id between 8192 and 24575, so it is always
                // positive.
                return 8192 + (int)(hash & 0x3FFF);
            }
        }

        /// <summary>Sequence definition (e.g., Ctrl+F1 → F4, Ctrl+Shift+F1 → F2)</summary>
        private sealed class SeqDef
        {
            public uint Mods;
            public uint Vk1;
            public uint Vk2;
            public string? ActionKey;
            public string? Label;
            /// <summary>
            /// Both lookups compare this against the time since the first key, in milliseconds.
            /// </summary>
            public int TimeoutMs;
        }
    }
}
