/*
 * Writes current shortcut labels into the captions of controls whose Tag is
 * "shortcut:<key>|<title>", producing "title（label）". Hook subscribes a root once to
 * ShortcutManager.ShortcutsChanged, moves each notification onto the root's UI thread and re-runs
 * Apply there. The subscription is removed when the root is disposed. Hook does not call Apply
 * itself, so the first captions come from a separate Apply call.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace QuarkQlip.Shortcuts
{
    /// <summary>
    /// Tag "shortcut:&lt;commandKey&gt;|&lt;baseTitle&gt;" を持つコントロールのキャプションに、
    /// 現在のショートカット表示を反映する
    /// </summary>
    internal static class ShortcutCaptionBinder
    {
        private const string TagPrefix = "shortcut:";
        /// <summary>
        /// Entries are removed when their root is disposed, so the set does not keep disposed
        /// controls.
        /// </summary>
        private static readonly HashSet<Control> _hookedRoots = new HashSet<Control>();

        /// <summary>
        /// ShortcutsChanged を一度だけ購読し、root の UI スレッドでキャプションを更新する（root の破棄で解除）
        /// </summary>
        public static void Hook(Control root)
        {
            // HashSet.Add returns false for a root that is already hooked, so a second Hook call
            // on it does nothing.
            if (root == null || root.IsDisposed || !_hookedRoots.Add(root)) return;

            // ファイル監視のスレッドから通知されることがあるため、UI スレッドへ委譲する
            Action handler = () => AppTool.UiThread.SafeBeginInvoke(root, new Action(() => Apply(root)));
            ShortcutManager.ShortcutsChanged += handler;
            root.Disposed += (s, e) =>
            {
                ShortcutManager.ShortcutsChanged -= handler;
                _hookedRoots.Remove(root);
            };
        }

        /// <summary>
        /// root 配下を走査して、Tag のタイトルとショートカット表示をキャプションにする
        /// </summary>
        public static void Apply(Control root)
        {
            if (root == null || root.IsDisposed) return;

            if (root.Tag is string tag && tag.StartsWith(TagPrefix, StringComparison.Ordinal))
            {
                string body = tag.Substring(TagPrefix.Length);
                int bar = body.IndexOf('|');
                // bar > 0 requires a non-empty command key. For example, "shortcut:Copy|コピー"
                // becomes "コピー（" + label of Copy + "）", while "shortcut:|コピー" or a tag with no bar
                // leaves Text unchanged.
                if (bar > 0)
                {
                    root.Text = body.Substring(bar + 1) + "（" + ShortcutManager.GetDisplayLabel(body.Substring(0, bar)) + "）";
                }
            }

            // Children are visited even when the root has no matching tag, so every tagged
            // descendant is updated.
            foreach (Control child in root.Controls)
                Apply(child);
        }
    }
}
