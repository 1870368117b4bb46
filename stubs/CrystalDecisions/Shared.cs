// Stand-in for the Crystal Reports runtime (CrystalDecisions.Shared): only the members that ElmeVo and SelveRex call.
namespace CrystalDecisions.Shared
{
    /// <summary>
    /// The real enum has many more formats, such as PortableDocFormat and Excel.
    /// </summary>
    public enum ExportFormatType { NoFormat, Text }

    public enum ExportDestinationType { NoDestination, DiskFile }

    public class ConnectionInfo
    {
        public bool IntegratedSecurity { get; set; }
        public string UserID { get; set; }
        public string Password { get; set; }
        public string ServerName { get; set; }
        public string DatabaseName { get; set; }
    }

    public class TableLogOnInfo
    {
        public ConnectionInfo ConnectionInfo { get; set; } = new ConnectionInfo();
    }

    public class DiskFileDestinationOptions
    {
        public string DiskFileName { get; set; }
    }

    public class ExportOptions
    {
        public ExportFormatType ExportFormatType { get; set; }
        public ExportDestinationType ExportDestinationType { get; set; }
        public object ExportDestinationOptions { get; set; }
    }
}
