// Stand-in for the ScintillaNET editor control (a wrapper of the native Scintilla editor). It is a
// multi-line WinForms TextBox that does the searching, replacing, selection and indicator work of
// the members the program calls on its own text. Indicators are kept as ranges and not drawn.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ScintillaNET
{
    [Flags]
    public enum SearchFlags
    {
        None = 0,
        WholeWord = 2,
        MatchCase = 4
    }

    public enum IndicatorStyle
    {
        Plain = 0,
        RoundBox = 7
    }

    public class Indicator
    {
        internal readonly List<(int Start, int End)> Ranges = new List<(int Start, int End)>();

        public IndicatorStyle Style { get; set; }
        public bool Under { get; set; }
        public Color ForeColor { get; set; }
        public int Alpha { get; set; }
        public int OutlineAlpha { get; set; }
    }

    public class IndicatorCollection
    {
        private readonly Dictionary<int, Indicator> _items = new Dictionary<int, Indicator>();

        public Indicator this[int index]
        {
            get
            {
                if (!_items.TryGetValue(index, out var indicator))
                {
                    indicator = new Indicator();
                    _items[index] = indicator;
                }
                return indicator;
            }
        }
    }

    public class Scintilla : TextBox
    {
        private bool _canRedo;

        public Scintilla()
        {
            Multiline = true;
            AcceptsReturn = true;
            AcceptsTab = true;
            ScrollBars = ScrollBars.Both;
            WordWrap = false;
        }

        public int SelectionEnd
        {
            get => SelectionStart + SelectionLength;
            set => SelectionLength = Math.Max(0, value - SelectionStart);
        }

        public int TargetStart { get; set; }
        public int TargetEnd { get; set; }
        public SearchFlags SearchFlags { get; set; }
        public int IndicatorCurrent { get; set; }
        public IndicatorCollection Indicators { get; } = new IndicatorCollection();

        public bool CanRedo => _canRedo;

        public new void Undo()
        {
            if (!CanUndo) return;
            base.Undo();
            _canRedo = true;
        }

        public void Redo()
        {
            // TextBox の取り消しは 1 段階なので、取り消しの取り消しがやり直し
            if (!_canRedo) return;
            base.Undo();
            _canRedo = false;
        }

        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            _canRedo = false;
            base.OnKeyPress(e);
        }

        public string GetTextRange(int position, int length)
        {
            string text = Text;
            position = Math.Max(0, Math.Min(position, text.Length));
            length = Math.Max(0, Math.Min(length, text.Length - position));
            return text.Substring(position, length);
        }

        /// <summary>
        /// TargetStart–TargetEnd の中を探し、見つかれば Target をその一致に合わせて位置を返す（無ければ -1）
        /// </summary>
        public int SearchInTarget(string text)
        {
            string all = Text;
            if (string.IsNullOrEmpty(text)) return -1;
            int start = Math.Max(0, Math.Min(TargetStart, all.Length));
            int end = Math.Max(start, Math.Min(TargetEnd, all.Length));
            var comparison = (SearchFlags & SearchFlags.MatchCase) != 0 ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            int pos = start;
            while (pos <= end - text.Length)
            {
                int hit = all.IndexOf(text, pos, end - pos, comparison);
                if (hit < 0) break;
                if ((SearchFlags & SearchFlags.WholeWord) == 0
                    || (WordStartPosition(hit, true) == hit && WordEndPosition(hit + text.Length, true) == hit + text.Length))
                {
                    TargetStart = hit;
                    TargetEnd = hit + text.Length;
                    return hit;
                }
                pos = hit + 1;
            }
            return -1;
        }

        /// <summary>
        /// Target を text に置き換え、置き換えた長さを返す
        /// </summary>
        public int ReplaceTarget(string text)
        {
            text = text ?? "";
            string all = Text;
            int start = Math.Max(0, Math.Min(TargetStart, all.Length));
            int end = Math.Max(start, Math.Min(TargetEnd, all.Length));
            Text = all.Substring(0, start) + text + all.Substring(end);
            TargetStart = start;
            TargetEnd = start + text.Length;
            return text.Length;
        }

        /// <summary>
        /// TextBox selections have no direction, so the caret always ends up at the higher end; in
        /// ScintillaNET the caret goes to caret even when caret is lower than anchor.
        /// </summary>
        public void SetSelection(int caret, int anchor)
        {
            Select(Math.Min(caret, anchor), Math.Abs(caret - anchor));
        }

        public void ScrollCaret()
        {
            ScrollToCaret();
        }

        /// <summary>
        /// onlyWordCharacters is ignored here and the method always acts as ScintillaNET does when
        /// it is true; with false, Scintilla would also move across runs of spaces or punctuation.
        /// </summary>
        public int WordStartPosition(int position, bool onlyWordCharacters)
        {
            string text = Text;
            position = Math.Max(0, Math.Min(position, text.Length));
            while (position > 0 && IsWordChar(text[position - 1])) position--;
            return position;
        }

        public int WordEndPosition(int position, bool onlyWordCharacters)
        {
            string text = Text;
            position = Math.Max(0, Math.Min(position, text.Length));
            while (position < text.Length && IsWordChar(text[position])) position++;
            return position;
        }

        /// <summary>
        /// The stored ranges never move when text is inserted or deleted, unlike Scintilla, which
        /// shifts indicators along with the text.
        /// </summary>
        public void IndicatorClearRange(int position, int length)
        {
            var ranges = Indicators[IndicatorCurrent].Ranges;
            int end = position + length;
            var kept = new List<(int Start, int End)>();
            foreach (var r in ranges)
            {
                // 消す範囲の外側に残る部分だけを残す
                if (r.Start < position) kept.Add((r.Start, Math.Min(r.End, position)));
                if (r.End > end) kept.Add((Math.Max(r.Start, end), r.End));
            }
            ranges.Clear();
            ranges.AddRange(kept);
        }

        public void IndicatorFillRange(int position, int length)
        {
            if (length > 0) Indicators[IndicatorCurrent].Ranges.Add((position, position + length));
        }

        private static bool IsWordChar(char c) => char.IsLetterOrDigit(c) || c == '_';
    }
}
