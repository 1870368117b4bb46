/*
 * Runs as a Windows service that exports every dashboard report to a data.xml file in a numbered
 * folder, once a day, on the computer named in the Company table. The constructor reads connection
 * settings and paths from the registry into static fields, builds the shared connection string and
 * prepares folders 1 to 8. OnStart records a version row, sets the daily schedule and starts a
 * one-second timer. Each tick of OnElapsedTime checks the machine name and the lastRunDate guard
 * before calling GenerateReport. GenerateReport loads each Crystal report, logs it on with the
 * same credentials and exports it as text.
 */
using System;
using System.ServiceProcess;
using System.Text;
using System.Diagnostics;
using System.Data.SqlClient;
using System.Threading;
using System.Globalization;
using CrystalDecisions.CrystalReports.Engine;
using CrystalDecisions.Shared;
using Microsoft.Win32;
using System.IO;
using System.Reflection;

namespace ElmeVo
{
    public partial class ElmeVo: ServiceBase
    {
        
        
        /// <summary>
        /// Built once in the constructor and used by every query: integrated security when the
        /// WinAuth registry value is "1", otherwise the SQL login with the decrypted password.
        /// </summary>
        private static string strConString;
        /// <summary>
        /// Minutes after midnight when the daily export becomes due; set in OnStart and compared on
        /// every timer tick.
        /// </summary>
        private double minutesToStart = 0;
        /// <summary>
        /// Day of the last export, and the export runs only when today is later than this. Starting
        /// at today blocks a run on the day of construction unless OnStart moves it back to
        /// yesterday.
        /// </summary>
        private DateTime lastRunDate = DateTime.Today.Date;

        /// <summary>
        /// Used only by decryptAC, to read the system's default ANSI code page number as text.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        private static extern uint GetSystemDefaultLCID();
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        private static extern int GetLocaleInfo(uint Locale, uint LCType,
            [System.Runtime.InteropServices.Out]
            System.Text.StringBuilder lpLCData, int cchData);
        public const int LOCALE_IDEFAULTANSICODEPAGE = 0x1004;

        /// <summary>
        /// Bound to its log and source in InitializeComponent; the constructor registers that
        /// source afterwards if it is missing.
        /// </summary>
        public EventLog AutoDashboardLog;
        /// <summary>
        /// Held in a field so the timer stays referenced while the service runs; it first fires
        /// after one second and then every second.
        /// </summary>
        protected System.Threading.Timer timerExportDashboard;

        /// <summary>
        /// Registry values shared by the connection string and the Crystal logon. They stay typed
        /// as object and are turned into strings at each use.
        /// </summary>
        static object Server;
        static object DBName;
        static object login;
        static object ReportPath;
        static object DashboardPath;
        static string decryptedPW;
        static string WinAuth;
        
        private System.ComponentModel.IContainer components = null;
        protected override void Dispose(bool disposing)
        {
            if(disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.AutoDashboardLog = new System.Diagnostics.EventLog();
            ((System.ComponentModel.ISupportInitialize)(this.AutoDashboardLog)).BeginInit();
            this.AutoDashboardLog.Log = "Dralanix Dashboard Log";
            this.AutoDashboardLog.Source = "ElmeVo_Log";
            this.ServiceName = "ElmeVo";
        }

        /// <summary>
        /// The Paths key and its PASSWORD and WinAuth values must exist, because they are
        /// dereferenced directly, so a missing one throws from the constructor before the service
        /// can start.
        /// </summary>
        public ElmeVo()
        {
            //Get server. database, etc from registry
            RegistryKey HKLM;
            RegistryKey AC;
            string strPath;
            
            HKLM = Registry.LocalMachine;
            //checks if computer is 32 or 64 bit - different registry directories
	        if (IntPtr.Size == 4)
	        {
		        // A 4-byte pointer means a 32-bit process, which reads the key directly; a 64-bit
		        // process reads the 32-bit view under Wow6432Node.
		        strPath = @"Software\Dralanix\Paths";
	        }
	        else
	        {
		        strPath = @"Software\Wow6432Node\Dralanix\Paths";
	        }
            // Opened writable because a missing Dashboard path is written back below.
            AC = HKLM.OpenSubKey(strPath, true);
	        Server = AC.GetValue ("SERVER");
	        DBName = AC.GetValue ("DATABASENAME");
	        login = AC.GetValue ("LOGIN");
	        var encryptedPW = AC.GetValue ("PASSWORD");
            ReportPath = AC.GetValue("Reports");

            // The password is decoded once here and reused for both the connection string and the
            // report logon.
            decryptedPW = decryptAC(encryptedPW.ToString());
            //Winauth string with login
            WinAuth = AC.GetValue("WinAuth").ToString();
            // Only the exact value "1" selects Windows authentication; any other value uses the
            // stored login and password.
            if(WinAuth == "1")
            {
                strConString = @"Data Source=" + Server +";" + "Initial Catalog=" + DBName + ";" + @"Persist Security Info=True;" + "Connect Timeout=90;"  + "Integrated Security=True";
            }
            else
            {
                strConString = "Data Source=" + Server + ";" + "Initial Catalog=" + DBName + ";" + "Persist Security Info=True;" + "User ID=" + login +
                    ";" + "Password="+ decryptedPW + ";" + "Connect Timeout=90";
            }
            //get paths
            DashboardPath = AC.GetValue ("Dashboard");
            // With no Dashboard path stored, a Dashboard folder under the current directory is
            // used and saved to the registry so later starts reuse it.
            if (DashboardPath == null || DashboardPath.ToString () == "") {
                DashboardPath = System.Environment.CurrentDirectory + "\\Dashboard";
                AC.SetValue ("Dashboard", DashboardPath);
            }
            
	        // Creates subfolders 1 to 8, matching the Dashboard BETWEEN 1 AND 8 filter in
	        // GenerateReport, and copies the two chart files from Dashboard\Flash into each one.
	        // Existing copies are kept, and a missing source file makes File.Copy throw.
	        for (int i = 1; i<9; i++)
	        {
		        DirectoryInfo d = new DirectoryInfo (DashboardPath.ToString () + "\\" + i.ToString ());
		        if (!d.Exists) {
			        d = Directory.CreateDirectory(DashboardPath.ToString () + "\\" + i.ToString ());
		        }
		
		        FileInfo target_swf = new FileInfo (DashboardPath.ToString () + "\\" + i.ToString () + "\\Pie3D.swf");
		        FileInfo target2_swf = new FileInfo (DashboardPath.ToString () + "\\" + i.ToString () + "\\Column3D.swf");

		        if(!target_swf.Exists) {
			
			        File.Copy (DashboardPath.ToString () + "\\Dashboard" + "\\Flash\\Pie3D.swf", DashboardPath.ToString () + "\\" + i.ToString () + "\\Pie3D.swf");
		        }
		
		        if(!target2_swf.Exists) {
			
			        File.Copy (DashboardPath.ToString () + "\\Dashboard" + "\\Flash\\Column3D.swf", DashboardPath.ToString () + "\\" + i.ToString () + "\\Column3D.swf");
		        }
	        }
            InitializeComponent();

            //create log event
            if(!EventLog.SourceExists("ElmeVo_Log"))
            {
                // Creating an event source needs administrative rights; the installer runs the
                // service as LocalSystem.
                EventLog.CreateEventSource("ElmeVo_Log", "Dralanix Dashboard Log");
            }
        }

        

        /// <summary>
        /// A failure in the version or schedule steps is only logged, because the timer is created
        /// after the catch, so ticks start regardless.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            try
            {
                AutoDashboardLog.WriteEntry("ElmeVo Service started", EventLogEntryType.Information);
                
                //Version Logging
                string strVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();

                // Upserts a Version row keyed by program name and machine: the count decides
                // between INSERT and UPDATE, and both reuse the same command and its @ComputerName
                // parameter.
                SqlConnection conVersion = new SqlConnection(strConString);
                SqlCommand cmdVersion = new SqlCommand("SELECT COUNT(*) FROM Version WHERE Program = 'ElmeVo' AND ComputerName = @ComputerName", conVersion);
                cmdVersion.Parameters.AddWithValue("@ComputerName", Environment.MachineName);
                conVersion.Open();
                int VersionCount = Convert.ToInt32(cmdVersion.ExecuteScalar());
                conVersion.Close();
                cmdVersion.CommandText = "";
                // Added after the count query has run, so only the INSERT or UPDATE uses @Version.
                cmdVersion.Parameters.AddWithValue("@Version", strVersion);
                if (VersionCount == 0)
                    cmdVersion.CommandText = "INSERT Version (Program, ComputerName, Version, LastStartup) VALUES ('ElmeVo', @ComputerName, @Version, GETDATE())";
                else
                    cmdVersion.CommandText = "UPDATE Version SET Version = @Version, LastStartup = GETDATE() WHERE Program = 'ElmeVo' AND ComputerName = @ComputerName";
                conVersion.Open();
                cmdVersion.ExecuteNonQuery();
                conVersion.Close();

                // Get the hours/minutes when the dashboard files are generated
                string strExportDashTime = "2400";
                DateTime dtExportDashTime;

                // HH accepts only 00 to 23, so "2400" does not parse and minutesToStart keeps 0. A
                // value of "0630" would give 6*60+30 = 390 minutes.
                if (DateTime.TryParseExact(strExportDashTime, "HHmm", CultureInfo.InvariantCulture, DateTimeStyles.None, out dtExportDashTime))
                {
                    // If the start time is still ahead today, lastRunDate moves to yesterday below
                    // so today's run can happen. Otherwise today counts as already used.
                    minutesToStart = dtExportDashTime.Subtract(dtExportDashTime.Date).TotalMinutes;
                }

                // Make sure that the ExportReport does not get run more than once in the same day
                // at the same time (Without running in restart mode)
                if (DateTime.Today.AddMinutes(minutesToStart) > DateTime.Now)
                    lastRunDate = DateTime.Today.AddDays(-1);
            }
            catch(Exception ex)
            {
                AutoDashboardLog.WriteEntry("Error starting ElmeVo service: " + ex.Message + Environment.NewLine + ex.StackTrace, EventLogEntryType.Error);
            }

            // Setup separate thread to handle elapsed time checking.
            timerExportDashboard = new System.Threading.Timer(OnElapsedTime, null, 1000, 1000);
        }

        protected override void OnStop()
        {
            AutoDashboardLog.WriteEntry("Service ElmeVo stopped", EventLogEntryType.Warning);
        }

        /// <summary>
        /// Runs every second on a thread-pool thread and queries Company on each tick. If the table
        /// is empty, ExecuteScalar returns null, ToString throws and the error is logged.
        /// </summary>
        private void OnElapsedTime(object source)
        {
            // Handling Timed Events
            try
            {
                SqlConnection consDesignComp = new SqlConnection(strConString);
                SqlCommand cmdDesignComp = new SqlCommand("SELECT DesignComp FROM Company",consDesignComp);
                consDesignComp.Open();
                // Takes the first row's DesignComp; only a machine whose name equals it exactly
                // goes on to export.
                string strDesignComp = cmdDesignComp.ExecuteScalar().ToString();
                consDesignComp.Close();
                if(strDesignComp == Environment.MachineName)
                { // If this is not the dashboard computer, no need to update the dashboard
                    // Example: with minutesToStart 0, at 00:00:01 on a day after lastRunDate both
                    // tests pass. lastRunDate is set to today before exporting, so ticks that fire
                    // during or after the export skip until tomorrow.
                    if (DateTime.Today.AddMinutes(minutesToStart) < DateTime.Now && DateTime.Today > lastRunDate)
                    {
                        lastRunDate = DateTime.Today;
                        GenerateReport();
                    }
                }
            }
            catch (Exception ex)
            {
                AutoDashboardLog.WriteEntry("ElmeVo error: " + ex.Message, EventLogEntryType.Error);
            }
        }

        //Decrypt function 
        private string decryptAC(string strValue)
        {
            // Reads the default ANSI code page number as a string. For each character it takes the
            // first byte of that character in the code page and subtracts a fixed offset to get
            // the plain character.
            string strDecryptedValue = string.Empty;

            System.Text.StringBuilder sb = new System.Text.StringBuilder(10);
            // The buffer holds up to 10 characters; Convert.ToInt32 below throws if the returned
            // text is not a number.
            int result = GetLocaleInfo(GetSystemDefaultLCID(), LOCALE_IDEFAULTANSICODEPAGE, sb, 10);

            foreach (char c in strValue)
            {
                strDecryptedValue += (char)((int)System.Text.Encoding.GetEncoding(Convert.ToInt32(sb.ToString())).GetBytes(new char[] { c })[0] - 114);
            }
            return strDecryptedValue;
        }

        
        /// <summary>
        /// Each Report row in group Dashboard with Dashboard 1 to 8 is loaded from the Reports
        /// folder by its Name and exported to data.xml in the folder numbered by its Dashboard
        /// value. Two rows with the same number write the same file, so the later one wins. After
        /// the loop, CustomDashboard rows for this machine are marked Finished.
        /// </summary>
        private void GenerateReport ()
        {
            SqlConnection consReport= new SqlConnection(strConString);
            try
            {
		        try
		        {
			        AutoDashboardLog.WriteEntry ("Generating dashboard files.", EventLogEntryType.Information);

			        SqlCommand cmdReport = new SqlCommand("SELECT RecordID, Name, Dashboard FROM Report " +
					        "WHERE MyGroup = 'Dashboard' AND Dashboard BETWEEN 1 AND 8", consReport);
			        consReport.Open();
			        SqlDataReader sqlDrReport = cmdReport.ExecuteReader();
			        if(sqlDrReport.HasRows)
			        {
				        while (sqlDrReport.Read ())
				        {
					        CrystalDecisions.Shared.TableLogOnInfo ConInf = new CrystalDecisions.Shared.TableLogOnInfo();
                        
					        // Table logon mirrors the connection string: either integrated
					        // security or the SQL login.
					        if (WinAuth == "1")
                            {
						        ConInf.ConnectionInfo.IntegratedSecurity = true;
                            }
					        else
					        {
					   	        ConInf.ConnectionInfo.UserID = login.ToString ();
						        ConInf.ConnectionInfo.Password = decryptedPW;
					        }
					        ConInf.ConnectionInfo.ServerName = Server.ToString ();
					        ConInf.ConnectionInfo.DatabaseName = DBName.ToString ();

					        ReportDocument document = new CrystalDecisions.CrystalReports.Engine.ReportDocument();
					        document.Load (ReportPath.ToString () + "\\" + sqlDrReport.GetString (1));

					        // login.ToString requires a LOGIN registry value even when WinAuth is
					        // "1".
					        document.SetDatabaseLogon (login.ToString (), decryptedPW, Server.ToString(), DBName.ToString());

					        // Applies the logon to each table of the main report's
					        // Database.Tables.
					        for(int i = 0 ; i < document.Database.Tables.Count ; i++)
					        {
						        document.Database.Tables[i].ApplyLogOnInfo(ConInf);
					        }

					        // GetInt32 requires Dashboard to be an int column; Dashboard 3 writes
					        // DashboardPath\3\data.xml.
					        string path = DashboardPath.ToString () + "\\" + sqlDrReport.GetInt32 (2).ToString () + "\\data.xml";

                            ExportOptions options = new ExportOptions ();
                            // Exported in Crystal's plain text format, even though the file is
                            // named data.xml.
                            options.ExportFormatType = ExportFormatType.Text;

                            DiskFileDestinationOptions diskOptions = new DiskFileDestinationOptions();
                            options.ExportDestinationType = ExportDestinationType.DiskFile;
                            diskOptions.DiskFileName = path;
                            options.ExportDestinationOptions = diskOptions;

                            document.Export (options);
                            document.Close ();

				        }
			        }
			        // The reader and its connection are closed before the update, which opens its
			        // own connection.
			        sqlDrReport.Close();
                    consReport.Close();
                    SqlConnection consMAEDashboard = new SqlConnection(strConString);
                    SqlCommand cmdMAEDashboard = new SqlCommand("UPDATE CustomDashboard SET Finished = 1 WHERE ComputerName = @ComputerName", consMAEDashboard);
                    cmdMAEDashboard.Parameters.AddWithValue("@ComputerName", Environment.MachineName);
                    consMAEDashboard.Open();
                    cmdMAEDashboard.ExecuteNonQuery();
                    consMAEDashboard.Close();
		        }
		        catch(Exception ex)
		        {
			        // A failure ends the loop, so later reports and the Finished update are
			        // skipped. lastRunDate is already today, so the next attempt comes the
			        // following day.
			        AutoDashboardLog.WriteEntry("Error generating dashboard files! Error: " + ex.Message, EventLogEntryType.Error);
		        }
	        }
	        finally
	        {
		        consReport.Close();
		        // Inside finally, so this entry is written after every attempt, including one
		        // whose error was logged above.
		        AutoDashboardLog.WriteEntry ("Dashboard file generation successful.");
	        }
        }
    }
}
