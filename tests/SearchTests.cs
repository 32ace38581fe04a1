/*
 * Tests the search window and SearchRouter against a RecordingTarget, which logs each call as a
 * string instead of editing text. SearchRouter.Target is static and shared, so the constructor and
 * Dispose both clear it, together with the data folder. The window is the FormSearchTarget
 * singleton. Buttons are clicked after filling the private query and replace combo boxes, and the
 * query and replace histories are checked in text files under the data folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace QuarkQlip.Tests
{
    public class SearchTests : IDisposable
    {
        private static readonly string HistDir = Path.Combine(TestUtil.DataFolder, "FormSearchTarget");

        /// <summary>
        /// 検索対象の記録用（テストの中だけの編集画面）
        /// </summary>
        private sealed class RecordingTarget : ISearchTarget
        {
            public readonly Control Control = new Control();
            public readonly List<string> Calls = new List<string>();
            /// <summary>
            /// Tests toggle this to switch whether replace is offered.
            /// </summary>
            public bool Replace = true;

            public bool CanSearch => true;
            public bool SupportsReplace => Replace;
            public Control AsControl() => Control;
            public void ClearHighlights() => Calls.Add("Clear");
            public void HighlightAll(string q, bool cs = false, bool ww = false) => Calls.Add($"Highlight {q} {cs} {ww}");
            public bool FindNext(string q, bool cs = false, bool ww = false) { Calls.Add($"Find {q} {cs} {ww}"); return true; }
            public bool ReplaceNext(string q, string r, bool cs = false, bool ww = false) { Calls.Add($"Replace {q}>{r}"); return true; }
            /// <summary>
            /// Returns a fixed count of 3.
            /// </summary>
            public int ReplaceAll(string q, string r, bool cs = false, bool ww = false) { Calls.Add($"ReplaceAll {q}>{r}"); return 3; }
        }

        public SearchTests()
        {
            TestUtil.ResetData();
            SearchRouter.Target = null;
        }

        public void Dispose()
        {
            FormSearchTarget.Instance.Dispose();
            SearchRouter.Target = null;
            TestUtil.ResetData();
        }

        private static FormSearchTarget OpenWindow()
        {
            var form = FormSearchTarget.Instance;
            form.Show();
            return form;
        }

        /// <summary>
        /// Both combo boxes are set even for the find buttons, with an empty replacement by
        /// default.
        /// </summary>
        private static void Search(FormSearchTarget form, string query, string button = "btnFindNext", string replacement = "")
        {
            TestUtil.Private<ComboBox>(form, "txtQuery").Text = query;
            TestUtil.Private<ComboBox>(form, "txtReplace").Text = replacement;
            TestUtil.Private<Button>(form, button).PerformClick();
        }

        [Fact]
        public void Router_WithNoTargetOrADisposedOneDoesNothingAndOffersNoReplace()
        {
            // With no target, find returns false, replace all returns 0 and replace is not
            // offered.
            Assert.False(SearchRouter.ActiveTargetSupportsReplace());
            Assert.False(SearchRouter.FindNext("a", false, false));
            Assert.Equal(0, SearchRouter.ReplaceAll("a", "b", false, false));

            var target = new RecordingTarget();
            SearchRouter.Target = target;
            Assert.True(SearchRouter.ActiveTargetSupportsReplace());
            target.Replace = false;
            Assert.False(SearchRouter.ActiveTargetSupportsReplace());
            // A target that does not support replace must not receive ReplaceNext.
            Assert.False(SearchRouter.ReplaceNext("a", "b", false, false));

            // Once the target's control is disposed, the router must skip the target entirely. The
            // log stays empty, which also shows that the earlier calls never reached it.
            target.Control.Dispose();
            SearchRouter.ClearHighlights();
            Assert.False(SearchRouter.FindNext("a", false, false));
            Assert.Empty(target.Calls);
        }

        [Fact]
        public void Window_RoutesItsButtonsToTheTargetWithTheOptions()
        {
            var target = new RecordingTarget();
            SearchRouter.Target = target;
            var form = OpenWindow();
            // Case sensitivity on and whole word off appear as True False in the logged find and
            // highlight calls.
            TestUtil.Private<CheckBox>(form, "chkCase").Checked = true;

            Search(form, "foo");
            Search(form, "foo", "btnHighlightAll");
            Search(form, "foo", "btnReplaceNext", "bar");
            Search(form, "foo", "btnReplaceAll", "bar");

            Assert.Equal(new[] { "Find foo True False", "Highlight foo True False", "Replace foo>bar", "ReplaceAll foo>bar" }, target.Calls);
        }

        [Fact]
        public void Window_ReplaceButtonsFollowTheTarget()
        {
            var form = OpenWindow();
            var replaceAll = TestUtil.Private<Button>(form, "btnReplaceAll");
            // With no target the replace-all button becomes disabled. The window updates the
            // button from a timer, so the state is awaited by pumping messages.
            Assert.True(TestUtil.PumpUntil(() => !replaceAll.Enabled, 2000));

            SearchRouter.Target = new RecordingTarget();

            Assert.True(TestUtil.PumpUntil(() => replaceAll.Enabled, 2000));

            // 閉じた後は確認のタイマーも止まる
            form.Dispose();
            Assert.False(TestUtil.Private<Timer>(form, "_pollTimer").Enabled);
        }

        [Fact]
        public void History_KeepsTwentyNewestFirstMovesRepeatsToTheTopAndComesBack()
        {
            var form = OpenWindow();
            // 22 searches overflow the 20-entry history. Repeating term5 moves it to the top
            // instead of adding a second copy, and the replacement text goes to its own file.
            for (int i = 1; i <= 22; i++) Search(form, "term" + i);
            Search(form, "term5", "btnFindNext", "swap");

            var lines = File.ReadAllLines(Path.Combine(HistDir, "QueryHistory.txt"));
            Assert.Equal(20, lines.Length);
            Assert.Equal(new[] { "term5", "term22", "term21" }, lines.Take(3));
            Assert.Single(lines, l => l == "term5");
            Assert.Equal(new[] { "swap" }, File.ReadAllLines(Path.Combine(HistDir, "ReplaceHistory.txt")));

            // Reopening must reload the history, putting the newest query back in the box.
            form.Dispose();
            var reopened = OpenWindow();
            var query = TestUtil.Private<ComboBox>(reopened, "txtQuery");
            Assert.Equal("term5", query.Text);
            Assert.Equal(20, query.Items.Count);
        }
    }
}
