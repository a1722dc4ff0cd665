/*
 * A Windows Forms SQL query tool that can also run script files unattended. With no arguments,
 * Main opens the form, which splits the query box text (or its selection) into batches at go
 * lines. Each batch is filled into a DataSet and shown in the grid, while server messages and row
 * counts go to the Results tab. With arguments, Main associates the wql extension, shows usage,
 * parses /C switches, or treats the argument as an INI-style WQL file. That file's settings,
 * listed script files and own script section run through ExecSql, which writes result sets as text
 * to a log through Console. The static connection, data adapter and silent and logging flags are
 * shared by both paths, and SetConnectionString rebuilds the connection. Connection settings other
 * than the password persist in the current user's registry hive.
 */
using System;
using System.IO;
using System.Text;
using System.ComponentModel;
using System.Windows.Forms;
using System.Data;
using System.Data.SqlClient;
using System.Collections;

using Microsoft.Win32;
using Pelmevia.Utility;

namespace WtSqlTool
{
	public class WtFormMain : Form
    {

        /// <summary>
        /// Shared by the form and the static script paths; SetConnectionString replaces this
        /// object, so holders of the old reference must be repointed before use.
        /// </summary>
        static SqlConnection m_SqlConn = null;
        /// <summary>
        /// Created in Main for the grid path, then replaced by ExecSql with a new adapter per
        /// script batch.
        /// </summary>
        static SqlDataAdapter m_SqlDataAdapter = null;
        /// <summary>
        /// Path of the last opened query file, offered as the default name in the save dialog.
        /// </summary>
        string m_sFileName = "";
            /// <summary>
            /// Static alias of the form's Results box so static handlers such as
            /// SqlConn_InfoMessage can write to it; it stays null in command-line runs, where no
            /// form is loaded.
            /// </summary>
            private static RichTextBox m_rtbResults = null;

        private DataSet m_dataSet = null;
        private System.Windows.Forms.Splitter splitter1;
        private System.Windows.Forms.RichTextBox SqlText;
        private SqlCommand sqlSelectCommand1;
        private System.Windows.Forms.MainMenu MainMenu;
        private System.Windows.Forms.MenuItem mnuFile;
        private System.Windows.Forms.MenuItem MenuOpen;
        private System.Windows.Forms.MenuItem MenuSave;
        private System.Windows.Forms.MenuItem MenuExit;
        private System.Windows.Forms.MenuItem mnuOptions;
        private System.Windows.Forms.ToolBar AppToolBar;
        private System.Windows.Forms.ToolBarButton ExecuteButton;
        private System.Windows.Forms.ImageList AppImages;
        private System.Windows.Forms.MenuItem MenuConnection;
        private System.Windows.Forms.Timer TimerOne;
        private System.Windows.Forms.MenuItem mnuExportInserts;
        private MenuItem mnuSep1;
        private TabControl tabCtrl;
        private TabPage pgGrid;
        private TabPage pgResults;
        private RichTextBox rtbResults;
        private DataGrid ResultsGrid;
        private MenuItem mnuHelp;
        private MenuItem mnuAbout;
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// When true, errors go only to the log instead of also raising message boxes; set from the
        /// INI silent key or forced by /F runs.
        /// </summary>
        static bool m_bSilent = false;
        /// <summary>
        /// Controls the timestamp prefix that LogNoCR puts before each written piece of text.
        /// </summary>
        static bool m_bLogTime = true;
        static bool m_bLogSqlConn_Info = true;
        static bool m_bLogSqlScript = true;
        /// <summary>
        /// Chooses between padded, right-aligned columns and pipe-separated output in ExecSql.
        /// </summary>
        static bool m_bTabbedResults = false;
        /// <summary>
        /// Shown during interactive WQL runs and closed when processing ends; null when silent.
        /// </summary>
        static ProgressDialog m_dlgProgress = null;

        /// <summary>
        /// Last connection settings saved by SaveConnectionInfo; the form builds its connection
        /// from this value.
        /// </summary>
        public static WtConnectionInfo m_connInfo = new WtConnectionInfo();

        public WtFormMain()
        {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();
        }
		/// <summary>
		/// Disposes the designer container (image list and timer) before the base form releases its
		/// own resources.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
            if (disposing)
            {
                if (components != null) 
                {
                    components.Dispose();
                }
            }
            base.Dispose( disposing );
		}
		/// <summary>
		/// Designer-generated layout. Dock layout runs from the last added control backwards, so
		/// the toolbar takes the top edge first, then the query box, then the splitter, and the tab
		/// control fills what remains. The 200 ms timer is wired here but only enabled on Load.
		/// </summary>
		private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(WtFormMain));
            this.SqlText = new System.Windows.Forms.RichTextBox();
            this.splitter1 = new System.Windows.Forms.Splitter();
            this.sqlSelectCommand1 = new System.Data.SqlClient.SqlCommand();
            this.MainMenu = new System.Windows.Forms.MainMenu();
            this.mnuFile = new System.Windows.Forms.MenuItem();
            this.MenuOpen = new System.Windows.Forms.MenuItem();
            this.MenuSave = new System.Windows.Forms.MenuItem();
            this.mnuExportInserts = new System.Windows.Forms.MenuItem();
            this.mnuSep1 = new System.Windows.Forms.MenuItem();
            this.MenuExit = new System.Windows.Forms.MenuItem();
            this.mnuOptions = new System.Windows.Forms.MenuItem();
            this.MenuConnection = new System.Windows.Forms.MenuItem();
            this.AppToolBar = new System.Windows.Forms.ToolBar();
            this.ExecuteButton = new System.Windows.Forms.ToolBarButton();
            this.AppImages = new System.Windows.Forms.ImageList(this.components);
            this.TimerOne = new System.Windows.Forms.Timer(this.components);
            this.tabCtrl = new System.Windows.Forms.TabControl();
            this.pgGrid = new System.Windows.Forms.TabPage();
            this.ResultsGrid = new System.Windows.Forms.DataGrid();
            this.pgResults = new System.Windows.Forms.TabPage();
            this.rtbResults = new System.Windows.Forms.RichTextBox();
            this.mnuHelp = new System.Windows.Forms.MenuItem();
            this.mnuAbout = new System.Windows.Forms.MenuItem();
            this.tabCtrl.SuspendLayout();
            this.pgGrid.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.ResultsGrid)).BeginInit();
            this.pgResults.SuspendLayout();
            this.SuspendLayout();
            // 
            // SqlText
            // 
            this.SqlText.Dock = System.Windows.Forms.DockStyle.Top;
            this.SqlText.Font = new System.Drawing.Font("Courier New", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.SqlText.ForeColor = System.Drawing.Color.Blue;
            this.SqlText.HideSelection = false;
            this.SqlText.Location = new System.Drawing.Point(0, 46);
            this.SqlText.Name = "SqlText";
            this.SqlText.Size = new System.Drawing.Size(672, 88);
            this.SqlText.TabIndex = 0;
            this.SqlText.Text = "";
            // 
            // splitter1
            // 
            this.splitter1.Dock = System.Windows.Forms.DockStyle.Top;
            this.splitter1.Location = new System.Drawing.Point(0, 134);
            this.splitter1.Name = "splitter1";
            this.splitter1.Size = new System.Drawing.Size(672, 3);
            this.splitter1.TabIndex = 1;
            this.splitter1.TabStop = false;
            // 
            // MainMenu
            // 
            this.MainMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.mnuFile,
            this.mnuOptions,
            this.mnuHelp});
            // 
            // mnuFile
            // 
            this.mnuFile.Index = 0;
            this.mnuFile.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.MenuOpen,
            this.MenuSave,
            this.mnuExportInserts,
            this.mnuSep1,
            this.MenuExit});
            this.mnuFile.Text = "&File";
            // 
            // MenuOpen
            // 
            this.MenuOpen.Index = 0;
            this.MenuOpen.Text = "&Open Query";
            this.MenuOpen.Click += new System.EventHandler(this.MenuOpen_Click);
            // 
            // MenuSave
            // 
            this.MenuSave.Index = 1;
            this.MenuSave.Text = "&Save Query";
            this.MenuSave.Click += new System.EventHandler(this.MenuSave_Click);
            // 
            // mnuExportInserts
            // 
            this.mnuExportInserts.Index = 2;
            this.mnuExportInserts.Text = "Export as Inserts";
            this.mnuExportInserts.Click += new System.EventHandler(this.mnuExportInserts_Click);
            // 
            // mnuSep1
            // 
            this.mnuSep1.Index = 3;
            this.mnuSep1.Text = "-";
            // 
            // MenuExit
            // 
            this.MenuExit.Index = 4;
            this.MenuExit.Text = "&Exit";
            this.MenuExit.Click += new System.EventHandler(this.MenuExit_Click);
            // 
            // mnuOptions
            // 
            this.mnuOptions.Index = 1;
            this.mnuOptions.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.MenuConnection});
            this.mnuOptions.Text = "&Options";
            // 
            // MenuConnection
            // 
            this.MenuConnection.Index = 0;
            this.MenuConnection.Text = "&Connection";
            this.MenuConnection.Click += new System.EventHandler(this.MenuConnection_Click);
            // 
            // AppToolBar
            // 
            this.AppToolBar.Buttons.AddRange(new System.Windows.Forms.ToolBarButton[] {
            this.ExecuteButton});
            this.AppToolBar.DropDownArrows = true;
            this.AppToolBar.ImageList = this.AppImages;
            this.AppToolBar.Location = new System.Drawing.Point(0, 0);
            this.AppToolBar.Name = "AppToolBar";
            this.AppToolBar.ShowToolTips = true;
            this.AppToolBar.Size = new System.Drawing.Size(672, 46);
            this.AppToolBar.TabIndex = 3;
            this.AppToolBar.ButtonClick += new System.Windows.Forms.ToolBarButtonClickEventHandler(this.AppToolBar_ButtonClick);
            // 
            // ExecuteButton
            // 
            this.ExecuteButton.ImageIndex = 0;
            this.ExecuteButton.Text = "Execute";
            this.ExecuteButton.ToolTipText = "Execute Query (Alt+Enter or Ctrl+E)";
            // 
            // AppImages
            // 
            this.AppImages.ImageSize = new System.Drawing.Size(30, 20);
            this.AppImages.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("AppImages.ImageStream")));
            this.AppImages.TransparentColor = System.Drawing.Color.Transparent;
            // 
            // TimerOne
            // 
            this.TimerOne.Interval = 200;
            this.TimerOne.Tick += new System.EventHandler(this.TimerOne_Tick);
            // 
            // tabCtrl
            // 
            this.tabCtrl.Controls.Add(this.pgGrid);
            this.tabCtrl.Controls.Add(this.pgResults);
            this.tabCtrl.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabCtrl.Location = new System.Drawing.Point(0, 137);
            this.tabCtrl.Name = "tabCtrl";
            this.tabCtrl.SelectedIndex = 0;
            this.tabCtrl.Size = new System.Drawing.Size(672, 253);
            this.tabCtrl.TabIndex = 4;
            // 
            // pgGrid
            // 
            this.pgGrid.Controls.Add(this.ResultsGrid);
            this.pgGrid.Location = new System.Drawing.Point(4, 22);
            this.pgGrid.Name = "pgGrid";
            this.pgGrid.Size = new System.Drawing.Size(664, 227);
            this.pgGrid.TabIndex = 0;
            this.pgGrid.Text = "Grid";
            // 
            // ResultsGrid
            // 
            this.ResultsGrid.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.ResultsGrid.DataMember = "";
            this.ResultsGrid.HeaderForeColor = System.Drawing.SystemColors.ControlText;
            this.ResultsGrid.Location = new System.Drawing.Point(0, 0);
            this.ResultsGrid.Name = "ResultsGrid";
            this.ResultsGrid.Size = new System.Drawing.Size(656, 237);
            this.ResultsGrid.TabIndex = 0;
            this.ResultsGrid.Navigate += new System.Windows.Forms.NavigateEventHandler(this.ResultsGrid_Navigate);
            // 
            // pgResults
            // 
            this.pgResults.Controls.Add(this.rtbResults);
            this.pgResults.Location = new System.Drawing.Point(4, 22);
            this.pgResults.Name = "pgResults";
            this.pgResults.Size = new System.Drawing.Size(664, 227);
            this.pgResults.TabIndex = 1;
            this.pgResults.Text = "Results";
            // 
            // rtbResults
            // 
            this.rtbResults.Location = new System.Drawing.Point(0, 0);
            this.rtbResults.Name = "rtbResults";
            this.rtbResults.Size = new System.Drawing.Size(664, 232);
            this.rtbResults.TabIndex = 0;
            this.rtbResults.Text = "";
            // 
            // mnuHelp
            // 
            this.mnuHelp.Index = 2;
            this.mnuHelp.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.mnuAbout});
            this.mnuHelp.Text = "&Help";
            // 
            // mnuAbout
            // 
            this.mnuAbout.Index = 0;
            this.mnuAbout.Text = "&About";
            this.mnuAbout.Click += new System.EventHandler(this.mnuAbout_Click);
            // 
            // WtFormMain
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(672, 390);
            this.Controls.Add(this.tabCtrl);
            this.Controls.Add(this.splitter1);
            this.Controls.Add(this.SqlText);
            this.Controls.Add(this.AppToolBar);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Menu = this.MainMenu;
            this.Name = "WtFormMain";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Contoso Sql Tool";
            this.Load += new System.EventHandler(this.WtFormMain_Load);
            this.tabCtrl.ResumeLayout(false);
            this.pgGrid.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.ResultsGrid)).EndInit();
            this.pgResults.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        /// <summary>
        /// Starting the one-shot timer lets the form appear before the connection dialog opens; the
        /// alias lets static code reach the Results box.
        /// </summary>
        private void WtFormMain_Load(object sender, System.EventArgs e)
        {
            TimerOne.Enabled = true;
            m_rtbResults = rtbResults;
        }

        /// <summary>
        /// Alt+Enter and Ctrl+E run the query and are reported as handled, so the form does not
        /// pass them on; any other key gets the default dialog-key processing.
        /// </summary>
        protected override bool ProcessDialogKey(Keys keyData)
        {
            bool bKey = false;
            if (keyData == (Keys.Alt | Keys.Enter))
            {
                bKey = true;
                RunSqlCommand();
            }
            else if (keyData == (Keys.E | Keys.Control))
            {
                bKey = true;
                RunSqlCommand();
            }
            if (!bKey)
            {
                bKey = base.ProcessDialogKey(keyData);  
            }
            return bKey;
        }





        /// <summary>
        /// Server informational messages, such as PRINT output, go to the log when connection
        /// logging is on and to the Results tab when the form exists.
        /// </summary>
        private static void SqlConn_InfoMessage(object sender, SqlInfoMessageEventArgs e)
        {
              if (m_bLogSqlConn_Info == true)
              {
                  Log(e.Message);
              }
             if (m_rtbResults != null)
             {
                  m_rtbResults.AppendText(e.Message + "\n");
             }
       }

       /// <summary>
       /// Logs each open or close of the connection as the old and new state, for example Closed
       /// Open.
       /// </summary>
       private static void SqlConn_StateChange(object sender, StateChangeEventArgs e)
       {
          if (m_bLogSqlConn_Info == true)
          {
              Log(e.OriginalState.ToString() + " " + e.CurrentState.ToString());
          }
       }

        /// <summary>
        /// Builds batches from the selection if one exists, otherwise from the whole query box, and
        /// clears earlier messages first. A line whose first two characters are go in any case ends
        /// the current batch and is not sent itself. The lines are not trimmed, so an indented GO
        /// stays inside the batch. For example, "select 1\ngo\nselect 2" runs two batches.
        /// </summary>
        private void RunSqlCommand()
        {
            string sSqlCommand = null;
            StringBuilder sb = new StringBuilder();
            if (m_rtbResults != null)
            {
                m_rtbResults.Clear();
            }
            if (SqlText.SelectedText.Length > 0)
            {
                sSqlCommand = SqlText.SelectedText;
            }
            else
            {
                sSqlCommand = SqlText.Text;
            }
            
            // Do this for each Go
            string[] sArray = sSqlCommand.Split('\n');
            // Each batch runs as soon as its go line is reached, so the grid ends up showing the
            // last batch that returned a table.
            foreach(string sLine in sArray)
            {
                if (sLine.ToLower().StartsWith("go") == true)
                {
                    RunSqlCommand(sb.ToString());
                    sb.Length = 0;
                }
                else
                {
                    sb.Append(sLine);

                    sb.Append('\n');
                }
            }
            // Text after the last go, or a script with no go at all, still runs as a final batch.
            if (sb.Length > 0)
            {
                RunSqlCommand(sb.ToString());
            }
        }

        /// <summary>
        /// Runs one batch through the shared adapter and shows the first returned table in the
        /// grid, or switches to the Results tab when no table comes back. Any exception is shown in
        /// a message box unless silent, clears the grid and is echoed to the Results tab, so one
        /// failing batch does not stop the following ones.
        /// </summary>
        private void RunSqlCommand(string sSql)
        {
            try
            {
                m_dataSet = new DataSet();

                // SetConnectionString swaps m_SqlConn for a new object, so the command is pointed
                // at the current one on every run.
                m_SqlDataAdapter.SelectCommand = sqlSelectCommand1;
                // Need this in case we close and open the connection in code
                m_SqlDataAdapter.SelectCommand.Connection = m_SqlConn; 

                m_SqlDataAdapter.SelectCommand.CommandText = sSql;
                // Fill opens a closed connection and closes it again afterwards, so the grid path
                // works without an explicit Open.
                m_SqlDataAdapter.Fill(m_dataSet);
                if (m_dataSet.Tables.Count > 0)
                {
                    // Only table 0 is bound; later result sets of the same batch are filled but
                    // not displayed.
                    tabCtrl.SelectedTab = pgGrid;

                    ResultsGrid.DataSource = m_dataSet.Tables[0].DefaultView;
                    // The old style is dropped, and the new style maps to the result table by name
                    // so it applies to this binding.
                    ResultsGrid.TableStyles.Clear();
                    DataGridTableStyle tableStyle = new DataGridTableStyle();
                    tableStyle.MappingName = m_dataSet.Tables[0].DefaultView.Table.TableName;
                    ResultsGrid.TableStyles.Add(tableStyle);


                    // Each DateTime column's text box style gets the format g, so values show date
                    // and short time instead of the default rendering.
                    foreach (DataColumn Col in m_dataSet.Tables[0].Columns)
                    {
                        if (Col.DataType == typeof(System.DateTime))
                        {
                            DataGridColumnStyle textCol = tableStyle.GridColumnStyles[Col.ColumnName];
                            if (textCol.GetType() == typeof(DataGridTextBoxColumn))
                            {
	                            ((DataGridTextBoxColumn)textCol).Format = "g"; 
                            }
                        }
                    }

                    if (m_rtbResults != null)
                    {
                        m_rtbResults.AppendText("Records Returned: " + m_dataSet.Tables[0].Rows.Count + "\n");
                    }
                }
                else
                {
                    tabCtrl.SelectedTab = pgResults;
                    ResultsGrid.DataSource = null;

                }
                if (m_rtbResults != null)
                {
                    m_rtbResults.AppendText("Command Completed Successfully\n");
                }
            }
            catch (Exception eErr)
            {
                if (m_bSilent == false)
                {
                    MessageBox.Show(eErr.Message);
                }
                if (ResultsGrid != null)
                {
                    ResultsGrid.DataSource = null;
                }
                if (m_rtbResults != null)
                {
                    m_rtbResults.AppendText(eErr.Message + "\n");
                }
                
            }
        }

        /// <summary>
        /// Closing the form alone would end Application.Run; Exit also ends any other message
        /// loops.
        /// </summary>
        private void MenuExit_Click(object sender, System.EventArgs e)
        {
            Close();
            Application.Exit();
        }

        private void AppToolBar_ButtonClick(object sender, System.Windows.Forms.ToolBarButtonClickEventArgs e)
        {
            if (e.Button == ExecuteButton)
            {
                RunSqlCommand();
            }
        }

        /// <summary>
        /// Prefills the dialog from the registry; the password is left blank because it is never
        /// stored. On OK, the entries are saved and become m_connInfo. The connection and title are
        /// rebuilt from m_connInfo even on Cancel, which keeps the previous settings.
        /// </summary>
        private void MenuConnection_Click(object sender, System.EventArgs e)
        {
            ConnectionDialog dlg = new ConnectionDialog();
            WtConnectionInfo connInfo = GetConnectionInfoFromRegistry();

            dlg.TextServer.Text = connInfo.Server;
            dlg.TextDatabase.Text = connInfo.Database;
            dlg.TextLogon.Text = connInfo.LogonId;
            dlg.Integrated.Checked = connInfo.Integrated;

            if (dlg.ShowDialog() == DialogResult.OK)
            {

                WtConnectionInfo connInfo2 = new WtConnectionInfo();
                connInfo2.Server = dlg.TextServer.Text;
                connInfo2.Database = dlg.TextDatabase.Text;
                connInfo2.LogonId = dlg.TextLogon.Text;
                connInfo2.Password = dlg.TextPassword.Text;
                // PswdScrambled tells WtConnectionInfo the password is plain text as typed.
                connInfo2.PswdScrambled = false; // Since this is coming from the dialog it's not scrambled
                connInfo2.Integrated = dlg.Integrated.Checked;

                SaveConnectionInfo(connInfo2);
            }
            this.Text = SetConnectionString(m_connInfo);
        }

        /// <summary>
        /// Disables itself on the first tick so the connection dialog opens only once after
        /// start-up.
        /// </summary>
        private void TimerOne_Tick(object sender, System.EventArgs e)
        {
            TimerOne.Enabled =  false;
            MenuConnection.PerformClick(); // Options > Connection, as Alt+O, C would
        }

        /// <summary>
        /// Writes the query box text in code page 1252 and remembers the chosen folder under
        /// Configuration / Last Directory for both file dialogs. Errors are reported in a message
        /// box and leave the file state unchanged.
        /// </summary>
        private void MenuSave_Click(object sender, System.EventArgs e)
        {
            try
            {
                SaveFileDialog dlgSql = new SaveFileDialog();
                dlgSql.InitialDirectory = GetRegistryValueAsString("Configuration", "Last Directory", ".\\");
                dlgSql.DefaultExt = "sql";
                dlgSql.Filter = "(*.sql)|*.sql";
                dlgSql.FileName = m_sFileName;
                if (dlgSql.ShowDialog() == DialogResult.OK)
                {
                    StreamWriter sw = new StreamWriter(dlgSql.FileName, false, Encoding.GetEncoding(1252));                    
                    sw.Write(SqlText.Text);
                    sw.Close();
                    SetRegistryValue("Configuration", "Last Directory", Path.GetDirectoryName(dlgSql.FileName));
                }
            }
            catch (FileNotFoundException fErr)
            {
                MessageBox.Show(fErr.Message);
            }
            catch (FileLoadException fErr)
            {
                MessageBox.Show(fErr.Message);
            }
            catch (Exception eErr)
            {
                MessageBox.Show(eErr.Message);
            }
        }

        /// <summary>
        /// Reads a .sql file in code page 1252 into the query box and stores its folder and path
        /// for the next dialog and for Save.
        /// </summary>
        private void MenuOpen_Click(object sender, System.EventArgs e)
        {
            try
            {
                OpenFileDialog dlgSql = new OpenFileDialog();
                dlgSql.InitialDirectory =  GetRegistryValueAsString("Configuration", "Last Directory", ".\\");
                dlgSql.DefaultExt = "sql";
                dlgSql.Filter = "(*.sql)|*.sql";
                if (dlgSql.ShowDialog() == DialogResult.OK)
                {
                    SetRegistryValue("Configuration", "Last Directory", Path.GetDirectoryName(dlgSql.FileName));
                    StreamReader sr = new StreamReader(dlgSql.FileName, Encoding.GetEncoding(1252));
                    SqlText.Text = sr.ReadToEnd();
                    m_sFileName = dlgSql.FileName;
                    sr.Close();
                }
            }
            catch (FileNotFoundException fErr)
            {
                MessageBox.Show(fErr.Message);
            }
            catch (FileLoadException fErr)
            {
                MessageBox.Show(fErr.Message);
            }
            catch (Exception eErr)
            {
                MessageBox.Show(eErr.Message);
            }
        }
        #region Registry
        /// <summary>
        /// Persists server, database, logon and the integrated flag, not the password, then makes
        /// these settings the current m_connInfo.
        /// </summary>
        private static void SaveConnectionInfo(WtConnectionInfo connInfo)
        {
            SetRegistryValue("Connection", "Server", connInfo.Server);
            SetRegistryValue("Connection", "Database", connInfo.Database);
            SetRegistryValue("Connection", "LogonId", connInfo.LogonId);
            SetRegistryValue("Connection", "Integrated", connInfo.Integrated.ToString());
            m_connInfo = connInfo;
        }
        /// <summary>
        /// Closes the old connection only if it is open, then replaces it with a new, unopened
        /// connection that carries both logging handlers. It returns the window title built from
        /// the upper-cased server and database names.
        /// </summary>
        private static string SetConnectionString(WtConnectionInfo connInfo)
        {
            if (m_SqlConn != null && m_SqlConn.State == ConnectionState.Open)
            {
                m_SqlConn.Close();
            }
            m_SqlConn = new SqlConnection(connInfo.ConnectionString);
            m_SqlConn.InfoMessage += new SqlInfoMessageEventHandler(SqlConn_InfoMessage);
            m_SqlConn.StateChange += new StateChangeEventHandler(SqlConn_StateChange);
            return "Contoso Sql Tool - " + connInfo.Server.ToUpper() + " - " + connInfo.Database.ToUpper();
        }
        /// <summary>
        /// Empty strings are used when nothing is stored. Integrated defaults to true, and
        /// Convert.ToBoolean accepts the True or False text that SaveConnectionInfo writes, in any
        /// case.
        /// </summary>
        public static WtConnectionInfo GetConnectionInfoFromRegistry()
        {
            WtConnectionInfo connInfo = new WtConnectionInfo();
            connInfo.Server = GetRegistryValueAsString("Connection", "Server", "");
            connInfo.Database = GetRegistryValueAsString("Connection", "Database", "");
            connInfo.LogonId = GetRegistryValueAsString("Connection", "LogonId", "");
            connInfo.Integrated = Convert.ToBoolean(GetRegistryValueAsString("Connection", "Integrated", bool.TrueString.ToLower()));
            return connInfo;
        }
        /// <summary>
        /// Looks under the tool's key in HKEY_CURRENT_USER plus strKeyName. The default is returned
        /// both when the subkey is missing and when the value is missing.
        /// </summary>
        public static string GetRegistryValueAsString(string strKeyName, string strValueName, string strDefaultValue)
        {
            string sReturn = strDefaultValue;
            string strRegistryKey = "Software\\Pelmevia Technologies\\Sql Tool\\";

            //Open the Registry key for our Product under HKEY_CURRENT_USER
            RegistryKey key = Registry.CurrentUser;
            // Opened read-only; the finally block closes the key even if the value conversion
            // throws.
            RegistryKey subKey = key.OpenSubKey(strRegistryKey + strKeyName);

            //Was the Registry Key found?
            if (subKey != null)
            {
                try
                {
                    sReturn = subKey.GetValue(strValueName, strDefaultValue).ToString();
                }
                finally
                {
                    subKey.Close(); //Close the key
                }
            }
            return sReturn;
        }
        /// <summary>
        /// Saves the values to the registry key
        /// </summary>
        /// <param name="strKeyName">The name of the key</param>
        /// <param name="strValueName">The name of the value</param>
        /// <param name="objValue">The value</param>
        public static void SetRegistryValue(string strKeyName, string strValueName, object objValue)
        {
            // Each strKeyName is a subkey of the tool's key, for example Connection or
            // Configuration.
            string strRegistryKey = "Software\\Pelmevia Technologies\\Sql Tool\\" + strKeyName;

            //Open or create the Registry key for our Product under HKEY_CURRENT_USER
            RegistryKey key = Registry.CurrentUser;
            // Opened writable so SetValue can succeed; CreateSubKey covers the first run, when the
            // key does not yet exist.
            RegistryKey subKey = key.OpenSubKey(strRegistryKey, true);
            if (subKey == null)
            {
                subKey = key.CreateSubKey(strRegistryKey);
            }

            //If the registry key exists
            if (subKey != null)
            {
                try
                {
                    //Save the value under the name passed
                    subKey.SetValue(strValueName, objValue);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Unable to save connection ifnormation in registry!\n" + ex.ToString());
                }
                finally
                {
                    //Close the key
                    subKey.Close();
                }
            }
            else
            {
                MessageBox.Show("Unable to to create key: " + strRegistryKey);
            }
        }

        #endregion Registry       

        /// <summary>
        /// Executes one batch on the already-open shared connection with a 300-second timeout and
        /// writes every result set to the log. Plain mode writes each value followed by a pipe,
        /// with a header row per set and a dashed line after each set that has rows. Tabbed mode
        /// right-aligns each column to its widest header or value plus 3. Errors close the reader,
        /// are logged and are shown unless silent.
        /// </summary>
        public static void ExecSql(string sSql)
        {
            bool bFirstRead = true;
            System.Data.Common.DbDataReader sqlDataReader = null;
            try
            {
                // Will we allow multiple result data sets to be sent to the console?
                // This may not be a good idea as debugging proc returned results.
                // As they will not all be the same set.

                m_SqlDataAdapter = new SqlDataAdapter(sSql, m_SqlConn);
                // CommandTimeout is in seconds.
                m_SqlDataAdapter.SelectCommand.CommandTimeout = 300;
                // SequentialAccess makes the reader forward-only per row, so each column is read
                // once and in order.
                sqlDataReader = m_SqlDataAdapter.SelectCommand.ExecuteReader(CommandBehavior.SequentialAccess);
                // Both tables are keyed by iResults plus column index, which keeps the columns of
                // different result sets apart.
                Hashtable htColWidth = new Hashtable();
                Hashtable htColName = new Hashtable();
                int iResults = 0;

                // If we're showing the results in a tabbed structure then do the calc loop, else not
                if (m_bTabbedResults == true)
                {
                    // Tabbed mode needs every width before the first line is printed, so the first
                    // pass stores all values as strings in this DataSet.
                    DataSet dsResults = new DataSet();
                    do
                    {
                        // A table is added for every result set, even an empty one; the rebuilt
                        // reader reports no rows for it, so the print pass skips it and the
                        // offsets stay aligned.
                        DataTable dtResults = dsResults.Tables.Add();
                        if (sqlDataReader.HasRows == true)
                        {

                            while (sqlDataReader.Read() == true)
                            {
                                if (bFirstRead == true)
                                {
                                    for (int i = 0; i < sqlDataReader.FieldCount; i++)
                                    {
                                        // Widths and names are keyed by result-set offset plus
                                        // column index, and widths start at the header length.
                                        // The offset grows by the column count of each set that
                                        // has rows, so column 2 of a second set after a 3-column
                                        // set is key 5.
                                        htColWidth.Add(iResults + i, sqlDataReader.GetName(i).Length);
                                        htColName.Add(iResults + i, sqlDataReader.GetName(i));
                                        // The columns are unnamed, so the DataTableReader would
                                        // report Column1 and so on; the print pass therefore takes
                                        // the real names from htColName.
                                        dtResults.Columns.Add();
                                    }
                                    bFirstRead = false;
                                }
                                DataRow drResult = dtResults.Rows.Add();
                                for (int i = 0; i < sqlDataReader.FieldCount; i++)
                                {
                                    string sResult = sqlDataReader.GetValue(i).ToString();
                                    drResult[i] = sResult;
                                    // Keeps the longest text seen. For example, header Id (2) with
                                    // values 1 and 123 ends at width 3, so each cell is padded to
                                    // 6.
                                    if ((int)htColWidth[iResults + i] < sResult.Length)
                                    {
                                        htColWidth[iResults + i] = sResult.Length;
                                    }
                                }
                            }
                            bFirstRead = true;
                            // The next result set starts after this one's columns
                            iResults += sqlDataReader.FieldCount;
                        }
                    } while (sqlDataReader.NextResult() == true);

                    sqlDataReader.Close();
                    // The first pass measures column widths and keeps each value. A SequentialAccess
                    // reader cannot rewind, so the print pass reads the kept values and the batch
                    // reaches the server only once.
                    sqlDataReader = dsResults.CreateDataReader();
                }
                // Offsets restart for the print pass so they match the keys written during
                // measuring.
                iResults = 0;
                do
                {
                    if (sqlDataReader.HasRows == true)
                    {

                        while (sqlDataReader.Read() == true)
                        {
                            if (bFirstRead == true)
                            {
                                for (int i = 0; i < sqlDataReader.FieldCount; i++)
                                {
                                    string sColName = sqlDataReader.GetName(i);
                                    if (m_bTabbedResults == true)
                                    {
                                        sColName = (string)htColName[iResults + i];
                                        // PadLeft right-aligns; the extra 3 spaces separate
                                        // columns. For example, Id at width 3 prints as four
                                        // spaces then Id.
                                        LogNoCR(sColName.PadLeft((int)htColWidth[iResults + i] + 3, ' '));
                                    }
                                    else
                                    {
                                        LogNoCR(sColName + "|");
                                    }
                                }
                                bFirstRead = false;
                                // Log of an empty string writes only the line break, because
                                // LogNoCR skips empty text.
                                Log("");
                            }
                            for (int i = 0; i < sqlDataReader.FieldCount; i++)
                            {
                                string sResult = sqlDataReader.GetValue(i).ToString();
                                if (m_bTabbedResults == true)
                                {
                                    LogNoCR(sResult.PadLeft((int)htColWidth[iResults + i] + 3, ' '));
                                }
                                else
                                {
                                    LogNoCR(sResult + "|");
                                }
                            }
                            Log("");
                        }
                        Log("------------------------------------------------------------");
                        bFirstRead = true;
                        // The next result set starts after this one's columns
                        iResults += sqlDataReader.FieldCount;
                    }
                }
                while (sqlDataReader.NextResult() == true);
                sqlDataReader.Close();
            }
            catch (Exception ex)
            {
                // A failing statement leaves the reader open, and an open reader blocks the
                // connection's next batch.
                if (sqlDataReader != null)
                {
                    sqlDataReader.Close();
                }
                Log(ex.Message);
                if (m_bSilent == false)
                {
                    MessageBox.Show(ex.Message);
                }
            }
        }
        /// <summary>
        /// Returns the trimmed text after the first equals sign, or an empty string when there is
        /// none. For example, "table = Orders" gives "Orders", and "where = a=1" gives "a=1".
        /// </summary>
        public static string GetExportValue(string s)
        {
            int iPos = s.IndexOf("=");
            string sValue = "";
            if (iPos >= 0)
            {
                sValue = s.Substring(iPos + 1).Trim();
            }
            return sValue;
        }

        /// <summary>
        /// Reads the key lines that follow an [export] marker and matches them case-insensitively
        /// by prefix, while values keep their original case. Every field line adds a column, and
        /// later lines overwrite earlier values for other keys. A line that is exactly go hands the
        /// parameters to SqlUtils.CreateInserts and returns. If the file ends first, nothing is
        /// exported.
        /// </summary>
        public static void ProcessExport(StreamReader sr, SqlConnection sqlConn)
        {
            ExportParms oParms = new ExportParms();
            while (sr.Peek() > -1)
            {
                string sLine = sr.ReadLine();
                string s = sLine.Trim().ToLower();
                if (s.StartsWith("table") == true)
                {
                    oParms.TableName = GetExportValue(sLine);
                }
                else if (s.StartsWith("filename") == true)
                {
                    oParms.FileName = GetExportValue(sLine);
                }
                else if (s.StartsWith("where") == true)
                {
                    oParms.WhereClause = GetExportValue(sLine);
                }
                else if (s.StartsWith("append") == true)
                {
                    // Only the word true, in any case, turns appending on; any other value means
                    // false.
                    oParms.AppendToFile = (GetExportValue(sLine).ToLower().Equals("true"));

                }
                else if (s.StartsWith("field") == true)
                {
                    oParms.IncludedColumns.Add(GetExportValue(sLine));

                }
                else if (s.Equals("go") == true)
                {
                    SqlUtils.CreateInserts(sqlConn, oParms);
                    break;
                }

            }

        }
        #region File Handling
        /// <summary>
        /// Runs the script embedded in a WQL file on a freshly built and opened connection. Lines
        /// before [begin script] are skipped, so a file without that marker runs nothing. After it,
        /// exact go lines end batches, [export] hands the reader to ProcessExport and drops pending
        /// text, and [end script] stops reading. Any exception is logged, and the reader and
        /// connection are closed.
        /// </summary>
        public static void LookForScriptInWQLFile(string sFile, WtConnectionInfo connInfo)
        {
            StreamReader sr = null;
            try
            {
                SetConnectionString(connInfo);
                m_SqlConn.Open();

                // Code page 1252 is used for every script read and log written in this tool.
                sr = new StreamReader(sFile, Encoding.GetEncoding(1252));
                StringBuilder sb = new StringBuilder();
                string sLine = null;
                // Move to the script section
                while( sr.Peek() > -1 )
                {
                    sLine = sr.ReadLine();
                    if (sLine.Trim().ToLower() == "[begin script]")
                    {
                        break;
                    }
                }

                // ProcessExport consumes lines from the same reader, so this loop resumes after
                // the export's go line.
                while (sr.Peek() > -1)
                {
                    // For quick exit if clicked
                    Application.DoEvents();
                    sLine = sr.ReadLine();
                    if (sLine.Trim().ToLower() == "[export]")
                    {
                        ProcessExport(sr, m_SqlConn);
                        // Text gathered before [export] is discarded rather than run.
                        sb.Length = 0;
                    }
                    else if (sLine.Trim().ToLower() == "go")
                    {
                        if (m_bLogSqlScript == true)
                        {
                            Log("Execute: " + sb.ToString());
                        }
                        ExecSql(sb.ToString());
                        sb.Length = 0;
                    }
                    // For cases where there is no GO at the end of file, this protects from 
                    // running anything after the script section
                    else if (sLine.Trim().ToLower() == "[end script]")
                    {
                        break;
                    }
                    else
                    {
                        sb.Append(sLine);
                        sb.Append("\n");
                    }
                }
                // Runs the last batch when the script has no closing go before [end script] or the
                // end of the file.
                if (sb.Length > 0)
                {
                    if (m_bLogSqlScript == true)
                    {
                        Log("Execute: " + sb.ToString());
                    }
                    ExecSql(sb.ToString());
                }
                sr.Close();

                m_SqlConn.Close();
            }
            catch (Exception e)
            {
                Log(e.ToString());
                if (sr != null)
                {
                    sr.Close();
                }
                m_SqlConn.Close();
            }

        }

        /// <summary>
        /// Same loop as LookForScriptInWQLFile but over a plain SQL file: every line takes part,
        /// with no section markers, and go, [export] and leftover text are handled the same way.
        /// </summary>
        public static void ProcessSqlScriptFile(string sFile, WtConnectionInfo connInfo)
        {
            StreamReader sr = null;
            try
            {
                SetConnectionString(connInfo);
                m_SqlConn.Open();

                sr = new StreamReader(sFile, Encoding.GetEncoding(1252));
                StringBuilder sb = new StringBuilder();
                string sLine = null;
                while (sr.Peek() > -1)
                {
                    // For quick exit if clicked
                    Application.DoEvents();
                    sLine = sr.ReadLine();
                    if (sLine.Trim().ToLower() == "[export]")
                    {
                        ProcessExport(sr, m_SqlConn);
                        sb.Length = 0;
                    }
                    else if (sLine.Trim().ToLower() == "go")
                    {
                        if (m_bLogSqlScript == true)
                        {
                            Log("Execute: " + sb.ToString());
                        }
                        ExecSql(sb.ToString());
                        sb.Length = 0;
                    }
                    else
                    {
                        sb.Append(sLine);
                        sb.Append("\n");
                    }
                }
                if (sb.Length > 0)
                {
                      if (m_bLogSqlScript == true)
                      {
	                      Log("Execute: " + sb.ToString());
	                  }
                    ExecSql(sb.ToString());
                }
                sr.Close();

                m_SqlConn.Close();
            }
            catch (Exception e)
            {
                Log(e.ToString());
                if (sr != null)
                {
                    sr.Close();
                }
                m_SqlConn.Close();
            }

        }


        /// <summary>
        /// Drives a WQL run from an INI-style file. Connection settings come from inCi or the
        /// [Connection] section, and # prefixes trigger prompts. Output flags, the progress dialog
        /// and the log file come next. Then each [Files] entry File1, File2 and so on runs in order
        /// until the first missing or empty one, and finally the file's own script section runs.
        /// The log is closed at the end.
        /// </summary>
        public static void ProcessFile(string sIniFile, WtConnectionInfo inCi)
        {
            WtConnectionInfo connInfo = new WtConnectionInfo();
            // Parse out the file name
            string sFileName = sIniFile.Split('\\')[sIniFile.Split('\\').Length - 1];
            // For example, C:\jobs\a.wql gives a.wql; a bare name like a.wql is unchanged, so the
            // length check below gives it a .\ prefix.
            sFileName = sFileName.Split(':')[sFileName.Split(':').Length - 1];
            if (sIniFile.Length == sFileName.Length)
            {
                sIniFile = ".\\" + sIniFile;
            }
            PelmeviaIniFile iniFile = new PelmeviaIniFile(sIniFile);

            if (inCi != null)
            {
                connInfo = inCi;
            }
            else
            {
                // Integrated and scrambled are on only for yes in any case; other text or an empty
                // value means off.
                connInfo.Integrated = (iniFile.IniReadValue("Connection", "integrated").ToLower()).Equals("yes");
                connInfo.LogonId = iniFile.IniReadValue("Connection", "logon");
                connInfo.Server = iniFile.IniReadValue("Connection", "server");
                connInfo.Database = iniFile.IniReadValue("Connection", "database");
                connInfo.Password = iniFile.IniReadValue("Connection", "password");
                connInfo.PswdScrambled = (iniFile.IniReadValue("Connection", "scrambled").ToLower()).Equals("yes");
            }

            // A value starting with # is prompted for; the rest of the value, with every #
            // removed, is offered as the default. For example, #(local) prompts with (local)
            // prefilled.
            if (connInfo.Server.ToLower().StartsWith("#") == true)
            {
                connInfo.Server = connInfo.Server.Replace("#","");
                connInfo.Server = InputBox.Show("Please enter the name of the pc/server where the database is location.  Also enter the instance name if appropriate:\nExample: (local)\\ContosoDbExpress", 
                    "Prompt - Server Name", connInfo.Server, Screen.PrimaryScreen.Bounds.Width / 2, Screen.PrimaryScreen.Bounds.Height / 2, false).Text;
            }
            if (connInfo.Database.ToLower().StartsWith("#") == true)
            {
                connInfo.Database = connInfo.Database.Replace("#", "");
                connInfo.Database = InputBox.Show("Please enter the name of the database you wish to connect", 
                    "Prompt - Database Name", connInfo.Database, Screen.PrimaryScreen.Bounds.Width / 2, Screen.PrimaryScreen.Bounds.Height / 2, false).Text;
            }
            if (connInfo.LogonId.ToLower().StartsWith("#") == true)
            {
                connInfo.LogonId = connInfo.LogonId.Replace("#", "");
                connInfo.LogonId = InputBox.Show(string.Format("Please enter the user name that has permissions to access {0} {1}:", connInfo.Server, connInfo.Database), 
                    "Prompt - Database Login Id", connInfo.LogonId, Screen.PrimaryScreen.Bounds.Width / 2, Screen.PrimaryScreen.Bounds.Height / 2, false).Text;
            }

            // The password prompt starts empty and ignores any text after the #.
            if (connInfo.Password.ToLower().StartsWith("#") == true)
            {
                connInfo.Password = InputBox.Show(string.Format("Please enter the password for {0}:", connInfo.LogonId), 
                    "Prompt - Password", "", Screen.PrimaryScreen.Bounds.Width / 2, Screen.PrimaryScreen.Bounds.Height / 2, true).Text;
            }


            m_bSilent = (iniFile.IniReadValue("Connection", "silent").ToLower()).Equals("yes");
            // Timestamps, connection logging and script logging stay on unless the value is
            // exactly no in any case; silent and tabbed output need yes.
            m_bLogTime = !(iniFile.IniReadValue("Connection", "timestamp").ToLower()).Equals("no");
            m_bLogSqlConn_Info = !(iniFile.IniReadValue("Connection", "logsqlconninfo").ToLower()).Equals("no");
            m_bLogSqlScript = !(iniFile.IniReadValue("Connection", "logsqlscript").ToLower()).Equals("no");
            m_bTabbedResults = (iniFile.IniReadValue("Connection", "tabbedresults").ToLower()).Equals("yes");



             string sLogFile = iniFile.IniReadValue("Output", "File");
             if (m_bSilent == false)
             {
                 m_dlgProgress = new ProgressDialog();
                 m_dlgProgress.Show();
             }
             else
             {
                 m_dlgProgress = null;
             }            
            // The default wql.log name means the length check below always passes, so a log writer
            // is always installed.
            if (sLogFile.Length == 0)
            {
                sLogFile = "wql.log";
            }
            if (sLogFile.Length > 0)
            {
                StreamWriter sw = new StreamWriter(sLogFile, false, Encoding.GetEncoding(1252));
                LogSetup(sw);
            }
            // An empty database name is taken as a failed read of the file; the settings are then
            // not saved, but the listed files are still attempted.
            if (connInfo.Database.Length == 0)
            {
                Log("Unable to read file: " + sIniFile);
            }
            else
            {
                SaveConnectionInfo(connInfo);
            }
           

            if (m_bLogSqlConn_Info == true)
            {
                Log(connInfo.PrintConnectionString());
            }


            // Numbering starts at File1 and stops at the first gap, so File1 and File3 without
            // File2 runs only File1.
            int iFile = 1;
            string sFile = iniFile.IniReadValue("Files", String.Format("File{0}", iFile));
            while (sFile.Length > 0)
            {
                ProcessSqlScriptFile(sFile, connInfo);
                iFile++;
                sFile = iniFile.IniReadValue("Files", String.Format("File{0}", iFile));
            }
            // The WQL file itself runs after the listed files, as a script source in addition to
            // holding the settings.
            LookForScriptInWQLFile(sIniFile, connInfo);
            if (m_dlgProgress != null)
            {
                m_dlgProgress.Close();
            }
            LogClose();
        }
        #endregion File Handling
        #region CommandLine
        /// <summary>
        /// Each argument is read as a slash or other single character, an option letter and a value
        /// with no space between them; for example, /Dsales sets the database to sales. Any unknown
        /// letter shows usage and stops. /F runs the SQL file silently with its own log, and /W
        /// alone passes these settings to ProcessFile in place of the file's connection section.
        /// </summary>
        private static void CommandLineExecute(string[] sArgs)
        {
            try
            {
                // Process the command line
                WtConnectionInfo connInfo = new WtConnectionInfo();
                string sDatabase = "";
                string sServer = "";
                string sIntegrated = "";
                string sLogon = "";
                string sPassword = "";
                string sFile = "";
                string sLog = "";
                string sWqlFile = "";

                bool bIntegrated = false;

                for(int i = 0; i < sArgs.Length; i++)
                {
                    string s = sArgs[i];
                    // Only the second character selects the option, in any case, so /D and /d are
                    // the same.
                    string sSubArg = s.Substring(1, 1).ToLower();
                    switch (sSubArg)
                    {
                        case "c":
                            // Command line mode (the first parm)
                            break;
                        case "d":
                            // Database
                            if (s.Length > 2)
                            {
                                sDatabase = s.Substring(2, s.Length - 2).Trim();
                            }
                            break;
                        case "s":
                            // Server
                            if (s.Length > 2)
                            {
                                sServer = s.Substring(2, s.Length - 2).Trim();
                            }
                            break;
                        case "i":
                            // Integrated
                            if (s.Length > 2)
                            {
                                sIntegrated = s.Substring(2, s.Length - 2).Trim();
                                // Only an exact upper-case Y turns on integrated security.
                                if (sIntegrated == "Y")
                                {
                                    bIntegrated = true;
                                }
                            }
                            break;
                        case "u":
                            // Logon
                            if (s.Length > 2)
                            {
                                sLogon = s.Substring(2, s.Length - 2).Trim();
                            }
                            break;
                        case "p":
                            // Password
                            if (s.Length > 2)
                            {
                                sPassword = s.Substring(2, s.Length - 2).Trim();
                            }
                            break;
                        case "l":
                            // Log File
                            if (s.Length > 2)
                            {
                                sLog = s.Substring(2, s.Length - 2).Trim();
                            }
                            break;
                        case "f":
                            // Sql File
                            if (s.Length > 2)
                            {
                                sFile = s.Substring(2, s.Length - 2).Trim();
                            }
                            break;
                        case "w":
                            // Wql File
                            if (s.Length > 2)
                            {
                                sWqlFile = s.Substring(2, s.Length - 2).Trim();
                            }
                            break;
                        default:
                            MessageBox.Show("Usage: \n/C enter command line mode (must be first) \n/S[database server] \n/D[Database] \n/U[User] \n/P[Password] - optional \n/L[Log File] - optional \n/F[SQL Script File] - either a SQL or WQL file muse be specified. If both are specified the WQL will be ignored. \n/W[WQL File] - Command line parameters will replace connection string parameters in the WQL file", "WtSqlTool Command Line Usage");
                            return;
                    }
                }
                // When both /F and /W are given, only the SQL file runs.
                if ((sFile.Length > 0) || (sWqlFile.Length > 0))
                {
                    connInfo.Integrated = bIntegrated;
                    connInfo.LogonId = sLogon;
                    connInfo.Server = sServer;
                    connInfo.Database = sDatabase;
                    connInfo.Password = sPassword;
                    connInfo.PswdScrambled = false;
                    if (sFile.Length > 0)
                    {
                        m_bSilent = true;
                        m_dlgProgress = null;


                        if (sLog.Length > 0)
                        {
                            // The folder part of the log path is created when missing; a path with
                            // no backslash writes to the current directory.
                            int iPos = sLog.LastIndexOf("\\");
                            if (iPos > 0)
                            {
                                string sDir = sLog.Substring(0, iPos);
                                if (Directory.Exists(sDir) == false)
                                {
                                    Directory.CreateDirectory(sDir);
                                }
                            }
                        }
                        else
                        {
                            sLog = "wql.log";
                        }
                        StreamWriter sw = new StreamWriter(sLog, false, Encoding.GetEncoding(1252));
                        LogSetup(sw);
                        // Server, database and logon are all required here; the usage text is
                        // shown otherwise and nothing runs, though the log file is still created.
                        if ((connInfo.Database.Length == 0) || (connInfo.Server.Length == 0) || (connInfo.LogonId.Length == 0))
                        {
                            MessageBox.Show("Usage: \n/C enter command line mode (must be first) \n/S[database server] \n/D[Database] \n/U[User] \n/P[Password] - optional \n/L[Log File] - optional \n/F[SQL Script File] - either a SQL or WQL file muse be specified. If both are specified the WQL will be ignored. \n/W[WQL File] - Command line parameters will replace connection string parameters in the WQL file", "WtSqlTool Command Line Usage");
                        }
                        else
                        {
                            SaveConnectionInfo(connInfo);
                            if (m_bLogSqlConn_Info == true)
                            {
                                Log(connInfo.PrintConnectionString());
                            }
                            ProcessSqlScriptFile(sFile, connInfo);
                        }
                        if (m_dlgProgress != null)
                        {
                            m_dlgProgress.Close();
                        }
                        LogClose();
                    }
                    else
                    {
                        // Only the wql file
                        if (m_bLogSqlConn_Info == true)
                        {
                            Log(connInfo.PrintConnectionString());
                        }
                        // Everything from the command line, including empty strings, replaces the
                        // WQL file's connection section inside ProcessFile.
                        ProcessFile(sWqlFile, connInfo);
                    }

                }
                else
                {
                    MessageBox.Show("WtSqlTool Error processing command line: No SQL or WQL file specified.", "WtSqlTool Error");
                }
            }
            catch (Exception eProcessCLErr)
            {
                MessageBox.Show("WtSqlTool Exception processing command line: " + eProcessCLErr.Message, "WtSqlTool Error");
            }


        }
        #endregion CommandLine
		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main(string[] sArgs)
        {
            // keep a global copy of the data adapter we'll bind to the result dataset
            m_SqlDataAdapter = new SqlDataAdapter();
            // keep a copy of the connection to the db
            m_SqlConn = new SqlConnection();

            // The first argument picks the mode: /install, /help or /c, checked
            // case-insensitively; any other first argument is taken as a WQL file path.
            if (sArgs.Length > 0)
            {
                if (sArgs[0].ToLower().Equals("/install") == true)
                {
                    WtAssociate assoc = new WtAssociate();
                    // Associates the wql extension so such files can be opened with this program.
                    assoc.AssociateExtension("wql");

                }
                else if (sArgs[0].ToLower().Equals("/help") == true)
                {
                    MessageBox.Show("Usage:\n\nWtSqlTool /Install - Causes the WQL file extension to be associated with WtSqlTool.exe\nWtSqlTool <myfile>.wql");
                }
                else if (sArgs[0].ToLower().Equals("/c") == true)
                {
                    CommandLineExecute(sArgs);
                }
                else
                {
                    ProcessFile(sArgs[0], null);
                }
            }
            else
            {
                Application.EnableVisualStyles();
                Application.DoEvents();
                // The form's connection is built only after its timer opens the connection dialog.
                Application.Run(new WtFormMain());
            }

        }


        /// <summary>
        /// The export dialog needs an open connection, so it is opened here when closed; an open
        /// failure is shown and the dialog is not displayed.
        /// </summary>
        private void mnuExportInserts_Click(object sender, System.EventArgs e)
        {
            ExportDialog dlg = new ExportDialog(m_SqlConn);
            if (m_SqlConn.State != ConnectionState.Open)
            {
                try
                {
                    m_SqlConn.Open();
                }
                catch (Exception eErr)
                {
                    MessageBox.Show(eErr.Message);
                    return;
                }
            }
            dlg.ShowDialog();

        }

        private void ResultsGrid_Navigate(object sender, NavigateEventArgs ne)
        {

        }

        private void mnuAbout_Click(object sender, EventArgs e)
        {
            MessageBox.Show("Version 6.0605", "About");
        }

        #region Logging
        /// <summary>
        /// Redirects Console output to the log writer, so every Log and LogNoCR call after this
        /// writes to the file.
        /// </summary>
        static void LogSetup(StreamWriter sw)
        {
            Console.SetOut(sw);
        }
        static void LogClose()
        {
            // Closes the writer installed by LogSetup, flushing the log file.
            Console.Out.Close();
        }
        /// <summary>
        /// Writes the text with the optional timestamp, then ends the line.
        /// </summary>
        static void Log(string sLogString)
        {
            LogNoCR(sLogString);
            Console.WriteLine("");
        }
        static void LogNoCR(string sLogString)
        {
            // Empty text writes nothing, not even a timestamp, which lets Log("") act as a bare
            // line break.
            if (sLogString.Length > 0)
            {
                string sResult = "";
                if (m_bLogTime == true)
                {
                    // Prefix of date, 24-hour time and ten-thousandths of a second, followed by a
                    // colon and a tab.
                    sResult = DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss:ffff");
                    sResult += " :\t";
                }
                sResult += sLogString;
                Console.Write(sResult);
            }
        }
        #endregion Logging
    }
}
