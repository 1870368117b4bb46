// Stand-in for the Crystal Reports engine (CrystalDecisions.CrystalReports.Engine): a report file holds one
// SQL SELECT; Export runs it through System.Data.SqlClient with the table's logon and writes the rows as text,
// one line a row, fields separated by a tab.
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using CrystalDecisions.Shared;

namespace CrystalDecisions.CrystalReports.Engine
{
    public class Table
    {
        internal TableLogOnInfo LogOnInfo = new TableLogOnInfo();

        public void ApplyLogOnInfo(TableLogOnInfo logOnInfo)
        {
            LogOnInfo = logOnInfo;
        }
    }

    public class Database
    {
        public List<Table> Tables { get; } = new List<Table> { new Table() };
    }

    public class ReportDocument
    {
        private string query;

        public Database Database { get; } = new Database();

        public void Load(string filename)
        {
            query = File.ReadAllText(filename);
        }

        public void SetDatabaseLogon(string user, string password, string server, string database)
        {
            Database.Tables[0].LogOnInfo.ConnectionInfo = new ConnectionInfo
            {
                UserID = user, Password = password, ServerName = server, DatabaseName = database
            };
        }

        public void Export(ExportOptions options)
        {
            var destination = options.ExportDestinationOptions as DiskFileDestinationOptions;
            // The real ReportDocument.Export also writes other formats, such as PDF or Excel, and
            // to other destinations; this stub throws for anything but text to a disk file.
            if (options.ExportFormatType != ExportFormatType.Text || options.ExportDestinationType != ExportDestinationType.DiskFile || destination == null)
                throw new NotSupportedException("Only text export to a disk file is supported.");

            ConnectionInfo info = Database.Tables[0].LogOnInfo.ConnectionInfo;
            string logon = info.IntegratedSecurity ? "Integrated Security=True" : "User ID=" + info.UserID + ";Password=" + info.Password;
            using (var connection = new SqlConnection("Data Source=" + info.ServerName + ";Initial Catalog=" + info.DatabaseName + ";" + logon))
            using (var command = new SqlCommand(query, connection))
            {
                connection.Open();
                using (SqlDataReader reader = command.ExecuteReader())
                using (var writer = new StreamWriter(destination.DiskFileName))
                {
                    while (reader.Read())
                    {
                        var fields = new string[reader.FieldCount];
                        for (int i = 0; i < fields.Length; i++)
                            fields[i] = Convert.ToString(reader.GetValue(i));
                        writer.WriteLine(string.Join("\t", fields));
                    }
                }
            }
        }

        public void Close()
        {
            query = null;
        }
    }
}
