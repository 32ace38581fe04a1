/*
 * Implements a fixed-width cover-flow card: a title bar with a custom-drawn × button over a
 * content panel that shows either a thumbnail or text, clipped to a rounded region and outlined by
 * a colored border. Selection and compose rank feed UpdateVisualStateFromFlags, which sets the
 * border color and width, a numbered badge and the card height. Clicks on any child except the ×
 * button reach OnClick, which selects the card, stores its PersistKey on FormMain and, with Shift
 * or Ctrl held, passes the card to CoverFlowForm. The delete handler branches on FilePath: real
 * files are deleted from disk and the list, while "<パス>" entries go to RemoveHistoryEntry.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Security;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using Image = System.Drawing.Image;
using UIA = System.Windows.Automation;
namespace QuarkQlip
{
    public class CoverFlowCard : UserControl
    {
        /// <summary>
        /// Used as Padding on every side, so docked children stay 6 px inside the client edge; the
        /// 5 px border fits inside this strip, and the 6 px compose border fills it exactly.
        /// </summary>
        const int BORDER_GUTTER = 6; // 枠線(5px)が見切れないための余白
        readonly Panel _contentPanel;
        readonly PictureBox _pictureBox;
        readonly Label _textOverlay;
        readonly Label _titleLabel;
        readonly Button _btnDelete;             // カードごとの×ボタン
        private bool _isSelected;
        /// <summary>
        /// Backs both FilePath and SourceFilePath, so the two properties always return the same
        /// value.
        /// </summary>
        private string _filePath;               // 対応する実ファイルパス
        // 個別ボタン（必須）
        public event EventHandler DeleteClicked;
        //=========================
        // 選択インデックスの直前保存先の安定化：統一キーを持たせる
        //=========================
        public ulong Hash { get; }
        public PictureBox ThumbnailPictureBox => _pictureBox;
        public Label TextOverlayLabel => _textOverlay;
        public Label TitleLabel => _titleLabel;
        private bool _showImage = true;
        /// <summary>
        /// Assigned once in the constructor from the constructor arguments, so later calls to
        /// BindData change the displayed data but never this key.
        /// </summary>
        public string PersistKey { get; }

        private Color _borderColor = Color.LightGray;
        private float _borderWidth = 1f;


        /// <summary>画像を表示するか（falseならテキストを表示）</summary>
        public bool ShowImage
        {
            get => _showImage;
            set
            {
                _showImage = value;
                UpdateContentMode();
            }
        }

        // 参加順→ゲージ中央割当後の最終順序で使う
        private int? _composeRank;

        /// <summary>
        /// 結合モード選択状態（圏色/番号）
        /// on=false なら rank は無視
        /// </summary>
        public void SetComposeSelected(bool on, int? rank = null)
        {
            // The rank is discarded when on is false, so _composeRank.HasValue alone marks compose
            // selection for the border, badge and height logic.
            _composeRank = on ? rank : null;
            UpdateVisualStateFromFlags();
        }


        /// <summary>
        /// 結合モードの「何番目」バッジ
        /// </summary>
        private Label? _composeBadge;

        /// <summary>
        /// Creates the badge lazily and only once; if the title label is missing or disposed it
        /// returns without creating anything, so a later call retries.
        /// </summary>
        private void EnsureComposeBadge()
        {
            if (_composeBadge != null) return;
            if (_titleLabel == null || _titleLabel.IsDisposed) return;

            _composeBadge = new Label
            {
                AutoSize = false,
                Size = new Size(22, 22),
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Color.White,
                BackColor = Color.DodgerBlue,
                Visible = false,
                Cursor = Cursors.Hand
            };
            // The badge is a child of the title label rather than of the card, so its (6, 6)
            // position is relative to the title bar and it is drawn over it.
            _titleLabel.Controls.Add(_composeBadge);

            // 左上に置く
            _composeBadge.Location = new Point(6, 6);

            // 丸背景を描く
            _composeBadge.Paint += (s, e) =>
            {
                var g = e.Graphics;
                var r = _composeBadge.ClientRectangle;
                // Shrinks the rectangle by 1 px on each side so the 1 px white outline is not
                // clipped at the label edge; a 22×22 badge gives a 20×20 ellipse at (1, 1).
                r.Inflate(-1, -1);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using var br = new SolidBrush(_composeBadge.BackColor);
                using var pen = new Pen(Color.White, 1f);
                using var font = new Font("メイリオ", 9f, FontStyle.Bold);
                g.FillEllipse(br, r);
                g.DrawEllipse(pen, r);
                TextRenderer.DrawText(g, _composeBadge.Text, font, r, Color.White,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            };
        }


        /// <summary>
        /// Recomputes every visual that depends on _isSelected and _composeRank; both the
        /// IsSelected setter and SetComposeSelected end here, so the priority order below is the
        /// single place that decides the border.
        /// </summary>
        private void UpdateVisualStateFromFlags()
        {
            if (this.IsDisposed) return;

            // --- 枠線の色分け（優先順位：結合モード選択 > 通常選択 > 未選択）
            if (_composeRank.HasValue)
            {
                _borderColor = Color.DeepSkyBlue;   // 青系「○」
                _borderWidth = 6f;
            }
            else if (_isSelected)
            {
                _borderColor = Color.SkyBlue;
                _borderWidth = 5f;
            }
            else
            {
                _borderColor = Color.LightGoldenrodYellow;
                _borderWidth = 5f;
            }

            // --- 結合バッジ（左上に何番目かを表示）
            EnsureComposeBadge();
            if (_composeBadge != null && !_composeBadge.IsDisposed)
            {
                _composeBadge.Visible = _composeRank.HasValue;
                _composeBadge.Text = _composeRank.HasValue ? _composeRank.Value.ToString() : string.Empty;
                _composeBadge.Invalidate();
            }

            // --- 拡大表示：選択中は少し大きくする
            int baseH = 260;
            if (_isSelected) baseH += 40;          // 従来の仕様を踏襲
            if (_composeRank.HasValue) baseH += 20;     // 結合でも少し拡げておくと見やすい
            // Width is always 200; height is 260 unselected, 300 when selected, 280 for compose
            // only and 320 for both.
            var newSize = new Size(200, Math.Max(1, baseH));
            // Assigning only on change avoids a needless resize, since each resize rebuilds the
            // rounded Region in OnResize.
            if (this.Size != newSize) this.Size = newSize;

            // Forces OnPaint to redraw the border with the new color and width even when the size
            // did not change.
            this.Invalidate();
        }



        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                _isSelected = value;

                // 位置ズレ対策（元の実装）
                if (_btnDelete != null && _titleLabel != null)
                {
                    // Same formula as the title label's Resize handler: 8 px from the right edge
                    // and 6 px from the top of the title bar.
                    _btnDelete.Location = new Point(
                        _titleLabel.ClientSize.Width - _btnDelete.Width - 8, 6);
                }

                // Only selecting stores the key and scrolls; deselecting just restyles the card.
                if (value)
                {
                    // 選ばれたカードのキーを保存
                    PersistSelectionToFormMain();
                    ScrollIntoViewSafe();
                }

                // 見た目も反映
                UpdateVisualStateFromFlags();
            }
        }




        /// <summary>
        /// Runs 11 steps of at least 15 ms each; the offset is 10·sin(i·π/20), rising from 0 at i =
        /// 0 to 10 px above the start at i = 10, after which the title snaps back to its original
        /// top.
        /// </summary>
        private async void BounceTitle()
        {
            int originalTop = _titleLabel.Top;
            int amplitude = 10;
            for (int i = 0; i <= 10; i++)
            {
                _titleLabel.Top = originalTop - (int)(amplitude * Math.Sin(i * Math.PI / 20));
                await Task.Delay(15);
            }
            _titleLabel.Top = originalTop;
        }


        public string FilePath
        {
            get => _filePath;
            private set => _filePath = value;
        }

        public string SourceFilePath
        {
            get => _filePath;
            private set => _filePath = value;
        }

        /// <summary>
        /// PersistKey was fixed in the constructor, so rebinding changes the path but not the key.
        /// Image/text visibility is not updated and no line prefix is added.
        /// </summary>
        public void BindData((Image image, string text, string title, string filePath) entry)
        {
            FilePath = entry.filePath;
            // A null title or text becomes an empty string, while the image is assigned as given
            // and may be null.
            if (TitleLabel != null)
                TitleLabel.Text = entry.title ?? string.Empty;
            if (ThumbnailPictureBox != null)
                ThumbnailPictureBox.Image = entry.image;
            if (TextOverlayLabel != null)
                TextOverlayLabel.Text = entry.text ?? string.Empty;
        }



        /// <summary>
        /// Builds the children in a fixed order: title label, the × button inside it, then the
        /// content panel holding the picture box and text label; click forwarding is registered
        /// only after all of them exist.
        /// </summary>
        public CoverFlowCard(Image thumb, string contentText, string title, string filePath)
        {
            DoubleBuffered = true;
            SetStyle(ControlStyles.UserPaint |
                     ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer,
                     true);
            Padding = new Padding(BORDER_GUTTER);

            FilePath = filePath;
            // Computed before any child control exists and never recomputed, so the key reflects
            // the constructor arguments only.
            PersistKey = BuildPersistKey(filePath, title, contentText);

            // 固定サイズ設定
            Size = new Size(200, 260);
            BackColor = Color.Transparent;
            Cursor = Cursors.Hand;

            // 1) タイトルバー
            _titleLabel = new Label
            {
                Text = title,
                Dock = DockStyle.Top,
                Height = 40,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("メイリオ", 10F, FontStyle.Regular),
                ForeColor = Color.White,
                BackColor = Color.White,
                Cursor = Cursors.Hand
            };
            Controls.Add(_titleLabel);

            // The first match wins, so a title that contains both words gets the dark blue bar.
            if (title.Contains("画像"))
            {
                _titleLabel.BackColor = Color.DarkBlue;
            }
            else if (title.Contains("テキスト"))
            {
                _titleLabel.BackColor = Color.DarkGreen;
            }
            else
            {
                _titleLabel.BackColor = Color.Black;
            }

            //--------
            _btnDelete = new Button
            {
                Text = "×",
                FlatStyle = FlatStyle.Flat,
                Size = new Size(28, 28),
                Font = new Font("メイリオ", 12F, FontStyle.Bold),
                ForeColor = Color.Red,
                BackColor = Color.White,
                UseVisualStyleBackColor = false,
                TabStop = false,
                Cursor = Cursors.Hand,
                TextAlign = ContentAlignment.MiddleCenter,
                Padding = new Padding(0)
            };
            _btnDelete.FlatAppearance.BorderSize = 2;
            _btnDelete.FlatAppearance.BorderColor = Color.Red;

            _btnDelete.Click += BtnDelete_Click;



            // ────────────── 1) センタリング用パディングを計算 ──────────────
            // メイリオ 12pt の「×」サイズを取得
            Size glyphSize = TextRenderer.MeasureText("×", _btnDelete.Font);
            // ボタン高さから上下パディング量を算出（負にならないように Max(0,…)）
            int verticalPadding = Math.Max(0,
                (_btnDelete.Height - glyphSize.Height) / 2
            );
            // 上パディングだけ設定 → 下パディングは残りスペースで自動的に決まる
            _btnDelete.Padding = new Padding(0, verticalPadding, 0, 0);




            // いったん本来のテキストは不要なので空にしておく
            _btnDelete.Text = string.Empty;




            // ────────────── 2) 「×」を自前で描画 ──────────────
            _btnDelete.Paint += (s, e) =>
            {
                // The × is drawn centered in the whole client rectangle with the button's current
                // font and fore color, so changing ForeColor changes the glyph color.
                var btn = (Button)s;
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;

                // センタリング済みの「×」を描画
                TextRenderer.DrawText(
                    e.Graphics,
                    "×",
                    btn.Font,
                    btn.ClientRectangle,
                    btn.ForeColor,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter
                );
            };

            // Label に追加して最前面へ
            _titleLabel.Controls.Add(_btnDelete);
            // Puts the button above the title label's children present at this point; the compose
            // badge is added later, at the opposite corner.
            _btnDelete.BringToFront();

            // 右上にピン止め
            _btnDelete.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            // The Resize handler repeats this formula so the button stays pinned to the right
            // whenever the title bar width changes.
            _btnDelete.Location = new Point(_titleLabel.ClientSize.Width - _btnDelete.Width - 8, 6);
            _titleLabel.Resize += (s, e) =>
                _btnDelete.Location = new Point(_titleLabel.ClientSize.Width - _btnDelete.Width - 8, 6);



            // 2) コンテンツ領域
            _contentPanel = new Panel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 8, 0, 0),
                BackColor = Color.White,
                Cursor = Cursors.Hand
            };
            Controls.Add(_contentPanel);

            _pictureBox = new PictureBox
            {
                Image = thumb,
                Dock = DockStyle.Fill,
                SizeMode = PictureBoxSizeMode.Zoom,
                Cursor = Cursors.Hand,
                Visible = (thumb != null)
            };
            _contentPanel.Controls.Add(_pictureBox);

            _textOverlay = new Label
            {
                Text = contentText,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.TopLeft,
                Font = new Font("メイリオ", 10F, FontStyle.Regular),
                BackColor = Color.White,
                Visible = (thumb == null),
                Cursor = Cursors.Hand
            };
            _contentPanel.Controls.Add(_textOverlay);

            // ---- ここで表示レイヤを一元化 ----
            UpdateContentMode();

            // クリック転送は共通関数で一括登録
            SetupClickForwarding();

            // 画像がある場合 → 画像を表示
            if (thumb != null)
            {
                _pictureBox.Image = thumb;
                _pictureBox.Visible = true;
                _textOverlay.Visible = false;
            }
            else
            {
                // 画像が無い場合 → テキストを表示
                _pictureBox.Visible = false;
                _textOverlay.Text = contentText;
                _textOverlay.Visible = true;

                _textOverlay.AutoSize = false;
                _textOverlay.Dock = DockStyle.Fill;
                _textOverlay.TextAlign = ContentAlignment.TopLeft;
            }

            // タイトルラベルにタイトルを反映（省略ナシ）
            _titleLabel.Text = title;

            // 画像＆テキスト情報を表示用コントロールに反映
            ThumbnailPictureBox.Image = thumb; //表示サムネ
            // Replaces the text set earlier with the content text preceded by three line breaks,
            // which pushes it three lines down inside the label.
            TextOverlayLabel.Text = "\r\n\r\n\r\n" + contentText; //表示テキスト
            TitleLabel.Text = title; //表示タイトル

            // Matches the unselected case of UpdateVisualStateFromFlags, so a new card looks the
            // same as a deselected one.
            _borderColor = Color.LightGoldenrodYellow;
            _borderWidth = 5f;

            _titleLabel.Font = new Font(_titleLabel.Font, FontStyle.Bold);
            Invalidate();
        }

        protected override void OnClick(EventArgs e)
        {
            // Raising the base Click first lets outside subscribers see the click before the card
            // selects itself.
            base.OnClick(e);

            // 通常の選択（単体）
            IsSelected = true;

            // 修飾キー＝結合モードの選択トグル（Ctrl / Shift）
            var mods = ModifierKeys;
            // The single | evaluates both tests; either Shift or Ctrl enables compose, and a
            // modified click still goes through the normal selection above.
            bool withCompose = (mods & Keys.Shift) == Keys.Shift
                            | (mods & Keys.Control) == Keys.Control;

            if (withCompose)
            {
                // Only the card's own form is checked here, so compose selection happens only when
                // the card is hosted directly in a CoverFlowForm.
                if (FindForm() is CoverFlowForm f && !f.IsDisposed)
                    f.OnCardClickedForCompose(this);
            }
        }


        //------------------ 永続保存のための キー生成 ------------------
        // 可能なら「ファイルパス」、無ければ 「タイトル±内容のハッシュ」


        private async void BtnDelete_Click(object sender, EventArgs e)
        {
            // Without a live history viewer the handler returns before any branch, so nothing is
            // deleted from disk or from the list.
            if (FormClipboardHistoryViewer.Instance == null || FormClipboardHistoryViewer.Instance.IsDisposed)
                return;

            // 削除対象の項目（Undo 連携用の tuple）
            var item = (
                ThumbnailPictureBox.Image,
                TextOverlayLabel.Text,
                TitleLabel.Text,
                FilePath
            );

            // ----------------------------
            // 1) HTMLファイルを含む通常カードの削除
            // ----------------------------
            if (!string.IsNullOrEmpty(item.FilePath) && !item.FilePath.Contains("<パス>"))
            {
                // Must run while this card is still in its parent's Controls, because the fallback
                // is found by this card's index among its siblings.
                SaveFallbackSelectionToFormMain();

                // ファイル削除
                if (!string.IsNullOrEmpty(item.FilePath) && File.Exists(item.FilePath))
                    File.Delete(item.FilePath);

                // UI から削除
                if (FilePath != null && FormClipboardHistoryViewer.Instance._coverFlowForm != null)
                {
                    FormClipboardHistoryViewer.Instance._coverFlowForm.RemoveCard(item);
                    FormClipboardHistoryViewer.Instance.Text_and_Image_Update();
                }
            }

            // ----------------------------
            // 2) HTMLを含まないカード（<パス>）＝ 履歴項目（TxtBox/Store）
            //    → CoverFlowForm.RemoveHistoryEntry(card) を呼ぶだけ
            // ----------------------------

            if (!string.IsNullOrEmpty(item.FilePath) && item.FilePath.Contains("<パス>"))
            {
                // Falls back to CoverFlowForm.Instance when the card is not hosted in a
                // CoverFlowForm.
                var cf = (FindForm() as CoverFlowForm) ?? CoverFlowForm.Instance;
                if (cf != null && !cf.IsDisposed)
                {
                    cf.RemoveHistoryEntry(this);
                }
                return; // Undo などは一切呼ばない
            }

            // ----------------------------
            // 3) UndoPanel から表示している場合
            // ----------------------------

            Form parent = this.FindForm();
            // The undo panel is closed before the card is removed from the cover flow.
            if (parent is FormUndoPanel)
            {
                parent.Close();

                if (FormClipboardHistoryViewer.Instance._coverFlowForm != null)
                {
                    FormClipboardHistoryViewer.Instance._coverFlowForm.RemoveCard(item);
                    FormClipboardHistoryViewer.Instance.Text_and_Image_Update();
                }
            }

            // ----------------------------
            // 4) カバーフローで「呼び出し中 .txt」を消した場合の特殊処理
            //     ※<パス>カードは上で return しているので、ここには来ない。
            // ----------------------------
            if (parent is CoverFlowForm)
            {
                // Reached only when FilePath is null or empty, because both non-empty cases above
                // either return or do not match; null and "" are then handled separately.
                if (FilePath == null)
                {
                    if (FormMain.Instance != null && !FormMain.Instance.IsDisposed)
                        FormMain.Instance.FormUndoPanel_DialogResult_Undo = true;

                    if (FormSpeakSetting.Instance != null && !FormSpeakSetting.Instance.IsDisposed)
                    {
                        string speakText = "カバーフローを閉じます。";
                        // The speech is awaited, so the card is removed from the cover flow only
                        // after it finishes.
                        await FormSpeakSetting.Instance.SpeakMessageAsync(speakText);
                    }

                    if (FormClipboardHistoryViewer.Instance._coverFlowForm != null)
                    {
                        FormClipboardHistoryViewer.Instance._coverFlowForm.RemoveCard(item);
                        FormClipboardHistoryViewer.Instance.Text_and_Image_Update();
                    }
                }

                // （もとの条件：「プロセス挿入で .txt を書き出して開いただけのカード」 → FilePath == ""）
                if (FilePath == "" && FormMain.Instance != null && !FormMain.Instance.IsDisposed)
                {
                    FormMain.Instance.FormUndoPanel_DialogResult_Undo = true;
                }
            }
        }

        /// <summary>
        /// 配下のコントロールのクリックを
        /// OnClick へ転送するよう登録する
        /// </summary>
        void SetupClickForwarding()
        {
            ForwardClickEvents(this);
        }

        /// <summary>
        /// parent 配下のすべてのサブコントロールに
        /// Click => OnClick を再帰的に登録する
        /// </summary>
        void ForwardClickEvents(Control parent)
        {
            // Recurses through the whole child tree; each call adds handlers, so running it twice
            // on the same tree makes one click call OnClick twice.
            foreach (Control child in parent.Controls)
            {
                // 「×ボタン」に伝播させたくない → スキップ
                if (child == _btnDelete) continue;

                // ここで sender と一致しやすいように個別イベントとして登録
                child.Click += (s, e) => OnClick(e);

                child.Cursor = Cursors.Hand; // 「クリックできます」表示

                // 孫以下も同様に登録する
                if (child.Controls.Count > 0)
                {
                    ForwardClickEvents(child);
                }
            }
        }

        /// <summary>
        /// ユーザーコントロールがリサイズされたとき
        /// ・角丸パスを作り直して表示領域を更新
        /// ・再描画を要求
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);

            // 角丸領域を作り直す
            using (var path = CreateRoundPath())
            {
                // The region follows the new Width and Height, so corners outside the rounded path
                // are neither drawn nor clickable.
                this.Region = new Region(path);
            }
            this.Invalidate();
        }

        /// <summary>
        /// 枠線を描画する
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            // The float width is truncated to int, so 5f and 6f draw 5 px and 6 px borders on each
            // side of the client rectangle.
            ControlPaint.DrawBorder(
                e.Graphics,
                this.ClientRectangle,
                _borderColor,
                (int)_borderWidth, ButtonBorderStyle.Solid,
                _borderColor,
                (int)_borderWidth, ButtonBorderStyle.Solid,
                _borderColor,
                (int)_borderWidth, ButtonBorderStyle.Solid,
                _borderColor,
                (int)_borderWidth, ButtonBorderStyle.Solid
            );


        }



        /// <summary>
        /// 角丸四角形の GraphicsPath を生成する
        /// ユーザーコントロールの Region として使用される
        /// </summary>
        private GraphicsPath CreateRoundPath()
        {
            int radius = 10;
            int diameter = radius * 2;
            var path = new GraphicsPath();

            // Arcs are added clockwise from top-left with 20×20 boxes for a radius of 10;
            // CloseFigure joins them with straight edges, so on a 200×260 card the straight sides
            // run between the corner arcs.
            path.AddArc(0, 0, diameter, diameter, 180, 90);
            path.AddArc(Width - diameter, 0, diameter, diameter, 270, 90);
            path.AddArc(Width - diameter, Height - diameter, diameter, diameter, 0, 90);
            path.AddArc(0, Height - diameter, diameter, diameter, 90, 90);
            path.CloseFigure();

            return path;
        }

        void UpdateContentMode()
        {
            // Keeps exactly one of the two content views visible.
            _pictureBox.Visible = _showImage;
            _textOverlay.Visible = !_showImage;
        }

        static string BuildPersistKey(string filePath, string title, string contentText)
        {
            // Example: a path "a.txt" gives "fp|a.txt"; with no path, title "T" gives "tc|T|"
            // followed by the content text's hash code, and null title or text count as empty.
            if (!string.IsNullOrEmpty(filePath)) return "fp|" + filePath;
            var t = title ?? string.Empty;
            var c = contentText ?? string.Empty;
            return "tc|" + t + "|" + c.GetHashCode();
        }

        void PersistSelectionToFormMain()
        {
            try
            {
                if (FormMain.Instance != null && !FormMain.Instance.IsDisposed)
                {
                    // The property is set through dynamic binding, so a missing member or any
                    // other failure throws at run time and is swallowed by the empty catch.
                    dynamic dyn = FormMain.Instance;
                    dyn.LastSelectedCoverFlowKey = PersistKey;
                }
            }
            catch { }
        }


        void ScrollIntoViewSafe()
        {
            try
            {
                // Tries the direct parent first, then walks up to the nearest ScrollableControl
                // ancestor; if there is none, nothing scrolls.
                if (this.Parent is ScrollableControl sc)
                {
                    sc.ScrollControlIntoView(this);
                    return;
                }
                var up = this.Parent;
                while (up != null && !(up is ScrollableControl)) up = up.Parent;
                (up as ScrollableControl)?.ScrollControlIntoView(this);
            }
            catch { }
        }



        /// <summary>
        /// Stores the key of the neighbour that should be selected after this card is deleted.
        /// </summary>
        void SaveFallbackSelectionToFormMain()
        {
            try
            {
                var parent = this.Parent;
                if (parent == null) return;

                int idx = parent.Controls.IndexOf(this);
                if (idx < 0) return;

                string fallback = null;

                // 1) 右（次要素）優先
                for (int i = idx + 1; i < parent.Controls.Count; i++)
                {
                    // Non-card siblings are skipped; with cards [A, B, C], deleting B stores C's
                    // key and deleting C stores B's.
                    if (parent.Controls[i] is CoverFlowCard next)
                    {
                        fallback = next.PersistKey;
                        break;
                    }
                }
                // 2) 見つからなければ「前」へ
                if (fallback == null)
                {
                    for (int i = idx - 1; i >= 0; i--)
                    {
                        if (parent.Controls[i] is CoverFlowCard prev)
                        {
                            fallback = prev.PersistKey;
                            break;
                        }
                    }
                }

                // If this is the only card, no fallback is found and the stored key is left
                // unchanged.
                if (!string.IsNullOrEmpty(fallback))
                {
                    if (FormMain.Instance != null && !FormMain.Instance.IsDisposed)
                    {
                        dynamic dyn = FormMain.Instance;
                        try { dyn.LastSelectedCoverFlowKey = fallback; } catch { }
                    }
                }
            }
            catch { }
        }

    }
}
