/*
 * Stop ends the whole process with exit code 1 through Environment.Exit instead of closing this
 * form or signalling the running work.
 */
using System;
using System.Windows.Forms;

namespace WtSqlTool
{
    /// <summary>
    /// Shown while a WQL file runs; its button ends the program at once.
    /// </summary>
    public class ProgressDialog : Form
    {
        private System.Windows.Forms.Label LabelRunning;
        private System.Windows.Forms.Button ButtonStop;

        public ProgressDialog()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.LabelRunning = new System.Windows.Forms.Label();
            this.ButtonStop = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // LabelRunning
            // 
            this.LabelRunning.Location = new System.Drawing.Point(12, 15);
            this.LabelRunning.Name = "LabelRunning";
            this.LabelRunning.Size = new System.Drawing.Size(268, 20);
            this.LabelRunning.TabIndex = 0;
            this.LabelRunning.Text = "The script is running...";
            // 
            // ButtonStop
            // 
            this.ButtonStop.Location = new System.Drawing.Point(105, 45);
            this.ButtonStop.Name = "ButtonStop";
            this.ButtonStop.Size = new System.Drawing.Size(80, 25);
            this.ButtonStop.TabIndex = 1;
            this.ButtonStop.Text = "Stop";
            this.ButtonStop.Click += new System.EventHandler(this.ButtonStop_Click);
            // 
            // ProgressDialog
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(292, 82);
            this.Controls.Add(this.LabelRunning);
            this.Controls.Add(this.ButtonStop);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ProgressDialog";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Contoso Sql Tool";
            this.ResumeLayout(false);
        }

        private void ButtonStop_Click(object sender, System.EventArgs e)
        {
            Environment.Exit(1);
        }
    }
}
