/*
 * Exports one table's rows as INSERT statements through SqlUtils, using a connection the caller
 * supplies. Load fills the table drop-down. Choosing a table refills the column list. Export
 * gathers the table, ticked columns, trimmed WHERE text, file name and append flag into an
 * ExportParms, passes it to SqlUtils.CreateInserts and reports the row count. ButtonExport has no
 * DialogResult, so the form stays open after an export, and each SqlUtils failure only shows a
 * message box.
 */
using System;
using System.Data.SqlClient;
using System.Windows.Forms;

namespace WtSqlTool
{
    /// <summary>
    /// File > Export as Inserts: writes a table's rows as INSERT statements with
    /// SqlUtils.CreateInserts. No column ticked exports them all.
    /// </summary>
    public class ExportDialog : Form
    {
        /// <summary>
        /// Used only for the SqlUtils calls; this form never opens, closes or disposes it.
        /// </summary>
        private SqlConnection m_SqlConn = null;

        private System.Windows.Forms.Label LabelTable;
        private System.Windows.Forms.ComboBox ComboTable;
        private System.Windows.Forms.Label LabelColumns;
        private System.Windows.Forms.CheckedListBox ListColumns;
        private System.Windows.Forms.Label LabelWhere;
        private System.Windows.Forms.TextBox TextWhere;
        private System.Windows.Forms.Label LabelFileName;
        private System.Windows.Forms.TextBox TextFileName;
        private System.Windows.Forms.CheckBox CheckAppend;
        private System.Windows.Forms.Button ButtonExport;
        private System.Windows.Forms.Button ButtonClose;

        public ExportDialog(SqlConnection sqlConn)
        {
            InitializeComponent();
            m_SqlConn = sqlConn;
        }

        private void InitializeComponent()
        {
            this.LabelTable = new System.Windows.Forms.Label();
            this.ComboTable = new System.Windows.Forms.ComboBox();
            this.LabelColumns = new System.Windows.Forms.Label();
            this.ListColumns = new System.Windows.Forms.CheckedListBox();
            this.LabelWhere = new System.Windows.Forms.Label();
            this.TextWhere = new System.Windows.Forms.TextBox();
            this.LabelFileName = new System.Windows.Forms.Label();
            this.TextFileName = new System.Windows.Forms.TextBox();
            this.CheckAppend = new System.Windows.Forms.CheckBox();
            this.ButtonExport = new System.Windows.Forms.Button();
            this.ButtonClose = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // LabelTable
            // 
            this.LabelTable.Location = new System.Drawing.Point(12, 15);
            this.LabelTable.Name = "LabelTable";
            this.LabelTable.Size = new System.Drawing.Size(80, 20);
            this.LabelTable.TabIndex = 0;
            this.LabelTable.Text = "&Table:";
            // 
            // ComboTable
            // 
            this.ComboTable.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.ComboTable.Location = new System.Drawing.Point(100, 12);
            this.ComboTable.Name = "ComboTable";
            this.ComboTable.Size = new System.Drawing.Size(250, 21);
            this.ComboTable.TabIndex = 1;
            this.ComboTable.SelectedIndexChanged += new System.EventHandler(this.ComboTable_SelectedIndexChanged);
            // 
            // LabelColumns
            // 
            this.LabelColumns.Location = new System.Drawing.Point(12, 44);
            this.LabelColumns.Name = "LabelColumns";
            this.LabelColumns.Size = new System.Drawing.Size(80, 20);
            this.LabelColumns.TabIndex = 2;
            this.LabelColumns.Text = "&Columns:";
            // 
            // ListColumns
            // 
            this.ListColumns.CheckOnClick = true;
            this.ListColumns.Location = new System.Drawing.Point(100, 41);
            this.ListColumns.Name = "ListColumns";
            this.ListColumns.Size = new System.Drawing.Size(250, 124);
            this.ListColumns.TabIndex = 3;
            // 
            // LabelWhere
            // 
            this.LabelWhere.Location = new System.Drawing.Point(12, 176);
            this.LabelWhere.Name = "LabelWhere";
            this.LabelWhere.Size = new System.Drawing.Size(80, 20);
            this.LabelWhere.TabIndex = 4;
            this.LabelWhere.Text = "&Where:";
            // 
            // TextWhere
            // 
            this.TextWhere.Location = new System.Drawing.Point(100, 173);
            this.TextWhere.Name = "TextWhere";
            this.TextWhere.Size = new System.Drawing.Size(250, 20);
            this.TextWhere.TabIndex = 5;
            // 
            // LabelFileName
            // 
            this.LabelFileName.Location = new System.Drawing.Point(12, 205);
            this.LabelFileName.Name = "LabelFileName";
            this.LabelFileName.Size = new System.Drawing.Size(80, 20);
            this.LabelFileName.TabIndex = 6;
            this.LabelFileName.Text = "&File Name:";
            // 
            // TextFileName
            // 
            this.TextFileName.Location = new System.Drawing.Point(100, 202);
            this.TextFileName.Name = "TextFileName";
            this.TextFileName.Size = new System.Drawing.Size(250, 20);
            this.TextFileName.TabIndex = 7;
            // 
            // CheckAppend
            // 
            this.CheckAppend.Location = new System.Drawing.Point(100, 231);
            this.CheckAppend.Name = "CheckAppend";
            this.CheckAppend.Size = new System.Drawing.Size(250, 20);
            this.CheckAppend.TabIndex = 8;
            this.CheckAppend.Text = "&Append to file";
            // 
            // ButtonExport
            // 
            this.ButtonExport.Location = new System.Drawing.Point(194, 262);
            this.ButtonExport.Name = "ButtonExport";
            this.ButtonExport.Size = new System.Drawing.Size(75, 23);
            this.ButtonExport.TabIndex = 9;
            this.ButtonExport.Text = "&Export";
            this.ButtonExport.Click += new System.EventHandler(this.ButtonExport_Click);
            // 
            // ButtonClose
            // 
            this.ButtonClose.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.ButtonClose.Location = new System.Drawing.Point(275, 262);
            this.ButtonClose.Name = "ButtonClose";
            this.ButtonClose.Size = new System.Drawing.Size(75, 23);
            this.ButtonClose.TabIndex = 10;
            this.ButtonClose.Text = "Close";
            // 
            // ExportDialog
            // 
            this.AcceptButton = this.ButtonExport;
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.CancelButton = this.ButtonClose;
            this.ClientSize = new System.Drawing.Size(364, 297);
            this.Controls.Add(this.LabelTable);
            this.Controls.Add(this.ComboTable);
            this.Controls.Add(this.LabelColumns);
            this.Controls.Add(this.ListColumns);
            this.Controls.Add(this.LabelWhere);
            this.Controls.Add(this.TextWhere);
            this.Controls.Add(this.LabelFileName);
            this.Controls.Add(this.TextFileName);
            this.Controls.Add(this.CheckAppend);
            this.Controls.Add(this.ButtonExport);
            this.Controls.Add(this.ButtonClose);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ExportDialog";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Export as Inserts";
            this.Load += new System.EventHandler(this.ExportDialog_Load);
            this.ResumeLayout(false);
        }

        private void ExportDialog_Load(object sender, System.EventArgs e)
        {
            // The caller opens the connection after creating the dialog, so the tables are read here.
            try
            {
                foreach (string sTable in SqlUtils.GetTableNames(m_SqlConn))
                {
                    ComboTable.Items.Add(sTable);
                }
            }
            catch (Exception eErr)
            {
                MessageBox.Show(eErr.Message);
            }
        }

        private void ComboTable_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            // Cleared before the read, so a failed column query leaves the list empty rather than
            // showing the previous table's columns.
            ListColumns.Items.Clear();
            try
            {
                foreach (string sColumn in SqlUtils.GetColumnNames(m_SqlConn, ComboTable.Text))
                {
                    ListColumns.Items.Add(sColumn);
                }
            }
            catch (Exception eErr)
            {
                MessageBox.Show(eErr.Message);
            }
        }

        private void ButtonExport_Click(object sender, System.EventArgs e)
        {
            ExportParms ep = new ExportParms();
            ep.TableName = ComboTable.Text;
            foreach (object oColumn in ListColumns.CheckedItems)
            {
                ep.IncludedColumns.Add(oColumn.ToString());
            }
            // Trimmed, so input that is only whitespace gives an empty WhereClause.
            ep.WhereClause = TextWhere.Text.Trim();
            ep.FileName = TextFileName.Text.Trim();
            ep.AppendToFile = CheckAppend.Checked;
            try
            {
                // The count message appears only when CreateInserts returns without throwing, and
                // it names the trimmed file name.
                int iCount = SqlUtils.CreateInserts(m_SqlConn, ep);
                MessageBox.Show(iCount + " rows exported to " + ep.FileName, "Export as Inserts");
            }
            catch (Exception eErr)
            {
                MessageBox.Show(eErr.Message);
            }
        }
    }
}
