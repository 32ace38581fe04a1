/*
 * Tags known buttons with the command key and base title they stand for, then hands the form to
 * ShortcutCaptionBinder so captions follow ShortcutManager. Attach tags the controls, hooks the
 * binder and applies it once; Refresh tags again and applies without hooking.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace QuarkQlip.Shortcuts
{
    internal static class ShortcutTagRegistry
    {
        /// <summary>
        /// Example: ("FormEmojiPicker", "絵文字ピッカー✨") gives "shortcut:FormEmojiPicker|絵文字ピッカー✨"; the
        /// command part uses the same keys as ShortcutManager.DefaultShortcutTable.
        /// </summary>
        private static string MakeTag(string commandKey, string baseTitle)
            => $"shortcut:{commandKey}|{baseTitle}";

        /// <summary>
        /// Keyed by Control.Name and compared case-insensitively; controls with any other name are
        /// left untouched.
        /// </summary>
        private static readonly Dictionary<string, string> ControlNameToTag = new(StringComparer.OrdinalIgnoreCase)
        {
            // 絵文字ピッカー
            ["btnEmojiPicker"] = MakeTag("FormEmojiPicker", "絵文字ピッカー✨"),

            // ユーザー辞書
            ["btnUserDictionary"] = MakeTag("FormUserDictionary", "ユーザー辞書📕"),

            // 編集用メモ
            ["btnEditTextBox"] = MakeTag("FormEditText", "編集用メモ🖊"),

            // Quark Script
            ["buttonQuarkScript"] = MakeTag("FormQuarkScript", "Quark Script📜"),

            // Quark Script【拡張】
            ["btnFormQuarkScript_Core"] = MakeTag("FormQuarkScript_Core", "Quark Script【拡張】📜🖋"),

            // クリップボード履歴
            ["btnClipboardHistory"] = MakeTag("FormClipboardHistoryViewer", "クリップボード履歴📋"),

            // 履歴カバーフロー
            ["btnCoverFlowForm"] = MakeTag("CoverFlowForm", "履歴カバーフロー📚"),

            // Snipping
            ["btnSnippingTool"] = MakeTag("SnippingTool_Func", "Snipping Tool を起動🖼"),

            // Screenshots
            ["btnScreenshots"] = MakeTag("Screenshots_Func", "スクリーンショットを撮る🖼"),

            // MS IME Dictionary（ポップアップが開く場合は FormMicrosoftImeDictionary）
            ["btnMicrosoftImeDictionary"] = MakeTag("FormMicrosoftImeDictionary", "Microsoft IME の辞書編集")
        };

        /// <summary>
        /// フォーム/パネルのルートから再帰的に走査し、既知の Name に対応するコントロールへ Tag を付与する
        /// </summary>
        public static void Apply(Control root)
        {
            if (root == null || root.IsDisposed) return;
            ApplyRecursive(root);
        }

        private static void ApplyRecursive(Control c)
        {
            if (c == null) return;

            // An existing Tag on a matching control is overwritten.
            if (!string.IsNullOrEmpty(c.Name) && ControlNameToTag.TryGetValue(c.Name, out var tag))
            {
                c.Tag = tag;
            }

            // Walks nested containers depth-first, so buttons inside panels are found as well.
            if (c.HasChildren)
            {
                foreach (Control child in c.Controls)
                    ApplyRecursive(child);
            }
        }
    }

    /// <summary>
    /// ShortcutManager の通知をフォーム上に反映する軽量ヘルパー
    /// </summary>
    public static class ShortcutUi
    {
        /// <summary>
        /// フォーム上へ ShortcutTag を適用し、Updater / Binder を接続する
        /// </summary>
        public static void Attach(Control root)
        {
            if (root == null || root.IsDisposed) return;
            ShortcutTagRegistry.Apply(root);     // ① Tag付与
            ShortcutCaptionBinder.Hook(root);    // ② ShortcutsChanged → キャプション更新
            ShortcutCaptionBinder.Apply(root);   // ③ 初期反映
        }

        /// <summary>
        /// 構築後のフォームで呼ぶと Tag を再適用し、キャプションも更新
        /// </summary>
        public static void Refresh(Control root)
        {
            // Unlike Attach, this does not call ShortcutCaptionBinder.Hook; it re-tags controls
            // added after Attach and updates their captions.
            if (root == null || root.IsDisposed) return;
            ShortcutTagRegistry.Apply(root);
            ShortcutCaptionBinder.Apply(root);
        }
    }
}
