/*
 * Show builds a new dialog on each call. It sets the title, prompt, default text and optional '*'
 * masking, centres the dialog on a point, runs it modally, returns the result and the text, and
 * then disposes it.
 */
using System;
using System.Windows.Forms;

namespace WtSqlTool
{
    /// <summary>
    /// A small modal prompt for one value.
    /// </summary>
    public class InputBox : Form
    {
        private System.Windows.Forms.Label LabelPrompt;
        private System.Windows.Forms.TextBox TextValue;
        private System.Windows.Forms.Button ButtonOK;
        private System.Windows.Forms.Button ButtonCancel;

        public InputBox()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.LabelPrompt = new System.Windows.Forms.Label();
            this.TextValue = new System.Windows.Forms.TextBox();
            this.ButtonOK = new System.Windows.Forms.Button();
            this.ButtonCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // LabelPrompt
            // 
            this.LabelPrompt.Location = new System.Drawing.Point(12, 9);
            this.LabelPrompt.Name = "LabelPrompt";
            this.LabelPrompt.Size = new System.Drawing.Size(376, 48);
            this.LabelPrompt.TabIndex = 0;
            // 
            // TextValue
            // 
            this.TextValue.Location = new System.Drawing.Point(12, 62);
            this.TextValue.Name = "TextValue";
            this.TextValue.Size = new System.Drawing.Size(376, 20);
            this.TextValue.TabIndex = 1;
            // 
            // ButtonOK
            // 
            this.ButtonOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.ButtonOK.Location = new System.Drawing.Point(232, 92);
            this.ButtonOK.Name = "ButtonOK";
            this.ButtonOK.Size = new System.Drawing.Size(75, 23);
            this.ButtonOK.TabIndex = 2;
            this.ButtonOK.Text = "OK";
            // 
            // ButtonCancel
            // 
            this.ButtonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.ButtonCancel.Location = new System.Drawing.Point(313, 92);
            this.ButtonCancel.Name = "ButtonCancel";
            this.ButtonCancel.Size = new System.Drawing.Size(75, 23);
            this.ButtonCancel.TabIndex = 3;
            this.ButtonCancel.Text = "Cancel";
            // 
            // InputBox
            // 
            this.AcceptButton = this.ButtonOK;
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.CancelButton = this.ButtonCancel;
            this.ClientSize = new System.Drawing.Size(400, 127);
            this.Controls.Add(this.LabelPrompt);
            this.Controls.Add(this.TextValue);
            this.Controls.Add(this.ButtonOK);
            this.Controls.Add(this.ButtonCancel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "InputBox";
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Shows the prompt at x, y and returns how it was closed and the text typed.
        /// </summary>
        public static InputBoxResult Show(string sPrompt, string sTitle, string sDefault, int x, int y, bool bPassword)
        {
            InputBox dlg = new InputBox();
            dlg.Text = sTitle;
            dlg.LabelPrompt.Text = sPrompt;
            dlg.TextValue.Text = sDefault;
            if (bPassword)
            {
                dlg.TextValue.PasswordChar = '*';
            }
            // x and y mark the centre: a form 400 wide at x = 500 gets its left edge at 300.
            // StartPosition is Manual, so this Location is kept.
            dlg.Location = new System.Drawing.Point(x - dlg.Width / 2, y - dlg.Height / 2);

            InputBoxResult result = new InputBoxResult();
            result.ReturnCode = dlg.ShowDialog();
            // The text is copied even after Cancel, so callers must check ReturnCode.
            result.Text = dlg.TextValue.Text;
            dlg.Dispose();
            return result;
        }
    }
}
