/*
 * Connects a WPF RichTextBox (wpfRtb), hosted on a WinForms form, to editing commands, a context
 * menu and a delayed character count, and adds a floating WinForms TextBox for inline input opened
 * with F2. Copy, cut and paste are routed to emoji-aware clipboard helpers. Cut copies first and
 * then clears the selection, or the whole document when nothing is selected. The fields
 * Keep_LastCaret, selectedRange and clickedPoint are refreshed on selection, key and menu events
 * and must be saved before ShowInlineTextBox runs. The inline box writes its text back through
 * InsertOrReplaceTextToRichTextBox, and RemoveInlineTextBox tears it down and clears that state.
 * Helpers at the end set up the Scintilla control sci and report which of the three editors is
 * active.
 */
using Emoji.Wpf;
using Newtonsoft.Json;
using ScintillaNET;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml.Linq;
using Application = System.Windows.Application;
using Clipboard = System.Windows.Clipboard;
using ClipboardFormat = System.Windows.Clipboard;
using Color = System.Drawing.Color;
using ContextMenu = System.Windows.Controls.ContextMenu;
using DataFormats = System.Windows.DataFormats;
using DataObject = System.Windows.DataObject;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBox = System.Windows.MessageBox;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Point = System.Windows.Point;
using RichTextBox = System.Windows.Controls.RichTextBox;
using Separator = System.Windows.Controls.Separator;
using TextBox = System.Windows.Forms.TextBox;

namespace QuarkQlip
{
    public partial class FormEditText : System.Windows.Forms.Form
    {
        /// <summary>
        /// Registers all command bindings, key handlers, the context menu, the debounce timer and
        /// the caret-tracking events on wpfRtb. Each call adds another full set, so a second call
        /// would make every handler run twice.
        /// </summary>
        private void wpfRtb_INIT()
        {
            // Ctrl+C
            var copy = new CommandBinding(
                ApplicationCommands.Copy,
                (s, e2) => OnCopyExecuted(s, e2),
                (s, e2) => OnCanCopy(s, e2)
            );
            // Copy is routed to OnCopyExecuted, and OnCanCopy decides whether the command is
            // enabled.
            wpfRtb.CommandBindings.Add(copy);

            // Ctrl+X（切り取り）
            var cut = new CommandBinding(ApplicationCommands.Cut);
            // The cut binding only supplies CanExecute. The actual cut is done by the
            // PreviewExecuted handler below, which marks the event handled before any Executed
            // handler can run.
            cut.CanExecute += OnCanCut; // 切り取りは貼り付け可否に引きずられにくい
            wpfRtb.CommandBindings.Add(cut);

            // Ctrl+V
            var paste = new CommandBinding(
                ApplicationCommands.Paste,
                (s, e2) => OnPasteExecuted(s, e2),
                (s, e2) => OnCanPaste(s, e2)
            );
            // Paste is routed to OnPasteExecuted, and OnCanPaste decides whether the command is
            // enabled.
            wpfRtb.CommandBindings.Add(paste);

            // Ctrl+A（必要なら既定運用に差し替え）
            var selAll = new CommandBinding(
                ApplicationCommands.SelectAll,
                (s, e2) => { wpfRtb.SelectAll(); e2.Handled = true; },
                (s, e2) => { e2.CanExecute = true; e2.Handled = true; }
            );
            // SelectAll is always enabled, whatever the selection or clipboard state.
            wpfRtb.CommandBindings.Add(selAll);

            // （任意）PreviewExecutedDown で確実に捕まえる
            // RichTextBox 側の既定バインディング（Copy/Cut/Paste）を確実に乗っ取る
            wpfRtb.AddHandler(CommandManager.PreviewExecutedEvent,
                new ExecutedRoutedEventHandler((s, ea) =>
                {
                    // PreviewExecuted tunnels before the CommandBindings' Executed event and the
                    // RichTextBox's built-in handling. Because the handler is registered with
                    // handledEventsToo, it still runs when something earlier has already marked
                    // the event handled. Setting Handled in each branch keeps the built-in copy,
                    // cut and paste from also running.
                    if (ea.Command == ApplicationCommands.Copy)
                    {
                        OnCopyExecuted(s, ea);
                        ea.Handled = true; // 既定処理を止める
                    }
                    else if (ea.Command == ApplicationCommands.Cut)
                    {
                        // 既定 Cut は貼り付け可否に引きずられやすいので、コピー → 手動削除 に置き換え
                        var sel0 = wpfRtb.Selection;
                        // Chooses what to cut: the current selection when there is one, otherwise
                        // everything from ContentStart to ContentEnd. A Ctrl+X with no selection
                        // therefore empties the whole document.
                        TextRange range0;
                        if (!sel0.IsEmpty)
                        {
                            range0 = new TextRange(sel0.Start, sel0.End);
                        }
                        else
                        {
                            range0 = new TextRange(
                                wpfRtb.Document.ContentStart,
                                wpfRtb.Document.ContentEnd
                            );
                        }

                        // The range is copied to the clipboard before its text is cleared, so a
                        // failed copy cannot happen after the content is already gone. The second
                        // IsEmpty check repeats the test after the copy call.
                        if (!range0.IsEmpty)
                        {
                            CopyRichTextWithEmojisToClipboard(wpfRtb, range0); // 絵文字込みでコピー
                            if (!range0.IsEmpty)
                                range0.Text = ""; // まず確実に本文を消去
                        }
                        // Handled is set even when the range was empty, so the built-in cut never
                        // runs from this path.
                        ea.Handled = true; // ← 既定の切り取り（貼り付け可否に依存）を抑止
                    }
                    else if (ea.Command == ApplicationCommands.Paste)
                    {
                        OnPasteExecuted(s, ea);
                        ea.Handled = true; // 既定処理を止める
                    }
                }),
                /* handledEventsToo: */ true);


            // キー直叩きもガードしておくと堅い
            wpfRtb.PreviewKeyDown += (s, ev) =>
            {
                // Catches Ctrl+X at the key level with the same selection-or-whole-document rule.
                // The modifier test only checks that Control is among the held keys, so
                // Ctrl+Shift+X matches too. Marking the key handled keeps it from reaching the Cut
                // key binding added below, so the cut runs once per key press.
                if (ev.Key == Key.X && (Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) != 0)
                {
                    var sel = wpfRtb.Selection;
                    TextRange range;
                    if (!sel.IsEmpty)
                    {
                        // 区間選択あり
                        range = new TextRange(sel.Start, sel.End);
                    }
                    else
                    {
                        // 未選択はドキュメント全体
                        range = new TextRange(
                            wpfRtb.Document.ContentStart,
                            wpfRtb.Document.ContentEnd
                        );
                    }

                    if (!range.IsEmpty)
                    {
                        CopyRichTextWithEmojisToClipboard(wpfRtb, range);
                        if (!range.IsEmpty) range.Text = "";
                    }
                    ev.Handled = true;
                }
            };

            // The context menu mixes command-bound items, which reach the handlers above through
            // CommandTarget, with click-only items for the inline box, cut and web search.
            ContextMenu contextMenu = new ContextMenu();
            MenuItem menuItemF2 = new MenuItem
            {
                Header = "バグ対応：入力モードを開始 - F2キー"
            };
            // The mouse position is read when the item is clicked, so the inline box appears near
            // the cursor on the menu rather than where the menu was opened.
            menuItemF2.Click += (sender, args) =>
            {
                clickedPoint = Mouse.GetPosition(wpfRtb); // WPF RichTextBox の位置を取得
                // The caret and selection are snapshotted before ShowInlineTextBox, which reads
                // selectedRange to prefill the box and Keep_LastCaret later to insert text.
                SaveCurrentCaretPosition();
                SaveCurrentSelection();

                ShowInlineTextBox();
            };
            contextMenu.Items.Add(menuItemF2);

            // Items bound to ApplicationCommands with CommandTarget set to wpfRtb go through the
            // same bindings and preview handler as the keyboard shortcuts.
            contextMenu.Items.Add(new MenuItem
            {
                Header = "すべて選択 (A)",
                Command = ApplicationCommands.SelectAll,
                CommandTarget = wpfRtb
            });

            contextMenu.Items.Add(new MenuItem
            {
                Header = "コピー (C)",
                Command = ApplicationCommands.Copy,
                CommandTarget = wpfRtb
            });

            // --- 切り取り（絵文字対応 in_place）---
            var miCut = new MenuItem { Header = "切り取り (X)" };

            // いまは in_place なのでこれでOK
            miCut.Click += (s, ev) =>
            {
                // Cut from the menu repeats the copy-then-clear sequence directly in this click
                // handler instead of raising ApplicationCommands.Cut.
                var sel = wpfRtb.Selection;

                TextRange r;
                if (!sel.IsEmpty)
                {
                    r = new TextRange(sel.Start, sel.End);
                }
                else
                {
                    r = new TextRange(
                        wpfRtb.Document.ContentStart,
                        wpfRtb.Document.ContentEnd
                    );
                }

                if (!r.IsEmpty)
                {
                    // 先に“絵文字込み”でクリップボードへ
                    CopyRichTextWithEmojisToClipboard(wpfRtb, r);
                    if (!r.IsEmpty)
                        r.Text = ""; // ← ここで確実に消す
                }

                ev.Handled = true;
            };

            contextMenu.Items.Add(miCut);


            contextMenu.Items.Add(new MenuItem
            {
                Header = "貼り付け (V)",
                Command = ApplicationCommands.Paste,
                CommandTarget = wpfRtb
            });

            contextMenu.Items.Add(new Separator());

            var miEdgeQuick = new MenuItem { Header = "EdgeでWeb検索する" };
            // The two search flags are checked independently. With both set, one click opens a
            // Google tab and then a Bing tab; with neither set, nothing happens. The
            // microsoft-edge: prefix makes the shell open the search URL in Edge.
            miEdgeQuick.Click += (s, ev) =>
            {
                // Googleチェックボックス検査
                if (GlobalObject_002.Instance.SerializeVar.checkBoxGoogle_Flag)
                {
                    string url;
                    string q = wpfRtb.Selection.Text.Trim();
                    // An empty or whitespace-only selection returns from the whole handler, which
                    // also skips the Bing branch.
                    if (string.IsNullOrEmpty(q)) return;
                    url = "https://www.google.com/search?q=" + Uri.EscapeDataString(q);
                    Process.Start(new ProcessStartInfo("microsoft-edge:" + url)
                    {
                        UseShellExecute = true
                    });
                }
                // Google以外での条件付き処理の継続条件情報
                if (GlobalObject_002.Instance.SerializeVar.checkBoxBing_Flag) //Bing用チェックボックスのチェック
                {
                    string url2;
                    string q2 = wpfRtb.Selection.Text.Trim();
                    if (string.IsNullOrEmpty(q2)) return;
                    url2 = "https://www.bing.com/search?q=" + Uri.EscapeDataString(q2);
                    Process.Start(new ProcessStartInfo("microsoft-edge:" + url2)
                    {
                        UseShellExecute = true
                    });
                }
            };
            contextMenu.Items.Add(miEdgeQuick);

            var miWiki = new MenuItem { Header = "Wikipediaで検索する" };
            // Searches Japanese Wikipedia for the trimmed selection, opened in Edge. An empty
            // selection does nothing.
            miWiki.Click += (s, ev) =>
            {
                string q = wpfRtb.Selection.Text.Trim();
                if (string.IsNullOrEmpty(q)) return;
                string url = "https://ja.wikipedia.org/w/index.php?search="
                           + Uri.EscapeDataString(q);
                Process.Start(new ProcessStartInfo("microsoft-edge:" + url)
                { UseShellExecute = true });
            };
            contextMenu.Items.Add(miWiki);

            var miYouTube = new MenuItem { Header = "YouTubeで検索する" };
            miYouTube.Click += (s, ev) =>
            {
                string q = wpfRtb.Selection.Text.Trim();
                if (string.IsNullOrEmpty(q)) return;
                // Unlike the other search items, the YouTube URL has no Edge prefix, so the shell
                // opens it in the default browser.
                Process.Start(new ProcessStartInfo(
                    "https://www.youtube.com/results?search_query=" +
                    Uri.EscapeDataString(q))
                { UseShellExecute = true });
            };
            contextMenu.Items.Add(miYouTube);

            wpfRtb.ContextMenu = contextMenu;

            // Explicit key bindings map Ctrl+A/C/X/V to the commands, so the shortcuts reach the
            // bindings registered above.
            wpfRtb.InputBindings.Add(new KeyBinding(ApplicationCommands.SelectAll, Key.A, System.Windows.Input.ModifierKeys.Control));
            wpfRtb.InputBindings.Add(new KeyBinding(ApplicationCommands.Copy, Key.C, System.Windows.Input.ModifierKeys.Control));
            wpfRtb.InputBindings.Add(new KeyBinding(ApplicationCommands.Cut, Key.X, System.Windows.Input.ModifierKeys.Control));
            wpfRtb.InputBindings.Add(new KeyBinding(ApplicationCommands.Paste, Key.V, System.Windows.Input.ModifierKeys.Control));

            // A one-shot 1.5-second timer for the character count. The Tick handler stops it
            // first, so each start produces at most one recount.
            _debounceTimer_002 = new System.Windows.Threading.DispatcherTimer();
            _debounceTimer_002.Interval = TimeSpan.FromMilliseconds(1500); // 1.5秒デバウンス
            _debounceTimer_002.Tick += (sender, args) =>
            {
                _debounceTimer_002.Stop();
                // The count is recomputed only while buttonFastTextEditing shows that exact
                // caption; otherwise the tick does nothing.
                if (buttonFastTextEditing.Text == "高速テキスト編集 へ")
                {
                    try
                    {
                        string all = ExtractTextWithEmojis(wpfRtb.Document);

                        labelStrCount.Text = "文字数：…計算中…";

                        // The text passed in includes emoji from ExtractTextWithEmojis, so the
                        // label shows the TwitterTextUtil length rather than the raw string
                        // length.
                        int len = TwitterTextUtil.CountTweetLength(all);
                        labelStrCount.Text = $"文字数：{len}";
                    }
                    catch { }
                    finally { UpdateUndoRedoButtons(); }
                }
            };
            // Every selection change and key release refreshes the caret and selection snapshots,
            // so the inline box always starts from the latest position.
            if (wpfRtb != null)
            {
                wpfRtb.KeyUp += wpfRtb_KeyUp;
                wpfRtb.SelectionChanged += wpfRtb_SelectionChanged;
            }
            // A mouse-down on the form outside the inline box commits the box's text and closes
            // it.
            this.MouseDown += FormEditText_MouseDown;
        }
        /// <summary>
        /// Keeps the caret in Keep_LastCaret, falling back to the document start when CaretPosition
        /// is null.
        /// </summary>
        private void SaveCurrentCaretPosition()
        {
            if (wpfRtb != null)
            {
                Keep_LastCaret = wpfRtb.CaretPosition;
                if (Keep_LastCaret == null)
                {
                    Keep_LastCaret = wpfRtb.Document.ContentStart;
                }
            }
        }
        /// <summary>
        /// selectedRange holds a new TextRange over the current selection, or null when nothing is
        /// selected. Null is what makes the inline box insert at the caret instead of replacing
        /// text.
        /// </summary>
        private void SaveCurrentSelection()
        {
            if (wpfRtb != null && wpfRtb.Selection != null && !wpfRtb.Selection.IsEmpty)
            {
                selectedRange = new TextRange(wpfRtb.Selection.Start, wpfRtb.Selection.End);
            }
            else
            {
                selectedRange = null; // 選択状態がない場合は null
            }
        }
        private void wpfRtb_SelectionChanged(object sender, RoutedEventArgs e)
        {
            SaveCurrentCaretPosition();
            SaveCurrentSelection();
        }

        /// <summary>
        /// Every key release refreshes the snapshots. On F2 they are refreshed again and the box is
        /// placed at the current mouse position, not at the caret.
        /// </summary>
        private void wpfRtb_KeyUp(object sender, KeyEventArgs e)
        {
            SaveCurrentCaretPosition();
            SaveCurrentSelection();

            if (e.Key == Key.F2)
            {
                clickedPoint = Mouse.GetPosition(wpfRtb);
                SaveCurrentCaretPosition();
                SaveCurrentSelection();
                ShowInlineTextBox();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Records where the right button was released and snapshots the caret and selection, so a
        /// following F2 menu action has a position to use.
        /// </summary>
        private void wpfRtb_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            clickedPoint = e.GetPosition(wpfRtb);
            SaveCurrentCaretPosition();
            SaveCurrentSelection();
            e.Handled = true;
        }
        /// <summary>
        /// On F2 key-down, opens the inline box at the saved caret rather than at the mouse
        /// position.
        /// </summary>
        private void wpfRtb_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F2)
            {
                ShowInlineTextBoxFromKeyboard();
                e.Handled = true;
            }
        }
        /// <summary>
        /// Places the inline box at the top-left corner of the character after Keep_LastCaret, or
        /// at a fixed (50, 50) when there is no editor or saved caret.
        /// </summary>
        private void ShowInlineTextBoxFromKeyboard()
        {
            if (wpfRtb != null && Keep_LastCaret != null)
            {
                var rect = Keep_LastCaret.GetCharacterRect(System.Windows.Documents.LogicalDirection.Forward);
                clickedPoint = new Point(rect.Left, rect.Top);
            }
            else
            {
                clickedPoint = new Point(50, 50);
            }
            ShowInlineTextBox();
        }
        /// <summary>
        /// Walks the range one context position at a time. Text runs are appended whole, each
        /// paragraph end adds a line break, and every other element adds nothing. For example,
        /// paragraphs "ab" and "cd" give "ab", newline, "cd", newline.
        /// </summary>
        private static string GetRawText(TextRange range)
        {
            var sb = new StringBuilder();
            TextPointer p = range.Start;

            while (p != null && p.CompareTo(range.End) < 0)
            {
                switch (p.GetPointerContext(LogicalDirection.Forward))
                {
                    case TextPointerContext.Text:
                        {
                            string t = p.GetTextInRun(LogicalDirection.Forward);
                            sb.Append(t);
                            // The pointer skips the whole run just appended. Without this step the
                            // loop would read the same run again on the next pass.
                            p = p.GetPositionAtOffset(t.Length, LogicalDirection.Forward);
                            break;
                        }
                    case TextPointerContext.ElementEnd:
                        {
                            // 段落の終端に改行を入れる（段落内の <LineBreak/> は上の Text 分岐で拾う）
                            if (p.Parent is System.Windows.Documents.Paragraph)
                                sb.AppendLine();
                            p = p.GetNextContextPosition(LogicalDirection.Forward);
                            break;
                        }
                    default:
                        p = p.GetNextContextPosition(LogicalDirection.Forward);
                        break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Builds a fresh inline TextBox at clickedPoint. Any earlier box is removed first, and
        /// nothing happens when there is no ElementHost.
        /// </summary>
        private void ShowInlineTextBox()
        {
            // 既存の inlineTextBox が残っていたら確実に後始末
            if (inlineTextBox != null)
            {
                RemoveInlineTextBox();
            }

            // elementHostEmoji はフォーム上に WPF_RichTextBox を載せるための ElementHost（既存のメンバ）
            if (elementHostEmoji == null)
            {
                return;
            }

            // WPF の座標をフォーム座標へ変換（既存ヘルパー）
            System.Drawing.Point formsPoint = ConvertWpfToFormsCoordinates();

            // 新しいインライン TextBox（従来の生成コードを踏襲）
            inlineTextBox = new TextBox
            {
                Width = 200,
                Height = MeasureLineHeight(),
                Font = new System.Drawing.Font("Segoe UI Symbol", (float)wpfRtb.FontSize * 0.75f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point),
                BackColor = System.Drawing.Color.LightYellow,
                BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle,
                Multiline = true,
                Location = new System.Drawing.Point(formsPoint.X + 10, formsPoint.Y), // 10ピクセルずらして配置
                Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left
            };

            // Selection があるか調査して、ある場合は、その選択文字列を inlineTextBox.Text へ流し込む
            if (selectedRange != null)
            {
                // With a selection, the box is resized. It is three line heights tall for up to
                // five lines and five line heights beyond that. For example, eight lines at 22 px
                // per line give 110 px, with a vertical scrollbar.
                var selectedText = selectedRange.Text ?? string.Empty;
                var lines = selectedText.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
                int lineCount = lines.Length;
                if (lineCount < 1) lineCount = 1;
                inlineTextBox.Multiline = true;
                inlineTextBox.AcceptsReturn = true; // 改行を TextBox 内へ入れられるように
                inlineTextBox.WordWrap = true;
                inlineTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
                inlineTextBox.Height = MeasureLineHeight() * lineCount;
                if (lineCount <= 5)
                {
                    inlineTextBox.Height = MeasureLineHeight() * 3;
                }
                else
                {
                    inlineTextBox.Height = MeasureLineHeight() * 5;
                }
                // The width is 500 in both cases. At 140 characters or more, wrapping is turned
                // off and a horizontal scrollbar is added. Below that, the box has no scrollbars
                // at all.
                if (selectedText.Length >= 140)
                {
                    inlineTextBox.Width = 500;
                    inlineTextBox.WordWrap = false; // 横長行を見やすくするなら折返しオフ
                    inlineTextBox.ScrollBars |= System.Windows.Forms.ScrollBars.Horizontal;
                }
                else
                {
                    inlineTextBox.Width = 500;
                    inlineTextBox.ScrollBars = System.Windows.Forms.ScrollBars.None;
                }
                inlineTextBox.Focus();

                // 1) 絵文字を含んだ選択テキストの抽出
                string extracted = ExtractSelectedTextWithEmojis(wpfRtb, selectedRange);

                // The box is prefilled with the emoji-aware text of the selection and colored
                // LightCyan whether or not anything was extracted. Without a selection it stays
                // LightYellow, 200 wide and one line tall.
                if (!string.IsNullOrEmpty(extracted))
                {
                    inlineTextBox.Text = extracted;
                    inlineTextBox.BackColor = System.Drawing.Color.LightCyan; // 視覚的に「編集対象」だと分かる色
                }
                else
                {
                    inlineTextBox.Text = "";
                    inlineTextBox.BackColor = System.Drawing.Color.LightCyan;
                }
            }

            // 画面外にはみ出さないように位置を調整
            AdjustTextBoxPosition();

            // イベントハンドラの設定
            inlineTextBox.KeyDown += InlineTextBox_KeyDown;
            // The handlers are removed again in RemoveInlineTextBox, which must run before the box
            // is discarded.
            inlineTextBox.KeyPress += InlineTextBox_KeyPress;
            inlineTextBox.TextChanged += InlineTextBox_TextChanged;
            // 初期IMEモード
            inlineTextBox.ImeMode = System.Windows.Forms.ImeMode.Hiragana;
            // TextBoxの変更処理
            inlineTextBox.Leave += InlineTextBox_Leave;

            // フォームに追加
            this.Controls.Add(inlineTextBox);
            // The box is brought in front of the ElementHost and focused. A prefilled selection is
            // fully selected, so typing replaces it.
            inlineTextBox.BringToFront();
            inlineTextBox.Focus();
            if (selectedRange != null)
            {
                inlineTextBox.SelectAll();
            }
            else
            {
                inlineTextBox.SelectionStart = 0;
            }
            // 状態リセット
            isImeComposing = false;
            // Both flags start false for each new box. TextChanged sets isTextConfirmed once any
            // text appears.
            isTextConfirmed = false;
        }
        /// <summary>
        /// Keeps the box inside the form's Bounds size. A box overflowing the right or bottom edge
        /// is pulled back to 10 px from that edge, and a negative X or Y becomes 10. For example,
        /// with a form 800 wide, a box at X=650 and 200 wide moves to X=590.
        /// </summary>
        private void AdjustTextBoxPosition()
        {
            if (inlineTextBox == null) return;

            var formBounds = this.Bounds;
            var tbLoc = inlineTextBox.Location;
            var tbSize = inlineTextBox.Size;

            // 右端を超えないように調整
            if (tbLoc.X + tbSize.Width > formBounds.Width)
            {
                tbLoc.X = formBounds.Width - tbSize.Width - 10;
            }

            // 下端を超えないように調整
            if (tbLoc.Y + tbSize.Height > formBounds.Height)
            {
                tbLoc.Y = formBounds.Height - tbSize.Height - 10;
            }

            // 左端・上端を超えないように調整
            if (tbLoc.X < 0)
            {
                tbLoc.X = 10;
            }

            if (tbLoc.Y < 0)
            {
                tbLoc.Y = 10;
            }

            inlineTextBox.Location = tbLoc;
        }

        /// <summary>
        /// True unless the box's ImeMode is set to Off or Disable. It reflects the configured mode,
        /// not whether text is being composed right now.
        /// </summary>
        private bool IsImeActive() =>
            inlineTextBox != null
            && inlineTextBox.ImeMode != System.Windows.Forms.ImeMode.Off
            && inlineTextBox.ImeMode != System.Windows.Forms.ImeMode.Disable;
        /// <summary>
        /// Marks the box as confirmed once it holds any text. Nothing here sets the flag back to
        /// false.
        /// </summary>
        private void InlineTextBox_TextChanged(object sender, EventArgs e)
        {
            if (!string.IsNullOrEmpty(inlineTextBox?.Text))
            {
                isTextConfirmed = true;
            }
        }

        /// <summary>
        /// A click outside the inline box commits its text when there is any, and always closes it.
        /// </summary>
        private void FormEditText_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
        {

            if (inlineTextBox != null)
            {
                // InlineTextBox内のクリックかを判定。外部なら閉じる
                if (!inlineTextBox.Bounds.Contains(e.Location))
                {
                    if (isTextConfirmed || !string.IsNullOrEmpty(inlineTextBox?.Text))
                    {
                        InsertOrReplaceTextToRichTextBox();
                    }
                    RemoveInlineTextBox();
                }
            }
        }

        /// <summary>
        /// A plain Enter runs DecodeIndent on the text, commits it and closes the box. Escape
        /// closes without committing. Shift+Enter and Ctrl+Enter are left to the TextBox.
        /// </summary>
        private void InlineTextBox_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
        {
            if (e.KeyCode == System.Windows.Forms.Keys.Return)
            {
                if (!e.Shift && !e.Control)
                {
                    if (!string.IsNullOrEmpty(inlineTextBox?.Text))
                    {
                        // 確定してリッチテキストに反映（どちらのAPIでもOKですが、DecodeIndentさせたい版に統一）
                        inlineTextBox.Text = DecodeIndent(inlineTextBox.Text);
                        InsertOrReplaceTextToRichTextBox();


                    }
                    RemoveInlineTextBox();
                    e.Handled = true;
                    return;
                }
            }
            else if (e.KeyCode == System.Windows.Forms.Keys.Escape)
            {
                RemoveInlineTextBox();
                e.Handled = true;
                return;
            }
        }
        /// <summary>
        /// When plain Enter gets here, the text is committed without DecodeIndent. The KeyDown
        /// handler normally closes and unhooks the box on Enter first.
        /// </summary>
        private void InlineTextBox_KeyPress(object sender, System.Windows.Forms.KeyPressEventArgs e)
        {
            if (e.KeyChar == '\r') // Enter
            {
                bool isShift = (System.Windows.Forms.Control.ModifierKeys & System.Windows.Forms.Keys.Shift) == System.Windows.Forms.Keys.Shift;
                bool isCtrl = (System.Windows.Forms.Control.ModifierKeys & System.Windows.Forms.Keys.Control) == System.Windows.Forms.Keys.Control;

                if (!isShift && !isCtrl)
                {
                    if (!string.IsNullOrEmpty(inlineTextBox?.Text))
                    {
                        InsertOrReplaceTextToRichTextBox();
                    }
                    RemoveInlineTextBox();
                    e.Handled = true;
                }
                // それ以外（Shift/Ctrl+Enter）はデフォルト動作（改行/一部環境で確定）に任せます
                return;
            }else if (e.KeyChar == '\x1B') // Escape
            {
                // 既に KeyDown(Escape) で処理済みなので通常は何もしない
                return;
            }
        }

        /// <summary>
        /// Losing focus commits and closes the box, unless RemoveInlineTextBox has set the
        /// "removing" tag. Removing the focused control raises Leave during teardown, and the tag
        /// keeps that from committing or removing a second time.
        /// </summary>
        private void InlineTextBox_Leave(object sender, EventArgs e)
        {
            if (inlineTextBox != null && (inlineTextBox.Tag as string) != "removing")
            {
                if (!string.IsNullOrEmpty(inlineTextBox?.Text))
                {
                    InsertOrReplaceTextToRichTextBox();
                }
                RemoveInlineTextBox();
            }
        }
        /// <summary>
        /// Writes the box text into wpfRtb. It replaces selectedRange when one was saved, otherwise
        /// it inserts at Keep_LastCaret. Empty text changes nothing, and any exception is logged
        /// with a beep instead of being raised.
        /// </summary>
        private void InsertOrReplaceTextToRichTextBox()
        {
            try
            {
                if (wpfRtb != null && inlineTextBox != null)
                {
                    string newText = inlineTextBox.Text;
                    if (!string.IsNullOrEmpty(newText))
                    {
                        if (selectedRange != null)
                        {
                            // 選択範囲を置換
                            if (wpfRtb != null)   // 念のため null ガード
                            {
                                selectedRange.Text = newText;
                                // After replacement, the caret moves to the end of the replaced
                                // range.
                                wpfRtb.CaretPosition = selectedRange.End; // 置換後はキャレットを末尾へ
                            }
                        }
                        else if (Keep_LastCaret != null)
                        {
                            // 挿入位置に移動してから挿入
                            if (wpfRtb != null)   // ★実反映先
                            {
                                // 既存の挿入位置（ここはあなたの直前の処理でセットした Keep_LastCaret を使用）
                                wpfRtb.CaretPosition = Keep_LastCaret;
                                wpfRtb.CaretPosition.InsertTextInRun(newText);
                                // The caret moves forward by the text length. For example,
                                // inserting "abc" puts it three symbols after the insertion point.
                                wpfRtb.CaretPosition = wpfRtb.CaretPosition.GetPositionAtOffset(newText.Length);
                            }
                        }
                        // ★ 置換（または挿入）直後に現在位置・選択を保存
                        SaveCurrentCaretPosition();
                        // The snapshots are refreshed, so RemoveInlineTextBox restores the caret
                        // to the position after the new text rather than before it.
                        SaveCurrentSelection();
                    }
                }
            }
            catch (Exception ex)
            {
                Console.Beep();
                AppTool.Log("【エラー発生個所】InsertOrReplaceTextToRichTextBox - " + ex.Message);
            }
        }

        /// <summary>
        /// Tears down the inline box in order: set the reentry tag, turn off the IME, unhook the
        /// events, remove the box from the form, then dispose the box and the font created for it.
        /// The finally block clears inlineTextBox, isTextConfirmed and selectedRange even if a step
        /// throws. Focus and the saved caret then return to wpfRtb.
        /// </summary>
        private void RemoveInlineTextBox()
        {
            if (inlineTextBox == null) return;

            try
            {
                // TextBox_Leave の再入を抑止
                inlineTextBox.Tag = "removing";

                // IME オンだと次の Leave/KeyPress でハマりやすいのでオフ
                inlineTextBox.ImeMode = System.Windows.Forms.ImeMode.Off;

                // イベントを切ってから破棄
                inlineTextBox.KeyDown -= InlineTextBox_KeyDown;
                inlineTextBox.KeyPress -= InlineTextBox_KeyPress;
                inlineTextBox.TextChanged -= InlineTextBox_TextChanged;
                inlineTextBox.Leave -= InlineTextBox_Leave;

                if (this.Controls.Contains(inlineTextBox))
                {
                    this.Controls.Remove(inlineTextBox);
                }
                var inlineFont = inlineTextBox.Font; // 生成時に割り当てたフォントも解放する
                inlineTextBox.Dispose();
                // The font is read before the box is disposed, because the box's reference is not
                // used after Dispose.
                inlineFont.Dispose();
            }
            catch (Exception ex)
            {
                Console.Beep();
                AppTool.Log("【エラー発生個所】RemoveInlineTextBox - " + ex.Message);
            }
            finally
            {
                inlineTextBox = null;
                isTextConfirmed = false;
                selectedRange = null; // 安全のため余ったスナップショットをクリア
            }

            if (wpfRtb != null)
            {
                wpfRtb.Focus();
                if (Keep_LastCaret != null)
                {
                    wpfRtb.CaretPosition = Keep_LastCaret;
                }
            }
        }

        /// <summary>
        /// Offsets clickedPoint by the ElementHost location, with fractions truncated. Any failure
        /// falls back to (100, 100).
        /// </summary>
        private System.Drawing.Point ConvertWpfToFormsCoordinates()
        {
            try
            {
                var elementHostLocation = elementHostEmoji.Location;
                return new System.Drawing.Point(
                    elementHostLocation.X + (int)clickedPoint.X,
                    elementHostLocation.Y + (int)clickedPoint.Y);
            }
            catch (Exception ex)
            {
                Console.Beep();
                AppTool.Log("【エラー発生個所】ConvertWpfToFormsCoordinates - " + ex.Message);
                return new System.Drawing.Point(100, 100);
            }
        }

        /// <summary>
        /// Measures one line as the height of "あ" in the editor's font converted to points, rounded
        /// up, plus 4 px. For example, a height of 17.3 gives 22. Any failure returns 25.
        /// </summary>
        private int MeasureLineHeight()
        {
            try
            {
                using (System.Drawing.Graphics graphics = this.CreateGraphics())
                {
                    System.Drawing.Font systemfont = new System.Drawing.Font(wpfRtb.FontFamily.Source, (float)wpfRtb.FontSize * 0.75f);
                    var size = graphics.MeasureString("あ", systemfont);
                    systemfont.Dispose();
                    return (int)Math.Ceiling(size.Height) + 4; // パディング追加
                }
            }
            catch (Exception ex)
            {
                Console.Beep();
                AppTool.Log("【エラー発生個所】MeasureLineHeight - " + ex.Message);
                return 25;
            }
        }

        /// <summary>
        /// Finds a public DirectMessage(int, IntPtr, IntPtr) on the Scintilla type by reflection
        /// and invokes it on sci. When the method is missing or the call fails, nothing happens.
        /// </summary>
        private void SciSendMessage(int msg, int wParam, int lParam = 0)
        {
            if (sci == null || sci.IsDisposed) return;
            try
            {
                // リフレクションで ScintillaNET の DirectMessage に到達
                var mi = typeof(ScintillaNET.Scintilla).GetMethod(
                    "DirectMessage",
                    new Type[] { typeof(int), typeof(IntPtr), typeof(IntPtr) }
                );
                if (mi != null)
                {
                    mi.Invoke(sci, new object[] { msg, new IntPtr(wParam), new IntPtr(lParam) });
                }
            }
            catch
            {
                // プロパティ未対応版でも致命的エラーにしない
            }
        }

        /// <summary>
        /// Sets UTF-8 text encoding through the Encoding property when it is writable, and
        /// otherwise, or on any error, sends SCI_SETCODEPAGE with SC_CP_UTF8. It then switches
        /// rendering to DirectWrite.
        /// </summary>
        private void EnsureSciUnicode()
        {
            if (sci == null || sci.IsDisposed) return;

            // 1) UI テキストエンコーディングを UTF-8 に（プロパティが無くても SCI_SETCODEPAGE で合わせる）
            try
            {
                var encP = typeof(ScintillaNET.Scintilla).GetProperty("Encoding");
                if (encP != null && encP.CanWrite)
                {
                    if (!Equals(encP.GetValue(sci) as System.Text.Encoding, System.Text.Encoding.UTF8))
                        encP.SetValue(sci, System.Text.Encoding.UTF8);
                }
                else
                {
                    // フォールバック: SCI_SETCODEPAGE(65001)
                    SciSendMessage(SCI_SETCODEPAGE, SC_CP_UTF8, 0);
                }
            }
            catch
            {
                // 旧版などでエラーになってもスルー
                SciSendMessage(SCI_SETCODEPAGE, SC_CP_UTF8, 0);
            }

            // 2) DirectWrite（プロパティが無ければ SCI_SETTECHNOLOGY(1) で試す）
            try
            {
                // The enum member is matched by name, case-insensitively, so this works whatever
                // the Technology enum's numeric values are. When there is no such member, nothing
                // is set. When there is no writable property, the raw SCI_SETTECHNOLOGY message is
                // sent instead.
                var techP = typeof(ScintillaNET.Scintilla).GetProperty("Technology");
                if (techP != null && techP.CanWrite)
                {
                    // enum を文字列比較で探して設定（C# 列挙名に依存しない）
                    var enumType = techP.PropertyType;
                    object dw = null;
                    foreach (var v in Enum.GetValues(enumType))
                        if (string.Equals(v.ToString(), "DirectWrite", StringComparison.OrdinalIgnoreCase))
                        { dw = v; break; }

                    if (dw != null && !Equals(techP.GetValue(sci), dw))
                        techP.SetValue(sci, dw);
                }
                else
                {
                    // フォールバック: SetTechnology(SC_TECHNOLOGY_DIRECTWRITE = 1)
                    SciSendMessage(SCI_SETTECHNOLOGY, 1, 0);
                }
            }
            catch
            {
                // DirectWrite 非対応でも例外は投げない
            }
        }
        /// <summary>
        /// Sets up indicator IND_HL as a khaki rounded box drawn under the text, with fill alpha 64
        /// and outline alpha 96 out of 255. The _sciIndicatorReady flag keeps this from repeating
        /// until a new handle is created.
        /// </summary>
        private void EnsureSciIndicator()
        {
            if (sci == null) return;

            // まだ未初期化、またはハンドル再生成で初期化が飛んでいるときのみ行う
            if (!_sciIndicatorReady)
            {
                // 見た目を先に設定
                var ind = sci.Indicators[IND_HL];
                ind.Style = IndicatorStyle.RoundBox; // ScintillaNETの列挙名に合わせて
                ind.Under = true;
                ind.ForeColor = Color.Khaki;
                ind.Alpha = 64;
                ind.OutlineAlpha = 96;

                _sciIndicatorReady = true;

                // Scintilla のハンドルが作り直されたら、次回に再設定させる
                sci.HandleCreated += (s, e) => { _sciIndicatorReady = false; };
            }
        }

        /// <summary>
        /// Turns the two search options into ScintillaNET flags. For example, case-sensitive and
        /// whole-word together give MatchCase | WholeWord, and neither gives 0.
        /// </summary>
        private SearchFlags SciFlags(bool caseSensitive, bool wholeWord)
        {
            SearchFlags f = 0;
            if (caseSensitive) f |= SearchFlags.MatchCase;
            if (wholeWord) f |= SearchFlags.WholeWord;
            return f;
        }
        /// <summary>
        /// Scintilla counts as active only when it exists, is not disposed and is visible.
        /// </summary>
        private bool IsSciActive()
        {
            return sci != null && !sci.IsDisposed && sci.Visible;
        }

        /// <summary>
        /// Uses the WPF IsVisible value. If reading it throws, any non-null wpfRtb counts as
        /// active.
        /// </summary>
        private bool IsWpfActive()
        {
            try
            {
                // ElementHost や WPF 要素の IsVisible で判定
                return wpfRtb != null && wpfRtb.IsVisible;
            }
            catch
            {
                return wpfRtb != null;
            }
        }
        /// <summary>
        /// The WinForms RichTextBox counts only when neither Scintilla nor WPF is active, so the
        /// three checks act as a priority order.
        /// </summary>
        private bool IsWinFormsRTBActive()
        {
            return !IsSciActive() && !IsWpfActive()
                   && richTextBox_For_Edit != null
                   && !richTextBox_For_Edit.IsDisposed
                   && richTextBox_For_Edit.Visible;
        }
        /// <summary>
        /// Search is possible when any one of the three editors is active.
        /// </summary>
        public bool CanSearch => IsSciActive() || IsWpfActive() || IsWinFormsRTBActive();
        public bool SupportsReplace => true; // 3系統すべて対応可能
        public System.Windows.Forms.Control AsControl() => this;
        /// <summary>
        /// The Scintilla selection length is clamped to zero, so a start past the end never gives a
        /// negative length.
        /// </summary>
        private int SciSelLen => sci == null ? 0 : Math.Max(0, sci.SelectionEnd - sci.SelectionStart);
        private string SciSelectedText()
        {
            if (sci == null) return string.Empty;
            // Reads the selection as start plus length, and returns an empty string when there is
            // no Scintilla control.
            return sci.GetTextRange(sci.SelectionStart, SciSelLen);
            }
        /// <summary>
        /// A match counts as a whole word when its clamped start equals Scintilla's word start
        /// there and its end equals the word end. For example, in "foo bar", start 4 and length 3
        /// passes, while start 5 and length 2 fails because the word starts at 4. Zero length or no
        /// control counts as passing.
        /// </summary>
        private bool SciWordBoundaryOK(int start, int length)
        {
            if (sci == null || length <= 0) return true;
            int s = Math.Max(0, start);
            int e = Math.Min(sci.TextLength, start + length);

            // ScintillaNET は「その位置が単語境界か」を教えてくれる
            bool leftOK = (s == sci.WordStartPosition(s, true));
            bool rightOK = (e == sci.WordEndPosition(e, true));
            return leftOK && rightOK;
        }
    }
}
