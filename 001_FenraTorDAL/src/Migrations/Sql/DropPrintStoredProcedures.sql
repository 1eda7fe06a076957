-- Run by AddIndexClockLap.Up and RunPrintScripts.Down. Drops the print procedures (spPrint...) of
-- databases that still hold some; where there are none it does nothing.
DECLARE @sql nvarchar(max)
SET @sql = N''
SELECT @sql = @sql + N'DROP PROCEDURE ' + QUOTENAME(SCHEMA_NAME([schema_id])) + N'.' + QUOTENAME([name]) + N'; '
FROM sys.procedures WHERE [name] LIKE N'spPrint%'
IF @sql <> N'' EXEC sys.sp_executesql @sql
