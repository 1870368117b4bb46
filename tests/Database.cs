/*
 * Helpers shared by the test classes: they find the dashboard folder through the registry, run
 * parameterized SQL over the connection string the ElmeVo service builds, read or remove
 * per-dashboard data.xml exports, and search event logs by text. All tests share this state, so
 * the assembly attribute runs them one at a time.
 */
using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The set-up of stubs/setup.sh, read through the registry and the SQL Server stand-in as the programs read them.
static class Database
{
    /// <summary>
    /// Opened writable, since ElmeVoTests blanks the Dashboard value through it.
    /// </summary>
    public static readonly RegistryKey Paths = Registry.LocalMachine.OpenSubKey(@"Software\Wow6432Node\Dralanix\Paths", true);
    public static readonly string Dashboard = Paths.GetValue("Dashboard").ToString();
    // The service's constructor builds the connection string that Scalar takes from it.
    static readonly ElmeVo.ElmeVo Service = new ElmeVo.ElmeVo();

    public static object Scalar(string sql, params object[] values)
    {
        string connection = (string)typeof(ElmeVo.ElmeVo).GetField("strConString", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        using (var con = new SqlConnection(connection))
        using (var cmd = new SqlCommand(sql, con))
        {
            // Values bind by position as @p0, @p1 and so on.
            for (int i = 0; i < values.Length; i++)
                cmd.Parameters.AddWithValue("@p" + i, values[i]);
            con.Open();
            return cmd.ExecuteScalar();
        }
    }

    public static string DataXml(int dashboard)
    {
        string path = Path.Combine(Dashboard, dashboard.ToString(), "data.xml");
        return File.Exists(path) ? File.ReadAllText(path) : null;
    }

    public static void DeleteDataXml()
    {
        for (int i = 1; i < 9; i++)
            File.Delete(Path.Combine(Dashboard, i.ToString(), "data.xml"));
        Scalar("UPDATE CustomDashboard SET Finished = 0");
    }

    public static bool Logged(string log, string message) =>
        new EventLog(log).Entries.Cast<EventLogEntry>().Any(e => e.Message.Contains(message));
}
