namespace QuarkQlip
{
    partial class FormEditText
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

        private System.Windows.Forms.RichTextBox richTextBox_For_Edit;
        private System.Windows.Forms.Button buttonSave;
        private System.Windows.Forms.GroupBox groupBoxPanel;
        private System.Windows.Forms.Button buttonSaveFile;
        private System.Windows.Forms.Button btnFindTarget;
        private System.Windows.Forms.TrackBar trackBarFontSize;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Button buttonFastTextEditing;
        private System.Windows.Forms.Button buttonClear;
        private System.Windows.Forms.CheckBox cdFormEditText_AutoSave;
        private System.Windows.Forms.Button buttonRemoveBlockQuote;
        private System.Windows.Forms.Label labelStrCount;
        private System.Windows.Forms.Button buttonAddBlockQuote;
        private System.Windows.Forms.Button buttonEmojiPicker;
        private System.Windows.Forms.Button buttonUserDictionary;
        private System.Windows.Forms.Button buttonRedo;
        private System.Windows.Forms.Button buttonUndo;
        private System.Windows.Forms.Button buttonCancel;
        private System.Windows.Forms.Button buttonCopyClipboard;
        private System.Windows.Forms.Button buttonLoad;
    }
}
