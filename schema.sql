CREATE TABLE Version (Program NVARCHAR(50), ComputerName NVARCHAR(50), Version NVARCHAR(50), LastStartup DATETIME);
CREATE TABLE Company (DesignComp NVARCHAR(50));
CREATE TABLE Report (RecordID INT, Name NVARCHAR(255), Dashboard INT, MyGroup NVARCHAR(50));
CREATE TABLE CustomDashboard (ComputerName NVARCHAR(50), Finished INT);
