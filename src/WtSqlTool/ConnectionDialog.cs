/*
 * Collects connection settings in a fixed dialog that has no logic of its own. The caller fills
 * and reads the public text boxes and the Integrated check box. OK and Cancel carry DialogResult
 * OK and Cancel and are also the AcceptButton and CancelButton, so Enter and Esc close it the same
 * way under ShowDialog.
 */
using System;
using System.Windows.Forms;

namespace WtSqlTool
{
    /// <summary>
    /// Options > Connection: server, database, logon, password and integrated security.
    /// </summary>
    public class ConnectionDialog : Form
    {
        private System.Windows.Forms.Label LabelServer;
        private System.Windows.Forms.Label LabelDatabase;
        private System.Windows.Forms.Label LabelLogon;
        private System.Windows.Forms.Label LabelPassword;
        public System.Windows.Forms.TextBox TextServer;
        public System.Windows.Forms.TextBox TextDatabase;
        public System.Windows.Forms.TextBox TextLogon;
        public System.Windows.Forms.TextBox TextPassword;
        public System.Windows.Forms.CheckBox Integrated;
        private System.Windows.Forms.Button ButtonOK;
        private System.Windows.Forms.Button ButtonCancel;

        public ConnectionDialog()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.LabelServer = new System.Windows.Forms.Label();
            this.LabelDatabase = new System.Windows.Forms.Label();
            this.LabelLogon = new System.Windows.Forms.Label();
            this.LabelPassword = new System.Windows.Forms.Label();
            this.TextServer = new System.Windows.Forms.TextBox();
            this.TextDatabase = new System.Windows.Forms.TextBox();
            this.TextLogon = new System.Windows.Forms.TextBox();
            this.TextPassword = new System.Windows.Forms.TextBox();
            this.Integrated = new System.Windows.Forms.CheckBox();
            this.ButtonOK = new System.Windows.Forms.Button();
            this.ButtonCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // LabelServer
            // 
            this.LabelServer.Location = new System.Drawing.Point(12, 15);
            this.LabelServer.Name = "LabelServer";
            this.LabelServer.Size = new System.Drawing.Size(80, 20);
            this.LabelServer.TabIndex = 0;
            this.LabelServer.Text = "&Server:";
            // 
            // TextServer
            // 
            this.TextServer.Location = new System.Drawing.Point(100, 12);
            this.TextServer.Name = "TextServer";
            this.TextServer.Size = new System.Drawing.Size(200, 20);
            this.TextServer.TabIndex = 1;
            // 
            // LabelDatabase
            // 
            this.LabelDatabase.Location = new System.Drawing.Point(12, 44);
            this.LabelDatabase.Name = "LabelDatabase";
            this.LabelDatabase.Size = new System.Drawing.Size(80, 20);
            this.LabelDatabase.TabIndex = 2;
            this.LabelDatabase.Text = "&Database:";
            // 
            // TextDatabase
            // 
            this.TextDatabase.Location = new System.Drawing.Point(100, 41);
            this.TextDatabase.Name = "TextDatabase";
            this.TextDatabase.Size = new System.Drawing.Size(200, 20);
            this.TextDatabase.TabIndex = 3;
            // 
            // LabelLogon
            // 
            this.LabelLogon.Location = new System.Drawing.Point(12, 73);
            this.LabelLogon.Name = "LabelLogon";
            this.LabelLogon.Size = new System.Drawing.Size(80, 20);
            this.LabelLogon.TabIndex = 4;
            this.LabelLogon.Text = "&Logon:";
            // 
            // TextLogon
            // 
            this.TextLogon.Location = new System.Drawing.Point(100, 70);
            this.TextLogon.Name = "TextLogon";
            this.TextLogon.Size = new System.Drawing.Size(200, 20);
            this.TextLogon.TabIndex = 5;
            // 
            // LabelPassword
            // 
            this.LabelPassword.Location = new System.Drawing.Point(12, 102);
            this.LabelPassword.Name = "LabelPassword";
            this.LabelPassword.Size = new System.Drawing.Size(80, 20);
            this.LabelPassword.TabIndex = 6;
            this.LabelPassword.Text = "&Password:";
            // 
            // TextPassword
            // 
            this.TextPassword.Location = new System.Drawing.Point(100, 99);
            this.TextPassword.Name = "TextPassword";
            this.TextPassword.PasswordChar = '*';
            this.TextPassword.Size = new System.Drawing.Size(200, 20);
            this.TextPassword.TabIndex = 7;
            // 
            // Integrated
            // 
            this.Integrated.Location = new System.Drawing.Point(100, 128);
            this.Integrated.Name = "Integrated";
            this.Integrated.Size = new System.Drawing.Size(200, 20);
            this.Integrated.TabIndex = 8;
            this.Integrated.Text = "&Integrated security";
            // 
            // ButtonOK
            // 
            this.ButtonOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.ButtonOK.Location = new System.Drawing.Point(144, 160);
            this.ButtonOK.Name = "ButtonOK";
            this.ButtonOK.Size = new System.Drawing.Size(75, 23);
            this.ButtonOK.TabIndex = 9;
            this.ButtonOK.Text = "OK";
            // 
            // ButtonCancel
            // 
            this.ButtonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.ButtonCancel.Location = new System.Drawing.Point(225, 160);
            this.ButtonCancel.Name = "ButtonCancel";
            this.ButtonCancel.Size = new System.Drawing.Size(75, 23);
            this.ButtonCancel.TabIndex = 10;
            this.ButtonCancel.Text = "Cancel";
            // 
            // ConnectionDialog
            // 
            this.AcceptButton = this.ButtonOK;
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.CancelButton = this.ButtonCancel;
            this.ClientSize = new System.Drawing.Size(314, 195);
            this.Controls.Add(this.LabelServer);
            this.Controls.Add(this.TextServer);
            this.Controls.Add(this.LabelDatabase);
            this.Controls.Add(this.TextDatabase);
            this.Controls.Add(this.LabelLogon);
            this.Controls.Add(this.TextLogon);
            this.Controls.Add(this.LabelPassword);
            this.Controls.Add(this.TextPassword);
            this.Controls.Add(this.Integrated);
            this.Controls.Add(this.ButtonOK);
            this.Controls.Add(this.ButtonCancel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ConnectionDialog";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Connection";
            this.ResumeLayout(false);
        }
    }
}
