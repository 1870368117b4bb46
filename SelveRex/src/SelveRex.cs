/*
 * Reads database and folder settings from the registry, builds a SQL Server connection string, and
 * prepares eight numbered dashboard folders, each holding two chart files copied from a Flash
 * subfolder. When the borderless form loads, it records this program's version and startup time
 * for the machine in the Version table. If both the report path and the dashboard path are
 * non-empty, it then exports each Crystal report listed for dashboard slots 1 to 8 as text into
 * that slot's data.xml. Finally it sets Finished for this machine in CustomDashboard and closes
 * itself, which ends the application because it is the form passed to Application.Run. The static
 * fields are written once by the constructor and read by every later step.
 */
using System;
using System.Text;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Data.SqlClient;
using CrystalDecisions.Shared;
using CrystalDecisions.CrystalReports.Engine;
using System.IO;

namespace SelveRex
{
    public class SelveRex : Form
    {
        /// <summary>
        /// LCType value that makes GetLocaleInfo return the locale's default ANSI code page as a
        /// decimal string; decryptAC uses it to pick the encoding.
        /// </summary>
        public const Int32 LOCALE_IDEFAULTANSICODEPAGE = 0x1004;

        [DllImport("kernel32.dll")]
        private static extern UInt32 GetSystemDefaultLCID();

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern Int32 GetLocaleInfo(UInt32 Locale, UInt32 LCType,
            [Out] System.Text.StringBuilder lpLCData, Int32 cchData);

        /// <summary>
        /// Used once in the constructor to give the borderless window rounded corners.
        /// </summary>
        [DllImport("Gdi32.dll")]
        private static extern IntPtr CreateRoundRectRgn
            (int nLeftRect // X-coordinate of upper-left corner
            , int nTopRect // Y-coordinate of upper-left corner
            , int nRightRect // X-coordinate of lower-right corner
            , int nBottomRect // Y-coordinate of lower-right corner
            , int nWidthEllipse // width of ellipse
            , int nHeightEllipse // height of ellipse
            );
        #region Dispose
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        #endregion Dispose
        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.status = new Progress();
            this.SuspendLayout();
            // 
            // timer1
            // 
            this.timer1.Interval = 1000;
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // status
            // 
            this.status.Location = new System.Drawing.Point(7, 12);
            this.status.Maximum = 100;
            this.status.Minimum = 0;
            this.status.Name = "status";
            this.status.Size = new System.Drawing.Size(164, 68);
            this.status.Step = 10;
            this.status.TabIndex = 0;
            // 
            // SelveRex
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(189, 83);
            this.Controls.Add(this.status);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = "SelveRex";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Form1";
            this.Load += new System.EventHandler(this.SelveRex_Load);
            this.ResumeLayout(false);
        }

        #endregion Windows Form Designer generated code

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Timer timer1;
        private Progress status;
        /// <summary>
        /// Static settings filled by the constructor from the registry; GenerateReport and
        /// SelveRex_Load depend on them, so the constructor must succeed before either runs.
        /// </summary>
        private static string strConString;
        private static object Server;
        private static object DBName;
        private static object login;
        private static object ReportPath;
        private static object DashboardPath;
        private static string decryptedPW;
        private static string WinAuth;

        public SelveRex()
        {
            try
            {
                Microsoft.Win32.RegistryKey BaseKey = Microsoft.Win32.Registry.LocalMachine;
                string strPath;
                // A 32-bit process reads the plain path, while a 64-bit process reads the
                // Wow6432Node path explicitly, so both read the same 32-bit registry view.
                if (IntPtr.Size == 4)
                    strPath = @"Software\Dralanix\Paths";
                else
                    strPath = @"Software\Wow6432Node\Dralanix\Paths";
                // Opened writable because the Dashboard value may be written back below. A missing
                // key or a missing SERVER, PASSWORD or WinAuth value makes a later ToString call
                // throw, which the catch at the end reports.
                Microsoft.Win32.RegistryKey hive = BaseKey.OpenSubKey(strPath, true);
                Server = hive.GetValue("SERVER");
                DBName = hive.GetValue("DATABASENAME");
                login = hive.GetValue("LOGIN");
                object Password = hive.GetValue("PASSWORD");
                ReportPath = hive.GetValue("Reports");
                DashboardPath = hive.GetValue("Dashboard");
                decryptedPW = decryptAC(Password.ToString());
                WinAuth = hive.GetValue("WinAuth").ToString();

                // Only the exact string "1" selects Windows authentication; any other value embeds
                // the login and decrypted password in the connection string.
                if (WinAuth == "1")
                    strConString = @"Data Source=" + Server.ToString() + ";Initial Catalog=" + DBName.ToString() + @";Persist Security Info=True;Connect Timeout=90;Integrated Security=True";
                else
                    strConString = @"Data Source=" + Server.ToString() + ";Initial Catalog=" + DBName.ToString() + @";Persist Security Info=True;User ID=" + login.ToString() + @";Password=" + decryptedPW + @";Connect Timeout=90";

                // An unset dashboard path defaults to a Dashboard folder beside the executable and
                // is saved back, so later runs read it from the registry.
                if (DashboardPath == null || DashboardPath.ToString() == "")
                {
                    DashboardPath = Application.StartupPath + "\\Dashboard";
                    hive.SetValue("Dashboard", DashboardPath);
                }

                // Slots 1 through 8 match the Dashboard BETWEEN 1 AND 8 filter in GenerateReport,
                // so every slot a report can target has a folder.
                for (int i = 1; i < 9; i++)
                {
                    DirectoryInfo folder = new DirectoryInfo(DashboardPath.ToString() + "\\" + i.ToString());
                    if (!folder.Exists)
                    {
                        folder = Directory.CreateDirectory(DashboardPath.ToString() + "\\" + i.ToString());
                    }

                    FileInfo pieTarget = new FileInfo(DashboardPath.ToString() + "\\" + i.ToString() + "\\Pie3D.swf");
                    FileInfo columnTarget = new FileInfo(DashboardPath.ToString() + "\\" + i.ToString() + "\\Column3D.swf");
                    // Copies only when the target is missing, so existing chart files are kept and
                    // File.Copy, which does not overwrite here, does not throw on them.
                    if (!pieTarget.Exists)
                    {
                        System.IO.File.Copy(DashboardPath.ToString() + "\\Flash\\Pie3D.swf", DashboardPath.ToString() + "\\" + i.ToString() + "\\Pie3D.swf");
                    }

                    if (!columnTarget.Exists)
                    {
                        System.IO.File.Copy(DashboardPath.ToString() + "\\Flash\\Column3D.swf", DashboardPath.ToString() + "\\" + i.ToString() + "\\Column3D.swf");
                    }
                }

                // Runs after the folder setup, so any earlier exception leaves the form without
                // its status control and without the Load handler wired.
                this.InitializeComponent();
                // Must follow InitializeComponent, which sets the size. With the 189 by 83 client
                // area and no border, the region is 179 by 73 with 20 by 20 corner ellipses,
                // trimming 10 pixels from the right and bottom edges.
                this.Region = System.Drawing.Region.FromHrgn(CreateRoundRectRgn(0, 0, this.Width - 10, this.Height - 10, 20, 20));
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error: " + ex.Message, "Dralanix Error");
            }
        }

        /// <summary>
        /// Opening the connection and running the reader happen outside the try, so failures there
        /// reach the catch in SelveRex_Load instead of this method's message box.
        /// </summary>
        private void GenerateReport()
        {
            SqlConnection conn = new SqlConnection(strConString);
            SqlCommand cmd = new SqlCommand("SELECT RecordID, Name, Dashboard FROM Report WHERE MyGroup = 'Dashboard' AND Dashboard BETWEEN 1 AND 8", conn);
            conn.Open();
            SqlDataReader dr = cmd.ExecuteReader();
            try
            {
                if (dr.HasRows)
                {
                    while (dr.Read())
                    {
                        // Rebuilt for each report row with the same settings; it is applied to
                        // every table of the loaded report so each one points at the configured
                        // server and database.
                        TableLogOnInfo tableLogOnInfo = new TableLogOnInfo();
                        if (WinAuth == "1")
                        {
                            tableLogOnInfo.ConnectionInfo.IntegratedSecurity = true;
                        }
                        else
                        {
                            tableLogOnInfo.ConnectionInfo.UserID = login.ToString();
                            tableLogOnInfo.ConnectionInfo.Password = decryptedPW;
                        }
                        tableLogOnInfo.ConnectionInfo.ServerName = Server.ToString();
                        tableLogOnInfo.ConnectionInfo.DatabaseName = DBName.ToString();
                        ReportDocument report = new CrystalDecisions.CrystalReports.Engine.ReportDocument();
                        // Column 1 (Name) is the report file name relative to ReportPath.
                        report.Load(ReportPath.ToString() + "\\" + dr.GetString(1));
                        report.SetDatabaseLogon(login.ToString(), decryptedPW, Server.ToString(), DBName.ToString());
                        for (int i = 0; i < report.Database.Tables.Count; i++)
                        {
                            report.Database.Tables[i].ApplyLogOnInfo(tableLogOnInfo);
                        }

                        // Column 2 must be an integer; for example, Dashboard 3 writes
                        // DashboardPath\3\data.xml, overwriting the previous export in that slot.
                        // The content is Crystal's text export, despite the xml extension.
                        string path = DashboardPath.ToString() + "\\" + dr.GetInt32(2).ToString() + "\\data.xml";
                        ExportOptions exportOptions = new ExportOptions();
                        exportOptions.ExportFormatType = ExportFormatType.Text;
                        DiskFileDestinationOptions diskfileDest = new DiskFileDestinationOptions();
                        exportOptions.ExportDestinationType = CrystalDecisions.Shared.ExportDestinationType.DiskFile;
                        diskfileDest.DiskFileName = path;
                        exportOptions.ExportDestinationOptions = diskfileDest;
                        report.Export(exportOptions);
                        report.Close();
                    }
                }
                dr.Close();
                conn.Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error: " + ex.Message, "Dralanix Dashboard Error");
            }
            finally
            {
                // Closing an already closed SqlConnection does nothing, so this repeat after the
                // Close in the try is harmless.
                conn.Close();
            }
        }

        /// <summary>
        /// Reverses a byte shift. Each character is encoded with the system's default ANSI code
        /// page, only its first byte is taken, and 0x72 is subtracted. For example, a byte of 200
        /// becomes 200 - 114 = 86, the character 'V'. A byte below 0x72 gives a negative number,
        /// which the char cast wraps to a high code unit, such as 65 giving 0xFFCF.
        /// </summary>
        private string decryptAC(string strValue)
        {
            String strReturn = string.Empty;
            char strCh;
            char[] charValue;
            byte[] CharByte;

            // Holds the code page number as text, for example "1252"; Convert.ToInt32 below parses
            // it.
            System.Text.StringBuilder SystemLocationCode = new System.Text.StringBuilder(10);

            Int32 LCIDRet = GetLocaleInfo(GetSystemDefaultLCID(), LOCALE_IDEFAULTANSICODEPAGE, SystemLocationCode, 10);
            for (int i = 0; i < strValue.Length; i++)
            {

                strCh = strValue[i];

                charValue = new Char[] { strCh };

                System.Text.Encoding encoding = System.Text.Encoding.GetEncoding(Convert.ToInt32(SystemLocationCode.ToString()));
                CharByte = encoding.GetBytes(charValue);

                int intAscii = CharByte[0];
                int key = 0x72;

                char chrCharacter = (char)(intAscii - key);

                strReturn += chrCharacter.ToString();
            }

            return strReturn;
        }


        private void SelveRex_Load(object sender, EventArgs e)
        {
            try
            {
                string progVersion = Application.ProductVersion;

                SqlConnection conn = new SqlConnection(strConString);
                // One command object is reused for the check and the write. @Version is added now
                // so the later INSERT or UPDATE text can refer to it.
                SqlCommand cmd = new SqlCommand("SELECT COUNT(*) FROM Version WHERE Program = 'SelveRex' AND ComputerName = @ComputerName", conn);
                cmd.Parameters.AddWithValue("@ComputerName", Environment.MachineName);
                cmd.Parameters.AddWithValue("@Version", progVersion);
                conn.Open();
                int rows = Convert.ToInt32(cmd.ExecuteScalar());
                conn.Close();
                cmd.CommandText = "";
                // A count of zero means this machine has no row yet, so one is inserted; otherwise
                // the existing row's version and LastStartup are refreshed.
                if (rows == 0)
                {
                    cmd.CommandText = "INSERT Version (Program, ComputerName, Version, LastStartup) VALUES ('SelveRex', @ComputerName, @Version, GETDATE())";
                    conn.Open();
                    cmd.ExecuteNonQuery();
                    conn.Close();
                }
                else
                {
                    cmd.CommandText = "UPDATE Version SET Version = @Version, LastStartup = GETDATE() WHERE Program = 'SelveRex' AND ComputerName = @ComputerName";
                    conn.Open();
                    cmd.ExecuteNonQuery();
                    conn.Close();
                }

                // A null ReportPath or DashboardPath throws here and is reported by the catch,
                // which leaves the form open, unlike the empty-string case, which closes it.
                if (ReportPath.ToString() == "" || DashboardPath.ToString() == "")
                {
                    MessageBox.Show("Path are not set correctly. Please go to Dralanix and set it up!", "Dralanix Dashboard Error");
                    this.Close();
                }
                else
                {
                    startAppProcessing();
                    // Runs only after GenerateReport returns, so Finished is set after all
                    // dashboard exports have been written, or after GenerateReport has shown its
                    // own error.
                    SqlConnection connDashboard = new SqlConnection(strConString);
                    SqlCommand cmdDashboard = new SqlCommand("UPDATE CustomDashboard SET Finished = 1 WHERE ComputerName = @ComputerName", connDashboard);
                    cmdDashboard.Parameters.AddWithValue("@ComputerName", Environment.MachineName);
                    connDashboard.Open();
                    cmdDashboard.ExecuteNonQuery();
                    connDashboard.Close();
                    this.Close();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error: " + ex.Message, "Dralanix Error");
            }
        }

        private void startAppProcessing()
        {
            GenerateReport();
        }

        private void timer1_Tick(object sender, EventArgs e)
        {

        }
    }
}
