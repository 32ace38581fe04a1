namespace QuarkQlip
{
    partial class FormMain
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.btnEditTextBox = new System.Windows.Forms.Button();
            this.btnClipboardHistory = new System.Windows.Forms.Button();
            this.btnCoverFlowForm = new System.Windows.Forms.Button();
            this.clipboardTimer = new System.Windows.Forms.Timer(this.components);
            this.btnSpeakSetting = new System.Windows.Forms.Button();
            this.btnEnabledSpeak = new System.Windows.Forms.Button();
            this.chkAllFormDisabledSpeak = new System.Windows.Forms.CheckBox();
            this.btnBackup = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // btnEditTextBox
            // 
            this.btnEditTextBox.Font = new System.Drawing.Font("メイリオ", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.btnEditTextBox.Location = new System.Drawing.Point(20, 20);
            this.btnEditTextBox.Name = "btnEditTextBox";
            this.btnEditTextBox.Size = new System.Drawing.Size(360, 50);
            this.btnEditTextBox.TabIndex = 0;
            this.btnEditTextBox.Text = "編集用メモ🖊";
            this.btnEditTextBox.UseVisualStyleBackColor = true;
            this.btnEditTextBox.Click += new System.EventHandler(this.btnEditTextBox_Click);
            // 
            // btnClipboardHistory
            // 
            this.btnClipboardHistory.Font = new System.Drawing.Font("メイリオ", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.btnClipboardHistory.Location = new System.Drawing.Point(20, 80);
            this.btnClipboardHistory.Name = "btnClipboardHistory";
            this.btnClipboardHistory.Size = new System.Drawing.Size(360, 50);
            this.btnClipboardHistory.TabIndex = 1;
            this.btnClipboardHistory.Text = "クリップボード履歴📋";
            this.btnClipboardHistory.UseVisualStyleBackColor = true;
            this.btnClipboardHistory.Click += new System.EventHandler(this.btnClipboardHistory_Click);
            // 
            // btnCoverFlowForm
            // 
            this.btnCoverFlowForm.Font = new System.Drawing.Font("メイリオ", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.btnCoverFlowForm.Location = new System.Drawing.Point(20, 140);
            this.btnCoverFlowForm.Name = "btnCoverFlowForm";
            this.btnCoverFlowForm.Size = new System.Drawing.Size(360, 50);
            this.btnCoverFlowForm.TabIndex = 2;
            this.btnCoverFlowForm.Text = "履歴カバーフロー📚";
            this.btnCoverFlowForm.UseVisualStyleBackColor = true;
            this.btnCoverFlowForm.Click += new System.EventHandler(this.btnCoverFlowForm_Click);
            // 
            // clipboardTimer
            // 
            this.clipboardTimer.Interval = 100;
            this.clipboardTimer.Tick += new System.EventHandler(this.clipboardTimer_Tick);
            // 
            // btnSpeakSetting
            // 
            this.btnSpeakSetting.Font = new System.Drawing.Font("メイリオ", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.btnSpeakSetting.Location = new System.Drawing.Point(20, 200);
            this.btnSpeakSetting.Name = "btnSpeakSetting";
            this.btnSpeakSetting.Size = new System.Drawing.Size(360, 50);
            this.btnSpeakSetting.TabIndex = 3;
            this.btnSpeakSetting.Text = "音声機能：設定";
            this.btnSpeakSetting.UseVisualStyleBackColor = true;
            this.btnSpeakSetting.Click += new System.EventHandler(this.btnSpeakSetting_Click);
            // 
            // btnEnabledSpeak
            // 
            this.btnEnabledSpeak.Font = new System.Drawing.Font("メイリオ", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.btnEnabledSpeak.Location = new System.Drawing.Point(20, 260);
            this.btnEnabledSpeak.Name = "btnEnabledSpeak";
            this.btnEnabledSpeak.Size = new System.Drawing.Size(360, 50);
            this.btnEnabledSpeak.TabIndex = 4;
            this.btnEnabledSpeak.Text = "音声ガイド";
            this.btnEnabledSpeak.UseVisualStyleBackColor = true;
            this.btnEnabledSpeak.Click += new System.EventHandler(this.btnEnabledSpeak_Click);
            // 
            // chkAllFormDisabledSpeak
            // 
            this.chkAllFormDisabledSpeak.AutoSize = true;
            this.chkAllFormDisabledSpeak.Font = new System.Drawing.Font("メイリオ", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.chkAllFormDisabledSpeak.Location = new System.Drawing.Point(24, 320);
            this.chkAllFormDisabledSpeak.Name = "chkAllFormDisabledSpeak";
            this.chkAllFormDisabledSpeak.Size = new System.Drawing.Size(300, 28);
            this.chkAllFormDisabledSpeak.TabIndex = 5;
            this.chkAllFormDisabledSpeak.Text = "すべての音声ガイドを無効化する";
            this.chkAllFormDisabledSpeak.UseVisualStyleBackColor = true;
            this.chkAllFormDisabledSpeak.CheckedChanged += new System.EventHandler(this.chkAllFormDisabledSpeak_CheckedChanged);
            // 
            // btnBackup
            // 
            this.btnBackup.Font = new System.Drawing.Font("メイリオ", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.btnBackup.Location = new System.Drawing.Point(20, 360);
            this.btnBackup.Name = "btnBackup";
            this.btnBackup.Size = new System.Drawing.Size(360, 50);
            this.btnBackup.TabIndex = 6;
            this.btnBackup.Text = "バックアップ";
            this.btnBackup.UseVisualStyleBackColor = true;
            this.btnBackup.Click += new System.EventHandler(this.btnBackup_Click);
            // 
            // FormMain
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(400, 430);
            this.Controls.Add(this.btnEditTextBox);
            this.Controls.Add(this.btnClipboardHistory);
            this.Controls.Add(this.btnCoverFlowForm);
            this.Controls.Add(this.btnSpeakSetting);
            this.Controls.Add(this.btnEnabledSpeak);
            this.Controls.Add(this.chkAllFormDisabledSpeak);
            this.Controls.Add(this.btnBackup);
            this.Name = "FormMain";
            this.Text = "QuarkQlip";
            this.KeyPreview = true;
            this.Load += new System.EventHandler(this.FormMain_Load);
            this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.FormMain_KeyDown);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        private System.Windows.Forms.Button btnEditTextBox;
        private System.Windows.Forms.Button btnClipboardHistory;
        private System.Windows.Forms.Button btnCoverFlowForm;
        private System.Windows.Forms.Timer clipboardTimer;
        private System.Windows.Forms.Button btnSpeakSetting;
        private System.Windows.Forms.Button btnEnabledSpeak;
        private System.Windows.Forms.CheckBox chkAllFormDisabledSpeak;
        private System.Windows.Forms.Button btnBackup;
    }
}
