/*
 * Shrinks the transaction log files of one SQL Server database and reports each outcome to the
 * Windows Application event log, and optionally in message boxes. Both public methods validate
 * their inputs and build a connection string: a SQL login when a user ID is given, Windows
 * authentication otherwise. They then open a connection and run a single T-SQL batch that measures
 * log usage and shrinks each log file down to its used space. Every report passes through
 * WriteEventViewer. ShrinkLog follows the same path as ShrinkLog_Old but adds numbered trace
 * entries and logs the connection string with its password masked.
 */
using System;
using System.Data.SqlClient;
using System.Diagnostics;
using Microsoft.VisualBasic;

namespace ShrinkDBCL
{
public class ShrinkDBClassLibrary
{
    //write event logs in application.
    private string sSource;

    private string sLog;
    private string sEvent;
    private string sMachine;

    /// <summary>
    /// Failures are reported, never thrown: each failing step logs an Error entry and returns. Null
    /// server, database or user ID arguments throw NullReferenceException at their ToString checks.
    /// </summary>
    public void ShrinkLog_Old(string InputServer, string InputDatabase, string InputUserID, string InputPassword, string InputShowMsg) {
        string Cn, MsgContent;
        SqlCommand Cmd;
        SqlConnection MyConn;
        string MyServer, MyDatabase, MyPassword, SqlTXT, MyShowMsg;
        bool MyError = false;
        bool MyTrusted = false;
        string MyUserID;
        MyError = false;

        MyServer = InputServer;
        MyDatabase = InputDatabase;
        MyUserID = InputUserID;
        MyPassword = InputPassword;
        MyShowMsg = InputShowMsg;

        // Both checks run before the early return, so a call missing server and database logs two
        // errors. Message boxes appear only when the show flag is "yes" in any letter case.
        if (MyServer.ToString() == "") {
            if (MyShowMsg.ToLower().ToString() == "yes")
                Interaction.MsgBox("Must Provide Servername", Constants.vbOKCancel);
            WriteEventViewer("Must Provide Servername", false);
            MyError = true;
        }

        if (MyDatabase.ToString() == "") {
            if (MyShowMsg.ToLower().ToString() == "yes")
                Interaction.MsgBox("Must Provide Database", Constants.vbOKCancel);
            WriteEventViewer("Must Provide Database", false);
            MyError = true;
        }

        // An empty user ID selects Windows authentication, and the password is then ignored.
        if (MyUserID.ToString() == "")
            MyTrusted = true;
        if (MyError)
            return;

        if (MyTrusted == false)
            Cn = "Data Source=" + MyServer.ToString() + ";Database=" + MyDatabase.ToString() + ";UID=" + MyUserID.ToString() + ";Pwd=" + MyPassword.ToString() + "";
        else
            Cn = "Data Source=" + MyServer.ToString() + ";Database=" + MyDatabase.ToString() + ";Integrated Security=SSPI";

        MyConn = new SqlConnection(Cn);
        try {
            MyConn.Open();
        }
        catch (Exception ex) {
            MsgContent = "error in connection database : " + MyDatabase.ToString() + " " + ex.Message.ToString();
            if (MyShowMsg.ToLower().ToString() == "yes")
                Interaction.MsgBox(MsgContent, Constants.vbOKOnly);
            WriteEventViewer(MsgContent, false);
            return;
        }

        // The table variable has the four columns that DBCC SQLPERF(LOGSPACE) returns, including
        // Status, because INSERT ... EXEC needs a matching column count. The CHECKPOINT lets
        // inactive log space be freed first under the simple recovery model.
        SqlTXT = " SET NOCOUNT ON;" + " checkpoint " + " DECLARE @tblLogUsage TABLE( " + "         DatabaseName NVARCHAR(255), " + "         LogSize FLOAT, " + "         PercentLogSpaceUsed FLOAT, " + "         [Status] BIT " + ") " + "DECLARE @filesToShrink TABLE( " + "         LogId INT IDENTITY(1, 1), " + "         DatabaseName NVARCHAR(255), " +
                    "         LogSize FLOAT, " + "         SpaceUsed FLOAT, " + "         LogFileName NVARCHAR(255)) ";
        SqlTXT += " DECLARE @sql NVARCHAR(MAX) " + ", @databaseName NVARCHAR(255) " + ", @logFileName NVARCHAR(255) " + "  DECLARE @spaceUsed FLOAT, @currentLogId INT, @totalLogs INT, @error INT ";
        // SQLPERF reports every database. The joins keep only LOG-type files of the database named
        // by @dbName, and a database with two log files yields two rows. Used space is in MB, for
        // example LogSize 100 at 12.5 percent gives SpaceUsed 12.5.
        SqlTXT += " SET @sql = '' SET @currentLogId = 0 " + " INSERT INTO @tblLogUsage " + " EXEC ('DBCC SQLPERF(LOGSPACE) WITH NO_INFOMSGS') " + " INSERT INTO @filesToShrink( " + " databaseName, " + " LogFilename, " + " LogSize, " + " SpaceUsed) " + " SELECT " +
                                            " d.name, " + " f.name, " + " LogSize, " + " (LogSize * (PercentLogSpaceUsed / 100)) AS SpaceUsed " + " FROM sys.master_files f " + " JOIN sys.databases d ON f.database_id = d.database_id " + " JOIN @tblLogUsage u ON u.DatabaseName = d.[name] " + " WHERE f.type_desc = N'LOG' " + " AND d.[name] IN (@dbName)";
        // @currentLogId starts at 0 and takes each chosen row's LogId, and the loop stops once it
        // reaches @totalLogs, since identities run 1..n. Each pass appends a USE plus DBCC
        // SHRINKFILE with target CEILING(SpaceUsed) MB, so 12.5 becomes 13. The whole string then
        // runs as one dynamic batch, and with zero rows the loop never runs.
        SqlTXT += " SELECT @totalLogs = COUNT(LogId) FROM @filesToShrink " + " WHILE @currentLogId < @totalLogs " + " BEGIN " + "      SELECT TOP 1 " + "      @currentLogId = LogId, " + "      @logFileName = LogFileName, " + "      @spaceUsed = SpaceUsed, " + "      @databaseName = DatabaseName " + "      FROM @filesToShrink " + "      WHERE Logid > @currentLogId " + "      SET @sql = @sql + N'USE ' + QUOTENAME(@databaseName) + ' " + "         DBCC SHRINKFILE (''' + @logFileName + ''', ' + " + "      CAST(CEILING(@spaceUsed) AS VARCHAR(10)) + ') WITH NO_INFOMSGS;' " +
                                            " End " + " EXEC sp_executesql @sql ";
        Cmd = new SqlCommand(SqlTXT, MyConn);
        // The database name travels as a parameter and is compared exactly in IN (@dbName), so
        // only that database's logs are selected.
        Cmd.Parameters.AddWithValue("@dbName", MyDatabase.ToString());

        try {
            Cmd.ExecuteNonQuery();
        }
        catch (Exception ex) {
            // The connection is closed before the error is reported, so this failure path does not
            // leave it open.
            MyConn.Close();
            MsgContent = "error in shrink database : " + MyDatabase.ToString() + " " + ex.Message.ToString();
            if (MyShowMsg.ToLower().ToString() == "yes")
                Interaction.MsgBox(MsgContent, Constants.vbOKOnly);
            WriteEventViewer(MsgContent, false);
            return;
        }

        MyConn.Close();

        // Success is logged as a SuccessAudit entry; no message box is shown on success.
        MsgContent = "end of shrink database : " + MyDatabase.ToString();
        WriteEventViewer(MsgContent, true);
    }

    /// <summary>
    /// Same contract and T-SQL batch as ShrinkLog_Old, plus SuccessAudit trace entries marking each
    /// step.
    /// </summary>
    public void ShrinkLog(string InputServer, string InputDatabase, string InputUserID, string InputPassword, string InputShowMsg) {
        WriteEventViewer("Calling ShrinkLog()...", true);

        string Cn, MsgContent;
        SqlCommand Cmd;
        SqlConnection MyConn;
        string MyServer, MyDatabase, MyPassword, SqlTXT, MyShowMsg;
        bool MyError = false;
        bool MyTrusted = false;
        string MyUserID;
        MyError = false;

        MyServer = InputServer;
        MyDatabase = InputDatabase;
        MyUserID = InputUserID;
        MyPassword = InputPassword;
        MyShowMsg = InputShowMsg;

        WriteEventViewer("STEP 1.", true);
        if (MyServer.ToString() == "") {
            if (MyShowMsg.ToLower().ToString() == "yes")
                Interaction.MsgBox("Must Provide Servername", Constants.vbOKCancel);
            WriteEventViewer("Must Provide Servername", false);
            MyError = true;
        }

        WriteEventViewer("STEP 2.", true);
        if (MyDatabase.ToString() == "") {
            if (MyShowMsg.ToLower().ToString() == "yes")
                Interaction.MsgBox("Must Provide Database", Constants.vbOKCancel);
            WriteEventViewer("Must Provide Database", false);
            MyError = true;
        }

        WriteEventViewer("STEP 3.", true);
        // Only an exactly empty user ID selects Windows authentication. A null one goes to the
        // SQL-login branch, where ToString throws NullReferenceException.
        if (MyUserID == "") {
            WriteEventViewer("STEP 3.1.", true);
            MyTrusted = true;
            WriteEventViewer("STEP 3.2.", true);
        }

        WriteEventViewer("STEP 4.", true);
        if (MyError)
            return;

        WriteEventViewer("STEP 5.", true);
        if (MyTrusted == false)
            Cn = "Data Source=" + MyServer.ToString() + ";Database=" + MyDatabase.ToString() + ";UID=" + MyUserID.ToString() + ";Pwd=" + MyPassword.ToString() + "";
        else
            Cn = "Data Source=" + MyServer.ToString() + ";Database=" + MyDatabase.ToString() + ";Integrated Security=SSPI";

        // The password is masked before logging. For example "…;UID=u1;Pwd=abc" is logged as
        // "…;UID=u1;Pwd=*****", and trusted strings contain no password, so they are logged as is.
        WriteEventViewer("ConnectionString : " + (MyTrusted ? Cn : Cn.Replace(";Pwd=" + MyPassword.ToString(), ";Pwd=*****")), true);
        MyConn = new SqlConnection(Cn);
        try {
            MyConn.Open();
            WriteEventViewer("Connection Opened.", true);
        }
        catch (Exception ex) {
            MsgContent = "error in connection database : " + MyDatabase.ToString() + " " + ex.Message.ToString();
            if (MyShowMsg.ToLower().ToString() == "yes")
                Interaction.MsgBox(MsgContent, Constants.vbOKOnly);
            WriteEventViewer(MsgContent, false);
            return;
        }

        SqlTXT = " SET NOCOUNT ON;" + " checkpoint " + " DECLARE @tblLogUsage TABLE( " + "         DatabaseName NVARCHAR(255), " + "         LogSize FLOAT, " + "         PercentLogSpaceUsed FLOAT, " + "         [Status] BIT " + ") " + "DECLARE @filesToShrink TABLE( " + "         LogId INT IDENTITY(1, 1), " + "         DatabaseName NVARCHAR(255), " +
                    "         LogSize FLOAT, " + "         SpaceUsed FLOAT, " + "         LogFileName NVARCHAR(255)) ";
        SqlTXT += " DECLARE @sql NVARCHAR(MAX) " + ", @databaseName NVARCHAR(255) " + ", @logFileName NVARCHAR(255) " + "  DECLARE @spaceUsed FLOAT, @currentLogId INT, @totalLogs INT, @error INT ";
        SqlTXT += " SET @sql = '' SET @currentLogId = 0 " + " INSERT INTO @tblLogUsage " + " EXEC ('DBCC SQLPERF(LOGSPACE) WITH NO_INFOMSGS') " + " INSERT INTO @filesToShrink( " + " databaseName, " + " LogFilename, " + " LogSize, " + " SpaceUsed) " + " SELECT " +
                                            " d.name, " + " f.name, " + " LogSize, " + " (LogSize * (PercentLogSpaceUsed / 100)) AS SpaceUsed " + " FROM sys.master_files f " + " JOIN sys.databases d ON f.database_id = d.database_id " + " JOIN @tblLogUsage u ON u.DatabaseName = d.[name] " + " WHERE f.type_desc = N'LOG' " + " AND d.[name] IN (@dbName)";
        SqlTXT += " SELECT @totalLogs = COUNT(LogId) FROM @filesToShrink " + " WHILE @currentLogId < @totalLogs " + " BEGIN " + "      SELECT TOP 1 " + "      @currentLogId = LogId, " + "      @logFileName = LogFileName, " + "      @spaceUsed = SpaceUsed, " + "      @databaseName = DatabaseName " + "      FROM @filesToShrink " + "      WHERE Logid > @currentLogId " + "      SET @sql = @sql + N'USE ' + QUOTENAME(@databaseName) + ' " + "         DBCC SHRINKFILE (''' + @logFileName + ''', ' + " + "      CAST(CEILING(@spaceUsed) AS VARCHAR(10)) + ') WITH NO_INFOMSGS;' " +
                                            " End " + " EXEC sp_executesql @sql ";
        Cmd = new SqlCommand(SqlTXT, MyConn);
        Cmd.Parameters.AddWithValue("@dbName", MyDatabase.ToString());

        try {
            Cmd.ExecuteNonQuery();
        }
        catch (Exception ex) {
            // Closing here keeps a failed batch from leaving the connection open before the method
            // returns.
            MyConn.Close();
            MsgContent = "error in shrink database : " + MyDatabase.ToString() + " " + ex.Message.ToString();
            if (MyShowMsg.ToLower().ToString() == "yes")
                Interaction.MsgBox(MsgContent, Constants.vbOKOnly);
            WriteEventViewer(MsgContent, false);
            return;
        }

        MyConn.Close();

        MsgContent = "end of shrink database : " + MyDatabase.ToString();
        WriteEventViewer(MsgContent, true);
    }

    /// <summary>
    /// Every entry uses source ClassShrinkDB in the Application log with event ID 20000. The
    /// success flag chooses SuccessAudit or Error. Exceptions raised here are not caught, so they
    /// escape even from the callers' catch blocks.
    /// </summary>
    private void WriteEventViewer(string eventin, bool success) {
        string sSource, sLog, sEvent;
        System.Int32 sEventID;

        sSource = "ClassShrinkDB";
        sLog = "Application";
        sEvent = eventin;
        sEventID = 20000;

        // Registering a missing source needs administrative rights, so the first call on a machine
        // can throw without them.
        if (!EventLog.SourceExists(sSource))
            EventLog.CreateEventSource(sSource, sLog);

        if (!success) {
            EventLog.WriteEntry(sSource, sEvent, EventLogEntryType.Error, sEventID);
        }

        else {
            EventLog.WriteEntry(sSource, sEvent, EventLogEntryType.SuccessAudit, sEventID);
        }
    }
}
}
