/*
 * Drives the ElmeVo service through reflection: it calls the non-public OnStart, OnElapsedTime and
 * OnStop and sets private fields, then checks the database, the dashboard folders and the event
 * log. Tick backdates lastRunDate by a day before calling the timer handler, and Start disposes
 * the timer that OnStart leaves in timerExportDashboard.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using System.Reflection;
using Xunit;

public class ElmeVoTests
{
    ElmeVo.ElmeVo service = new ElmeVo.ElmeVo();

    /// <summary>
    /// An exception from the invoked method arrives wrapped in TargetInvocationException.
    /// </summary>
    object Call(string method, params object[] args) =>
        typeof(ElmeVo.ElmeVo).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, args);

    FieldInfo Field(string name) => typeof(ElmeVo.ElmeVo).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance);

    void Tick()
    {
        Field("lastRunDate").SetValue(service, DateTime.Today.AddDays(-1));
        // Without the cast, null would bind as the whole params array and Invoke would get no
        // arguments.
        Call("OnElapsedTime", (object)null);
    }

    void Start()
    {
        // The cast keeps the empty string array as one argument; otherwise it would become the
        // params array itself, leaving OnStart with no arguments.
        Call("OnStart", (object)new string[0]);
        ((IDisposable)Field("timerExportDashboard").GetValue(service)).Dispose();
    }

    [Fact]
    public void StartRecordsTheVersionOnceAndPreparesTheDashboardFolders()
    {
        Directory.Delete(Path.Combine(Database.Dashboard, "8"), true);
        // With the value blank, the new service is expected to write the current directory plus
        // \Dashboard back; setting the current directory to the old folder's parent makes that
        // equal the original path, as the assert checks.
        Database.Paths.SetValue("Dashboard", "");
        Environment.CurrentDirectory = Path.GetDirectoryName(Database.Dashboard);
        service = new ElmeVo.ElmeVo();
        Assert.Equal(Environment.CurrentDirectory + "\\Dashboard", Database.Paths.GetValue("Dashboard"));
        // Starting with no row, then again after marking it 'old', checks that the version is
        // inserted once and then updated in place.
        Database.Scalar("DELETE FROM Version WHERE Program = 'ElmeVo'");
        Start();
        Database.Scalar("UPDATE Version SET Version = 'old' WHERE Program = 'ElmeVo'");
        Start();

        Assert.Equal(1L, Database.Scalar("SELECT COUNT(*) FROM Version WHERE Program = 'ElmeVo' AND ComputerName = @p0", Environment.MachineName));
        Assert.Equal(typeof(ElmeVo.ElmeVo).Assembly.GetName().Version.ToString(), Database.Scalar("SELECT Version FROM Version WHERE Program = 'ElmeVo'"));
        Assert.True(File.Exists(Path.Combine(Database.Dashboard, "8", "Pie3D.swf")));
        Assert.True(File.Exists(Path.Combine(Database.Dashboard, "8", "Column3D.swf")));
        Assert.True(Database.Logged("Dralanix Dashboard Log", "ElmeVo Service started"));
    }

    [Fact]
    public void DailyTickExportsEveryDashboardReportAndMarksItFinished()
    {
        Database.DeleteDataXml();
        Tick();

        Assert.Equal("1\tReports.rpt\t1\n2\tVersions.rpt\t2\n3\tReports.rpt\t3\n", Database.DataXml(1));
        Assert.NotNull(Database.DataXml(2));
        Assert.Null(Database.DataXml(3));
        Assert.Equal(1, Database.Scalar("SELECT Finished FROM CustomDashboard WHERE ComputerName = @p0", Environment.MachineName));
        Assert.True(Database.Logged("Dralanix Dashboard Log", "Dashboard file generation successful."));
    }

    [Fact]
    public void TickExportsNothingOnTheStartDayNorOnAnotherComputerNorWithoutOne()
    {
        Database.DeleteDataXml();
        // This call leaves lastRunDate as the new service set it; then two backdated ticks run,
        // one naming another computer and one with no Company row, and none may export.
        Call("OnElapsedTime", (object)null);
        Database.Scalar("UPDATE Company SET DesignComp = 'ANOTHER-PC'");
        try
        {
            Tick();
            Database.Scalar("DELETE FROM Company");
            Tick();
        }
        finally
        {
            // Restores the single Company row naming this machine.
            Database.Scalar("DELETE FROM Company");
            Database.Scalar("INSERT Company (DesignComp) VALUES (@p0)", Environment.MachineName);
        }

        Assert.Null(Database.DataXml(1));
        Assert.Equal(0, Database.Scalar("SELECT Finished FROM CustomDashboard"));
        Assert.True(Database.Logged("Dralanix Dashboard Log", "ElmeVo error: "));
    }

    [Fact]
    public void MissingReportFileIsLogged()
    {
        Database.Scalar("INSERT Report (RecordID, Name, Dashboard, MyGroup) VALUES (9, 'Missing.rpt', 4, 'Dashboard')");
        try
        {
            Tick();
        }
        finally
        {
            Database.Scalar("DELETE FROM Report WHERE RecordID = 9");
        }
        Assert.True(Database.Logged("Dralanix Dashboard Log", "Error generating dashboard files! Error: "));
    }

    [Fact]
    public void StopIsLogged()
    {
        Call("OnStop");
        Assert.True(Database.Logged("Dralanix Dashboard Log", "Service ElmeVo stopped"));
    }

    [Fact]
    public void InstallLogsThatTheServiceCouldNotBeStarted()
    {
        new ElmeVo.ProjectInstaller { Context = new InstallContext() }.Install(new Hashtable());
        Assert.True(Database.Logged("Application", "The service could not be started. Please start the service manually."));
    }
}
