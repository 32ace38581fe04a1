/*
 * Single-instance, always-on-top search-and-replace window. Each button first saves the typed
 * query and replacement into separate history files, then passes the text and the case and
 * whole-word checkboxes to SearchRouter. A history file holds at most MaxHistory lines, newest
 * first, and is written as UTF-8 with a BOM. Each save rewrites the file and reloads the matching
 * combo from it, keeping what the user typed. A 250 ms timer re-asserts TopMost and enables or
 * disables both replace buttons from SearchRouter.ActiveTargetSupportsReplace. Closing the window
 * clears highlights, and disposing it stops the timer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace QuarkQlip
{
    public class FormSearchTarget : Form
    {
        // 共有フォーム実体（単一インスタンス運用）
        private static FormSearchTarget _instance;

        // 履歴の最大件数（Combo のドロップダウン件数にも使用）
        private const int MaxHistory = 20;

        /// <summary>
        /// Returns the cached form, or builds a new one when none exists or the old one is
        /// disposed, so callers get a fresh window after a close. The setter stores any value, and
        /// storing null makes the next get build a new form.
        /// </summary>
        public static FormSearchTarget Instance
        {
            get
            {
                if (_instance == null || _instance.IsDisposed)
                {
                    _instance = new FormSearchTarget();
                }
                return _instance;
            }
            set { _instance = value; }
        }

        // 最前面の維持と置換ボタンの可用性を定期的に確認するタイマー
        private readonly Timer _pollTimer = new Timer { Interval = 250 };

        // 履歴保存フォルダ：QuarkQlip-Data\FormSearchTarget\
        private static readonly string HistDir =
            AppTool.GetRootFolder().TrimEnd('\\') + "\\QuarkQlip-Data\\FormSearchTarget";

        // 履歴保存ファイルパス：検索語句・置換語ごとに QueryHistory.txt / ReplaceHistory.txt
        private static readonly string QueryHistPath = Path.Combine(HistDir, "QueryHistory.txt");
        /// <summary>
        /// Both history files live in the same folder, so creating HistDir once covers both paths.
        /// </summary>
        private static readonly string ReplaceHistPath = Path.Combine(HistDir, "ReplaceHistory.txt");

        // 書き込むUTF-8は BOM付き
        private static readonly Encoding HistEncoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: true);

        /// <summary>
        /// InitializeComponent must run before the placeholder, combo and event setup, because the
        /// controls only exist after it. The border style, start position and window state set at
        /// the end of this constructor override the designer values.
        /// </summary>
        public FormSearchTarget()
        {
            Icon = QuarkQlip.Properties.Resources.QuarkQlipIcon_002;
            FileManager.CheckExistDirectoryAndCreate(HistDir);
            InitializeComponent();
            // PlaceholderText を安全に設定（存在しない/未対応なら何もしない）
            TextBoxPlaceholderCompat.PlaceholderTextSafe(txtQuery, "検索語句…");
            TextBoxPlaceholderCompat.PlaceholderTextSafe(txtReplace, "置換語…");
            // フォームロード時に履歴を Combo へ反映（初回ロードも実行）
            Load += FormSearchTarget_Load;
            // ▼ 最前面に固定する
            this.TopMost = true;

            // ▼ 表示時に前面へ出す
            this.Shown += (_, __) => { this.BringToFront(); };

            // The WinForms Timer raises Tick on the UI thread, so the controls can be touched
            // directly. Each property is assigned only when it differs, which avoids needless
            // repaints every 250 ms.
            _pollTimer.Tick += (_, __) =>
            {
                // 最前面の再確認
                if (!TopMost) TopMost = true;

                // 置換ボタン群の可用性を定期更新（新しい場所で有効/無効を反映）
                bool canReplace = SearchRouter.ActiveTargetSupportsReplace();
                if (btnReplaceNext.Enabled != canReplace) btnReplaceNext.Enabled = canReplace;
                if (btnReplaceAll.Enabled != canReplace) btnReplaceAll.Enabled = canReplace;
            };

            // Polling starts here in the constructor, before the form is shown, and runs until
            // Dispose.
            _pollTimer.Start();

            TextBoxPlaceholderCompat.PlaceholderTextSafe(txtQuery, "検索語句…");
            TextBoxPlaceholderCompat.PlaceholderTextSafe(txtReplace, "置換語…");

            // ドロップ挙動を“一覧付きの編集可能コンボ”に統一（初期化）
            InitComboStyle(txtQuery);
            InitComboStyle(txtReplace);

            // Copies the item picked from the list into the edit text as soon as the choice is
            // committed.
            txtReplace.SelectionChangeCommitted += (s, e) =>
            {
                // 選択されたアイテムを編集欄にも表示
                string chosen = txtReplace.SelectedItem as string;
                if (chosen != null) txtReplace.Text = chosen;
            };

            // 閉じるときにハイライト掃除
            FormClosing += (_, __) =>
            {
                // Runs on every close, so highlights left in the target never outlive the window.
                SearchRouter.ClearHighlights();
            };


            // ウィンドウ操作性（任意）
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            WindowState = FormWindowState.Normal;
            StartPosition = FormStartPosition.CenterScreen;
        }

        /// <summary>
        /// ComboBox を「編集可能・一覧あり・一覧からの入力補完あり」の“検索向け”設定に統一する共通初期化。
        /// txtQuery / txtReplace の双方から呼ばれます。
        /// </summary>
        private static void InitComboStyle(ComboBox cb)
        {
            // A null combo is ignored rather than throwing.
            if (cb == null) return;
            // ① 編集可（既定でも DropDown だが明示）
            cb.DropDownStyle = ComboBoxStyle.DropDown;
            // ② 末尾に記録した履歴の並びを保つ（アルファベット順に並べ替えない）
            cb.Sorted = false;
            // ③ ドロップダウン表示件数を最大 MaxHistory 件にする
            cb.MaxDropDownItems = MaxHistory;
            // ④ ドロップダウンの高さを項目単位にそろえる
            cb.IntegralHeight = true;
            // ⑤ 候補を表示し、前方一致で入力を補完する
            cb.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
            // Suggestions come from Items, so each history reload also refreshes the autocomplete
            // candidates.
            cb.AutoCompleteSource = AutoCompleteSource.ListItems; // ★補完候補の大元をアイテム一覧にする
        }

        /// <summary>
        /// フォームロード時の初期化。履歴ファイルの読込と Combo への反映を行います。
        /// </summary>
        private void FormSearchTarget_Load(object sender, EventArgs e)
        {
            // 履歴保存ファイルが存在しなくても Combo は空のまま起動（初回起動は履歴なし）
            Directory.CreateDirectory(HistDir); // 念のためフォルダだけ用意
            // A missing or unreadable file leaves that combo empty and does not stop the load.
            LoadHistoryToCombo(txtQuery, QueryHistPath);
            LoadHistoryToCombo(txtReplace, ReplaceHistPath);

            // 「検索語句入力欄が空なら先頭要素を既定選択」— 履歴がある時だけ
            if (txtQuery.Items.Count > 0 && string.IsNullOrWhiteSpace(txtQuery.Text))
            {
                // For example, if QueryHistory.txt starts with "abc" and the query box is blank,
                // the box opens showing "abc".
                txtQuery.Text = txtQuery.Items[0]?.ToString() ?? "";
            }
        }

        //クリア
        private void btnClear_Click(object sender, EventArgs e)
        {
            // History is saved first because ClearHighlightsOnly empties both fields, and the text
            // would be lost after it.
            SaveHistoriesFromInputs();

            ClearHighlightsOnly();
        }

        /// <summary>
        /// ハイライトを掃除し、フィールドを初期化する
        /// </summary>
        private void ClearHighlightsOnly()
        {
            // ハイライトを掃除
            SearchRouter.ClearHighlights();

            // フィールド初期化 
            txtQuery.Text = "";
            txtReplace.Text = "";
        }

        private void txtQuery_TextChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// 入力欄の文字を各履歴ファイルの先頭へ保存する共通処理。
        /// 空文字/空白のみは保存しません。各ボタン操作時に呼びます。
        /// </summary>
        private void SaveHistoriesFromInputs()
        {
            // Only this form loses TopMost here; it gets it back on the next poll tick, within
            // 250 ms. Other forms keep theirs.
            TopMost = false;

            // The values are trimmed before saving, so "  foo " is stored as "foo". A null Text
            // yields null, which the IsNullOrEmpty checks skip.
            string q = txtQuery.Text?.Trim();
            string r = txtReplace.Text?.Trim();
            // One try covers both saves: if the query save throws, the replace save is skipped
            // too, and nothing is reported.
            try
            {
                if (!string.IsNullOrEmpty(q))
                {
                    SaveOneHistory(QueryHistPath, q);
                    // The reload replaces Items, so RefreshComboFromFile restores the untrimmed
                    // text the user typed.
                    RefreshComboFromFile(txtQuery, QueryHistPath, keepCurrentText: true);
                }

                if (!string.IsNullOrEmpty(r))
                {
                    SaveOneHistory(ReplaceHistPath, r);
                    RefreshComboFromFile(txtReplace, ReplaceHistPath, keepCurrentText: true);
                }
            }
            catch
            {
                // 保存失敗は無視
            }
        }

        // -----------------------------
        // 以下、履歴の読み書きユーティリティ
        // -----------------------------

        /// <summary>
        /// 履歴ファイルを Combo のアイテムへ読み込む。
        /// 空行はスキップして読み込みます。
        /// </summary>
        private static void LoadHistoryToCombo(ComboBox combo, string path)
        {
            try
            {
                // With no file, the combo's current items are left untouched.
                if (!File.Exists(path)) return;

                // 空行を除いて取り出す（先頭が最新）
                var lines = File.ReadAllLines(path, HistEncoding)
                                .Where(s => !string.IsNullOrWhiteSpace(s))
                                .ToList();

                // BeginUpdate/EndUpdate batch the refill into a single redraw.
                combo.BeginUpdate();
                combo.Items.Clear();
                foreach (var line in lines)
                    combo.Items.Add(line);
                combo.EndUpdate();
            }
            catch
            {
                // ファイル壊れ等は無視（フォールバック：何もしない）
            }
        }

        /// <summary>
        /// ある履歴ファイルに「新しい行」を先頭へ詰めて保存する（MaxHistory件に短縮、重複は先頭へ移動）。
        /// </summary>
        private static void SaveOneHistory(string path, string value)
        {
            // Trace: a file holding "b","a","c" saved with "a" becomes "a","b","c". The match is
            // exact and case-sensitive, so "A" and "a" are both kept. After the insert, the list
            // is cut to the first MaxHistory (20) lines. Blank lines already in the file stay in
            // it, but loading skips them.
            Directory.CreateDirectory(Path.GetDirectoryName(path));

            // 既存を読み込む
            var list = File.Exists(path) ? File.ReadAllLines(path, HistEncoding).ToList() : new List<string>();

            // 同一値があれば一旦消してから先頭へ
            list.RemoveAll(s => s == value);
            list.Insert(0, value);

            // 件数調整
            if (list.Count > MaxHistory)
                list = list.Take(MaxHistory).ToList();

            // 上書き保存
            File.WriteAllLines(path, list, HistEncoding);
        }

        /// <summary>
        /// Combo を履歴ファイルから作り直す（保存直後に再ロードして Combo に反映）。
        /// keepCurrentText=true のとき、編集テキストは維持します。
        /// </summary>
        private static void RefreshComboFromFile(ComboBox combo, string path, bool keepCurrentText)
        {
            // Captures the text before the reload so it can be put back afterwards when
            // keepCurrentText is true.
            string selected = combo.Text;
            LoadHistoryToCombo(combo, path);
            if (keepCurrentText) combo.Text = selected;
        }

        /// <summary>
        /// Windows デザイナー用メソッドです。
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.tableLayoutPanel = new System.Windows.Forms.TableLayoutPanel();
            this.lblFind = new System.Windows.Forms.Label();
            this.txtQuery = new System.Windows.Forms.ComboBox();
            this.lblReplace = new System.Windows.Forms.Label();
            this.txtReplace = new System.Windows.Forms.ComboBox();
            this.chkCase = new System.Windows.Forms.CheckBox();
            this.chkWholeWord = new System.Windows.Forms.CheckBox();
            this.panelButtons = new System.Windows.Forms.FlowLayoutPanel();
            this.btnHighlightAll = new System.Windows.Forms.Button();
            this.btnFindNext = new System.Windows.Forms.Button();
            this.btnReplaceNext = new System.Windows.Forms.Button();
            this.btnReplaceAll = new System.Windows.Forms.Button();
            this.btnClear = new System.Windows.Forms.Button();
            this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
            this.tableLayoutPanel.SuspendLayout();
            this.panelButtons.SuspendLayout();
            this.SuspendLayout();

            var fontSearch = new System.Drawing.Font("メイリオ", 14.25f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128))); // 14pt相当
            this.tableLayoutPanel.ColumnCount = 4;
            this.tableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.tableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.tableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.tableLayoutPanel.Controls.Add(this.lblFind, 0, 0);
            this.tableLayoutPanel.Controls.Add(this.txtQuery, 1, 0);
            this.tableLayoutPanel.Controls.Add(this.lblReplace, 0, 1);
            this.tableLayoutPanel.Controls.Add(this.txtReplace, 1, 1);
            this.tableLayoutPanel.Controls.Add(this.chkCase, 2, 0);
            this.tableLayoutPanel.Controls.Add(this.chkWholeWord, 3, 0);
            this.tableLayoutPanel.Controls.Add(this.panelButtons, 0, 2);
            this.tableLayoutPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanel.Location = new System.Drawing.Point(0, 0);
            this.tableLayoutPanel.Margin = new System.Windows.Forms.Padding(10);
            this.tableLayoutPanel.Name = "tableLayoutPanel";
            this.tableLayoutPanel.Padding = new System.Windows.Forms.Padding(10);
            this.tableLayoutPanel.RowCount = 3;
            this.tableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle());
            
            this.tableLayoutPanel.Size = new System.Drawing.Size(985, 184);
            this.tableLayoutPanel.TabIndex = 0;
            // 
            // lblFind
            // 
            this.lblFind.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblFind.AutoSize = true;
            this.lblFind.Font = fontSearch;
            this.lblFind.Location = new System.Drawing.Point(13, 20);
            this.lblFind.Name = "lblFind";
            this.lblFind.Size = new System.Drawing.Size(107, 28);
            this.lblFind.TabIndex = 0;
            this.lblFind.Text = "検索文字列";
            // 
            // txtQuery
            // 
            this.txtQuery.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.txtQuery.Font = fontSearch;
            this.txtQuery.Location = new System.Drawing.Point(129, 16);
            this.txtQuery.Margin = new System.Windows.Forms.Padding(6);
            this.txtQuery.Name = "txtQuery";
            this.txtQuery.Size = new System.Drawing.Size(498, 36);
            this.txtQuery.TabIndex = 1;
            this.toolTip1.SetToolTip(this.txtQuery, "Enter: 次を検索 / Ctrl+Enter: すべてハイライト");
            this.txtQuery.TextChanged += new System.EventHandler(this.txtQuery_TextChanged);
            // 
            // lblReplace
            // 
            this.lblReplace.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblReplace.AutoSize = true;
            this.lblReplace.Font = fontSearch;
            this.lblReplace.Location = new System.Drawing.Point(13, 68);
            this.lblReplace.Name = "lblReplace";
            this.lblReplace.Size = new System.Drawing.Size(69, 28);
            this.lblReplace.TabIndex = 3;
            this.lblReplace.Text = "置換語";
            // 
            // txtReplace
            // 
            this.txtReplace.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.txtReplace.Font = fontSearch;
            this.txtReplace.Location = new System.Drawing.Point(129, 64);
            this.txtReplace.Margin = new System.Windows.Forms.Padding(6);
            this.txtReplace.Name = "txtReplace";
            this.txtReplace.Size = new System.Drawing.Size(498, 36);
            this.txtReplace.TabIndex = 4;
            this.toolTip1.SetToolTip(this.txtReplace, "Ctrl+H: 次を置換 / Ctrl+Shift+H: すべて置換");
            // 
            // chkCase
            // 
            this.chkCase.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.chkCase.AutoSize = true;
            this.chkCase.Font = fontSearch;
            this.chkCase.Location = new System.Drawing.Point(639, 18);
            this.chkCase.Margin = new System.Windows.Forms.Padding(6, 3, 6, 3);
            this.chkCase.Name = "chkCase";
            this.chkCase.Size = new System.Drawing.Size(211, 32);
            this.chkCase.TabIndex = 2;
            this.chkCase.Text = "大文字/小文字を区別";
            this.chkCase.UseVisualStyleBackColor = true;
            // 
            // chkWholeWord
            // 
            this.chkWholeWord.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.chkWholeWord.AutoSize = true;
            this.chkWholeWord.Font = fontSearch;
            this.chkWholeWord.Location = new System.Drawing.Point(862, 18);
            this.chkWholeWord.Margin = new System.Windows.Forms.Padding(6, 3, 6, 3);
            this.chkWholeWord.Name = "chkWholeWord";
            this.chkWholeWord.Size = new System.Drawing.Size(107, 32);
            this.chkWholeWord.TabIndex = 5;
            this.chkWholeWord.Text = "単語単位";
            this.chkWholeWord.UseVisualStyleBackColor = true;
            // 
            // panelButtons
            // 
            this.panelButtons.AutoSize = true;
            this.panelButtons.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.tableLayoutPanel.SetColumnSpan(this.panelButtons, 4);
            this.panelButtons.Controls.Add(this.btnHighlightAll);
            this.panelButtons.Controls.Add(this.btnFindNext);
            this.panelButtons.Controls.Add(this.btnReplaceNext);
            this.panelButtons.Controls.Add(this.btnReplaceAll);
            this.panelButtons.Controls.Add(this.btnClear);
            this.panelButtons.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panelButtons.Location = new System.Drawing.Point(10, 116);
            this.panelButtons.Margin = new System.Windows.Forms.Padding(0, 10, 0, 10);
            this.panelButtons.Name = "panelButtons";
            this.panelButtons.Size = new System.Drawing.Size(965, 48);
            this.panelButtons.TabIndex = 6;
            // 
            // btnHighlightAll
            // 
            this.btnHighlightAll.AutoSize = true;
            this.btnHighlightAll.Font = fontSearch;
            this.btnHighlightAll.Location = new System.Drawing.Point(3, 3);
            this.btnHighlightAll.Name = "btnHighlightAll";
            this.btnHighlightAll.Size = new System.Drawing.Size(193, 38);
            this.btnHighlightAll.TabIndex = 0;
            this.btnHighlightAll.Text = "すべてをハイライト";
            this.toolTip1.SetToolTip(this.btnHighlightAll, "Ctrl+Enter");
            this.btnHighlightAll.UseVisualStyleBackColor = true;
            this.btnHighlightAll.Click += new System.EventHandler(this.btnHighlightAll_Click);
            // 
            // btnFindNext
            // 
            this.btnFindNext.AutoSize = true;
            this.btnFindNext.Font = fontSearch;
            this.btnFindNext.Location = new System.Drawing.Point(202, 3);
            this.btnFindNext.Name = "btnFindNext";
            this.btnFindNext.Size = new System.Drawing.Size(98, 38);
            this.btnFindNext.TabIndex = 1;
            this.btnFindNext.Text = "次を検索";
            this.toolTip1.SetToolTip(this.btnFindNext, "Enter / F3");
            this.btnFindNext.UseVisualStyleBackColor = true;
            this.btnFindNext.Click += new System.EventHandler(this.btnFindNext_Click);
            // 
            // btnReplaceNext
            // 
            this.btnReplaceNext.AutoSize = true;
            this.btnReplaceNext.Font = fontSearch;
            this.btnReplaceNext.Location = new System.Drawing.Point(306, 3);
            this.btnReplaceNext.Name = "btnReplaceNext";
            this.btnReplaceNext.Size = new System.Drawing.Size(98, 38);
            this.btnReplaceNext.TabIndex = 2;
            this.btnReplaceNext.Text = "次を置換";
            this.toolTip1.SetToolTip(this.btnReplaceNext, "Ctrl+H");
            this.btnReplaceNext.UseVisualStyleBackColor = true;
            this.btnReplaceNext.Click += new System.EventHandler(this.btnReplaceNext_Click);
            // 
            // btnReplaceAll
            // 
            this.btnReplaceAll.AutoSize = true;
            this.btnReplaceAll.Font = fontSearch;
            this.btnReplaceAll.Location = new System.Drawing.Point(410, 3);
            this.btnReplaceAll.Name = "btnReplaceAll";
            this.btnReplaceAll.Size = new System.Drawing.Size(117, 38);
            this.btnReplaceAll.TabIndex = 3;
            this.btnReplaceAll.Text = "すべて置換";
            this.toolTip1.SetToolTip(this.btnReplaceAll, "Ctrl+Shift+H");
            this.btnReplaceAll.UseVisualStyleBackColor = true;
            this.btnReplaceAll.Click += new System.EventHandler(this.btnReplaceAll_Click);
            // 
            // btnClear
            // 
            this.btnClear.AutoSize = true;
            this.btnClear.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnClear.Font = fontSearch;
            this.btnClear.Location = new System.Drawing.Point(533, 3);
            this.btnClear.Name = "btnClear";
            this.btnClear.Size = new System.Drawing.Size(79, 38);
            this.btnClear.TabIndex = 4;
            this.btnClear.Text = "クリア";
            this.toolTip1.SetToolTip(this.btnClear, "ハイライト解除（Esc でも可）");
            this.btnClear.UseVisualStyleBackColor = true;
            this.btnClear.Click += new System.EventHandler(this.btnClear_Click);
            // 
            // FormSearchTarget
            // 
            this.AcceptButton = this.btnFindNext;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.btnClear;
            this.ClientSize = new System.Drawing.Size(985, 184);
            this.Controls.Add(this.tableLayoutPanel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.SizableToolWindow;
            this.KeyPreview = true;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(640, 160);
            this.Name = "FormSearchTarget";
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Text = "検索 と 置換";
            this.TopMost = true;
            this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.SearchTarget_KeyDown);
            this.tableLayoutPanel.ResumeLayout(false);
            this.tableLayoutPanel.PerformLayout();
            this.panelButtons.ResumeLayout(false);
            this.panelButtons.PerformLayout();
            this.ResumeLayout(false);

        }

        /// <summary>
        /// Disposing the timer stops Tick from touching controls of a disposed form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing) _pollTimer.Dispose(); // 閉じた後は最前面・置換ボタンの確認を止める
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// A whitespace-only query clears highlights and both fields instead of searching. A
        /// non-blank query is passed on untrimmed, including its spaces.
        /// </summary>
        private void btnHighlightAll_Click(object sender, EventArgs e)
        {
            // 履歴を保存
            SaveHistoriesFromInputs();

            var q = txtQuery.Text;
            if (string.IsNullOrWhiteSpace(q)) { ClearHighlightsOnly(); return; }
            SearchRouter.HighlightAll(q, chkCase.Checked, chkWholeWord.Checked);
        }

        private void btnFindNext_Click(object sender, EventArgs e)
        {
            // 履歴を保存
            SaveHistoriesFromInputs();

            var q = txtQuery.Text;
            // Only an empty query is rejected here, so a whitespace-only query still reaches
            // FindNext. Plain Enter reaches this handler because btnFindNext is the AcceptButton.
            if (string.IsNullOrEmpty(q)) return;
            SearchRouter.FindNext(q, chkCase.Checked, chkWholeWord.Checked);
        }


        private void btnReplaceNext_Click(object sender, EventArgs e)
        {
            // 履歴を保存
            SaveHistoriesFromInputs();

            var q = txtQuery.Text;
            // An empty replacement is passed on rather than rejected; only the query must be
            // non-empty.
            var r = (txtReplace.Text ?? "");
            if (string.IsNullOrEmpty(q)) return;
            SearchRouter.ReplaceNext(q, r, chkCase.Checked, chkWholeWord.Checked);
        }

        private void btnReplaceAll_Click(object sender, EventArgs e)
        {
            // 履歴を保存
            SaveHistoriesFromInputs();

            var q = txtQuery.Text;
            var r = (txtReplace.Text ?? "");
            if (string.IsNullOrEmpty(q)) return;
            SearchRouter.ReplaceAll(q, r, chkCase.Checked, chkWholeWord.Checked);
            // The sound plays after ReplaceAll returns, whatever it replaced.
            System.Media.SystemSounds.Asterisk.Play();
        }

        /// <summary>
        /// KeyPreview lets the form see Ctrl+Enter before the focused combo does. Plain Enter and
        /// Esc are routed through the AcceptButton and CancelButton instead.
        /// </summary>
        private void SearchTarget_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Control && e.KeyCode == Keys.Return) { btnHighlightAll.PerformClick(); e.Handled = true; return; }
        }

        private ComboBox txtQuery;
        private ComboBox txtReplace;
        private TableLayoutPanel tableLayoutPanel;
        private Label lblFind;
        private Label lblReplace;
        private Button btnClear;
        private CheckBox chkCase;
        private CheckBox chkWholeWord;
        private FlowLayoutPanel panelButtons;
        private Button btnHighlightAll;
        private Button btnFindNext;
        private Button btnReplaceNext;
        private Button btnReplaceAll;
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.ToolTip toolTip1;
    }
    /// <summary>
    /// Sets the placeholder through reflection, so the same call works whether or not the runtime's
    /// control type has a PlaceholderText property. When the property is missing, nothing is set,
    /// and any exception from setting it is swallowed.
    /// </summary>
    internal static class TextBoxPlaceholderCompat
    {
        public static void PlaceholderTextSafe(Control c, string text)
        {
            if (c == null) return;
            try
            {
                // PlaceholderText プロパティがある場合のみ設定
                var prop = c.GetType().GetProperty("PlaceholderText");
                if (prop != null) prop.SetValue(c, text, null);
            }
            catch
            {
                // 非対応環境などでは何もしない
            }
        }
    }
}
