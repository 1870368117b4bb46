-- SQL Server's GETDATE() for MariaDB, so that the programs' T-SQL runs there as written.
CREATE FUNCTION GETDATE() RETURNS DATETIME RETURN NOW();
