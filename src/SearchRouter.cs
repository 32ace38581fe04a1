/*
 * Sends find and replace requests from a search window to the editor stored in
 * SearchRouter.Target, which implements ISearchTarget. Every call checks the target again through
 * CurrentTarget. When there is no usable editor, the calls do nothing and return false or 0.
 * Replace calls also require SupportsReplace. Target is a plain static property, so an editor that
 * has been disposed stays assigned but is ignored.
 */
using System;
using System.Windows.Forms;

namespace QuarkQlip
{
    /// <summary>
    /// [ISearchTarget の定義]　検索・置換ウィンドウから操作できる編集画面
    /// </summary>
    public interface ISearchTarget
    {
        bool CanSearch { get; }
        bool SupportsReplace { get; }
        /// <summary>
        /// Lets the router test the editor's control for disposal without knowing the editor's
        /// concrete type.
        /// </summary>
        Control AsControl();
        void ClearHighlights();
        void HighlightAll(string query, bool caseSensitive = false, bool wholeWord = false);
        bool FindNext(string query, bool caseSensitive = false, bool wholeWord = false);
        bool ReplaceNext(string query, string replacement, bool caseSensitive = false, bool wholeWord = false);
        int ReplaceAll(string query, string replacement, bool caseSensitive = false, bool wholeWord = false);
    }

    /// <summary>
    /// [SearchRouter クラスの定義]　検索・置換を、最後にアクティブになった編集画面へ振り分ける
    /// （検索ウィンドウ自身がフォーカスを持つので Form.ActiveForm は使わない）
    /// </summary>
    public static class SearchRouter
    {
        public static ISearchTarget Target { get; set; }

        // 破棄済み・検索できない編集画面は対象にしない
        private static ISearchTarget CurrentTarget()
        {
            var target = Target;
            if (target == null) return null;
            Control control = target.AsControl();
            // AsControl and IsDisposed are checked before CanSearch, so CanSearch is never asked
            // of an editor whose control is gone.
            if (control == null || control.IsDisposed || !target.CanSearch) return null;
            return target;
        }

        /// <summary>
        /// 置換できる編集画面があるか（250ms ごとに呼ばれるので軽く、例外は出さない）
        /// </summary>
        public static bool ActiveTargetSupportsReplace()
        {
            // Because of the catch, an editor whose property throws simply reads as not
            // replaceable, and the periodic caller keeps running.
            try
            {
                var target = CurrentTarget();
                return target != null && target.SupportsReplace;
            }
            catch
            {
                return false;
            }
        }

        public static void ClearHighlights()
        {
            CurrentTarget()?.ClearHighlights();
        }

        public static void HighlightAll(string query, bool caseSensitive, bool wholeWord)
        {
            CurrentTarget()?.HighlightAll(query, caseSensitive, wholeWord);
        }

        public static bool FindNext(string query, bool caseSensitive, bool wholeWord)
        {
            // With no target the null-conditional call yields null, and ?? turns that into false,
            // the same answer as "not found".
            return CurrentTarget()?.FindNext(query, caseSensitive, wholeWord) ?? false;
        }

        public static bool ReplaceNext(string query, string replacement, bool caseSensitive, bool wholeWord)
        {
            var target = CurrentTarget();
            // && short-circuits, so ReplaceNext is never called on an editor that does not support
            // replacing.
            return target != null && target.SupportsReplace && target.ReplaceNext(query, replacement, caseSensitive, wholeWord);
        }

        public static int ReplaceAll(string query, string replacement, bool caseSensitive, bool wholeWord)
        {
            var target = CurrentTarget();
            // A result of 0 can mean either that no editor could replace or that nothing matched;
            // the caller cannot tell which.
            return (target != null && target.SupportsReplace) ? target.ReplaceAll(query, replacement, caseSensitive, wholeWord) : 0;
        }
    }
}
