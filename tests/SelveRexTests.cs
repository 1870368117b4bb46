/*
 * Tests the SelveRex form: constructing it must re-create dashboard folder 8 with its chart files
 * and clip the window's corners, and running it must record its version once, export dashboard
 * data and close itself.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Xunit;

public class SelveRexTests
{
    [Fact]
    public void StartPreparesTheDashboardFoldersAndRoundsTheWindow()
    {
        Directory.Delete(Path.Combine(Database.Dashboard, "8"), true);
        using (var form = new SelveRex.SelveRex())
        {
            // The corner point lies outside the region and the centre inside, as a rounded window
            // shape gives.
            Assert.False(form.Region.IsVisible(0, 0));
            Assert.True(form.Region.IsVisible(form.Width / 2, form.Height / 2));
        }
        Assert.True(File.Exists(Path.Combine(Database.Dashboard, "8", "Pie3D.swf")));
        Assert.True(File.Exists(Path.Combine(Database.Dashboard, "8", "Column3D.swf")));
    }

    [Fact]
    public void LoadRecordsTheVersionExportsAndCloses()
    {
        Database.Scalar("DELETE FROM Version WHERE Program = 'SelveRex'");
        Database.DeleteDataXml();
        // Two runs with the stored version reset to 'old' check that the row is updated, not
        // duplicated.
        for (int run = 0; run < 2; run++)
        {
            Database.Scalar("UPDATE Version SET Version = 'old' WHERE Program = 'SelveRex'");
            var form = new SelveRex.SelveRex();
            // Application.Run returns only once the form closes, so the form must close itself.
            Application.Run(form);
            Assert.True(form.IsDisposed);
        }

        Assert.Equal(1L, Database.Scalar("SELECT COUNT(*) FROM Version WHERE Program = 'SelveRex' AND ComputerName = @p0", Environment.MachineName));
        Assert.NotEqual("old", Database.Scalar("SELECT Version FROM Version WHERE Program = 'SelveRex'"));
        Assert.Equal("1\tReports.rpt\t1\n2\tVersions.rpt\t2\n3\tReports.rpt\t3\n", Database.DataXml(1));
        Assert.Contains("SelveRex\t" + Environment.MachineName, Database.DataXml(2));
        Assert.Null(Database.DataXml(3));
        Assert.Equal(1, Database.Scalar("SELECT Finished FROM CustomDashboard WHERE ComputerName = @p0", Environment.MachineName));
    }
}
