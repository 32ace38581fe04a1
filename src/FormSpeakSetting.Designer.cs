namespace QuarkQlip
{
    partial class FormSpeakSetting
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormSpeakSetting));
            this.comboBoxGender = new System.Windows.Forms.ComboBox();
            this.comboBoxAge = new System.Windows.Forms.ComboBox();
            this.buttonSpeak = new System.Windows.Forms.Button();
            this.textBoxMessage = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // comboBoxGender
            // 
            this.comboBoxGender.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxGender.Font = new System.Drawing.Font("メイリオ", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.comboBoxGender.FormattingEnabled = true;
            this.comboBoxGender.Location = new System.Drawing.Point(22, 12);
            this.comboBoxGender.Name = "comboBoxGender";
            this.comboBoxGender.Size = new System.Drawing.Size(182, 36);
            this.comboBoxGender.TabIndex = 0;
            // 
            // comboBoxAge
            // 
            this.comboBoxAge.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxAge.Font = new System.Drawing.Font("メイリオ", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.comboBoxAge.FormattingEnabled = true;
            this.comboBoxAge.Location = new System.Drawing.Point(220, 12);
            this.comboBoxAge.Name = "comboBoxAge";
            this.comboBoxAge.Size = new System.Drawing.Size(194, 36);
            this.comboBoxAge.TabIndex = 1;
            // 
            // buttonSpeak
            // 
            this.buttonSpeak.Font = new System.Drawing.Font("メイリオ", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.buttonSpeak.Location = new System.Drawing.Point(434, 12);
            this.buttonSpeak.Name = "buttonSpeak";
            this.buttonSpeak.Size = new System.Drawing.Size(156, 102);
            this.buttonSpeak.TabIndex = 2;
            this.buttonSpeak.Text = "Speak";
            this.buttonSpeak.UseVisualStyleBackColor = true;
            this.buttonSpeak.Click += new System.EventHandler(this.buttonSpeak_Click);
            // 
            // textBoxMessage
            // 
            this.textBoxMessage.Font = new System.Drawing.Font("メイリオ", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.textBoxMessage.Location = new System.Drawing.Point(22, 78);
            this.textBoxMessage.Name = "textBoxMessage";
            this.textBoxMessage.Size = new System.Drawing.Size(392, 36);
            this.textBoxMessage.TabIndex = 3;
            // 
            // FormSpeakSetting
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(616, 137);
            this.Controls.Add(this.textBoxMessage);
            this.Controls.Add(this.buttonSpeak);
            this.Controls.Add(this.comboBoxAge);
            this.Controls.Add(this.comboBoxGender);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "FormSpeakSetting";
            this.Text = "音声機能：設定";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.FormSpeakSetting_FormClosing);
            this.Load += new System.EventHandler(this.FormSpeakSetting_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        public System.Windows.Forms.ComboBox comboBoxGender;
        public System.Windows.Forms.ComboBox comboBoxAge;
        private System.Windows.Forms.Button buttonSpeak;
        private System.Windows.Forms.TextBox textBoxMessage;
    }
}
