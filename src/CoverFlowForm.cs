/*
 * Shows clipboard history entries as one horizontal row of CoverFlowCard controls in a borderless,
 * topmost strip on the bottom of the screen. It keeps the (image, text, title, filePath) tuples in
 * _entries in step with the cards in _flowPanel. Entries arrive through the list constructor,
 * UpdateEntries, RenderEntries or the AddNew*Entry methods. Image entries are also bucketed in
 * _hashLookup by ImageFingerprint.ComputeAverageHash, so a new image with the same hash replaces
 * older ones and their files are deleted. Selection moves with the arrow keys or the side buttons,
 * and removals record an anchor card and correct the scroll offset by how far it moved, so the
 * view does not jump. Holding Shift or Ctrl starts a SelectionComposer session; Escape cancels it
 * and releasing both keys commits it to the clipboard; most public mutators re-post themselves to
 * the UI thread through AppTool.UiThread.SafeBeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using static QuarkQlip.FormMain;

namespace QuarkQlip
{
    public class CoverFlowForm : Form
    {
        /// <summary>
        /// Single non-wrapping row of cards. Its child order is the visible left-to-right order,
        /// and SelectNext, SelectPrevious and the removal anchors index into that order. That is
        /// why new cards are moved to child index 0, matching index 0 in _entries.
        /// </summary>
        private FlowLayoutPanel _flowPanel;
        /// <summary>
        /// Backing list of history tuples, newest at index 0 because every add inserts there. It
        /// stays null after the parameterless constructor until UpdateEntries, RenderEntries or an
        /// AddNew*Entry call assigns it, which is why most readers check for null. Tuples are
        /// values, so an edit must be written back by index.
        /// </summary>
        private List<(Image image, string text, string title, string filePath)> _entries;
        /// <summary>
        /// Backing field of Instance; the setter can replace it with a form built by the list
        /// constructor.
        /// </summary>
        private static CoverFlowForm _instance;
        /// <summary>
        /// Last captured scroll offsets, stored as positive values (the negation of
        /// AutoScrollPosition). They only count once _hasScrollSnapshot is true, so a restore
        /// before any capture does nothing.
        /// </summary>
        int _lastScrollX = 0;
        int _lastScrollY = 0;
        bool _hasScrollSnapshot = false;
        /// <summary>
        /// PersistKey of the card to reselect. It is cleared when a card gets selected, and
        /// otherwise stays pending so the deferred timer tick can try it again.
        /// </summary>
        private string _pendingRestoreKey = null;
        private Button _btnLeft;
        private Button _btnRight;
        /// <summary>
        /// Modifier state mirrored from KeyDown/KeyUp. Both flags decide when a compose session
        /// starts and commits, and CopySelectedCardToClipboard skips its confirmation popup while
        /// either is held.
        /// </summary>
        private bool _shiftDown = false;
        private bool _ctrlDown = false;
        /// <summary>
        /// Rounded top-right label shown only while a compose session is active; ShowComposePill
        /// sets its text from the mode.
        /// </summary>
        private Label _composePill;
        private int? _composeRank = null;
        private Label _composeBadge;
        /// <summary>
        /// Win32 SendMessage, used here to send WM_SETREDRAW so a control stops and resumes
        /// painting around batched changes.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
        /// <summary>
        /// WM_SETREDRAW with wParam 0 turns painting off for the window and 1 turns it back on;
        /// painting stays off until the second message arrives.
        /// </summary>
        private const int WM_SETREDRAW = 0x000B;
        private const int WM_KEYDOWN = 0x0100;
        /// <summary>
        /// Settings from the four-parameter RequestRestoreSelectionByKey that outlive the call, so
        /// DeferredCenterTimer_Tick can apply the same centering once the card exists.
        /// _pendingCenterAfterRestore is reset after the first time it is applied.
        /// </summary>
        private bool _pendingCenterAfterRestore = false;
        private bool _pendingCenterAfterRestoreVert = false;
        /// <summary>
        /// Whether a restore retried from the timer may fall back to the first card when the key
        /// has no match; defaults to true.
        /// </summary>
        private bool _pendingRestoreFallback = true;
        /// <summary>
        /// Created lazily by EnsureDeferredCenterTimer with a 10 ms interval; its tick handler is
        /// DeferredCenterTimer_Tick.
        /// </summary>
        private System.Windows.Forms.Timer _deferredCenterTimer;
        /// <summary>
        /// Card last selected through SelectCard or SelectCard_NoMove. It can outlive its card, so
        /// the removal paths check IsDisposed and panel membership before using it as a scroll
        /// anchor.
        /// </summary>
        private CoverFlowCard _selectedCard;
        /// <summary>
        /// One-shot timer created by InitCenteringHelpers that merges bursts of Layout and Resize
        /// events into one recenter.
        /// </summary>
        private System.Windows.Forms.Timer _recenterTimer;
        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// Lazily creates the shared form and replaces a disposed one on the next read. A form
        /// created here runs only InitializeComponent and InitializeFlowPanel: no SetupForm,
        /// navigation buttons, key handlers or cards. Its _entries stays null until UpdateEntries
        /// or RenderEntries fills it.
        /// </summary>
        public static CoverFlowForm Instance
        {
            get
            {
                if (_instance == null || _instance.IsDisposed)
                {
                    _instance = new CoverFlowForm();
                }
                return _instance;
            }
            set { _instance = value; }
        }

        public void RequestRestoreSelectionByKey(string key, bool fallbackFirstIfMissing = true)
        {
            // A null, empty or whitespace key clears any pending key and returns without selecting
            // anything. Unlike the four-parameter overload, this one neither scrolls nor arms the
            // retry timer, so a key that finds no card simply stays pending.
            if (string.IsNullOrWhiteSpace(key))
            {
                _pendingRestoreKey = null;
                return;
            }
            _pendingRestoreKey = key;
            TryApplyRestoreSelection(fallbackFirstIfMissing);
        }

        private void TryApplyRestoreSelection(bool fallbackFirstIfMissing)
        {
            // A call from a worker thread re-posts itself to the UI thread with the same fallback
            // flag and returns; the work then runs asynchronously.
            if (this.IsDisposed) return;
            if (this.InvokeRequired)
            {
                AppTool.UiThread.SafeBeginInvoke(this, new Action(() => TryApplyRestoreSelection(fallbackFirstIfMissing)));
                return;
            }
            var p = _flowPanel;
            if (p == null || p.IsDisposed) return;
            // Snapshot taken as a list in the panel's child order, newest first, so matching runs
            // on a fixed sequence.
            var cards = p.Controls.OfType<CoverFlowCard>().ToList();
            // With no cards yet the key is kept, so a later call, for example from
            // DeferredCenterTimer_Tick after cards are built, can still find it.
            if (cards.Count == 0) return;
            CoverFlowCard target = null;
            if (!string.IsNullOrEmpty(_pendingRestoreKey))
            {
                // The match on PersistKey is ordinal and case-sensitive; if several cards share
                // the key, the leftmost wins.
                target = cards.FirstOrDefault(c => string.Equals(c.PersistKey, _pendingRestoreKey, StringComparison.Ordinal));
            }
            // Example: key "k1" with no card carrying it and fallback true selects cards[0]. With
            // fallback false nothing is selected and the key stays pending.
            if (target == null && fallbackFirstIfMissing)
            {
                target = cards.FirstOrDefault();
            }
            if (target != null)
            {
                // Sets IsSelected on the target directly, with no scrolling and no change to
                // _selectedCard; callers handle visibility afterwards.
                target.IsSelected = true;
                // The key is cleared only when a card was chosen, and that is what ends the
                // timer-driven retries.
                _pendingRestoreKey = null;
            }
        }

        void InitializeHashLookup()
        {
            // Rebuilds the table from scratch from _entries, which must be non-null here. Text
            // entries (image null) are skipped, so the table only describes image entries.
            _hashLookup.Clear();
            foreach (var entry in _entries)
            {
                if (entry.image != null)
                {
                    ulong hash;
                    // The hash is taken from a temporary Bitmap copy that the using block
                    // disposes; the entry's own Image is left untouched in the list.
                    using (var bmp = new Bitmap(entry.image))
                    {
                        hash = ImageFingerprint.ComputeAverageHash(bmp);
                    }
                    // Entries whose images give the same 64-bit average hash share one bucket
                    // list, and the first entry for a hash creates the bucket. Bucket order
                    // follows _entries, so newest first.
                    if (!_hashLookup.TryGetValue(hash, out var list))
                    {
                        list = new List<(Image, string, string, string)>();
                        _hashLookup[hash] = list;
                    }
                    list.Add(entry);
                }
            }
        }
        /// <summary>
        /// Maps an average-hash value to the image entries that produced it. AddNewImageEntry and
        /// PrependEntry read it to find images to replace, and RemoveCard(entry) prunes the
        /// matching bucket when it removes an image entry.
        /// </summary>
        private Dictionary<ulong, List<(Image image, string text, string title, string filePath)>> _hashLookup
                    = new Dictionary<ulong, List<(Image, string, string, string)>>();
        public PictureBox ThumbnailPictureBox { get; private set; }
        public Label TextOverlayLabel { get; private set; }
        public Label TitleLabel { get; private set; }
        /// <summary>
        /// Compose session state: Begin on Shift/Ctrl, AddFromCard for each clicked card, Cancel on
        /// Escape, CommitToClipboard when both modifiers are released.
        /// </summary>
        private readonly SelectionComposer _composer = new SelectionComposer();
        /// <summary>
        /// Cards currently showing a compose badge, kept so ClearComposeVisuals resets exactly
        /// those cards without walking the whole panel.
        /// </summary>
        private readonly HashSet<CoverFlowCard> _composedCards = new HashSet<CoverFlowCard>();
        public CoverFlowForm()
        {
            // Parameterless path: only the designer settings and the flow panel are set up; see
            // Instance.
            InitializeComponent();
            InitializeFlowPanel();
        }
        private void CaptureScrollSnapshot()
        {
            // AutoScrollPosition reads back negative offsets, so both values are negated before
            // storing. For example, a position of (-640, 0) is stored as 640 and 0.
            if (_flowPanel == null || _flowPanel.IsDisposed) return;
            _lastScrollX = -_flowPanel.AutoScrollPosition.X;
            _lastScrollY = -_flowPanel.AutoScrollPosition.Y;
            _hasScrollSnapshot = true;
        }
        private void RestoreScrollFromSnapshot()
        {
            if (_flowPanel == null || _flowPanel.IsDisposed) return;
            // No snapshot yet means nothing to restore; only CaptureScrollSnapshot sets the flag.
            if (!_hasScrollSnapshot) return;

            int vw = _flowPanel.ClientSize.Width;
            int vh = _flowPanel.ClientSize.Height;

            // The saved offset is clamped to the current range because the content may have shrunk
            // since the capture. Example: saved X 1200, DisplayRectangle width 1500 and client
            // width 800 give maxX 700, so X becomes 700.
            int maxX = Math.Max(0, _flowPanel.DisplayRectangle.Width - vw);
            int maxY = Math.Max(0, _flowPanel.DisplayRectangle.Height - vh);

            int x = Math.Max(0, Math.Min(_lastScrollX, maxX));
            int y = Math.Max(0, Math.Min(_lastScrollY, maxY));

            // Setting AutoScrollPosition takes positive offsets, the opposite sign of reading it.
            _flowPanel.AutoScrollPosition = new Point(x, y);
        }
        private void RunOnceOnIdle(System.Action action)
        {
            // The handler variable is declared before the lambda so the lambda can unsubscribe
            // itself. Removing it before running the action makes the action run once, at the next
            // Application.Idle, even if the action itself causes more idle events.
            EventHandler h = null;
            h = (s, e) =>
            {
                Application.Idle -= h;
                action?.Invoke();
            };
            Application.Idle += h;
        }
        public bool TryGetEntryByFilePath(string filePath, out (Image Image, string Text, string Title, string FilePath) entry)
        {
            entry = default;
            // A null or empty path returns false with a default tuple, whose fields are all null.
            if (string.IsNullOrEmpty(filePath)) return false;

            if (_entries != null)
            {
                // The stored list is searched first, comparing ordinally and case-sensitively; the
                // first match wins.
                for (int i = 0; i < _entries.Count; i++)
                {
                    var e = _entries[i];
                    if (string.Equals(e.filePath, filePath, StringComparison.Ordinal))
                    {
                        entry = e;
                        return true;
                    }
                }
            }
            // The second source is a card on screen with no matching entry. The tuple is rebuilt
            // from the card's current controls, so Text is the label text and Image is whatever
            // the picture box holds, which is null for text cards.
            if (_flowPanel != null && !_flowPanel.IsDisposed)
            {
                var card = _flowPanel.Controls.OfType<CoverFlowCard>()
                                     .FirstOrDefault(c => string.Equals(c.FilePath, filePath, StringComparison.Ordinal));
                if (card != null)
                {
                    var img = card.ThumbnailPictureBox?.Image;
                    var txt = card.TextOverlayLabel?.Text;
                    var title = card.TitleLabel?.Text;
                    entry = (img, txt, title, card.FilePath);
                    return true;
                }
            }
            return false;
        }

        // 完全一致または大文字小文字・ファイル名一致でパスを同一とみなす
        private static bool PathEqualsLoose(string a, string b)
        {
            // Either side null or empty is never equal. Otherwise a full-path match ignoring case
            // wins, and failing that the file names alone are compared ignoring case. Example:
            // "C:\a\x.png" and "D:\b\X.PNG" count as equal because both names are x.png.
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
            if (string.Equals(a, b, StringComparison.OrdinalIgnoreCase)) return true;
            var af = Path.GetFileName(a);
            var bf = Path.GetFileName(b);
            return string.Equals(af, bf, StringComparison.OrdinalIgnoreCase);
        }

        // 単体削除API
        public void RemoveCard(string filePath)
        {
            // Fire-and-forget wrapper: the bool result of RemoveByFilePath is discarded and
            // exceptions are swallowed.
            try { RemoveByFilePath(filePath); }
            catch { /* ここでは握りつぶす */ }
        }

        // ファイルパスで削除する（UIスレッド安全）
        public bool RemoveByFilePath(string filePath)
        {
            // A null or empty path, or a disposed form, returns false without touching anything.
            if (string.IsNullOrEmpty(filePath)) return false;

            if (this.IsDisposed) return false;
            // Off the UI thread the call is queued and true is returned at once. True then only
            // means the removal was posted; the real outcome is decided later on the UI thread and
            // is not reported back.
            if (this.InvokeRequired)
            {
                AppTool.UiThread.SafeBeginInvoke(this, new Action(() => RemoveByFilePath(filePath)));
                return true; // 非同期実行の通知。成否は本処理で決まる。
            }

            try
            {
                // 1) _entries に載っていれば従来経路で処理（ビューが抜け落ちないように）
                if (TryGetEntryByFilePath(filePath, out var e))
                {
                    // A path present in _entries goes through RemoveCard(entry). That path also
                    // prunes the hash bucket, disposes the image when nothing else refers to it,
                    // and keeps the view anchored.
                    RemoveCard(e);
                    return true;
                }

                // 2) _entries に無い（UIに残っているだけのゴースト等）→ コントロールを直接探して削除
                var card = FindCardByFilePath(filePath);
                // Not in _entries and no card on screen: nothing to do, so false.
                if (card == null) return false; // どこにも無ければ何もしない

                // For a card without a stored entry only the control is removed, with the same
                // anchor-preserving scroll correction; no hash or image cleanup happens on this
                // path.
                DeleteCardControlAndKeepView(card, filePath);
                return true;
            }
            catch (Exception ex)
            {
                // Failures are reported with a beep, a fading status frame and a log line, and
                // false is returned instead of rethrowing.
                Console.Beep();
                using (var stat = new ConfirmStatusFrame())
                {
                    stat.DoFade("RemoveByFilePath でエラー", null);
                }
                AppTool.Log("【エラー発生個所】RemoveByFilePath でエラー - " + ex.Message);
                return false;
            }
        }


        public void TextUpdateCard(string filePath, string NewText)
        {
            // A null or empty path does nothing. Like the removal methods, the call moves itself
            // to the UI thread.
            if (string.IsNullOrEmpty(filePath)) return;

            // UIスレッドで実行
            if (this.IsDisposed) return;
            if (this.InvokeRequired)
            {
                AppTool.UiThread.SafeBeginInvoke(this, new Action(() => TextUpdateCard(filePath, NewText)));
                return;
            }

            // A null replacement text is stored and shown as an empty string.
            string newText = NewText ?? "";

            // ① _entries 側（保存済みの履歴）を更新
            if (_entries != null)
            {
                for (int i = 0; i < _entries.Count; i++)
                {
                    var e = _entries[i];
                    // Matches by exact ordinal path or by PathEqualsLoose, so an entry in another
                    // folder with the same file name can also match. The loop stops at the first
                    // hit, so only one entry changes.
                    if (string.Equals(e.filePath, filePath, StringComparison.Ordinal) ||
                        PathEqualsLoose(e.filePath, filePath))
                    {
                        // text（本文）だけ差し替え
                        _entries[i] = (e.image, newText, e.title, e.filePath);
                        // Stops after the first replaced entry; the changed tuple copy was written
                        // back by index just above.
                        break;
                    }
                }
            }

            // ② いま画面に出ているカード（UI）も更新
            if (_flowPanel != null && !_flowPanel.IsDisposed)
            {
               
                // The same two-way match on the screen side. Only the first matching card is
                // updated, and its place in the row does not change.
                var card = _flowPanel.Controls
                                     .OfType<CoverFlowCard>()
                                     .FirstOrDefault(c => string.Equals(c.FilePath, filePath, StringComparison.Ordinal)
                                                          || PathEqualsLoose(c.FilePath, filePath));
                if (card != null && !card.IsDisposed)
                {

                    // UIは“テキストカード化”だけ行う（移動しない）
                    if (card.TextOverlayLabel != null && !card.TextOverlayLabel.IsDisposed)
                        card.TextOverlayLabel.Text = newText;

                    // When the card already shows an image, only the label text changes and the
                    // picture stays. The text layout below applies only to cards without an image.
                    bool hadImage = card.ThumbnailPictureBox != null && !card.ThumbnailPictureBox.IsDisposed
                                    && card.ThumbnailPictureBox.Image != null;

                    if (!hadImage)
                    {
                        // Text layout: picture box hidden and the label filling the card,
                        // centered. This is the same layout RenderEntries and CreateCards give
                        // text entries.
                        if (card.ThumbnailPictureBox != null && !card.ThumbnailPictureBox.IsDisposed)
                            card.ThumbnailPictureBox.Visible = false;

                        var label = card.TextOverlayLabel;
                        if (label != null && !label.IsDisposed)
                        {
                            label.Visible = true;
                            label.AutoSize = false;
                            label.Dock = System.Windows.Forms.DockStyle.Fill;
                            label.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
                        }
                        // 画像が残っていたら明示的に切る
                        card.ThumbnailPictureBox.Image = null;
                        card.ThumbnailPictureBox.Visible = false;

                        // ラベルは見えるように前面へ
                        label.Visible = true;
                        // Z-order matters with a docked label: the label is raised over the hidden
                        // picture box, then the title above the label so the title stays visible.
                        label.BringToFront();
                        card.TitleLabel?.BringToFront();

                    }
                    // Forces a repaint of the card after its child controls changed.
                    card.Invalidate();
                    
                }
            }
        }

        public void RemoveCard((Image image, string text, string title, string filePath) entry)
        {
            // Entries without a path are ignored, because every lookup below is by path.
            if (string.IsNullOrEmpty(entry.filePath)) return;

            if (this.IsDisposed) return;
            // A worker-thread call re-posts the same entry to the UI thread and returns
            // immediately.
            if (this.InvokeRequired)
            {
                // UIスレッドに投げるときも「同じメソッドを entry をクロージャで」呼ぶ
                AppTool.UiThread.SafeBeginInvoke(this, new Action(() => RemoveCard(entry)));
                return;
            }

            try
            {
                if (_flowPanel == null || _flowPanel.IsDisposed) return;

                // ---- 呼び出し前：スクロール保存 ----
                int scrollX = GetScrollX();
                // Scroll offsets are taken before anything changes; they are the base for the
                // anchor correction at the end.
                int scrollY = GetScrollY();

                string keepFile = null;
                // Content-space X (client Left plus scroll offset) of the anchor card before
                // removal.
                int viewLeftAbs = 0;  // アンカーカードの絶対X座標

                // 削除対象のエントリを解決
                var targetEntry = entry;
                // The stored tuple is preferred over the caller's copy, so the Image disposed
                // later is the one the list actually held. FirstOrDefault on a missing path yields
                // a default tuple with a null filePath, which the check below uses to detect no
                // match.
                if (_entries != null)
                {
                    var found = _entries.FirstOrDefault(e2 =>
                        string.Equals(e2.filePath, entry.filePath, StringComparison.Ordinal));
                    if (!string.IsNullOrEmpty(found.filePath))
                        targetEntry = found;
                }

                // まずカードコントロールを特定
                var cards = _flowPanel.Controls.OfType<CoverFlowCard>().ToList();
                // Card lookup is ordinal on FilePath against the caller's path; null when the
                // entry has no card on screen.
                var card = cards.FirstOrDefault(c =>
                    string.Equals(c.FilePath, entry.filePath, StringComparison.Ordinal));

                // 削除対象が選択中かどうか
                bool removingSelected = (card != null && card.IsSelected);
                // When the selected card is removed, the selection moves to its right neighbour,
                // or to its left one at the end of the row. Example: with cards A, B, C and B
                // selected, C is picked; with C selected, B is picked; a single card leaves none.
                CoverFlowCard futureSelected = null;
                if (removingSelected)
                {
                    int idx = cards.IndexOf(card);
                    if (idx >= 0)
                    {
                        if (idx + 1 < cards.Count) futureSelected = cards[idx + 1];
                        else if (idx - 1 >= 0) futureSelected = cards[idx - 1];
                    }
                }

                // 選択カードがあればそれ優先、なければ右隣優先
                CoverFlowCard anchor = null;
                // The selected card is the preferred anchor, as long as it is not the card being
                // removed and is still in the panel.
                if (_selectedCard != null
                    && !_selectedCard.IsDisposed
                    && !ReferenceEquals(_selectedCard, card)
                    && _flowPanel.Controls.Contains(_selectedCard))
                {
                    anchor = _selectedCard;
                }
                // Otherwise the removed card's neighbour is the anchor, right first, then left.
                // With no card on screen idx is -1 and there is no anchor, so at the end the
                // scroll is only clamped.
                if (anchor == null)
                {
                    int idx = cards.IndexOf(card);
                    if (idx >= 0)
                    {
                        if (idx + 1 < cards.Count) anchor = cards[idx + 1];
                        else if (idx - 1 >= 0) anchor = cards[idx - 1];
                    }
                }

                keepFile = anchor?.FilePath;
                // Example: anchor Left 300 with scroll X 500 gives 800 in content coordinates.
                if (anchor != null) viewLeftAbs = anchor.Left + scrollX;

                // ---- バックエンド除去（見た目変更はしない） ----
                SuspendRedraw(_flowPanel, () =>
                {
                    // Control removal and list removal run under suppressed redraw and layout, so
                    // no frame shows one without the other. Every entry with this exact path is
                    // removed, not just the first.
                    if (card != null)
                    {
                        _flowPanel.Controls.Remove(card);
                        card.Dispose();
                    }

                    if (_entries != null)
                    {
                        _entries.RemoveAll(e => string.Equals(e.filePath, entry.filePath, StringComparison.Ordinal));
                    }
                });

                // 画像エントリならハッシュ表からも除去し、参照が残っていなければ破棄
                if (targetEntry.image != null)
                {
                    // The bucket is found by rehashing the image; entries with this path are
                    // dropped from it and an empty bucket is deleted. Hashing errors are swallowed
                    // so the removal still finishes.
                    try
                    {
                        ulong hash;
                        using (var bmp = new Bitmap(targetEntry.image))
                        {
                            hash = ImageFingerprint.ComputeAverageHash(bmp);
                        }
                        if (_hashLookup != null && _hashLookup.TryGetValue(hash, out var list))
                        {
                            list.RemoveAll(e => string.Equals(e.filePath, entry.filePath, StringComparison.Ordinal));
                            if (list.Count == 0) _hashLookup.Remove(hash);
                        }
                    }
                    catch { }

                    try
                    {
                        // The Image is disposed only when no remaining entry refers to the same
                        // object; the card that showed it was already removed and disposed above.
                        if (_entries == null || !_entries.Any(e => ReferenceEquals(e.image, targetEntry.image)))
                        {
                            targetEntry.image.Dispose();
                        }
                    }
                    catch { /* 破棄失敗は致命的ではない */ }
                }


                // サイズ再計算
                RecalcScrollRangeShrinkToContent();
                // AutoScrollMinSize was shrunk to the remaining cards just before; layout now runs
                // so card positions and DisplayRectangle are current before the offsets are read
                // again.
                _flowPanel.PerformLayout();
                _flowPanel.Invalidate();

                // ---- 選択ハイライトの付け替え ----
                if (removingSelected)
                {
                    // SelectCard centers the new selection, but the anchor correction that follows
                    // sets the final scroll offset.
                    if (futureSelected != null && !futureSelected.IsDisposed) SelectCard(futureSelected);
                    else _selectedCard = null;
                }

                // ---- アンカーの移動分だけスクロールを補正 ----
                int scrollXAfter = GetScrollX();
                // Offsets are read again because shrinking the range can already have moved the
                // view.
                int scrollYAfter = GetScrollY();

                if (!string.IsNullOrEmpty(keepFile))
                {
                    var newCard = FindCardByFilePath(keepFile);
                    if (newCard != null)
                    {
                        int viewLeftAbsAfter = newCard.Left + scrollXAfter;
                        // Worked example: the anchor was at 800 with scroll 500, so at client X
                        // 300. After removing a 200-pixel card to its left, with the scroll still
                        // 500, its Left is 100, or 600 in content space. Delta -200 gives desired
                        // X 300, so the anchor stays at client X 300.
                        int deltaAbs = (viewLeftAbsAfter - viewLeftAbs);
                        int desiredX = scrollX + deltaAbs;
                        SetScrollClamped(desiredX, scrollY);
                    }
                    else
                    {
                        // The anchor file is no longer on screen, so the old offsets are kept,
                        // clamped to the new range.
                        SetScrollClamped(scrollX, scrollY);
                    }
                }
                else
                {
                    SetScrollClamped(scrollX, scrollY);
                }
            }
            catch (Exception ex)
            {
                Console.Beep();
                using (var stat = new ConfirmStatusFrame())
                {
                    stat.DoFade("RemoveCard(Entry) でエラー", null);
                }
                AppTool.Log("【エラー発生個所】RemoveCard(Entry) でエラー - " + ex.Message);
            }
        }

        // カードコレクション上の描画・ロジック削除（描画ロジックは触らない）
        private void DeleteCardCore(CoverFlowCard card)
        {
            // The path is read before the card is disposed so it can still drive the list removal
            // and file deletion afterwards. A path containing the literal tested here skips the
            // file deletion but still leaves the row and the list.
            string filePath = card?.FilePath;
            bool skipPhysicalDelete = filePath?.Contains("<パス>") == true;

            // コレクションから外す & コンテナに remove & dispose
            _flowPanel.Controls.Remove(card);
            // Unlike the anchor-preserving paths, this one neither saves nor corrects the scroll
            // position and does not touch _hashLookup.
            card.Dispose();

            // データリストから該当エントリを除去
            _entries?.RemoveAll(e => string.Equals(e.filePath, filePath, StringComparison.Ordinal));

            // 物理画像の削除（プレビュー等は除外）
            if (!skipPhysicalDelete && !string.IsNullOrEmpty(filePath) && File.Exists(filePath))
            {
                // The file is deleted only when it exists. A failed delete is ignored, so the card
                // and entry are gone even if the file remains.
                try { File.Delete(filePath); } catch { /* ignore */ }
            }

            // 見た目だけ再配置・再描画（Create/Resize は呼ばない）
            _flowPanel.PerformLayout();
            _flowPanel.Invalidate();
        }

        // ファイルパスで削除を依頼する
        public void RequestDeleteByFilePath(string filePath)
        {
            // Same fire-and-forget wrapper as RemoveCard(string): the result is discarded and
            // exceptions are swallowed.
            try { RemoveByFilePath(filePath); }
            catch { /* swallow */ }
        }
        public void RemoveCard(CoverFlowCard card)
        {
            try
            {
                // The lookup that follows is by the card's FilePath, not by reference, so it
                // reaches whatever card or entry currently has that path.
                if (card == null) return;
                RemoveByFilePath(card.FilePath);   // 既存の堅牢な経路に回す
            }
            catch { /* swallow */ }
        }

        private void RemoveDuplicateImages()
        {
            // Groups every image entry in _entries by average hash. Within each group the first
            // entry is kept and the rest are treated as duplicates; because _entries holds the
            // newest first, the newest image of each hash survives.
            var grouped = new Dictionary<ulong, List<(Image image, string text, string title, string path)>>();

            // ハッシュでグループ化
            foreach (var entry in _entries.Where(e => e.image != null))
            {
                ulong hash;
                using (var bmp = new Bitmap(entry.image))
                {
                    hash = ImageFingerprint.ComputeAverageHash(bmp);
                }
                if (!grouped.TryGetValue(hash, out var list))
                {
                    list = new List<(Image, string, string, string)>();
                    grouped[hash] = list;
                }
                list.Add(entry);
            }

            // 類似・完全一致エントリを削除
            foreach (var kv in grouped)
            {
                var group = kv.Value;
                // Starts at 1 so the first member of each group is kept. Example: a group [P, Q,
                // R] keeps P and removes Q and R.
                for (int i = 1; i < group.Count; i++)
                {
                    var dup = group[i];
                    // List.Remove on a value tuple uses field-by-field equality, with the Image
                    // compared by reference, so it removes the matching stored tuple.
                    _entries.Remove(dup);
                    // The duplicate's card, if any, is disposed, its Image disposed and its file
                    // deleted, and the same tuple is taken out of the _hashLookup bucket for this
                    // hash.
                    FindCardByFilePath(dup.path)?.Dispose();
                    dup.image.Dispose();
                    TryDeleteFile(dup.path);
                    // グループからも削除
                    if (_hashLookup.TryGetValue(kv.Key, out var list))
                    {
                        list.Remove(dup);
                    }
                }
            }
        }

        public CoverFlowForm(List<(Image image, string text, string title, string filePath)> entries)
        {
            // Order matters here. The list is assigned before SetupForm, and the panel is added
            // before the buttons so WinForms docks the buttons first and the Fill panel takes the
            // space between them. CreateCards runs last, once both exist.
            InitializeComponent();
            // A null list becomes an empty one, so _entries is non-null from here on for this
            // constructor.
            _entries = entries ?? new List<(Image, string, string, string)>();
            SetupForm();
            InitializeFlowPanel();
            InitializeNavigation();
            CreateCards();
            // Unsubscribing first means each handler ends up attached once, even if this block
            // runs again.
            KeyDown -= CoverFlowForm_KeyDown;
            KeyUp -= CoverFlowForm_KeyUp;
            KeyDown += CoverFlowForm_KeyDown;
            KeyUp += CoverFlowForm_KeyUp;

            // 右上の小アンカー
            _composePill = new Label
            {
                AutoSize = false,
                Size = new Size(160, 24),
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Color.White,
                BackColor = Color.DodgerBlue,
                Visible = false,
                Text = "Compose"
            };
            // Custom paint: a rounded rectangle inset by one pixel, filled with BackColor and
            // outlined in white, with the text drawn centered over it.
            _composePill.Paint += (s, e) =>
            {
                var r = _composePill.ClientRectangle;
                r.Inflate(-1, -1);
                e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                using (var b = new SolidBrush(_composePill.BackColor))
                using (var pen = new Pen(Color.White, 1))
                using (var font = new Font("メイリオ", 9, FontStyle.Bold))
                {
                    // Corner radius 12. Each arc uses a 24 by 24 box at one corner, starting at
                    // 180, 270, 0 and 90 degrees, to go clockwise around the shape.
                    int rad = 12;
                    using (var gp = new System.Drawing.Drawing2D.GraphicsPath())
                    {
                        gp.AddArc(r.X, r.Y, rad * 2, rad * 2, 180, 90);
                        gp.AddArc(r.Right - rad * 2, r.Y, rad * 2, rad * 2, 270, 90);
                        gp.AddArc(r.Right - rad * 2, r.Bottom - rad * 2, rad * 2, rad * 2, 0, 90);
                        gp.AddArc(r.X, r.Bottom - rad * 2, rad * 2, rad * 2, 90, 90);
                        gp.CloseFigure();
                        e.Graphics.FillPath(b, gp);
                        e.Graphics.DrawPath(pen, gp);

                        TextRenderer.DrawText(
                            e.Graphics, _composePill.Text,
                            font,
                            r, Color.White,
                            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                    }
                }
            };
            // 12 pixels from the right edge and 8 from the top. Example: client width 1920 gives X
            // = 1920 - 160 - 12 = 1748. The Resize handler below recomputes the same position.
            _composePill.Location = new Point(ClientSize.Width - _composePill.Width - 12, 8);
            _composePill.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.Controls.Add(_composePill);
            this.Resize += (s, e) => _composePill.Location = new Point(ClientSize.Width - _composePill.Width - 12, 8);
        }

        private void CoverFlowForm_KeyDown(object sender, KeyEventArgs e)
        {
            // KeyPreview is set in SetupForm, so these keys reach the form before the focused card
            // or panel. Either modifier starts a session if none is active.
            if (e.KeyCode == Keys.ShiftKey) { _shiftDown = true; BeginIfNeeded(); e.Handled = true; }
            if (e.KeyCode == Keys.ControlKey) { _ctrlDown = true; BeginIfNeeded(); e.Handled = true; }
            // Escape cancels the session without touching the clipboard, clears every badge and
            // hides the pill.
            if (e.KeyCode == Keys.Escape)
            {
                _composer.Cancel();
                ClearComposeVisuals();
                ShowComposePill(false, null);
                e.Handled = true;
            }
        }
        private void CoverFlowForm_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.ShiftKey) _shiftDown = false;
            if (e.KeyCode == Keys.ControlKey) _ctrlDown = false;

            // Commit waits until both modifiers are up, so switching from Shift to Ctrl
            // mid-session does not end it.
            if (!_shiftDown && !_ctrlDown && _composer.IsActive)
            {
                _composer.CommitToClipboard();
                ClearComposeVisuals();
                ShowComposePill(false, null);
            }
        }
        private void BeginIfNeeded()
        {
            if (_composer.IsActive) return;
            // The mode is fixed when the session starts: Shift held means ClickOrder, otherwise
            // (Ctrl alone) OldToNew. Pressing the other modifier later does not change it, because
            // an active session returns above.
            var mode = _shiftDown ? ComposeMode.ClickOrder : ComposeMode.OldToNew;
            _composer.Begin(mode);
            ClearComposeVisuals();
            ShowComposePill(true, mode);
        }

        // 既存の Title クリック処理から呼ぶ or CoverFlowCard の Click に紐付け
        public void OnCardClickedForCompose(CoverFlowCard card)
        {
            // Clicks are ignored outside a session and for null or disposed cards.
            if (!_composer.IsActive || card == null || card.IsDisposed) return;
            int? rank = _composer.AddFromCard(card); // Shift時のみ順番付け。Ctrl時は番号なし
            // A null rank leaves the card without a badge and out of _composedCards; a value puts
            // that number on the badge.
            if (rank.HasValue)
            {
                card.SetComposeSelected(true, rank.Value);   // バッジに 1,2,3...
                _composedCards.Add(card);
            }
        }

        private void ClearComposeVisuals()
        {
            // Iterates a copy, then empties the set; disposed cards are skipped but still dropped
            // from the set.
            foreach (var c in _composedCards.ToArray())
                if (c != null && !c.IsDisposed) c.SetComposeSelected(false);
            _composedCards.Clear();
        }

        private void ShowComposePill(bool on, ComposeMode? mode)
        {
            if (_composePill == null) return;
            _composePill.Visible = on;
            // The text changes only when showing with a mode; hiding keeps the last text.
            if (on && mode.HasValue)
            {
                _composePill.Text = mode.Value == ComposeMode.ClickOrder
                    ? "Compose: Click-order (Shift)"
                    : "Compose: Chrono (Ctrl)";
            }
            _composePill.Invalidate();
        }

        private void RenderEntries()
        {
            // Rebuilds the row from FormClipboardHistoryViewer's stored history, replacing
            // _entries with the loaded list. Old cards are cleared from the panel inside one
            // redraw-suspended batch.
            if (_flowPanel == null || _flowPanel.IsDisposed) return;

            // 見た目をバタつかせず、スクロールも保ったまま差し替え
            WithRedrawSuspended(_flowPanel, () =>
            {
                // 既存カードを一旦クリア
                _flowPanel.Controls.Clear();

                // 最新の履歴を反映
                _entries = FormClipboardHistoryViewer.Instance.LoadClipboardHistoryEntries();
                // The hash table is rebuilt from the freshly loaded list before any cards are
                // made.
                InitializeHashLookup();
                if (_entries.Count == 0)
                {
                    // 0件ならハッシュ表も空にしておく
                    _hashLookup.Clear();
                }

                foreach (var entry in _entries)
                {
                    // コンストラクタ引数順も統一: (image, text, title, filePath)
                    var card = new CoverFlowCard(entry.image, entry.text, entry.title, entry.filePath);
                    // Display priority is text, then image, then nothing: an entry with non-empty
                    // text shows as a text card even if it also carries an image.
                    if (!string.IsNullOrEmpty(entry.text))
                    {
                        card.ThumbnailPictureBox.Image = null;
                        card.ThumbnailPictureBox.Visible = false;

                        var label = card.TextOverlayLabel;                       // ← ローカル受けしてから使う
                        label.Visible = true;
                        label.Text = entry.text;
                        label.AutoSize = false;
                        label.Dock = DockStyle.Fill;
                        label.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
                        card.TextOverlayLabel.BringToFront();
                        card.TitleLabel?.BringToFront();

                    }
                    else if (entry.image != null)
                    {
                        // 画像あり：テキストは消して画像を見せる
                        card.TextOverlayLabel.Text = "";
                        card.TextOverlayLabel.Visible = false;
                        card.ThumbnailPictureBox.Image = entry.image;
                        card.ThumbnailPictureBox.Visible = true;
                    }
                    else
                    {
                        // 画像もテキストも無い：どちらも隠す
                        card.ThumbnailPictureBox.Image = null;
                        card.ThumbnailPictureBox.Visible = false;
                        card.TextOverlayLabel.Text = "";
                        card.TextOverlayLabel.Visible = false;
                    }

                    // タイトルは常にセット
                    card.TitleLabel.Text = entry.title;

                    // クリックで選択 & コピー（シンプル版）
                    card.Click += (s, e) =>
                    {
                        // A click on the card body selects without scrolling and copies; clicks on
                        // its child controls only select.
                        SelectCard_NoMove(card);
                        CopySelectedCardToClipboard();
                    };
                    card.ThumbnailPictureBox.Click += (s, e) => SelectCard_NoMove(card);
                    card.TextOverlayLabel.Click += (s, e) => SelectCard_NoMove(card);
                    card.TitleLabel.Click += (s, e) => SelectCard_NoMove(card);
                    // 個別削除
                    card.DeleteClicked += (s, e) =>
                    {
                        // Removal goes through RemoveHistoryEntry, which deletes the file and then
                        // calls RemoveByFilePath; exceptions are swallowed here.
                        try { RemoveHistoryEntry(card); } // 親の参照経路で安全に削除
                        catch { }
                    };
                    // Cards are added in list order, so the newest entry becomes the leftmost
                    // card.
                    _flowPanel.Controls.Add(card);
                }
            });
        }

        private void SetupForm()
        {
            // Borderless, topmost strip the full width of the primary screen's working area and
            // 350 pixels high, sitting on its bottom edge. Example: working area (0, 0, 1920,
            // 1040) gives Location (0, 690).
            FormBorderStyle = FormBorderStyle.None;
            TopMost = true;
            Visible = true;
            var wa = Screen.PrimaryScreen.WorkingArea;
            Width = wa.Width;
            Height = 350;
            StartPosition = FormStartPosition.Manual;
            Location = new Point(wa.Left, wa.Bottom - Height);
            BackColor = Color.Black;
            // 90% opacity over a black background.
            Opacity = 0.9;
            // KeyPreview routes KeyDown/KeyUp to the form first, which the compose handlers depend
            // on.
            KeyPreview = true;
            // Runs before InitializeNavigation, so the buttons are still null and the left bar
            // starts at X 0. The Resize handler added in InitializeEdgeBars re-places both bars
            // from the buttons once they exist.
            InitializeEdgeBars();
        }

        private enum EdgeSide { Left, Right }

        // 始端/終端で呼ぶ → バーを軽く光らせるだけの短い演出
        private void ShowEdgeEffect(EdgeSide side)
        {
            // Flashes one red bar at a row end for 180 ms, creating the bars and the timer on
            // first use if needed.
            if (this.IsDisposed) return;

            InitializeEdgeBars();
            if (_edgeBarTimer == null)
            {
                _edgeBarTimer = new System.Windows.Forms.Timer { Interval = 180 };
                _edgeBarTimer.Tick += (s, e) => {
                    _edgeBarTimer.Stop();
                    if (_edgeLeftBar != null) _edgeLeftBar.Visible = false;
                    if (_edgeRightBar != null) _edgeRightBar.Visible = false;
                };
            }

            if (side == EdgeSide.Left && _edgeLeftBar != null)
            {
                _edgeLeftBar.Visible = true;
                _edgeLeftBar.BringToFront();
            }
            else if (side == EdgeSide.Right && _edgeRightBar != null)
            {
                _edgeRightBar.Visible = true;
                _edgeRightBar.BringToFront();
            }

            // Stop then Start restarts the countdown, so repeated hits at an end keep the bar lit
            // until 180 ms after the last one; the tick then hides both bars.
            _edgeBarTimer.Stop();
            _edgeBarTimer.Start();
        }
        // 始端/終端で光るバー
        private System.Windows.Forms.Panel _edgeLeftBar;
        /// <summary>
        /// Red 8-pixel bars placed directly on the form beside the navigation buttons, not inside
        /// the flow panel, so scrolling does not move them.
        /// </summary>
        private System.Windows.Forms.Panel _edgeRightBar;
        private System.Windows.Forms.Timer _edgeBarTimer;

        private void InitializeEdgeBars()
        {
            // Bars are created once and later calls return here, which keeps one pair of bars and
            // one Resize handler.
            if (_edgeLeftBar != null && _edgeRightBar != null) return;

            _edgeLeftBar = new System.Windows.Forms.Panel
            {
                Width = 8,
                Height = this.ClientSize.Height,
                BackColor = Color.FromArgb(220, 255, 64, 64),   // 赤め
                Visible = false,
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left
            };
            _edgeRightBar = new System.Windows.Forms.Panel
            {
                Width = 8,
                Height = this.ClientSize.Height,
                BackColor = Color.FromArgb(220, 255, 64, 64),
                Visible = false,
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Right
            };

            // フォームに直接追加（FlowLayoutPanelに入れない）
            // 左は左ボタンの直右に、右は右ボタンの左に置く
            int leftBtnRight = _btnLeft != null ? _btnLeft.Right : 0;
            _edgeLeftBar.Location = new Point(leftBtnRight, 0);

            // The right bar sits just inside the right button. Example: client width 1920, button
            // width 50 and bar width 8 give X 1862; with no button yet it is 1912. Math.Max keeps
            // it from going negative on a very narrow form.
            int rightBtnLeft = this.ClientSize.Width - (_btnRight != null ? _btnRight.Width : 0) - _edgeRightBar.Width;
            _edgeRightBar.Location = new Point(Math.Max(0, rightBtnLeft), 0);

            this.Controls.Add(_edgeLeftBar);
            this.Controls.Add(_edgeRightBar);
            _edgeLeftBar.BringToFront();
            _edgeRightBar.BringToFront();

            // The hide timer is created here unless ShowEdgeEffect already made it; both create
            // the same 180 ms one-shot.
            if (_edgeBarTimer == null)
            {
                _edgeBarTimer = new System.Windows.Forms.Timer { Interval = 180 };
                _edgeBarTimer.Tick += (s, e) => {
                    _edgeBarTimer.Stop();
                    if (_edgeLeftBar != null) _edgeLeftBar.Visible = false;
                    if (_edgeRightBar != null) _edgeRightBar.Visible = false;
                };
            }

            // 念のためリサイズにも追従
            this.Resize += (s, e) =>
            {
                // On every resize both bars get the full client height and are re-placed from the
                // current button positions.
                if (_edgeLeftBar != null)
                {
                    _edgeLeftBar.Height = ClientSize.Height;
                    int leftBtnRightNow = _btnLeft != null ? _btnLeft.Right : 0;
                    _edgeLeftBar.Location = new Point(leftBtnRightNow, 0);
                }
                if (_edgeRightBar != null)
                {
                    _edgeRightBar.Height = ClientSize.Height;
                    int rightBtnLeftNow = ClientSize.Width - (_btnRight != null ? _btnRight.Width : 0) - _edgeRightBar.Width;
                    _edgeRightBar.Location = new Point(Math.Max(0, rightBtnLeftNow), 0);
                }
            };
        }

        private void InitializeFlowPanel()
        {
            // Returns when a panel already exists, so only the first call creates and adds one.
            if (_flowPanel != null) return;
            // One non-wrapping left-to-right row: cards extend past the right edge, and AutoScroll
            // supplies the horizontal scrollbar that all the scroll helpers work on.
            _flowPanel = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoScroll = true,
                Dock = DockStyle.Fill,
                Padding = new Padding(8),
                BackColor = Color.Transparent
            };
            Controls.Add(_flowPanel);
            // 名称ではなく型・プロパティで有効化（プロジェクトに依存しない）
            EnableFlickerFreeScrolling(_flowPanel);
        }

        private void InitializeNavigation()
        {
            // TabStop false keeps the buttons out of the tab order, so focus and arrow keys stay
            // with the panel.
            _btnLeft = new Button
            {
                Text = "◀",
                Dock = DockStyle.Left,
                Width = 50,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI Symbol", 18, FontStyle.Bold),
                BackColor = Color.Black,
                ForeColor = Color.White,
                TabStop = false // テンキーと競合しないように
            };
            _btnLeft.FlatAppearance.BorderSize = 0;
            // Button clicks share the keyboard's SelectPrevious/SelectNext, including the edge
            // flash at the ends.
            _btnLeft.Click += (s, e) => SelectPrevious();
            // The text turns black while pressed and back to white on release or when the pointer
            // leaves mid-press.
            _btnLeft.MouseDown += (s, e) => _btnLeft.ForeColor = Color.Black;
            _btnLeft.MouseUp += (s, e) => _btnLeft.ForeColor = Color.White;
            _btnLeft.MouseLeave += (s, e) => _btnLeft.ForeColor = Color.White;
            Controls.Add(_btnLeft);
            // 右ボタン
            _btnRight = new Button
            {
                Text = "▶",
                Dock = DockStyle.Right,
                Width = 50,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI Symbol", 18, FontStyle.Bold),
                BackColor = Color.Black,
                ForeColor = Color.White,
                TabStop = false
            };
            _btnRight.FlatAppearance.BorderSize = 0;
            _btnRight.Click += (s, e) => SelectNext();
            _btnRight.MouseDown += (s, e) => _btnRight.ForeColor = Color.Black;
            _btnRight.MouseUp += (s, e) => _btnRight.ForeColor = Color.White;
            _btnRight.MouseLeave += (s, e) => _btnRight.ForeColor = Color.White;
            Controls.Add(_btnRight);
        }
        // 再描画を一時停止して処理 → 完了後に再開（黒フラッシュ対策）
        private static void WithRedrawSuspended(Control c, Action action)
        {
            // Runs the action with painting and layout suspended. Reading Handle forces handle
            // creation first, because WM_SETREDRAW needs a real window to act on.
            if (c == null || c.IsDisposed) return;
            var h = c.Handle; // ハンドル確保
            SendMessage(h, WM_SETREDRAW, IntPtr.Zero, IntPtr.Zero); // 再描画OFF
            try
            {
                // Layout is suspended too, so each Add or Remove inside the action does not
                // re-flow the row.
                c.SuspendLayout();
                action?.Invoke();
            }
            finally
            {
                // The finally block restores layout and painting even if the action throws, and
                // the exception then reaches the caller. ResumeLayout(true) performs the pending
                // layout, and Refresh paints once synchronously.
                c.ResumeLayout(true);
                SendMessage(h, WM_SETREDRAW, new IntPtr(1), IntPtr.Zero); // 再描画ON
                c.Refresh(); // 最後に一度だけ描く
            }
        }

        private static void EnableFlickerFreeScrolling(FlowLayoutPanel flp)
        {
            // DoubleBuffered is protected on Control, so it is set through reflection; if the
            // lookup fails, pi is null and nothing is set.
            if (flp == null) return;
            // Control.DoubleBuffered（protected/internal）を反射で有効化
            var pi = typeof(Control)
                .GetProperty("DoubleBuffered",
                             System.Reflection.BindingFlags.Instance |
                             System.Reflection.BindingFlags.NonPublic);
            pi?.SetValue(flp, true, null);
        }
        // 表示エリアの幅を考慮して、カードを中央へ寄せる
        private void CenterCardInView(Control card, bool centerVertically)
        {
            // Centering used by the restore paths. Unlike the one-argument overload, it works
            // within the current scroll range without growing it first.
            if (_flowPanel == null || card == null || card.IsDisposed) return;

            // 現在のスクロール位置・ビューポート・スクロール上限
            var info = GetViewInfo();
            int scrollY = info.y;
            int viewportW = info.vw;
            int viewportH = info.vh;
            int maxX = info.maxX;
            int maxY = info.maxY;

            // カードの絶対位置（Bounds はスクロール分ずれたクライアント座標なので戻す）
            var r = card.Bounds;
            // Bounds are client coordinates shifted by the scroll, so adding the offsets gives
            // content coordinates. Example: Left 250 at scroll X 1000 is content X 1250.
            r.Offset(info.x, info.y);

            // 中央に寄せるために欲しいスクロール量（クランプ）
            int desiredX = r.Left + r.Width / 2 - viewportW / 2;
            // Example: content left 1250, width 200 and viewport 800 give 1250 + 100 - 400 = 950,
            // which is then clamped to [0, maxX].
            desiredX = Math.Max(0, Math.Min(desiredX, maxX));

            // The vertical position stays as it is unless vertical centering is asked for.
            int desiredY = scrollY;
            if (centerVertically)
            {
                desiredY = r.Top + r.Height / 2 - viewportH / 2;
                desiredY = Math.Max(0, Math.Min(desiredY, maxY));
            }

            _flowPanel.AutoScrollPosition = new Point(desiredX, desiredY);
        }

        private void EnsureDeferredCenterTimer()
        {
            // Created once; later calls reuse the same timer and handler.
            if (_deferredCenterTimer != null) return;
            _deferredCenterTimer = new System.Windows.Forms.Timer { Interval = 10 }; // 10ms程度：Layout直後に一回だけ
            _deferredCenterTimer.Tick += DeferredCenterTimer_Tick;
        }



        public void RequestRestoreSelectionByKey(
            string key,
            bool fallbackFirstIfMissing = true,
            bool centerAfterRestore = true,
            bool centerVertically = false)
        {
            // A blank key clears the key and the centering request and returns; the vertical and
            // fallback flags keep their last values.
            if (string.IsNullOrWhiteSpace(key))
            {
                _pendingRestoreKey = null;
                _pendingCenterAfterRestore = false;
                return;
            }

            // The flags are stored before trying, so the timer tick can reapply them if the cards
            // are not ready yet.
            _pendingRestoreKey = key;
            _pendingCenterAfterRestore = centerAfterRestore;
            _pendingCenterAfterRestoreVert = centerVertically;
            _pendingRestoreFallback = fallbackFirstIfMissing;

            // 1) まずは即時試行
            TryApplyRestoreSelection(fallbackFirstIfMissing);

            // 2) 選択済みならここで表示位置を補正
            var sel = _flowPanel?.Controls.OfType<CoverFlowCard>().FirstOrDefault(c => c.IsSelected && !c.IsDisposed);
            // This lookup finds any selected card, including one selected before this call while
            // the key itself is still pending.
            if (sel != null)
            {
                if (_pendingCenterAfterRestore)
                {
                    // Minimal move first; only if less than 60% of the card's width is then
                    // visible does it fall back to centering. Example: a 200-pixel card needs 120
                    // visible pixels.
                    EnsureCardVisible(sel, _pendingCenterAfterRestoreVert, margin: 8);
                    if (!IsCardMostlyVisibleHoriz(sel, 0.6f))
                    {
                        CenterCardInView(sel, _pendingCenterAfterRestoreVert);
                    }
                }
                else
                {
                    EnsureCardVisible(sel, _pendingCenterAfterRestoreVert, margin: 8);
                }

                // The centering request is one-shot and is cleared once applied here.
                _pendingCenterAfterRestore = false;
                return;
            }
            // 3) 見付からなければ少し待ってからもう一度試行
            EnsureDeferredCenterTimer();
            // No selection yet, because the cards may not exist. Stop then Start restarts the 10
            // ms wait, and DeferredCenterTimer_Tick retries.
            _deferredCenterTimer.Stop();
            _deferredCenterTimer.Start();


        }

        // ---- スクロール計測ヘルパ ----

        /// <summary>
        /// 現在の“可視領域”を返す（x,y はスクロールオフセット。最大値は GetMaxScrollX/Y で算出）
        /// </summary>
        private (int x, int y, int vw, int vh, int maxX, int maxY) GetViewInfo()
        {
            // With no panel everything is zero, so callers that clamp end up at offset 0.
            if (_flowPanel == null) return (0, 0, 0, 0, 0, 0);

            int x = -_flowPanel.AutoScrollPosition.X; // 現在の横スクロール
            int y = -_flowPanel.AutoScrollPosition.Y; // 現在の縦スクロール
            int vw = _flowPanel.ClientSize.Width;      // 可視幅
            int vh = _flowPanel.ClientSize.Height;     // 可視高さ

            // maxX and maxY come from the three-way estimates in GetMaxScrollX/Y rather than from
            // DisplayRectangle alone.
            int maxX = GetMaxScrollX(vw);

            int maxY = GetMaxScrollY(vh);

            return (x, y, vw, vh, maxX, maxY);
        }

        /// <summary>
        /// 横方向の最大スクロール値（内容の実幅と HScroll.LargeChange を考慮）
        /// </summary>
        private int GetMaxScrollX(int vw)
        {
            // Returns the largest of three estimates of the horizontal scroll limit, so the clamp
            // in callers follows whichever source reports the widest content.
            if (_flowPanel == null) return 0;

            // 1) コンテンツの論理サイズから見た上限
            int byDisplay = Math.Max(0, _flowPanel.DisplayRectangle.Width - vw);

            // 2) Scroll プロパティが示す上限
            var hs = _flowPanel.HorizontalScroll;
            // Scrollbar limit: Maximum - LargeChange + 1. Example: Maximum 2999 and LargeChange
            // 800 give 2200.
            int byScroll = Math.Max(0, hs.Maximum - hs.LargeChange + 1);

            // 3) もう一つの安全弁：子コントロールの右端から実コンテンツ幅を逆算
            int contentRight = 0;
            foreach (Control c in _flowPanel.Controls)
            {
                if (!c.Visible) continue;
                // Right edge of the furthest visible child plus its right margin; hidden children
                // are skipped. Bounds are client coordinates, so this is measured at the current
                // scroll position.
                contentRight = Math.Max(contentRight, c.Right + c.Margin.Right);
            }
            contentRight += _flowPanel.Padding.Right;
            int byMeasure = Math.Max(0, contentRight - vw);

            // Example: DisplayRectangle width 3000 with viewport 800 gives 2200, the scrollbar
            // also gives 2200, and a measured content right of 3108 gives 2308, so 2308 is
            // returned.
            return Math.Max(byDisplay, Math.Max(byScroll, byMeasure));
        }

        /// <summary>
        /// Vertical counterpart of GetMaxScrollX, using the same three estimates.
        /// </summary>
        private int GetMaxScrollY(int vh)
        {
            if (_flowPanel == null) return 0;

            // 1) DisplayRectangle
            int byDisplay = Math.Max(0, _flowPanel.DisplayRectangle.Height - vh);

            // 2) Scroll プロパティが示す上限
            var vs = _flowPanel.VerticalScroll;
            int byScroll = Math.Max(0, vs.Maximum - vs.LargeChange + 1);

            // 3) 子コントロールから実測（保険）
            int contentBottom = 0;
            foreach (Control c in _flowPanel.Controls)
            {
                if (!c.Visible) continue;
                contentBottom = Math.Max(contentBottom, c.Bottom + c.Margin.Bottom);
            }
            contentBottom += _flowPanel.Padding.Bottom;
            int byMeasure = Math.Max(0, contentBottom - vh);

            return Math.Max(byDisplay, Math.Max(byScroll, byMeasure));
        }

        // ---- 可視性保証（往復しない1回移動） ----

        /// <summary>
        /// カード card がビューポート内（左右のどちらか）に見えるようにする。
        /// 中央寄せが不要な場合に使う（最小移動）。
        /// </summary>
        private void EnsureCardVisible(Control card, bool centerVertically, int margin = 8)
        {
            // Scrolls as little as possible to bring the card inside the viewport with margin
            // pixels of room; a card already inside leaves the horizontal offset unchanged.
            if (_flowPanel == null || card == null || card.IsDisposed) return;

            var info = GetViewInfo();
            int x = info.x, y = info.y, vw = info.vw, vh = info.vh;
            int maxX = info.maxX, maxY = info.maxY;

            int left = x;
            int right = x + vw;
            int top = y;
            int bottom = y + vh;

            var r = card.Bounds;
            r.Offset(x, y); // クライアント座標 → 絶対座標

            // 横方向：既に見えているなら動かさない／はみ出しているときだけ最小移動
            int dx = 0;
            // Example: the view spans 1000 to 1800 with margin 8 and the card spans 1750 to 1950
            // in content space. The right edge is past 1792, so dx = 158 and the target X becomes
            // 1158.
            if (r.Left < left + margin) dx = (r.Left - (left + margin));
            else if (r.Right > right - margin) dx = (r.Right - (right - margin));
            // dx > 0 で「右に寄せる」、dx < 0 で「左に寄せる」

            // 縦方向：centerVertically の時のみ中央へ。それ以外は見えていなければ最小移動
            int dy = 0;
            if (centerVertically)
            {
                // Vertical centering moves the card's middle to the viewport's middle, whether or
                // not the card was already visible.
                dy = (r.Top + r.Height / 2) - (top + vh / 2);
            }
            else
            {
                if (r.Top < top + margin) dy = (r.Top - (top + margin));
                else if (r.Bottom > bottom - margin) dy = (r.Bottom - (bottom - margin));
            }

            // 目標スクロール位置（正値）
            int targetX = Math.Max(0, Math.Min(x + dx, maxX));
            // Both targets are clamped to [0, max] before assigning.
            int targetY = Math.Max(0, Math.Min(y + dy, maxY));

            _flowPanel.AutoScrollPosition = new Point(targetX, targetY);
        }

        /// <summary>
        /// カードがビューポート横方向に「たっぷり見えている」かざっくり判定
        /// （余白込みの矩形交差率で判定する軽量版）
        /// </summary>
        private bool IsCardMostlyVisibleHoriz(Control card, float ratio, int margin = 2)
        {
            // A missing panel or card counts as visible, which makes callers skip any extra
            // centering.
            if (_flowPanel == null || card == null || card.IsDisposed) return true;
            // The ratio is clamped to [0.01, 0.99], so neither a zero nor a full-width requirement
            // reaches the comparison.
            ratio = Math.Max(0.01f, Math.Min(0.99f, ratio));

            var info = GetViewInfo();
            int x = info.x, vw = info.vw;
            int left = x;
            int right = x + vw;

            var r = card.Bounds;
            r.Offset(x, 0); // クライアント座標 → 絶対座標

            // 可視矩形との交差幅（水平のみ）
            int visLeft = Math.Max(r.Left, left + margin);
            // The visible width is the overlap of the card with the viewport shrunk by margin on
            // each side; no overlap gives 0.
            int visRight = Math.Min(r.Right, right - margin);

            // Example: card 1700-1900 and view 1000-1800 with margin 2 overlap from 1700 to 1798,
            // 98 pixels. That is below the 120 needed for ratio 0.6 on a 200-pixel card, so the
            // result is false.
            int visW = Math.Max(0, visRight - visLeft);
            // 幅の ratio 分見えているかだけを判定（縦は触れない）
            return visW >= (int)Math.Ceiling(card.Width * ratio);
        }

        /// <summary>
        /// Same suspend-run-resume sequence as WithRedrawSuspended; the removal paths use this one.
        /// </summary>
        private static void SuspendRedraw(System.Windows.Forms.Control c, System.Action action)

        {
            if (c == null || c.IsDisposed) return;

            // ハンドル確保（未作成だと SendMessage が沈黙することがある）
            var h = c.Handle;
            SendMessage(h, WM_SETREDRAW, System.IntPtr.Zero, System.IntPtr.Zero); // 再描画OFF

            try
            {
                c.SuspendLayout();
                action?.Invoke();
            }
            finally
            {
                c.ResumeLayout(true);
                SendMessage(h, WM_SETREDRAW, new System.IntPtr(1), System.IntPtr.Zero); // 再描画ON
                c.Refresh(); // 最後に一度だけ描く
            }
        }
        /// <summary>
        /// Turns on double buffering for the panel and wires a 1 ms one-shot timer, so Layout and
        /// Resize bursts end in one recenter of _selectedCard. It also makes each added control
        /// hand focus back to the panel. _flowPanel must exist first.
        /// </summary>
        private void InitCenteringHelpers()
        {
            // フリッカー抑止（protected を BindingFlags.NonPublic でアクセスして true）
            typeof(Control)
                .GetProperty("DoubleBuffered", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                ?.SetValue(_flowPanel, true, null);

            // Each event stops and restarts the timer, so only the last event of a burst leads to
            // a tick.
            _recenterTimer = new System.Windows.Forms.Timer { Interval = 1 };
            _recenterTimer.Tick += (s, e) =>
            {
                _recenterTimer.Stop();
                if (_selectedCard != null && !_selectedCard.IsDisposed)
                    CenterCardInView(_selectedCard);
            };

            // レイアウトや表示領域が変わったら再センター（1msで合流）
            _flowPanel.Layout += (s, e) => { _recenterTimer.Stop(); _recenterTimer.Start(); };
            _flowPanel.Resize += (s, e) => { _recenterTimer.Stop(); _recenterTimer.Start(); };

            // カード追加時はパネルにフォーカスを戻す
            _flowPanel.ControlAdded += (s, e) =>
            {
                // BeginInvoke defers the focus change until after the add has finished.
                _flowPanel.BeginInvoke((System.Action)(() => _flowPanel.Focus()));
            };

        }


        // 端の通知を連打しないためのガード
        private DateTime _lastEdgeNoticeAt = DateTime.MinValue;

        // 端に達したことを知らせる（クールダウン付き）
        private void ShowEdgeNotice(string message, int cooldownMs = 800)
        {
            // Notices closer together than cooldownMs are dropped. Example: with 800 ms, a second
            // call 500 ms after the first is ignored and one 900 ms later is shown. The MinValue
            // start lets the first call through.
            var now = DateTime.Now;
            if ((now - _lastEdgeNoticeAt).TotalMilliseconds < cooldownMs) return;
            _lastEdgeNoticeAt = now;

            // 既存のポップアップ演出を流用
            try
            {
                // If the status frame fails, the system asterisk sound plays instead.
                using (var stat = new ConfirmStatusFrame())
                {
                    stat.DoFade(message, null);
                }
            }
            catch
            {
                // 失敗したら最後の手段でビープ
                System.Media.SystemSounds.Asterisk.Play();
            }
        }

        private void SelectPrevious()
        {
            try
            {
                var cards = _flowPanel.Controls.OfType<CoverFlowCard>().ToList();
                if (cards.Count == 0) return;
                // Index in left-to-right order, or -1 when nothing is selected.
                int idx = cards.FindIndex(c => c.IsSelected);
                // idx <= 0 covers both the first card and no selection: the first card is selected
                // and centered and the left bar flashes.
                if (idx <= 0)
                {
                    // 左端：先頭を選択して端の演出
                    var first = cards[0];
                    SelectCard(first);
                    CenterCardInView(first);
                    ShowEdgeEffect(EdgeSide.Left);
                    return;
                }

                // Normal step: select the left neighbour and center it. SelectCard already
                // centers, so the explicit call repeats it after _selectedCard is set.
                var prev = cards[idx - 1];
                SelectCard(prev);
                CenterCardInView(prev);
            }
            catch (Exception ex)
            {
                // Errors here only beep and log; no popup is shown.
                Console.Beep();
                AppTool.Log("【エラー発生個所】SelectPrevious - " + ex.Message);
            }

        }

        /// <summary>
        /// Centering for keys and buttons: goes through the Core version, which first widens the
        /// scroll range for the card.
        /// </summary>
        private void CenterCardInView(Control card) => CenterCardInViewCore(card, centerVertically: false);

        private void CenterCardInViewCore(Control card, bool centerVertically)
        {
            // Centers the card horizontally in up to two tries. It grows the range, lays out and
            // sets the centered offset. If less than 60% of the card is then visible, it grows and
            // lays out again and recomputes with a fresh viewport and maxima.
            if (_flowPanel == null || card == null || card.IsDisposed) return;

            // 必要ならここで範囲を広げておく
            EnsureScrollRangeFor(card);
            // Layout runs after the range change, so DisplayRectangle and the scroll maxima read
            // next include the new width.
            _flowPanel.PerformLayout();

            // 可視領域と最大値を取得
            var info = GetViewInfo();
            int y = info.y;
            int vw = info.vw;
            int vh = info.vh;
            int maxX = info.maxX;
            int maxY = info.maxY;

            // カードの位置（絶対座標）
            var r = card.Bounds;
            r.Offset(info.x, info.y);

            // 横方向の理想値 = カードの中心がビューポート中央に来るオフセット
            int desiredX = r.Left + r.Width / 2 - vw / 2;
            desiredX = Math.Max(0, Math.Min(desiredX, maxX));

            // 縦は中央へ（必要なら）
            int desiredY = centerVertically ? Math.Max(0, Math.Min(r.Top + r.Height / 2 - vh / 2, maxY)) : y;

            // 一回で目的値へ
            _flowPanel.AutoScrollPosition = new Point(desiredX, desiredY);

            // カードが十分見えていなければ追加で動かす
            if (!IsCardMostlyVisibleHoriz(card, 0.6f))
            {
                // 再レイアウト後に再度 maxX を再取得
                EnsureScrollRangeFor(card);
                _flowPanel.PerformLayout();

                var info2 = GetViewInfo();
                int y2 = info2.y;
                int vw2 = info2.vw;
                int vh2 = info2.vh;
                int maxX2 = info2.maxX;
                int maxY2 = info2.maxY;

                // The content-space rectangle from before the first scroll is reused; content
                // coordinates do not depend on the scroll offset.
                int desiredX2 = r.Left + r.Width / 2 - vw2 / 2;
                desiredX2 = Math.Max(0, Math.Min(desiredX2, maxX2));

                int desiredY2 = centerVertically ? Math.Max(0, Math.Min(r.Top + r.Height / 2 - vh2 / 2, maxY2)) : y2;

                _flowPanel.AutoScrollPosition = new Point(desiredX2, desiredY2);
            }
        }


        /// <summary>
        /// One centering attempt that reports success as at least 60% horizontal visibility. card
        /// must be non-null, since this method has no null guard.
        /// </summary>
        private bool TryCenterOnce(Control card, bool centerVertically)
        {
            var info = GetViewInfo();
            int y = info.y, vw = info.vw, vh = info.vh;
            int maxX = info.maxX, maxY = info.maxY;

            var r = card.Bounds;
            r.Offset(info.x, info.y); // クライアント座標 → 絶対座標

            int desiredX = r.Left + r.Width / 2 - vw / 2;
            desiredX = Math.Max(0, Math.Min(desiredX, maxX));

            int desiredY = y;
            if (centerVertically)
            {
                desiredY = r.Top + r.Height / 2 - vh / 2;
                desiredY = Math.Max(0, Math.Min(desiredY, maxY));
            }

            // クランプされてしまった時（右端すぐの場合など）
            if (desiredX == maxX && r.Right < desiredX + vw - 4)
            {
                // maxX を取り直して寄せる
                int newMaxX = GetMaxScrollX(vw);
                // Reached when the target hit maxX while the card's right edge is still more than
                // 4 px left of the viewport's right edge. The limit is read again and the target
                // clamped again, which can only lower it.
                desiredX = Math.Max(0, Math.Min(desiredX, newMaxX));
            }

            _flowPanel.AutoScrollPosition = new Point(desiredX, desiredY);

            return IsCardMostlyVisibleHoriz(card, 0.60f);
        }

        /// <summary>
        /// Grows AutoScrollMinSize so the card's right edge plus margin, padding and 80 pixels of
        /// slack fits. It never shrinks the width and leaves the height unchanged.
        /// </summary>
        private void EnsureScrollRangeFor(Control card)
        {
            if (_flowPanel == null || card == null || card.IsDisposed) return;

            // Content-space right edge needed for the card. Example: client Right 700 at scroll
            // 1200, margin 3 and padding 8 give 1911; with SAFE 80 the minimum width becomes 1991
            // if it was below that.
            int needRight = card.Right + GetScrollX() + card.Margin.Right + _flowPanel.Padding.Right;
            const int SAFE = 80; // 余白：縦スクロールバー有無の揺れ吸収（多少大きめ）

            if (needRight + SAFE > _flowPanel.AutoScrollMinSize.Width)
            {
                _flowPanel.SuspendLayout();
                _flowPanel.AutoScrollMinSize = new System.Drawing.Size(
                    needRight + SAFE,
                    _flowPanel.AutoScrollMinSize.Height
                );
                _flowPanel.ResumeLayout(true);
            }
        }


        // 子コントロールを走査して、必要な最小サイズを再計算
        private void RecalcScrollRange()
        {
            // Grows AutoScrollMinSize to cover all visible children plus padding and 2 pixels.
            // Taking the Max with the current size means it never shrinks, which is the difference
            // from RecalcScrollRangeShrinkToContent.
            if (_flowPanel == null || _flowPanel.IsDisposed) return;

            int maxW = 0, maxH = 0;
            foreach (Control c in _flowPanel.Controls)
            {
                if (c.Visible)
                {
                    maxW = Math.Max(maxW, c.Right + c.Margin.Right);
                    maxH = Math.Max(maxH, c.Bottom + c.Margin.Bottom);
                }
            }
            maxW += _flowPanel.Padding.Right + 2;
            maxH += _flowPanel.Padding.Bottom + 2;

            // 横（AutoScroll は最小値を参照するため下限を足しておく）
            var cur = _flowPanel.AutoScrollMinSize;
            int w = Math.Max(cur.Width, maxW);
            int h = Math.Max(cur.Height, maxH);

            // Assigning AutoScrollMinSize triggers layout, so it is set only when a value changed.
            if (w != cur.Width || h != cur.Height)
            {
                _flowPanel.AutoScrollMinSize = new Size(w, h);
            }
        }

        // 取得：横・縦スクロール座標
        private int GetScrollX()
        {
            if (_flowPanel == null || _flowPanel.IsDisposed) return 0;
            // Positive offset, the negation of AutoScrollPosition; 0 when there is no usable
            // panel.
            return -_flowPanel.AutoScrollPosition.X;
        }
        private int GetScrollY()
        {
            if (_flowPanel == null || _flowPanel.IsDisposed) return 0;
            return -_flowPanel.AutoScrollPosition.Y;
        }

        // 指定の値にクランプしてセット（スクロール範囲内に収める）
        private void SetScrollClamped(int x, int y)
        {
            // Clamps against DisplayRectangle only, not the three-way estimate of GetMaxScrollX,
            // then assigns. Example: x -40 becomes 0; x 5000 with DisplayRectangle width 3000 and
            // viewport 800 becomes 2200.
            if (_flowPanel == null || _flowPanel.IsDisposed) return;
            int vw = _flowPanel.ClientSize.Width;
            int vh = _flowPanel.ClientSize.Height;

            int maxX = Math.Max(0, _flowPanel.DisplayRectangle.Width - vw);
            int maxY = Math.Max(0, _flowPanel.DisplayRectangle.Height - vh);

            x = Math.Max(0, Math.Min(x, maxX));
            y = Math.Max(0, Math.Min(y, maxY));

            _flowPanel.AutoScrollPosition = new Point(x, y);
        }

        // 常に“現在の実コンテンツ”に合わせてサイズを詰める
        private void RecalcScrollRangeShrinkToContent()
        {
            // Sets AutoScrollMinSize to exactly the visible children plus padding and 2 pixels,
            // floored at the panel's client size. After removals the range can therefore shrink,
            // leaving no offset past the last card.
            if (_flowPanel == null || _flowPanel.IsDisposed) return;

            int maxW = 0, maxH = 0;
            foreach (Control c in _flowPanel.Controls)
            {
                if (!c.Visible) continue;
                maxW = Math.Max(maxW, c.Right + c.Margin.Right);
                maxH = Math.Max(maxH, c.Bottom + c.Margin.Bottom);
            }
            // わずかな余白（端まで張り付かない配慮）
            maxW += _flowPanel.Padding.Right + 2;
            maxH += _flowPanel.Padding.Bottom + 2;

            var minClient = _flowPanel.ClientSize; // 画面外へは行かない
            // Example: two cards ending at 430, plus margin 3, padding 8 and 2, give 443. With a
            // client width of 1800 the minimum width becomes 1800, so no horizontal scroll is
            // left.
            int w = Math.Max(minClient.Width, maxW);
            int h = Math.Max(minClient.Height, maxH);

            // すでに適切ならムダに触らない
            var cur = _flowPanel.AutoScrollMinSize;
            if (cur.Width != w || cur.Height != h)
                _flowPanel.AutoScrollMinSize = new Size(w, h);
        }

        private CoverFlowCard FindCardByFilePath(string filePath)
        {
            if (string.IsNullOrEmpty(filePath) || _flowPanel == null) return null;
            // Exact ordinal match that skips disposed cards; returns the leftmost match or null.
            return _flowPanel.Controls.OfType<CoverFlowCard>()
                                      .FirstOrDefault(c => !c.IsDisposed
                                                           && string.Equals(c.FilePath, filePath, StringComparison.Ordinal));
        }


        // 画面を崩さず、アンカーカードの位置を保ちながら削除
        private void DeleteCardControlAndKeepView(CoverFlowCard card, string filePath)
        {
            // Removes a card that has no stored entry while keeping the view steady. It uses the
            // same anchor choice and scroll correction as RemoveCard(entry), but does no hash,
            // image or file cleanup and does not change the selection.
            if (_flowPanel == null || _flowPanel.IsDisposed) return;
            if (card == null || card.IsDisposed) return;

            // いまの見た目(スクロール量)を保持しておく
            int savedX = GetScrollX();
            int savedY = GetScrollY();

            // 選択カードがあればそれ、なければ右隣（無ければ左隣）をアンカーにする
            CoverFlowCard anchor = null;
            if (_selectedCard != null
                && !_selectedCard.IsDisposed
                && !ReferenceEquals(_selectedCard, card)
                && _flowPanel.Controls.Contains(_selectedCard))
            {
                anchor = _selectedCard;
            }
            if (anchor == null)
            {
                // Disposed cards are filtered out before indexing, so the neighbours are live
                // cards.
                var cardsList = _flowPanel.Controls.OfType<CoverFlowCard>().Where(c => !c.IsDisposed).ToList();
                int idx = cardsList.IndexOf(card);
                if (idx >= 0)
                {
                    if (idx + 1 < cardsList.Count) anchor = cardsList[idx + 1];
                    else if (idx - 1 >= 0) anchor = cardsList[idx - 1];
                }
            }

            string keepFile = anchor?.FilePath;
            int viewLeftAbs = anchor != null ? anchor.Left + savedX : 0;

            // 見た目だけ触る。Create/Resize は呼ばない。
            SuspendRedraw(_flowPanel, () =>
            {
                _flowPanel.Controls.Remove(card);
                card.Dispose();
            });

            // Any entry with this exact path is dropped too, in case one exists.
            _entries?.RemoveAll(e => string.Equals(e.filePath, filePath, StringComparison.Ordinal));

            // 可視矩形を最新に（Right/Bottom が NG だと末端が隠れる）
            RecalcScrollRangeShrinkToContent();

            // 念のためレイアウトを確定してから描画更新
            _flowPanel.PerformLayout();
            _flowPanel.Invalidate();

            // アンカーの移動分だけスクロールを補正
            int scrollXAfter = GetScrollX();
            int scrollYAfter = GetScrollY();

            if (!string.IsNullOrEmpty(keepFile))
            {
                var newCard = FindCardByFilePath(keepFile);
                if (newCard != null)
                {
                    int viewLeftAbsAfter = newCard.Left + scrollXAfter;
                    // The scroll moves by however far the anchor moved in content space; see the
                    // worked example in RemoveCard(entry).
                    SetScrollClamped(savedX + (viewLeftAbsAfter - viewLeftAbs), savedY);
                    return;
                }
            }

            SetScrollClamped(savedX, savedY);
        }

        // 既存の描画ロジックは維持しつつ、レイアウトを確定してから範囲を再計算
        private void FinalizeLayoutAndRevealSelection()
        {
            // Grows the range, lays out, then reveals the selected card with the same rule as the
            // restore paths: minimal move, then centering if it is under 60% visible, using the
            // stored vertical-centering flag.
            if (_flowPanel == null || _flowPanel.IsDisposed) return;

            RecalcScrollRange();           // ← 描画変更後に追加（消失防止）
            _flowPanel.PerformLayout();

            // 選択維持
            var sel = _flowPanel.Controls.OfType<CoverFlowCard>().FirstOrDefault(c => c.IsSelected && !c.IsDisposed);
            if (sel != null)
            {
                EnsureCardVisible(sel, _pendingCenterAfterRestoreVert, margin: 8);
                if (!IsCardMostlyVisibleHoriz(sel, 0.6f))
                {
                    CenterCardInView(sel, _pendingCenterAfterRestoreVert);
                }
            }
        }

        private const bool WRAP_SELECTION = false; // 端ガードなら false（既定）
        private void SelectNext()
        {
            try
            {
                // Cards in left-to-right order; an empty row does nothing.
                var cards = _flowPanel.Controls.OfType<CoverFlowCard>().ToList();
                if (cards.Count == 0) return;

                int idx = cards.FindIndex(c => c.IsSelected);
                // With no selection idx is treated as 0, so the next step selects cards[1]; with a
                // single card it goes straight to the end guard.
                if (idx < 0) idx = 0;

                // ★ 終端ガード
                if (idx >= cards.Count - 1)
                {
                    // 末尾カードを中央でロック（移動しない）
                    var last = cards.Last();
                    // At the last card it reselects and centers that card and flashes the right
                    // bar, rather than wrapping to the first.
                    SelectCard(last);
                    CenterCardInView(last);
                    ShowEdgeEffect(EdgeSide.Right);
                    return;
                }

                var next = cards[idx + 1];
                SelectCard(next);
                CenterCardInView(next);
            }
            catch (Exception ex)
            {
                Console.Beep();
                AppTool.Log("【エラー発生個所】SelectNext - " + ex.Message);
            }
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // These keys are handled before the focused control sees them. keyData carries
            // modifiers, so only bare Left/Right match, and Shift+Left falls through to the base
            // call.
            if (keyData == Keys.Left) { SelectPrevious(); return true; }
            if (keyData == Keys.Right) { SelectNext(); return true; }

            // Space or Enter copies the selected card without changing the selection.
            if (keyData == Keys.Space || keyData == Keys.Return)
            {
                CopySelectedCardToClipboard();
                return true;
            }

            if (keyData == Keys.Delete || keyData == Keys.Back)
            {
                // Delete and Backspace remove the selected card's file and entry, then ask the
                // history viewer, if open, to refresh its lists. True is returned even when
                // nothing was selected, so the key goes no further.
                var selected = _flowPanel.Controls.OfType<CoverFlowCard>().FirstOrDefault(c => c.IsSelected);
                if (selected != null)
                {
                    RemoveHistoryEntry(selected);
                }

                if (FormClipboardHistoryViewer.Instance != null && !FormClipboardHistoryViewer.Instance.IsDisposed)
                {
                    FormClipboardHistoryViewer.Instance.Text_and_Image_Update();
                }
                return true;
            }


            return base.ProcessCmdKey(ref msg, keyData);
        }

        // ファイル削除（安全版）＋ RemoveByFilePath への委譲
        public bool RemoveHistoryEntry(CoverFlowCard card)
        {
            // Deletes the file first, then removes the card and entry by path. A failed delete is
            // reported but the removal still goes on, and the result is whatever RemoveByFilePath
            // returns.
            if (card == null) return false;

            string path = card.FilePath;

            try
            {
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                    File.Delete(path);
            }
            catch (Exception ex)
            {
                Console.Beep();
                using (var stat = new ConfirmStatusFrame())
                {
                    stat.DoFade("ファイル削除エラー", null);
                }
                AppTool.Log("【エラー発生個所】RemoveHistoryEntry でエラー - " + ex.Message);
            }

            // FilePath基準で同期削除
            return RemoveByFilePath(path);
        }


        // 2 つのビットマップが完全一致しているかを確認
        private bool AreBitmapsEqual(Image img1, Image img2)
        {
            // Exact pixel comparison; null or a size mismatch gives false. Both images are copied
            // into Bitmaps so GetPixel works whatever the Image subtype, and the cost grows with
            // width times height.
            if (img1 == null || img2 == null) return false;
            if (img1.Width != img2.Width || img1.Height != img2.Height) return false;

            // ピクセルを 1 つずつ比較して判定する方式（小さな画像であれば高速に動く）
            using (var b1 = new Bitmap(img1))
            using (var b2 = new Bitmap(img2))
            {
                for (int y = 0; y < b1.Height; y++)
                {
                    for (int x = 0; x < b1.Width; x++)
                    {
                        if (b1.GetPixel(x, y) != b2.GetPixel(x, y))
                            return false;
                    }
                }
            }
            return true;
        }

        public void PrependEntry((Image image, string text, string title, string filePath) entry)
        {
            try
            {
                // ===== 画像：同一ハッシュの旧エントリを除去 =====
                if (entry.image != null)
                {
                    // The new image's average hash; the temporary Bitmap is disposed and the
                    // entry's Image is kept.
                    ulong newHash;
                    using (var bmp = new Bitmap(entry.image))
                        newHash = ImageFingerprint.ComputeAverageHash(bmp);

                    // Every older entry in this bucket is treated as the same image. Each one is
                    // removed with its card, its Image disposed and its file deleted before the new
                    // entry goes in. No card is created for the new entry here.
                    if (!_hashLookup.TryGetValue(newHash, out var list))
                    {
                        list = new List<(Image, string, string, string)>();
                        _hashLookup[newHash] = list;
                    }
                    else
                    {
                        // 同一ハッシュの旧エントリを見た目/データから同時に除去
                        foreach (var old in list.ToList())
                        {
                            // List.Remove matches by tuple value, so the first equal tuple is
                            // taken from each list.
                            list.Remove(old);
                            _entries.Remove(old);
                            // The old card is disposed without an explicit Remove; disposing a
                            // WinForms control also takes it out of its parent's Controls
                            // collection.
                            FindCardByFilePath(old.filePath)?.Dispose();
                            old.image.Dispose();
                            TryDeleteFile(old.filePath);
                        }
                    }

                    // 追加して UI 最上段
                    list.Add(entry);
                    // The new entry goes into its bucket and to index 0 of the list.
                    // RemoveDuplicateImages then re-hashes every image entry and removes the later
                    // members of any group that shares a hash.
                    _entries.Insert(0, entry);
                    RemoveDuplicateImages();
                }
                else
                {
                    // ===== テキスト：同一内容削除→先頭追加の徹底 =====
                    foreach (var old in _entries.Where(e => e.image == null && e.text == entry.text && e.title == entry.title).ToList())
                    {
                        // Text entries count as the same when text and title both match exactly;
                        // the path is ignored. The old files are deleted, but their cards are not
                        // touched here.
                        _entries.Remove(old);
                        TryDeleteFile(old.filePath);
                    }
                    // The new text entry becomes index 0; this path creates no card.
                    _entries.Insert(0, entry);
                }
            }
            catch (Exception ex)
            {
                Console.Beep();
                using (var stat = new ConfirmStatusFrame())
                {
                    stat.DoFade("PrependEntry でエラー", null);
                }
                AppTool.Log("【エラー発生個所】PrependEntry でエラー - " + ex.Message);
            }
        }

        public void AddNewTextEntry((Image image, string text, string title, string filePath) entry)
        {
            // Moves to the UI thread like the other mutators, posting the same tuple.
            if (this.IsDisposed) return;
            if (this.InvokeRequired)
            {
                AppTool.UiThread.SafeBeginInvoke(this, new Action(() => AddNewTextEntry(entry)));
                return;
            }

            try
            {
                // Creates the list or the panel when missing, so the method also works on the form
                // built by Instance.
                if (_entries == null) _entries = new System.Collections.Generic.List<(Image, string, string, string)>();
                if (_flowPanel == null || _flowPanel.IsDisposed) InitializeFlowPanel();

                // The new entry is always text-only: any image is dropped, a null path becomes
                // empty and an empty title becomes the default literal.
                var newEntry = (
                    image: (Image)null,
                    text: entry.text ?? "",
                    title: string.IsNullOrEmpty(entry.title) ? "テキスト" : entry.title,
                    filePath: entry.filePath ?? ""
                );
                // Empty text returns before any removal, so nothing changes for it.
                if (string.IsNullOrEmpty(newEntry.text)) return;

                // 同一タイトル・同一本文で別パスの旧エントリを集める
                var dupPaths = _entries
                    .Where(e => e.image == null
                          && e.title == newEntry.title
                          && e.text == newEntry.text
                          && !PathEqualsLoose(e.filePath, newEntry.filePath))
                    .Select(e => e.filePath)
                    .Where(p => !string.IsNullOrEmpty(p))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // ---- ここから UI 更新は一括再描画ロックで囲む（黒フラッシュ抑止）----
                WithRedrawSuspended(_flowPanel, () =>
                {
                    // 1) 旧物を UI / _entries ともどもパージ
                    foreach (var p in dupPaths)
                    {
                        // Each duplicate path loses its card, every entry matching it loosely, and
                        // its file. A duplicate here has the same title and text but a different
                        // file by PathEqualsLoose, and the paths were made distinct ignoring case
                        // before the batch.
                        if (_flowPanel != null && !_flowPanel.IsDisposed)
                        {
                            var oldCard = _flowPanel.Controls.OfType<CoverFlowCard>()
                                          .FirstOrDefault(c => PathEqualsLoose(c.FilePath, p));
                            if (oldCard != null)
                            {
                                _flowPanel.Controls.Remove(oldCard);
                                oldCard.Dispose();
                            }
                        }
                        // Loose matching here can also remove entries in other folders that share
                        // the file name.
                        _entries.RemoveAll(e => PathEqualsLoose(e.filePath, p));
                        TryDeleteFile(p);
                    }

                    // 2) 新規と同じパスが残っていたらそれも除去（完全上書き）
                    if (!string.IsNullOrEmpty(newEntry.filePath))
                    {
                        // UI
                        var sameCard = _flowPanel.Controls.OfType<CoverFlowCard>()
                                       .FirstOrDefault(c => PathEqualsLoose(c.FilePath, newEntry.filePath));
                        // A card or entries already holding the new path are removed, so the new
                        // entry fully replaces them. The file is kept, because it is the new
                        // entry's own file.
                        if (sameCard != null)
                        {
                            _flowPanel.Controls.Remove(sameCard);
                            sameCard.Dispose();
                        }
                        // データ
                        _entries.RemoveAll(e => PathEqualsLoose(e.filePath, newEntry.filePath));
                    }

                    // 3) 追加（先頭へ差し込み）
                    _entries.Insert(0, newEntry);

                    // 4) カードを生成して先頭に挿入
                    var card = new CoverFlowCard(null, newEntry.text, newEntry.title, newEntry.filePath);
                    // テキストカードのレイアウトに寄せる
                    card.ThumbnailPictureBox.Image = null;
                    card.ThumbnailPictureBox.Visible = false;
                    var label = card.TextOverlayLabel;
                    label.Visible = true;
                    label.Text = newEntry.text;
                    label.AutoSize = false;
                    label.Dock = System.Windows.Forms.DockStyle.Fill;
                    label.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
                    label.BringToFront();
                    card.TitleLabel?.BringToFront();

                    card.TitleLabel.Text = newEntry.title;

                    // クリックで選択＋コピー
                    card.Click += (s, e) => { SelectCard_NoMove(card); CopySelectedCardToClipboard(); };
                    card.ThumbnailPictureBox.Click += (s, e) => SelectCard_NoMove(card);
                    card.TextOverlayLabel.Click += (s, e) => SelectCard_NoMove(card);
                    card.TitleLabel.Click += (s, e) => SelectCard_NoMove(card);

                    // 個別削除
                    card.DeleteClicked += (s, e) =>
                    {
                        try { RemoveHistoryEntry(card); } catch { }
                    };

                    // 見た目には Top に見せる（最前面に挿入）
                    _flowPanel.Controls.Add(card);
                    // Child index 0 puts the card leftmost, matching its index 0 in _entries.
                    _flowPanel.Controls.SetChildIndex(card, 0);

                    // ★ここでは Recalc/Layout/Invalidate は呼ばない
                });

                // ---- バッチ後に一度だけ整える ----
                RecalcScrollRange();
                // After the batch the range only grows (RecalcScrollRange), followed by one layout
                // and one repaint.
                _flowPanel.PerformLayout();
                _flowPanel.Invalidate();
            }
            catch (Exception ex)
            {
                Console.Beep();
                using (var stat = new ConfirmStatusFrame())
                {
                    stat.DoFade("AddNewTextEntry でエラー", null);
                }
                AppTool.Log("【エラー発生個所】AddNewTextEntry でエラー - " + ex.Message);
            }
        }

        public void AddNewTextEntry(string text, string filePath, string title = "テキスト")
        {
            // Convenience overload; nulls become the defaults and the tuple overload does the
            // work.
            AddNewTextEntry((null, text ?? "", title ?? "テキスト", filePath ?? ""));
        }

        public void AddNewImageEntry((Image image, string text, string title, string filePath) entry)
        {
            // Image counterpart of AddNewTextEntry, with the same marshalling, batching and
            // insert-at-front. Duplicates are found through _hashLookup instead of by text
            // equality.
            if (this.IsDisposed) return;
            if (this.InvokeRequired)
            {
                AppTool.UiThread.SafeBeginInvoke(this, new Action(() => AddNewImageEntry(entry)));
                return;
            }

            try
            {
                if (_entries == null) _entries = new List<(Image, string, string, string)>();
                if (_flowPanel == null || _flowPanel.IsDisposed) InitializeFlowPanel();

                // Without an image the call does nothing.
                if (entry.image == null) return;

                // 元を尊重（text は空に）
                var newEntry = (
                    image: entry.image,
                    text: "",
                    title: string.IsNullOrEmpty(entry.title) ? "画像" : entry.title,
                    filePath: entry.filePath ?? ""
                );

                // ハッシュ辞書の準備
                if (_hashLookup == null || _hashLookup.Count == 0)
                {
                    // The table is built lazily, only when it is empty and the list holds images;
                    // a table that already has buckets is used as is.
                    if (_entries.Any(e => e.image != null)) InitializeHashLookup();
                }

                // 類似画像（誤差吸収）を候補抽出（自分自身のパスは除外）
                List<(Image image, string text, string title, string filePath)> similarEntries;
                ulong newHash;
                using (var bmp = new Bitmap(newEntry.image))
                {
                    newHash = ImageFingerprint.ComputeAverageHash(bmp);
                }
                // Candidates are the entries sharing the new image's average hash, minus any with
                // the same path (loosely); those are handled below as an overwrite.
                if (_hashLookup != null && _hashLookup.TryGetValue(newHash, out var cand))
                {
                    similarEntries = cand.Where(e => !PathEqualsLoose(e.filePath, newEntry.filePath)).ToList();
                }
                else
                {
                    similarEntries = new List<(Image, string, string, string)>();
                }

                var dupPaths = similarEntries
                    .Select(e => e.filePath)
                    .Where(p => !string.IsNullOrEmpty(p))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // ---- ここから UI 更新は一括再描画ロックで囲む（黒フラッシュ抑止）----
                WithRedrawSuspended(_flowPanel, () =>
                {
                    // 1) 類似の旧物を UI / _entries もろとも撤去
                    foreach (var p in dupPaths)
                    {
                        // For each similar path the card is removed and disposed and all loosely
                        // matching entries are removed. Their Images are disposed unless one is
                        // the very object being added; the path is pruned from the new hash's
                        // bucket and the file is deleted.
                        var oldCard = _flowPanel.Controls.OfType<CoverFlowCard>()
                                      .FirstOrDefault(c => PathEqualsLoose(c.FilePath, p));
                        if (oldCard != null)
                        {
                            _flowPanel.Controls.Remove(oldCard);
                            oldCard.Dispose();
                        }

                        // ★ 破棄する前に参照を保持
                        var oldEntries = _entries.Where(e => PathEqualsLoose(e.filePath, p)).ToList();

                        _entries.RemoveAll(e => PathEqualsLoose(e.filePath, p));

                        // Entries were copied before RemoveAll, so their Images can still be
                        // disposed after they leave the list.
                        foreach (var e in oldEntries)
                        {
                            if (e.image != null && !ReferenceEquals(e.image, newEntry.image))
                            {
                                try { e.image.Dispose(); } catch { }
                            }
                        }

                        // ★ 旧ハッシュのぶら下がりを除去（これを忘れると“見た目ゴースト”が再発）
                        if (_hashLookup != null && _hashLookup.TryGetValue(newHash, out var oldList))
                        {
                            oldList.RemoveAll(e => PathEqualsLoose(e.filePath, p));
                            // An emptied bucket is removed from the table.
                            if (oldList.Count == 0) _hashLookup.Remove(newHash);
                        }

                        TryDeleteFile(p);
                    }

                    // 2) 新規と同じパスが残っていたらそれも除去（完全上書き）
                    if (!string.IsNullOrEmpty(newEntry.filePath))
                    {
                        var sameCard = _flowPanel.Controls.OfType<CoverFlowCard>()
                                       .FirstOrDefault(c => PathEqualsLoose(c.FilePath, newEntry.filePath));
                        if (sameCard != null)
                        {
                            _flowPanel.Controls.Remove(sameCard);
                            sameCard.Dispose();
                        }

                        // ★ ここも増殖させない：先に対象を拾ってから消す
                        var sameEntries = _entries.Where(e => PathEqualsLoose(e.filePath, newEntry.filePath)).ToList();

                        // Same-path entries are removed and their Images disposed, except when the
                        // Image is the object being added.
                        _entries.RemoveAll(e => PathEqualsLoose(e.filePath, newEntry.filePath));

                        foreach (var e in sameEntries)
                        {
                            if (e.image != null && !ReferenceEquals(e.image, newEntry.image))
                            {
                                try { e.image.Dispose(); } catch { }
                            }
                        }

                        // 旧内容のハッシュ登録も外す（内容が違えば別のバケットに残るため）
                        foreach (var bucket in _hashLookup.Values)
                            bucket.RemoveAll(e => PathEqualsLoose(e.filePath, newEntry.filePath));
                    }

                    // 3) ハッシュ登録（新エントリを登録）→ 追加
                    if (_hashLookup == null) _hashLookup = new Dictionary<ulong, List<(Image, string, string, string)>>();
                    if (!_hashLookup.TryGetValue(newHash, out var list))
                    {
                        list = new List<(Image, string, string, string)>();
                        _hashLookup[newHash] = list;
                    }
                    // Registered in its bucket before insertion, so later adds see it as a
                    // candidate.
                    list.Add(newEntry);

                    _entries.Insert(0, newEntry);

                    // 4) カードを生成して先頭に挿入
                    var card = new CoverFlowCard(newEntry.image, "", newEntry.title, newEntry.filePath);
                    // Image card layout: the picture is visible with this Image, and the label is
                    // empty and hidden.
                    card.ThumbnailPictureBox.Image = newEntry.image;
                    card.ThumbnailPictureBox.Visible = true;
                    card.TextOverlayLabel.Text = "";
                    card.TextOverlayLabel.Visible = false;

                    card.TitleLabel.Text = newEntry.title;

                    card.Click += (s, e) => { SelectCard_NoMove(card); CopySelectedCardToClipboard(); };
                    card.ThumbnailPictureBox.Click += (s, e) => SelectCard_NoMove(card);
                    card.TextOverlayLabel.Click += (s, e) => SelectCard_NoMove(card);
                    card.TitleLabel.Click += (s, e) => SelectCard_NoMove(card);

                    card.DeleteClicked += (s, e) =>
                    {
                        try { RemoveHistoryEntry(card); } catch { }
                    };

                    _flowPanel.Controls.Add(card);
                    // Leftmost, matching index 0 in _entries.
                    _flowPanel.Controls.SetChildIndex(card, 0);

                    // ★バッチ中は Recalc/Layout/Invalidate を入れない
                });

                // ---- バッチ後に一度だけ整える ----
                RecalcScrollRange();
                _flowPanel.PerformLayout();
                _flowPanel.Invalidate();
            }
            catch (Exception ex)
            {
                Console.Beep();
                using (var stat = new ConfirmStatusFrame())
                {
                    stat.DoFade("AddNewImageEntry でエラー：" + ex.Message, null);
                }
                AppTool.Log("【エラー発生個所】AddNewImageEntry - " + ex.Message);
            }
        }

        public void AddNewImageEntry(Image image, string filePath, string title = "画像")
        {
            // Convenience overload; nulls become the defaults.
            AddNewImageEntry((image, "", title ?? "画像", filePath ?? ""));
        }

        private void TryDeleteFile(string path)
        {
            // A null or empty path is ignored and a missing file is skipped. Errors are logged and
            // never thrown.
            if (string.IsNullOrEmpty(path)) return;
            try
            {
                if (File.Exists(path)) File.Delete(path);
            }
            catch (Exception ex)
            {
                AppTool.Log("ファイル削除エラー: " + ex.Message);
            }
        }

        private void CopySelectedCardToClipboard()
        {
            try
            {
                if (this.IsDisposed) { /* ログ出力しない */ return; }
                // Off the UI thread it re-posts itself with BeginInvoke and returns, because
                // clipboard access needs the UI thread.
                if (this.InvokeRequired) { this.BeginInvoke(new Action(CopySelectedCardToClipboard)); return; }

                // Uses the IsSelected flag rather than _selectedCard; nothing happens when no card
                // is selected.
                var card = _flowPanel.Controls.OfType<CoverFlowCard>().FirstOrDefault(c => c.IsSelected);
                if (card == null) return;
                if (FormMain.Instance != null && !FormMain.Instance.IsDisposed)
                {
                    // Raises a flag on the main form for the duration of the copy; the finally
                    // block clears it 200 ms later.
                    FormMain.Instance.By_CopySelectedCardToClipboard_Flag = true;
                }

                // まず filePath を安全に取得（null / 例外を避ける）
                string filePath = "";
                try { filePath = card.FilePath ?? ""; } catch { filePath = ""; }

                // 画像向き判定：拡張子で判定（ファイルが存在するか否かに関わらず）
                bool isImageTarget = false;
                if (!string.IsNullOrEmpty(filePath))
                {
                    string lower = System.IO.Path.GetExtension(filePath).ToLowerInvariant();
                    // Image or text is decided by extension only, ignoring case. Example:
                    // "pic.JPG" gives ".jpg" and takes the image path; "note.txt" takes the text
                    // path.
                    isImageTarget = (lower == ".png" || lower == ".jpg" || lower == ".jpeg" || lower == ".bmp" || lower == ".gif" || lower == ".tif" || lower == ".tiff");
                }

                if (isImageTarget)
                {
                    // Up to 8 attempts 25 ms apart while the clipboard is held by another process
                    // (ExternalException), about 200 ms of waiting at worst on the UI thread.
                    // Other exceptions leave the loop and reach the outer catch.
                    int tries = 8; // Remote Desktop などクリップボード競合対策：リトライ回数
                    for (int i = 0; i < tries; i++)
                    {
                        try
                        {
                            // File contents are preferred and the thumbnail is the fallback. When
                            // both give null nothing is set, but the loop still ends.
                            using (var bmp = LoadBitmapForClipboard(filePath, card.ThumbnailPictureBox?.Image))
                            {
                                if (bmp != null)
                                {
                                    // A clone goes into the DataObject because the using block
                                    // disposes bmp. SetDataObject with true keeps the data on the
                                    // clipboard after the application exits.
                                    var data = new DataObject();
                                    // ビットマップとして渡す
                                    data.SetData(DataFormats.Bitmap, true, bmp.Clone());
                                    System.Windows.Forms.Clipboard.SetDataObject(data, true);
                                }
                            }
                            break; // 成功したら抜ける
                        }
                        catch (System.Runtime.InteropServices.ExternalException)
                        {
                            // クリップボード競合時はリトライ
                            System.Threading.Thread.Sleep(25);
                        }
                    }
                }
                else
                {
                    // テキスト候補：ラベル → ファイル(txt) の順で取得（全部 try で防御）
                    string text = "";
                    // The text comes from the card label first. Only if the label is empty and the
                    // path ends in .txt is the file read as UTF-8, and a read failure leaves the
                    // text empty.
                    try { text = card.TextOverlayLabel?.Text ?? ""; } catch { text = ""; }

                    if (string.IsNullOrEmpty(text) && !string.IsNullOrEmpty(filePath))
                    {
                        try
                        {
                            if (System.IO.Path.GetExtension(filePath).ToLowerInvariant() == ".txt")
                            {
                                // 読み込みに失敗しても握りつぶす
                                text = System.IO.File.ReadAllText(filePath, System.Text.Encoding.UTF8);
                            }
                        }
                        catch { /* ignore */ }
                    }

                    // Empty text puts nothing on the clipboard.
                    if (!string.IsNullOrEmpty(text))
                    {
                        int tries = 8;
                        for (int i = 0; i < tries; i++)
                        {
                            try
                            {
                                System.Windows.Forms.Clipboard.SetText(text);
                                break;
                            }
                            catch (System.Runtime.InteropServices.ExternalException)
                            {
                                System.Threading.Thread.Sleep(25);
                            }
                        }
                    }
                                    }
                // No popup while a modifier is held, so compose clicks stay quiet.
                if (!_shiftDown && !_ctrlDown)
                {

                    using (var popup = new ConfirmShortcutKeyFrame())
                    {
                        popup.StartPosition = FormStartPosition.CenterScreen;
                        popup.ShowMessage("✔コピー");
                    }
                }
            }
            catch (Exception ex)
            {
                Console.Beep();
                using (var stat = new ConfirmStatusFrame())
                {
                    stat.DoFade("CopySelectedCardToClipboardでエラー", null);
                }
                AppTool.Log("【エラー発生個所】CopySelectedCardToClipboardでエラー - " + ex.Message);
            }
            finally
            {
                if (FormMain.Instance != null && !FormMain.Instance.IsDisposed)
                {
                    // One-shot timer that disposes itself in its first tick; it is created only if
                    // the main form exists at that point.
                    var t = new System.Windows.Forms.Timer { Interval = 200 };
                    t.Tick += (s, e) =>
                    {
                        t.Stop(); t.Dispose();
                        try { FormMain.Instance.By_CopySelectedCardToClipboard_Flag = false; } catch { }
                    };
                    t.Start();
                }
            }
        }

        /// <summary>
        /// Returns a new Bitmap the caller owns, or null. The file is opened with
        /// FileShare.ReadWrite so a file still open elsewhere can be read. Copying into a fresh
        /// Bitmap lets the stream close, since an Image from FromStream needs its stream kept open.
        /// </summary>
        private System.Drawing.Bitmap LoadBitmapForClipboard(string filePath, System.Drawing.Image fallback)
        {
            // 優先: 実ファイルを厳密にデコードして新規Bitmapを返す
            try
            {
                if (!string.IsNullOrEmpty(filePath) && System.IO.File.Exists(filePath))
                {
                    using (var fs = new System.IO.FileStream(filePath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
                    using (var img = System.Drawing.Image.FromStream(fs))
                    {
                        return new System.Drawing.Bitmap(img);
                    }
                }
            }
            catch { /* ファイルが壊れている等は fallback へ */ }

            // フォールバック: UI表示用ビットマップ
            try
            {
                // The fallback copies the display image, so disposing the result leaves the card's
                // picture intact.
                if (fallback != null) return new Bitmap(fallback);
            }
            catch { }
            return null;
        }

        // --- Helper methods -------------------------------------------------

        private static void DisableRedraw(Control c)
        {
            // Creates the handle if needed, because painting can only be turned off on a real
            // window.
            if (c == null) return;

            // ★重要：ハンドル未生成でも強制生成してから SendMessage する
            if (!c.IsHandleCreated) c.CreateControl();

            // WM_SETREDRAW -> FALSE
            SendMessage(c.Handle, WM_SETREDRAW, IntPtr.Zero, IntPtr.Zero);
        }

        private static void EnableRedraw(Control c, bool refresh = true)
        {
            // Without a handle there is nothing to re-enable. Invalidate(true) followed by Update
            // repaints the control and its children at once.
            if (c == null || !c.IsHandleCreated) return;

            // WM_SETREDRAW -> TRUE
            SendMessage(c.Handle, WM_SETREDRAW, new IntPtr(1), IntPtr.Zero);

            if (refresh)
            {
                c.Invalidate(true);
                c.Update();
            }
        }

        /// <summary>
        /// Rebuilds every card from _entries in one batch, disposing the old cards first. Redraw is
        /// off and layout and AutoScroll are suspended until all cards are added, then the finally
        /// block restores them.
        /// </summary>
        private void CreateCards()
        {
            if (_flowPanel == null) return;

            // 途中の Layout 誘発を避けるため、スクロール位置の変更を一時停止
            var oldAutoScroll = _flowPanel.AutoScroll;
            DisableRedraw(_flowPanel);

            _flowPanel.SuspendLayout();
            _flowPanel.AutoScroll = false;  // ★ レイアウト完了まで Auto-Scroll 更新を止める
            try
            {
                foreach (var old in _flowPanel.Controls.OfType<CoverFlowCard>().ToList()) old.Dispose();
                _flowPanel.Controls.Clear();

                // A null or empty list returns from inside try, so the finally still restores
                // AutoScroll, layout and painting, leaving an empty row.
                if (_entries == null || _entries.Count == 0)
                {
                    return;
                }

                var controlsToAdd = new List<Control>(_entries.Count);
                foreach (var entry in _entries)
                {
                    // A card that fails to build is reported and skipped; the rest are still
                    // added.
                    try
                    {
                        var card = new CoverFlowCard(entry.image, entry.text, entry.title, entry.filePath);

                        // Same text-first priority as RenderEntries. An entry with neither text
                        // nor image keeps a visible empty label in front.
                        if (!string.IsNullOrEmpty(entry.text))
                        {
                            // ===== テキストを最優先モードで描画 =====
                            card.ThumbnailPictureBox.Image = null;
                            card.ThumbnailPictureBox.Visible = false;

                            var label = card.TextOverlayLabel;
                            label.Visible = true;
                            label.Text = entry.text;
                            label.AutoSize = false;
                            label.Dock = DockStyle.Fill;
                            label.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
                            card.TextOverlayLabel.BringToFront();
                            card.TitleLabel?.BringToFront();
                        }
                        else if (entry.image != null)
                        {
                            // ★ 画像あり・テキストなし
                            card.TextOverlayLabel.Text = "";
                            card.TextOverlayLabel.Visible = false;
                            card.ThumbnailPictureBox.Image = entry.image;
                            card.ThumbnailPictureBox.Visible = true;
                            // The picture is raised to the front, with the title above it.
                            card.ThumbnailPictureBox.BringToFront();   // ★うしろに沈んでた対策
                            card.TitleLabel?.BringToFront();
                        }
                        else
                        {
                            // ★ 画像もテキストもない：明示的にテキスト側を表面へ
                            card.ThumbnailPictureBox.Image = null;
                            card.ThumbnailPictureBox.Visible = false;

                            var label = card.TextOverlayLabel;
                            label.Visible = true;
                            label.Text = "";
                            label.Dock = DockStyle.Fill;
                            label.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
                            label.BringToFront();
                        }

                        card.TitleLabel.Text = entry.title;

                        // クリック（カード & 各子コントロール）
                        card.Click += (s, e) => { SelectCard_NoMove(card); CopySelectedCardToClipboard(); };
                        card.ThumbnailPictureBox.Click += (s, ev) => SelectCard_NoMove(card);
                        card.TextOverlayLabel.Click += (s, ev) => SelectCard_NoMove(card);
                        card.TitleLabel.Click += (s, ev) => SelectCard_NoMove(card);

                        // 個別削除
                        card.DeleteClicked += (s, ev) =>
                        {
                            // コントロール除去
                            _flowPanel.Controls.Remove(card);
                            // This delete handler works directly rather than through
                            // RemoveHistoryEntry as the cards from RenderEntries and the Add*Entry
                            // methods do. It removes and disposes the card, deletes its file and
                            // removes entries with that path (ordinal ==). It then drops the whole
                            // hash bucket of the image, including any other entries in that
                            // bucket.
                            card.Dispose();

                            // ファイルを削除
                            try
                            {
                                if (!string.IsNullOrEmpty(card.FilePath) && System.IO.File.Exists(card.FilePath))
                                {
                                    System.IO.File.Delete(card.FilePath);
                                }
                            }
                            catch (Exception ex)
                            {
                                AppTool.Log("ファイル削除エラー: " + ex.Message);
                            }

                            // _entries からも消す
                            var targetEntry = _entries.FirstOrDefault(e => !string.IsNullOrEmpty(e.filePath) && e.filePath == card.FilePath);
                            if (!string.IsNullOrEmpty(targetEntry.filePath))
                            {
                                _entries.RemoveAll(e => e.filePath == card.FilePath);
                            }
                            if (targetEntry.image != null)
                            {
                                ulong hash;
                                using (var bmp = new Bitmap(targetEntry.image))
                                {
                                    hash = ImageFingerprint.ComputeAverageHash(bmp);
                                }
                                _hashLookup.Remove(hash);
                            }
                        };

                        controlsToAdd.Add(card);
                    }
                    catch (Exception ex)
                    {
                        Console.Beep();
                        using (var stat = new ConfirmStatusFrame())
                        {
                            stat.DoFade("カード作成エラー", null);
                        }
                        AppTool.Log("【エラー発生個所】カード作成エラー - " + ex.Message);
                    }
                }

                // One AddRange keeps the cards in list order, newest leftmost, with a single
                // layout pass at ResumeLayout.
                if (controlsToAdd.Count > 0)
                    _flowPanel.Controls.AddRange(controlsToAdd.ToArray());
            }
            finally
            {
                // AutoScroll returns to its earlier value before ResumeLayout, so the final layout
                // recomputes the scroll range once.
                _flowPanel.AutoScroll = oldAutoScroll;   // ← 復帰
                _flowPanel.ResumeLayout(true);
                EnableRedraw(_flowPanel);  // ★ 再描画再開
            }
        }

        /// <summary>
        /// Takes the caller's list itself as _entries rather than a copy, so later adds and
        /// removals change that list; null becomes a new empty list. The hash table is rebuilt
        /// before the cards.
        /// </summary>
        public void UpdateEntries(List<(Image image, string text, string title, string filePath)> entries)
        {
            // まずフィールドを更新してから CreateCards へ委譲する
            _entries = entries ?? new List<(Image image, string text, string title, string filePath)>();

            // ハッシュ表は最新の _entries から作り直す前提
            InitializeHashLookup();

            // 再構築は必ず CreateCards に任せる
            CreateCards();
        }

        /// <summary>
        /// Selects without scrolling. It clears IsSelected on every card, marks this one and
        /// records it in _selectedCard, or clears _selectedCard for a null or disposed card. Focus
        /// then goes to the panel so keys keep working.
        /// </summary>
        private void SelectCard_NoMove(CoverFlowCard card)
        {
            if (_flowPanel == null) return;

            try
            {
                // 選択状態リセット
                foreach (var control in _flowPanel.Controls)
                {
                    if (control is CoverFlowCard c)
                        c.IsSelected = false;
                }

                // ★null 安全
                if (card != null && !card.IsDisposed)
                {
                    card.IsSelected = true;
                    _selectedCard = card;     // ← 必ず保持
                }
                else
                {
                    _selectedCard = null;
                }

                _flowPanel.Focus();
                // ここでは中央寄せしない → 移動ゼロにする
            }
            catch (Exception ex)
            {
                Console.Beep();
                using (var stat = new ConfirmStatusFrame())
                {
                    stat.DoFade("カード選択(NoMove)でエラー", null);
                }
                AppTool.Log("【エラー発生個所】カード選択(NoMove)でエラー - " + ex.Message);
            }
        }
        /// <summary>
        /// Selects and centers through the range-growing CenterCardInView path. card must be
        /// non-null: a null card throws after the other cards were already unselected, and the
        /// catch reports it.
        /// </summary>
        private void SelectCard(CoverFlowCard card)
        {
            if (_flowPanel == null) return;
            try
            {
                foreach (Control control in _flowPanel.Controls)
                {
                    if (control is CoverFlowCard c)
                        c.IsSelected = false;
                }
                card.IsSelected = true;

                // 選択直後に即中央寄せ
                CenterCardInView(card);
                // _selectedCard is set only after centering.
                _selectedCard = card;

                // ★不要なスクロールを防ぐために、フォーカスは FlowLayoutPanel に置く
                _flowPanel.Focus();
            }
            catch (Exception ex)
            {
                Console.Beep();
                using (var stat = new ConfirmStatusFrame())
                {
                    stat.DoFade("カード選択エラー", null);
                }
                AppTool.Log("【エラー発生個所】カード選択エラー - " + ex.Message);
            }
        }
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // A user close is cancelled and the form hidden, so Instance and its entries survive
            // it. Application exit and shutdown close the form.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                this.Hide();
            }
        }

        private void CoverFlowForm_Load(object sender, EventArgs e)
        {

        }

        protected override void Dispose(bool disposing)
        {
            // Disposes the designer container, then runs the base Form dispose.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer settings; when the list constructor is used, SetupForm later replaces the size
        /// and position.
        /// </summary>
        private void InitializeComponent()
        {
            SuspendLayout();
            AutoScaleDimensions = new SizeF(6F, 12F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(800, 450);
            Name = "CoverFlowForm";
            Text = "CoverFlowForm";
            Load += CoverFlowForm_Load;

            ResumeLayout(false);
        }

        /// <summary>
        /// Timer tick. A pending restore key is tried once more; if it is still pending the timer
        /// stops and the key waits for the next request. Once a selected card exists it applies
        /// the same visibility rule as RequestRestoreSelectionByKey and stops.
        /// </summary>
        void DeferredCenterTimer_Tick(object s, EventArgs e)
        {
            // pending があれば再試行し、それでも決まらなければ止める
            if (!string.IsNullOrEmpty(_pendingRestoreKey)) TryApplyRestoreSelection(_pendingRestoreFallback);
            if (!string.IsNullOrEmpty(_pendingRestoreKey)) { _deferredCenterTimer.Stop(); return; }

            // 選択カードが確定していれば再センタリング
            var sel = _flowPanel?.Controls.OfType<CoverFlowCard>().FirstOrDefault(c => c.IsSelected && !c.IsDisposed);
            // The key is resolved but no card is selected yet: the timer is left running and ticks
            // again every 10 ms until a card is selected.
            if (sel == null) return;

            if (_pendingCenterAfterRestore)
            {
                EnsureCardVisible(sel, _pendingCenterAfterRestoreVert, margin: 8);
                if (!IsCardMostlyVisibleHoriz(sel, 0.6f))
                {
                    CenterCardInView(sel, _pendingCenterAfterRestoreVert);
                }
            }
            else
            {
                EnsureCardVisible(sel, _pendingCenterAfterRestoreVert, margin: 8);
            }
            // Clearing the flag means a later request must set it again before centering is
            // applied.
            _pendingCenterAfterRestore = false;
            _deferredCenterTimer.Stop();
        }
    }
}
