/*
 * Implements find, highlight, replace and clipboard behaviour for an editor form with three text
 * surfaces: a Scintilla control (sci), a WPF RichTextBox (wpfRtb) and a WinForms RichTextBox
 * (richTextBox_For_Edit). Each public operation picks one surface by comparing
 * buttonFastTextEditing.Text with fixed labels, or by calling IsWinFormsRTBActive, and then runs a
 * surface-specific algorithm with the same case and whole-word options. The WPF paths turn the
 * FlowDocument into a string plus a character-to-TextPointer map, search that string, and convert
 * the hits back into pointer ranges. The replace operations use FindNext to locate a match and
 * RehighlightAfterEdit to repaint highlights, and HighlightAll calls ClearHighlights before doing
 * anything else. The Load handler sets up font size, settings, the initial mode and the character
 * count, and the WPF command handlers route cut and copy through emoji-aware clipboard code.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Documents;
using System.Windows.Forms;
using System.Windows.Media;
namespace QuarkQlip
{
    public partial class FormEditText : Form
    {
        // ---------- 強調用 ヘルパ ----------

        // 置換後に現在のモードで強調を再適用する
        private void RehighlightAfterEdit(string targetToHighlight, bool caseSensitive, bool wholeWord)
        {
            // Repaints highlights for targetToHighlight on the active surface, and an empty target
            // only clears them. If the button text matches neither label and the WinForms box is
            // not active, nothing happens.
            if (string.IsNullOrEmpty(targetToHighlight))
            {
                ClearHighlights();
                return;
            }

            // In Scintilla mode, pending window messages from the edit are pumped first so the
            // highlight pass sees the updated text. Any exception from DoEvents is ignored.
            if (buttonFastTextEditing.Text == "カラー絵文字編集 へ")
            {
                // Scintilla 経路（保留中のメッセージを処理してから強調）
                try { System.Windows.Forms.Application.DoEvents(); } catch { }
                HighlightAll(targetToHighlight, caseSensitive, wholeWord);
            }
            else if (buttonFastTextEditing.Text == "高速テキスト編集 へ")
            {
                // In WPF mode, the highlight is queued on the control's dispatcher at Background
                // priority. It therefore runs after the replacement and any higher-priority
                // pending work, rather than inside the current edit.
                var d = wpfRtb?.Dispatcher;
                if (d != null)
                    d.BeginInvoke(new Action(() => HighlightAll(targetToHighlight, caseSensitive, wholeWord)),
                                  System.Windows.Threading.DispatcherPriority.Background);
                else
                    HighlightAll(targetToHighlight, caseSensitive, wholeWord);
            }
            else if (IsWinFormsRTBActive()) // WinForms RTB
            {
                // In WinForms mode, messages are pumped the same way as in the Scintilla branch
                // before repainting.
                try { System.Windows.Forms.Application.DoEvents(); } catch { }
                HighlightAll(targetToHighlight, caseSensitive, wholeWord);
            }
        }

        /// <summary>
        /// 全ドキュメント（現在の編集モードに合わせて）の背景色を消す。
        /// </summary>
        public void ClearHighlights()
        {
            // いったん全部クリア（WPF Run の Background, または Selection 色を戻す）
            if (buttonFastTextEditing.Text == "カラー絵文字編集 へ")
            {
                EnsureSciUnicode();
                EnsureSciIndicator();
                // Scintilla highlights live in indicator IND_HL. Clearing it over 0..TextLength
                // removes every highlight without touching the text or the selection.
                sci.IndicatorCurrent = IND_HL;
                sci.IndicatorClearRange(0, sci.TextLength);
                return;
            }

            if (buttonFastTextEditing.Text == "高速テキスト編集 へ")
            {
                var doc = wpfRtb.Document;
                if (doc != null)
                {
                    // This range spans the whole document, so one property write resets the
                    // background of every run.
                    var all = new TextRange(doc.ContentStart, doc.ContentEnd);
                    // WPF は Background を null に戻せば解除（黄色の Run を平文に戻す）
                    all.ApplyPropertyValue(TextElement.BackgroundProperty, null);
                }
            }
            else if (IsWinFormsRTBActive()) // WinForms
            {
                // SelectionBackColor applies only to the current selection, so the user's
                // selection is saved, the whole text is selected and reset, and the saved
                // selection is restored afterwards.
                int ss = richTextBox_For_Edit.SelectionStart;
                int sl = richTextBox_For_Edit.SelectionLength;

                richTextBox_For_Edit.SelectAll();
                // SelectionBackColor は既定色に戻す（フォーム背景に合わせて）
                richTextBox_For_Edit.SelectionBackColor = richTextBox_For_Edit.BackColor;

                richTextBox_For_Edit.Select(ss, sl);
            }
        }

        /// <summary>
        /// クエリに合致する箇所を背景色を付けて強調（大文字小文字/単語一致対応）。
        /// </summary>
        public void HighlightAll(string query,bool caseSensitive = false,bool wholeWord = false)
        {
            // いったんクリア
            ClearHighlights();

            // A null or empty query leaves the document cleared and highlights nothing.
            if (string.IsNullOrEmpty(query))
                return;

            if (buttonFastTextEditing.Text == "カラー絵文字編集 へ")
            {
                EnsureSciUnicode();
                EnsureSciIndicator();

                sci.IndicatorCurrent = IND_HL;
                sci.IndicatorClearRange(0, sci.TextLength);

                // The search options go into SearchFlags once before the loop, and every
                // SearchInTarget call below uses them.
                sci.SearchFlags = SciFlags(caseSensitive, wholeWord);
                int start = 0, end = sci.TextLength;

                // Each pass searches the window start..end. A hit moves the target onto the match,
                // the match is filled with the indicator, and the next pass starts at the match
                // end. For text "abcabc" and query "bc", the passes fill 1..3 and 4..6, then start
                // reaches 6 and the loop stops.
                while (start < end)
                {
                    sci.TargetStart = start;
                    sci.TargetEnd = end;

                    int pos = sci.SearchInTarget(query);
                    if (pos < 0) break;

                    int matchStart = sci.TargetStart;
                    int matchEnd = sci.TargetEnd;
                    int len = matchEnd - matchStart;

                    if (len > 0) sci.IndicatorFillRange(matchStart, len);
                    start = matchEnd;
                }
                return;
            }

            if (buttonFastTextEditing.Text == "高速テキスト編集 へ")
            {
                var doc = wpfRtb.Document;
                if (doc == null) return;

                // このパスは WPF の TextRange を使う
                var full = new TextRange(doc.ContentStart, doc.ContentEnd);

                // 一旦クリア（黄色 Run を平文に戻す）
                full.ApplyPropertyValue(TextElement.BackgroundProperty, null);

                // The highlight brush is a light yellow whose alpha comes from HL_ALPHA, and one
                // brush is shared by all matched ranges.
                var hl = new SolidColorBrush(
                    System.Windows.Media.Color.FromArgb(HL_ALPHA, 255, 255, 128));

                // Matches come from the flattened-text search, so the case and whole-word rules
                // behave as in the WinForms path. Each range's pointers are painted directly.
                var ranges = WpfFindAllRanges(doc, query, caseSensitive, wholeWord);

                foreach (var wr in ranges)
                {
                    var tr = new TextRange(wr.S, wr.E);
                    tr.ApplyPropertyValue(TextElement.BackgroundProperty, hl);
                }
            }
            else if (IsWinFormsRTBActive()) // WinForms
            {
                // Ordinal comparison matches by UTF-16 code unit. The ignore-case variant adds
                // case folding but no culture-specific rules.
                StringComparison comp =
                    caseSensitive ? StringComparison.Ordinal
                                  : StringComparison.OrdinalIgnoreCase;

                // The text is read once. Changing background colours does not change any
                // characters, so indexes found in this copy stay valid for Select.
                string text = richTextBox_For_Edit.Text;
                int origSelStart = richTextBox_For_Edit.SelectionStart;
                int origSelLen = richTextBox_For_Edit.SelectionLength;

                int idx = 0;
                // Matches do not overlap, because after a hit the search resumes at its end. For
                // text "cat catalog" with query "cat" and wholeWord, index 0 is highlighted; index
                // 4 is rejected because 'a' follows it, and the search then moves on one character
                // at a time.
                while (idx <= text.Length - query.Length)
                {
                    int hit = text.IndexOf(query, idx, comp);
                    if (hit < 0) break;

                    if (wholeWord)
                    {
                        // For a whole word, the characters just before and after the hit must not
                        // be letters or digits, and the text edges count as boundaries. This is
                        // the same rule as WordBoundaryOK.
                        bool okL = (hit == 0 || !char.IsLetterOrDigit(text[hit - 1]));
                        bool okR = (hit + query.Length >= text.Length || !char.IsLetterOrDigit(text[hit + query.Length]));
                        if (!(okL && okR))
                        {
                            idx = hit + 1;
                            continue;
                        }
                    }

                    richTextBox_For_Edit.Select(hit, query.Length);
                    richTextBox_For_Edit.SelectionBackColor = System.Drawing.Color.FromArgb(HL_ALPHA, 255, 255, 128);
                    idx = hit + Math.Max(1, query.Length);
                }

                // 元の選択を復元
                richTextBox_For_Edit.Select(origSelStart, origSelLen);
            }
        }

        // ---------- 検索系 ----------

        public bool FindNext(string query,bool caseSensitive = false,bool wholeWord = false)
        {
            // Selects the next match after the current selection, wrapping once to the top, and
            // returns whether a match was found. It returns false for an empty query or when no
            // surface is active.
            if (string.IsNullOrEmpty(query)) return false;

            if (buttonFastTextEditing.Text == "カラー絵文字編集 へ")
            {
                EnsureSciUnicode();
                sci.SearchFlags = SciFlags(caseSensitive, wholeWord);

                // The search begins at the far end of the selection. A match that is already
                // selected is therefore skipped, so repeated calls step through the document.
                int start = System.Math.Max(sci.SelectionStart, sci.SelectionEnd);
                if (start > sci.TextLength) start = 0;

                // 1周だけやる
                for (int pass = 0; pass < 2; pass++)
                {
                    // The first pass searches from start to the end of the text. If it fails,
                    // start becomes 0 and the second pass covers the whole text, so a hit before
                    // the caret is found by wrapping. Two failures return false.
                    sci.TargetStart = start;
                    sci.TargetEnd = sci.TextLength;


                    int pos = sci.SearchInTarget(query);
                    if (pos >= 0)
                    {
                        int ts = sci.TargetStart;
                        int te = sci.TargetEnd;
                        // The selection runs from the match start (anchor) to the match end
                        // (caret). The caret stays where the next call will resume.
                        sci.SetSelection(te, ts);
                        sci.ScrollCaret();
                        return true;
                    }
                    start = 0; // 末尾に達したので先頭から
                }
                return false;

            }

            if (buttonFastTextEditing.Text == "高速テキスト編集 へ")
            {
                var doc = wpfRtb.Document;
                if (doc == null) return false;

                // All matches are listed from the flattened document, and the first one starting
                // at or after the anchor is chosen. If none qualifies, the search wraps to the
                // first match.
                var ranges = WpfFindAllRanges(doc, query, caseSensitive, wholeWord);
                if (ranges.Count == 0) return false;

                // 現在カーソル位置の直後以降で探し、無ければ先頭から
                var anchor = (wpfRtb.Selection != null && !wpfRtb.Selection.IsEmpty)
                    ? wpfRtb.Selection.End
                    : (wpfRtb.CaretPosition ?? doc.ContentStart);

                // Example: with matches at 10 and 40 and the selection ending at 13, the match at
                // 40 is chosen. With the selection ending at 45, no match starts after it, so the
                // match at 10 is taken. A caret sitting exactly on a match start selects that
                // match, because the comparison allows equality.
                var next = ranges.FirstOrDefault(r => WpfComparePointer(r.S, anchor) >= 0) ?? ranges[0];
                wpfRtb.Selection.Select(next.S, next.E);
                wpfRtb.Focus();
                return true;

            }

            // WinForms
            if (IsWinFormsRTBActive())
            {
                StringComparison comp =
                    caseSensitive ? StringComparison.Ordinal
                                  : StringComparison.OrdinalIgnoreCase;

                // 1周だけ探す
                string text = richTextBox_For_Edit.Text;
                // The search starts just after the selection; with an empty selection it starts at
                // the caret.
                int start = richTextBox_For_Edit.SelectionStart + richTextBox_For_Edit.SelectionLength;
                if (start > text.Length) start = 0;

                // 一旦末尾周りの可能性も考慮して、末尾→先頭の順でも1パスに内包
                for (int pass = 0; pass < 2; pass++)
                {
                    // With wholeWord, a rejected hit moves start one character on and undoes the
                    // pass increment, so only running out of hits uses up a pass. The second pass
                    // restarts at index 0 and can find hits before the original start.
                    int hit = text.IndexOf(query, start, comp);
                    if (hit >= 0)
                    {
                        if (wholeWord)
                        {
                            bool okL = (hit == 0 || !char.IsLetterOrDigit(text[hit - 1]));
                            bool okR = (hit + query.Length >= text.Length || !char.IsLetterOrDigit(text[hit + query.Length]));
                            if (!(okL && okR))
                            {
                                start = hit + 1;
                                pass--; // 単語の途中の一致ではパスを消費しない
                                continue;
                            }
                        }

                        richTextBox_For_Edit.Select(hit, query.Length);
                        richTextBox_For_Edit.ScrollToCaret();
                        return true;
                    }
                    start = 0; // 先頭から
                }
                return false;
            }

            return false;
        }

        /// <summary>
        /// Replaces one match and returns true, or returns false when there is none. If the current
        /// selection is already a match it is replaced in place; otherwise FindNext first selects
        /// the next match, wrapping, and that one is replaced. Afterwards the caret sits after the
        /// inserted text with nothing selected.
        /// </summary>
        public bool ReplaceNext(string query,string replacement,bool caseSensitive = false,bool wholeWord = false)
        {
            if (string.IsNullOrEmpty(query)) return false;
            // A null replacement becomes empty here, so the later length checks and "??" fallbacks
            // never see null.
            if (replacement == null) replacement = "";

            // 現在の Scintilla 選択がクエリに一致しているか
            bool SciSelectionMatches()
            {
                // The selection is normalised because the anchor and caret can be in either order.
                // It counts as a match only if its length equals query.Length, its text is equal
                // under the case option, and, with wholeWord, WordBoundaryOK accepts its
                // neighbours.
                int selStart = System.Math.Min(sci.SelectionStart, sci.SelectionEnd);
                int selEnd = System.Math.Max(sci.SelectionStart, sci.SelectionEnd);
                if (selEnd - selStart <= 0 || selEnd - selStart != query.Length) return false;

                var comp = caseSensitive ? StringComparison.Ordinal
                                         : StringComparison.OrdinalIgnoreCase;
                if (!string.Equals(sci.GetTextRange(selStart, selEnd - selStart), query, comp))
                    return false;

                return !wholeWord || WordBoundaryOK(sci.Text, selStart, query.Length);
            }

            if (buttonFastTextEditing.Text == "カラー絵文字編集 へ")
            {
                EnsureSciUnicode();
                sci.SearchFlags = SciFlags(caseSensitive, wholeWord);

                if (!SciSelectionMatches())
                {
                    if (!FindNext(query, caseSensitive, wholeWord))
                        return false;
                }

                // The target is the selection, which may have just been found. ReplaceTarget
                // returns the inserted length, so TargetStart + len is the position right after
                // the new text.
                sci.TargetStart = System.Math.Min(sci.SelectionStart, sci.SelectionEnd);
                sci.TargetEnd = System.Math.Max(sci.SelectionStart, sci.SelectionEnd);

                int len = sci.ReplaceTarget(replacement);
                // The replacement text is highlighted afterwards. When the replacement is empty
                // the query is highlighted instead, so for "foo" → "" the remaining "foo"
                // occurrences stay marked.
                int caret = sci.TargetStart + len;
                sci.SetSelection(caret, caret);
                sci.ScrollCaret();

                // Replace しても強調は維持
                RehighlightAfterEdit(string.IsNullOrEmpty(replacement) ? query : replacement, caseSensitive, wholeWord);
                return true;

            }

            if (buttonFastTextEditing.Text == "高速テキスト編集 へ")
            {
                var doc = wpfRtb.Document;
                if (doc == null) return false;

                // The WPF selection counts as a match only if it starts and ends exactly where one
                // of the document's matches does. This is judged by pointer comparison after a
                // fresh full search, so an empty or partial selection fails.
                bool IsMatchAtSelection()
                {
                    var sel = wpfRtb.Selection;
                    if (sel == null || sel.IsEmpty) return false;

                    // インデックスベースで厳密照合
                    var all = WpfFindAllRanges(doc, query, caseSensitive, wholeWord);
                    var sPtr = sel.Start;
                    var ePtr = sel.End;

                    foreach (var wr in all)
                    {
                        if (WpfComparePointer(wr.S, sPtr) == 0 &&
                            WpfComparePointer(wr.E, ePtr) == 0)
                            return true;
                    }
                    return false;
                }

                if (!IsMatchAtSelection())
                {
                    if (!FindNext(query, caseSensitive, wholeWord))
                        return false;
                }

                // The selection here is either the verified match or the one FindNext just
                // selected, and setting TextRange.Text replaces its content.
                var s = wpfRtb.Selection.Start;
                var e = wpfRtb.Selection.End;
                var tr = new TextRange(s, e);
                tr.Text = replacement ?? "";

                // 置換直後のキャレットは「挿入テキストの終端」に置く（重要）
                TextPointer newCaret = s;
                // The caret moves forward from the start pointer by the replacement's length. If
                // that offset cannot be resolved, GetPositionAtOffset returns null and the caret
                // stays at the start.
                if (!string.IsNullOrEmpty(replacement))
                {
                    var extended = s.GetPositionAtOffset(replacement.Length, LogicalDirection.Forward);
                    if (extended != null) newCaret = extended;
                }

                // The caret and an empty selection are set to the same point, so no text stays
                // selected and the next FindNext starts from the caret after the insertion.
                wpfRtb.CaretPosition = newCaret;
                wpfRtb.Selection.Select(newCaret, newCaret);
                wpfRtb.Focus();

                // Replace しても強調は維持
                RehighlightAfterEdit(string.IsNullOrEmpty(replacement) ? query : replacement, caseSensitive, wholeWord);
                return true;

            }

            // WinForms
            if (IsWinFormsRTBActive())
            {
                StringComparison comp =
                    caseSensitive ? StringComparison.Ordinal
                                  : StringComparison.OrdinalIgnoreCase;

                // 現在の選択が一致していれば差し替え
                if (richTextBox_For_Edit.SelectionLength == query.Length)
                {
                    // This is the fast path. A selection of the query's length whose text equals
                    // the query under the case option, and that sits on word boundaries when
                    // wholeWord is set, is replaced without searching. For query "foo" with case
                    // ignored, a selected "Foo" qualifies.
                    string sel = richTextBox_For_Edit.SelectedText;
                    bool ok = string.Equals(sel, query, comp)
                              && (!wholeWord || WordBoundaryOK(
                                      richTextBox_For_Edit.Text,
                                      richTextBox_For_Edit.SelectionStart,
                                      query.Length));
                    if (ok)
                    {
                        int at = richTextBox_For_Edit.SelectionStart;
                        // Assigning SelectedText replaces the selection. The caret is then set to
                        // the saved start plus the replacement length, leaving an empty selection
                        // at the end of the inserted text.
                        richTextBox_For_Edit.SelectedText = replacement ?? "";

                        // 置換直後にキャレットは「置換文字列の終端」へ残す
                        richTextBox_For_Edit.SelectionStart = at + (replacement?.Length ?? 0);
                        richTextBox_For_Edit.SelectionLength = 0;
                        richTextBox_For_Edit.ScrollToCaret();

                        // ← 強調は維持
                        RehighlightAfterEdit(string.IsNullOrEmpty(replacement) ? query : replacement, caseSensitive, wholeWord);
                        return true;
                    }
                }

                // 未選択 or 不一致なら次を探して置換
                if (FindNext(query, caseSensitive, wholeWord))
                {
                    // FindNext has just selected a match, so its start is read the same way and
                    // the steps of the fast path follow.
                    int at = richTextBox_For_Edit.SelectionStart;
                    richTextBox_For_Edit.SelectedText = replacement ?? "";

                    // 同上
                    richTextBox_For_Edit.SelectionStart = at + (replacement?.Length ?? 0);
                    richTextBox_For_Edit.SelectionLength = 0;
                    richTextBox_For_Edit.ScrollToCaret();

                    // ← 強調は維持
                    RehighlightAfterEdit(string.IsNullOrEmpty(replacement) ? query : replacement, caseSensitive, wholeWord);
                    return true;
                }

                return false;
            }

            return false;
        }

        /// <summary>
        /// Replaces every match on the active surface and returns how many were replaced, or 0 for
        /// an empty query or when nothing matched. Matches do not overlap, and inserted text is not
        /// searched again. Afterwards the replacement text is highlighted, or every highlight is
        /// cleared when the replacement is empty.
        /// </summary>
        public int ReplaceAll(string query,string replacement,bool caseSensitive = false,bool wholeWord = false)
        {
            if (string.IsNullOrEmpty(query)) return 0;
            if (replacement == null) replacement = "";

            if (buttonFastTextEditing.Text == "カラー絵文字編集 へ")
            {
                EnsureSciUnicode();
                EnsureSciIndicator();

                sci.SearchFlags = SciFlags(caseSensitive, wholeWord);
                int count = 0;
                int start = 0;
                int lastCaret = -1;

                // The bound is re-read on each pass because TextLength changes as replacements are
                // made. Once fewer than query.Length characters remain after start, no match can
                // fit.
                while (start <= sci.TextLength - query.Length)
                {
                    // ★ forward 重複検索を避けるため、毎回 TargetStart=start から往路に切り出す
                    sci.TargetStart = start;            // ← ここが重要
                    sci.TargetEnd = sci.TextLength;

                    int pos = sci.SearchInTarget(query);
                    if (pos < 0) break;

                    // Each search starts right after the previous insertion, so new text is never
                    // matched again; replacing "a" with "aa" would otherwise loop without end. For
                    // "a.a" with "a" → "bb", the first replacement ends at 2, the second covers
                    // 3..5 of "bb.bb", and count is 2.
                    int len = sci.ReplaceTarget(replacement);
                    start = lastCaret = (sci.TargetStart + len);
                    count++;
                }

                // lastCaret stays -1 when nothing was replaced, and then the selection is left
                // where it was.
                if (lastCaret >= 0)
                {
                    sci.SetSelection(lastCaret, lastCaret);
                    sci.ScrollCaret();
                }
                RehighlightAfterEdit(replacement, caseSensitive, wholeWord);
                return count;
            }

            else if (buttonFastTextEditing.Text == "高速テキスト編集 へ")
            {
                var doc = wpfRtb.Document;
                if (doc == null) return 0;

                // The ranges are collected once from the unchanged document, before any edit is
                // made.
                var ranges = WpfFindAllRanges(doc, query, caseSensitive, wholeWord);
                if (ranges.Count == 0)
                {
                    ClearHighlights();
                    return 0;
                }

                // 末尾から置換してポインタの無効化を避ける
                for (int i = ranges.Count - 1; i >= 0; --i)
                {
                    // Replacing from the last match backwards means each edit changes only content
                    // after the ranges still waiting, so their pointers keep marking the original
                    // text.
                    var r = ranges[i];
                    var tr = new TextRange(r.S, r.E);
                    tr.Text = replacement ?? "";
                }

                // ★ Replace All 後の仕様：
                //    キャレットは先頭、選択はゼロ幅（＝無選択）で入る
                wpfRtb.CaretPosition = doc.ContentStart;
                wpfRtb.Selection.Select(wpfRtb.CaretPosition, wpfRtb.CaretPosition);
                wpfRtb.Focus();

                // ← 強調は維持
                RehighlightAfterEdit(replacement, caseSensitive, wholeWord);
                // The count is the number of ranges found, and each of them was replaced.
                return ranges.Count;
            }

            // WinForms
            if (IsWinFormsRTBActive())
            {
                int count = 0;
                StringComparison comp =
                    caseSensitive ? StringComparison.Ordinal
                                  : StringComparison.OrdinalIgnoreCase;

                // The result is built in a StringBuilder from the original text: idx marks how
                // much of the original has been copied, and i marks where searching resumes. A
                // rejected whole-word hit advances only i, so its characters are copied later with
                // the following segment.
                string text = richTextBox_For_Edit.Text;
                int idx = 0;
                var sb = new System.Text.StringBuilder(text.Length);
                int lastInsertEnd = -1;
                int i = 0;
                while (i <= text.Length - query.Length)
                {
                    int hit = text.IndexOf(query, i, comp);
                    if (hit < 0) break;

                    if (wholeWord)
                    {
                        bool okL = (hit == 0 || !char.IsLetterOrDigit(text[hit - 1]));
                        bool okR = (hit + query.Length >= text.Length || !char.IsLetterOrDigit(text[hit + query.Length]));
                        if (!(okL && okR))
                        {
                            i = hit + 1;
                            continue;
                        }
                    }

                    sb.Append(text, idx, hit - idx);
                    sb.Append(replacement);
                    idx = hit + query.Length;
                    i = idx;
                    count++;
                    // lastInsertEnd is the builder length right after the latest replacement,
                    // which equals that replacement's end position in the new text. For "x-x" with
                    // "x" → "yz", it becomes 2 and then 5, the result is "yz-yz", and the caret
                    // lands at 5.
                    lastInsertEnd = sb.Length;   // ★ 最後に挿入した直後の位置を記録
                }
                sb.Append(text, idx, text.Length - idx);

                // The control's text is rewritten only when something was replaced. The caret
                // position is clamped to TextLength so it stays inside the control's text.
                if (count > 0)
                {
                    richTextBox_For_Edit.Text = sb.ToString();

                    // ★ 置換済みなら「最後に置換された末尾」にキャレット
                    if (lastInsertEnd >= 0)
                    {
                        richTextBox_For_Edit.SelectionStart =
                            Math.Min(lastInsertEnd, richTextBox_For_Edit.TextLength);
                        richTextBox_For_Edit.SelectionLength = 0;
                        richTextBox_For_Edit.ScrollToCaret();
                    }
                }

                // ← 強調は維持（置換文字に対して黄色を再適用）
                RehighlightAfterEdit(replacement, caseSensitive, wholeWord);
                return count;
            }

            return 0;
        }

        // ---------- 内部ユーティリティ ----------
        // ---------- WPF 側の文字列化・検索・走査ユーティリティ ----------

        /// <summary>
        /// RichTextBox.Document の全テキストと、その文字 index → TextPointer の対応表を構築する。
        /// </summary>
        private static string WpfBuildIndex(FlowDocument doc, out List<TextPointer> map)
        {
            // The returned string and map always have the same length, and map[i] points just
            // before character i. A paragraph boundary adds one '\n', mapped to the end of the
            // earlier paragraph; other element edges and elements without text add no characters.
            var sb = new StringBuilder();
            // Example: paragraphs "ab" and "c" yield the text "ab\nc" and four map entries, so a
            // hit on "c" at index 3 maps to the pointer just before "c". WpfFindAllRanges relies
            // on this index-to-pointer pairing.
            map = new List<TextPointer>(1024);

            // 1文字ずつ (GetTextInRun かつ offset=1) ずらしていく
            TextPointer nav = doc.ContentStart;
            // The walk stops at ContentEnd, or when no further insertion position exists and next
            // is null.
            while (nav is not null && nav.CompareTo(doc.ContentEnd) < 0)
            {
                // GetTextInRun returns the characters up to the next element edge. An empty result
                // means nav sits at a tag or at an element without text.
                string s = nav.GetTextInRun(LogicalDirection.Forward);
                if (string.IsNullOrEmpty(s))
                {
                    // テキストが無い要素（段落の開始/終了など）は次の挿入位置へ進む
                    var next = nav.GetNextInsertionPosition(LogicalDirection.Forward);
                    // 段落が変わる所は改行 1 文字で区切る（段落をまたぐ一致・単語境界の誤判定を防ぐ）
                    if (next is not null && sb.Length > 0 && next.Paragraph != nav.Paragraph) { sb.Append('\n'); map.Add(nav); }
                    nav = next;
                    continue;
                }

                // Run 内を 1 文字ずつ走査
                for (int i = 0; i < s.Length; i++)
                {
                    sb.Append(s[i]);
                    // Offsets inside one run count characters, so offset i is the pointer just
                    // before s[i].
                    map.Add(nav.GetPositionAtOffset(i)); // その時点の挿入位置スナップショット
                }

                // この Run の終端へジャンプ
                nav = nav.GetPositionAtOffset(s.Length);
            }

            // The separator is added only after some text has been collected, so empty structure
            // at the start of the document adds nothing.
            return sb.ToString();
        }

        /// <summary>
        /// WPF Document 全体から、q に合致する全レンジを文字 index ベースで検出する。
        /// </summary>
        private static List<WpfRange> WpfFindAllRanges(FlowDocument doc,string q,bool caseSensitive,bool wholeWord)
        {
            // Returns an empty list for an empty document or query. Otherwise it returns one
            // WpfRange per non-overlapping match, in document order, holding its start index and
            // length in the flattened text.
            var results = new List<WpfRange>();
            string text = WpfBuildIndex(doc, out var map);
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(q))
                return results;

            var comp = caseSensitive ? StringComparison.Ordinal
                                     : StringComparison.OrdinalIgnoreCase;
            int i = 0;
            // After an accepted hit the search resumes at the hit's end, so for "aaa" and query
            // "aa" only index 0 is reported. The '\n' separators are not letters or digits, so a
            // paragraph edge also counts as a word boundary.
            while (i <= text.Length - q.Length)
            {
                int hit = text.IndexOf(q, i, comp);
                if (hit < 0) break;

                if (wholeWord)
                {
                    char l = (hit == 0) ? '\0' : text[hit - 1];
                    char r = (hit + q.Length >= text.Length) ? '\0' : text[hit + q.Length];
                    bool okL = (hit == 0) || !char.IsLetterOrDigit(l);
                    bool okR = (hit + q.Length >= text.Length) || !char.IsLetterOrDigit(r);
                    if (!(okL && okR)) { i = hit + 1; continue; }
                }

                var s = map[hit];
                // The end is taken from map, just after the match's last character, so element
                // tags between runs inside the match are stepped over. A match whose end cannot be
                // reached is dropped from the results.
                var e = map[hit + q.Length - 1].GetPositionAtOffset(1, LogicalDirection.Forward);
                if (s != null && e != null)
                {
                    results.Add(new WpfRange { S = s, E = e, StartIndex = hit, Length = q.Length });
                }
                i = hit + Math.Max(1, q.Length);
            }
            return results;
        }

        /// <summary>
        /// TextPointer 同士の位置比較ヘルパ。
        /// </summary>
        private static int WpfComparePointer(TextPointer a, TextPointer b)
        {
            // Document 内の位置比較は CompareTo が安定。
            return a.CompareTo(b);
        }

        /// <summary>単語境界の判定（WinForms側と揃えてローカルに定義）。</summary>
        private static bool WordBoundaryOK(string text, int start, int length)
        {
            // The start and end of the text count as boundaries, and so does any neighbour that is
            // not a letter or digit, such as a space, '_' or '-'. For "a_b" with start 0 and
            // length 1, the right neighbour is '_', so the result is true.
            char l = (start == 0) ? '\0' : text[start - 1];
            int r = start + length;
            char rt = (r >= text.Length) ? '\0' : text[r];

            bool okL = (start == 0) || !char.IsLetterOrDigit(l);
            bool okR = (r >= text.Length) || !char.IsLetterOrDigit(rt);
            return okL && okR;
        }

        /// <summary>
        /// The order of steps matters here. The font-size range and default are set before settings
        /// are read, and the saved size is applied only when it lies in 16..72. The ValueChanged
        /// and MouseUp handlers are attached afterwards, so the initial assignments do not trigger
        /// them.
        /// </summary>
        public void FormEditText_Load(object sender, EventArgs e)
        {
            // 0) フォントサイズUIの初期化
            trackBarFontSize.Minimum = 16;
            trackBarFontSize.Maximum = 72;
            trackBarFontSize.TickFrequency = 2; // 2点ごとに目盛り
            trackBarFontSize.Value = 16;

            // 1) WPFのRichTextBoxのスペルチェックを無効化
            wpfRtb.SpellCheck.IsEnabled = false;

            MergeAdjacentRuns();            // 単発WPF用にもここで一度だけ正規化

            labelStrCount.Text = "文字数：スタンバイ中";

            // 起動直後に一度だけ初期化
            InitializeDebounce();

            // 2) 設定読込（起動時に1回だけ）
            if (!Read_002_Flag)
            {
                // Settings are loaded once, guarded by Read_002_Flag. The data path under the root
                // folder goes to FileManager.CheckExistDirectoryAndCreate, and the main XML file
                // is read into GlobalObject_002.Instance.
                Read_002_Flag = true;
                GlobalObject_002.DataPath = AppTool.GetRootFolder() + "\\QuarkQlip-Data";
                FileManager.CheckExistDirectoryAndCreate(GlobalObject_002.DataPath);
                GlobalObject_002.SysFileName = GlobalObject_002.DataPath + "\\QuarkQlip-MainData.xml";
                GlobalObject_002.Instance.Read_002(GlobalObject_002.SysFileName);
            }

            // 3) チェックボックス初期値（読み込んだSerializeVarにある値を反映）
            cdFormEditText_AutoSave.Checked = GlobalObject_002.Instance.SerializeVar.cdFormEditText_AutoSave_Flag;

            // 4) トラックバー初期値（読み込んだSerializeVarから反映 + 見た目適用）
            if (GlobalObject_002.Instance.SerializeVar.FormEditTextFontSize >= trackBarFontSize.Minimum &&
            GlobalObject_002.Instance.SerializeVar.FormEditTextFontSize <= trackBarFontSize.Maximum)
            {
                // A stored size outside the trackbar range is ignored, so the default of 16 stays
                // and ApplyFontSize is not called.
                trackBarFontSize.Value = GlobalObject_002.Instance.SerializeVar.FormEditTextFontSize;
                ApplyFontSize(trackBarFontSize.Value);
            }

            // 5) イベント登録
            trackBarFontSize.ValueChanged += OnFontSizeChanged;   // 見た目の反映
            trackBarFontSize.MouseUp += OnFontSizeChangeCompleted; // 保存系

            // 6) RichTextBox初期化
            if (!wpfRtb_INIT_Flag)
            {
                // wpfRtb_INIT and labelDummyDrop_INIT each run only while their flag is still
                // false, and the flag is set before the call.
                wpfRtb_INIT_Flag = true;
                wpfRtb_INIT();
            }

            if (!labelDummyDrop_INIT_Flag)
            {
                labelDummyDrop_INIT_Flag = true;
                labelDummyDrop_INIT();

            }
            labelDummyDrop.BringToFront();
            // The drop label is shown only while the WPF document is empty.
            labelDummyDrop.Visible = IsWpfEmpty();


            // デザイン復元（UIの型に合わせて）
            if (!_rtbInitCaptured)
            {
                // The initial location and size of the WinForms box are captured once, so the
                // layout can be restored later.
                richTextBox_For_Edit_Location = richTextBox_For_Edit.Location;
                richTextBox_For_Edit_Size = richTextBox_For_Edit.Size;
                _rtbInitCaptured = true;
            }

            // 高速テキスト編集 機能常時ON 設定なら
            if (GlobalObject_002.Instance.SerializeVar.cbFormEditText_FastTextEditing_Always_On)
            {

                // With the always-on setting, fast mode is forced on, the block-quote buttons are
                // enabled, and First_buttonFastTextEditing_Click runs only when
                // Keep_Clipboard_Text is empty. Otherwise the mode flag is cleared and both
                // buttons are disabled.
                GlobalObject_002.Instance.SerializeVar.FormEditText_FastTextEditing_Mode = true;

                // 画面初期化時に高速テキスト編集 機能常時ON 設定の場合
                if (Keep_Clipboard_Text == "")
                {
                    First_buttonFastTextEditing_Click("高速テキスト編集モードです！", true);

                }

                StyleButton(buttonAddBlockQuote, true);
                buttonAddBlockQuote.Enabled = true;

                StyleButton(buttonRemoveBlockQuote, true);
                buttonRemoveBlockQuote.Enabled = true; 

            }
            else
            {
                GlobalObject_002.Instance.SerializeVar.FormEditText_FastTextEditing_Mode = false; 

                StyleButton(buttonAddBlockQuote, false);
                buttonAddBlockQuote.Enabled = false;

                StyleButton(buttonRemoveBlockQuote, false);
                buttonRemoveBlockQuote.Enabled = false;

            }

            // …（ボタンの見た目を合わせて、押下抑止＋カウント初期化）
            if (buttonFastTextEditing.Text == "高速テキスト編集 へ")
            {
                // While the initial character count is computed, the mode button is styled and
                // flagged as unavailable. The finally block restores it even if counting throws; a
                // failure leaves the "calculating" label text in place.
                StyleButton(buttonFastTextEditing, false);                   // 押下不可表示
                buttonFastTextEditing_Enabled = false;
                try
                {
                    labelStrCount.Text = "文字数：…計算中…";
                    int initLen = TwitterTextUtil.CountTweetLength(
                                      ExtractTextWithEmojis(wpfRtb.Document));
                    labelStrCount.Text = $"文字数：{initLen}";
                }
                catch { /* 初期化直後の保険。失敗しても以降の更新で上書きされるので理由は不要 */ }
                finally
                {
                    buttonFastTextEditing_Enabled = true;
                    StyleButton(buttonFastTextEditing, true);                // 押下可表示に戻す
                }
            }
            else if (buttonFastTextEditing.Text == "カラー絵文字編集 へ")
            {
                StyleButton(buttonFastTextEditing, false);
                buttonFastTextEditing_Enabled = false;
                try
                {
                    labelStrCount.Text = "文字数：…計算中…";
                    // Scintilla mode counts sci.Text directly, with the same disable-and-restore
                    // pattern.
                    int initLen = TwitterTextUtil.CountTweetLength(sci.Text);
                    labelStrCount.Text = $"文字数：{initLen}";
                }
                catch { }
                finally
                {
                    buttonFastTextEditing_Enabled = true;
                    StyleButton(buttonFastTextEditing, true);
                }
            }

            // Margins and the undo/redo button states are refreshed last, after the mode and
            // content have been set.
            ApplyManualMargin();
            UpdateUndoRedoButtons();

            return;

        }

        /// <summary>
        /// Cut is offered only for a non-empty selection. Marking the event handled stops the
        /// control's built-in handler from deciding instead.
        /// </summary>
        private void OnCanCut(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            if (wpfRtb != null && wpfRtb.Selection is not null)
                e.CanExecute = !wpfRtb.Selection.IsEmpty;   // 非選択はカット不可に
            else
                e.CanExecute = false; // 安全側
            e.Handled = true;
        }

        /// <summary>
        /// The chosen range goes to the clipboard through CopyRichTextWithEmojisToClipboard before
        /// its text is cleared, so an exception while copying leaves the content in place. An empty
        /// selection makes the whole document the range.
        /// </summary>
        private void OnCutExecuted(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            var sel = wpfRtb.Selection;

            // 選択が空 → 文書全体をカット対象に
            TextRange r;
            if (!sel.IsEmpty)
                r = new TextRange(sel.Start, sel.End);
            else
                r = new TextRange(wpfRtb.Document.ContentStart, wpfRtb.Document.ContentEnd);

            if (!r.IsEmpty)
            {
                CopyRichTextWithEmojisToClipboard(wpfRtb, r); // 絵文字込みのXAMLをクリップボードへ
                if (!r.IsEmpty)
                    r.Text = ""; // ここでマージをしてはいけない
            }
            e.Handled = true;
        }

        /// <summary>
        /// Copy is enabled when the selection's plain text is non-empty. This checks the text,
        /// unlike the IsEmpty test used for cut.
        /// </summary>
        private void OnCanCopy(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            if (wpfRtb != null && wpfRtb.Selection is not null)
                e.CanExecute = !string.IsNullOrEmpty(wpfRtb.Selection.Text);
            else
                e.CanExecute = false; // 安全側
            e.Handled = true;
        }

        /// <summary>
        /// 指定範囲をクリップボードにコピーする処理
        /// </summary>
        private void CopyRangeToClipboard(TextPointer selStart, TextPointer selEnd)
        {
            // The range is written in three clipboard formats: XamlPackage bytes, RTF as a string,
            // and plain text under both Text and UnicodeText. A pasting target can then pick the
            // richest format it reads. Passing true to SetDataObject keeps the data available
            // after the application exits. Any exception beeps and is logged.
            try
            {
                var dataObject = new System.Windows.DataObject();

                // 1. XAMLPackageフォーマットで保存（CF_XAML_PACKAGE）
                using (var xamlPackageStream = new MemoryStream())
                {
                    var range = new TextRange(selStart, selEnd);
                    range.Save(xamlPackageStream, System.Windows.DataFormats.XamlPackage);
                    xamlPackageStream.Position = 0;
                    byte[] xamlPackageData = xamlPackageStream.ToArray();

                    dataObject.SetData(System.Windows.DataFormats.XamlPackage, xamlPackageData);
                }

                // 2. RTF形式でも保存（他アプリ向けフォールバック）
                using (var rtfStream = new MemoryStream())
                {
                    var range = new TextRange(selStart, selEnd);
                    range.Save(rtfStream, System.Windows.DataFormats.Rtf);
                    // The stream is rewound so the StreamReader reads the RTF from its beginning.
                    rtfStream.Position = 0;

                    string rtfText = new StreamReader(rtfStream).ReadToEnd();
                    dataObject.SetData(System.Windows.DataFormats.Rtf, rtfText);
                }


                // 3. プレーンテキスト
                string plain = GetPlainTextWithLineBreaks(selStart, selEnd);

                dataObject.SetData(System.Windows.DataFormats.Text, plain);
                dataObject.SetData(System.Windows.DataFormats.UnicodeText, plain);

                // クリップボードへ保存
                System.Windows.Clipboard.SetDataObject(dataObject, true);
            }
            catch (Exception Ex)
            {
                System.Console.Beep();
                AppTool.Log("【エラー発生個所】CopyRangeToClipboard - " + Ex.Message);

            }
        }

        /// <summary>
        /// Walks the pointer range context by context and collects run text. It adds a newline for
        /// each LineBreak element and at each paragraph end that is followed by more content before
        /// end, so the result has no trailing newline. Two fully selected paragraphs "ab" and "cd"
        /// give "ab" + NewLine + "cd".
        /// </summary>
        private string GetPlainTextWithLineBreaks(TextPointer start, TextPointer end)
        {
            var texts = new List<string>();
            var current = start.GetInsertionPosition(LogicalDirection.Forward);

            while (current != null && current.CompareTo(end) < 0)
            {
                var context = current.GetPointerContext(LogicalDirection.Forward);

                switch (context)
                {
                    case TextPointerContext.Text:
                        string textRun = current.GetTextInRun(LogicalDirection.Forward);
                        int offset = current.GetOffsetToPosition(end);
                        // Run text is cut off at end, so characters beyond the range are not
                        // included. For a run "hello" whose end lies two characters in, only "he"
                        // is kept and current moves to end.
                        int length = Math.Min(textRun.Length, offset);

                        if (length > 0)
                            texts.Add(textRun.Substring(0, length));

                        current = current.GetPositionAtOffset(length, LogicalDirection.Forward);
                        break;

                    case TextPointerContext.ElementStart:
                        // LineBreak は改行として追加
                        if (current.GetAdjacentElement(LogicalDirection.Forward) is LineBreak)
                            texts.Add(Environment.NewLine);

                        current = current.GetNextContextPosition(LogicalDirection.Forward);
                        break;
                    case TextPointerContext.ElementEnd:
                        // 段落の終わりで改行を追加
                        if (current.Parent is Paragraph && (current.GetNextInsertionPosition(LogicalDirection.Forward) is not null 
                            && (current.GetNextInsertionPosition(LogicalDirection.Forward).CompareTo(end) < 0)))
                        {
                            texts.Add(Environment.NewLine);
                        }

                        current = current.GetNextContextPosition(LogicalDirection.Forward);
                        break;

                    default:
                        current = current.GetNextContextPosition(LogicalDirection.Forward);
                        break;
                }
            }
            return string.Join("", texts);
        }

        /// <summary>
        /// Handles Copy by sending the current selection through CopyRichTextWithEmojisToClipboard.
        /// Marking the event handled stops the default copy.
        /// </summary>
        private void OnCopyExecuted(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            // 選択範囲を絵文字付きXAMLでクリップボードにコピー
            CopyRichTextWithEmojisToClipboard(wpfRtb, wpfRtb.Selection);
            e.Handled = true;
        }

        // クリップボードに XAML パッケージかテキストがあれば貼り付け可
        private void OnCanPaste(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            try
            {
                // Paste is allowed for a XamlPackage or any text. Clipboard access can throw, for
                // example while another process holds the clipboard, and that case is treated as
                // not pasteable.
                e.CanExecute = System.Windows.Clipboard.ContainsData(System.Windows.DataFormats.XamlPackage)
                            || System.Windows.Clipboard.ContainsText();
            }
            catch (Exception)
            {
                // クリップボードに触れないときは貼り付け不可
                e.CanExecute = false;
            }
            e.Handled = true;
        }
    }
}
