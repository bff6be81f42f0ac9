/*
 * Runs ShrinkDBClassLibrary's ShrinkLog and ShrinkLog_Old against a SqlServerStandIn server that
 * each test starts on a free loopback port. Each test then checks the log sizes the server keeps
 * and the entries the library wrote under the source ClassShrinkDB. The constructor points the
 * event log at a fresh temporary folder before the library is called, and Dispose deletes that
 * folder. Theories run each case through both methods, chosen by the old flag.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using SqlServerStandIn;
using Xunit;

namespace ShrinkDBCL.Tests
{
// Each test keeps Mono's local event log in a folder of its own and reads it back with the EventLog API;
// the tests of one class run one after another, so the process-wide setting is theirs alone.
public class ShrinkDBClassLibraryTests : IDisposable
{
    private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    /// <summary>
    /// Port 0 lets the system pick a free port, and Start stores it back into Port. Logs shrink to
    /// their used space rounded up: Sales is 100 MB at 12.5%, so 13; Stock is 40 MB at 50%, so 20;
    /// Sales-2024 is 20 MB at 25%, so 5.
    /// </summary>
    private readonly Server server = Server.Start(new[] { "--port", "0", "--login", "sa:Secret1", "--login", "reader:Read1:noperm",
                                                          "--database", "Sales:100:12.5", "--database", "Stock:40:50",
                                                          "--database", "Sales-2024:20:25" });

    public ShrinkDBClassLibraryTests() {
        Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + folder);
    }

    public void Dispose() {
        Directory.Delete(folder, true);
    }

    private string Address {
        get { return "127.0.0.1," + server.Port; }
    }

    private EventLogEntry[] Entries() {
        return new EventLog("Application").Entries.Cast<EventLogEntry>().Where(e => e.Source == "ClassShrinkDB").ToArray();
    }

    private string[] Messages(EventLogEntryType type) {
        return Entries().Where(e => e.EntryType == type).Select(e => e.Message).ToArray();
    }

    private static void Shrink(bool old, string server, string database, string userID, string password) {
        ShrinkDBClassLibrary library = new ShrinkDBClassLibrary();
        if (old)
            library.ShrinkLog_Old(server, database, userID, password, "no");
        else
            library.ShrinkLog(server, database, userID, password, "no");
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void EmptyServerOrDatabaseIsRefusedBeforeConnecting(bool old) {
        Shrink(old, "", "Sales", "sa", "Secret1");
        Shrink(old, Address, "", "sa", "Secret1");

        Assert.Equal(new[] { "Must Provide Servername", "Must Provide Database" }, Messages(EventLogEntryType.Error));
        // Both calls must stop at their argument checks: no "STEP 5." or ConnectionString entry
        // may follow, and Sales keeps its 100 MB.
        Assert.DoesNotContain(Entries(), e => e.Message == "STEP 5." || e.Message.StartsWith("ConnectionString"));
        Assert.Equal(100, server.Databases["Sales"].SizeMB);
    }

    [Fact]
    public void ShrinkLogWithSqlLoginShrinksOnlyTheNamedDatabase() {
        Shrink(false, Address, "Sales", "sa", "Secret1");

        // Sales goes from 100 MB to 13 MB while Stock keeps 40 MB, so only the named database was
        // touched.
        Assert.Equal(13, server.Databases["Sales"].SizeMB);
        Assert.Equal(40, server.Databases["Stock"].SizeMB);
        string[] messages = Messages(EventLogEntryType.SuccessAudit);
        Assert.Contains("ConnectionString : Data Source=" + Address + ";Database=Sales;UID=sa;Pwd=*****", messages);
        Assert.Equal("end of shrink database : Sales", messages.Last());
        Assert.Empty(Messages(EventLogEntryType.Error));
    }

    [Fact]
    public void ShrinkLogWithEmptyUserIDSignsInWithWindows() {
        string users = Path.Combine(folder, "ntlm-users");
        // CreateDirectory does nothing if the folder already exists, so this works whether or not
        // the event log has written into it yet.
        Directory.CreateDirectory(folder);
        File.WriteAllText(users, "WORKGROUP:tester:Passw0rd\n");
        Environment.SetEnvironmentVariable("NTLM_USER_FILE", users);

        Shrink(false, Address, "Stock", "", "");

        Assert.Equal(20, server.Databases["Stock"].SizeMB);
        Assert.Contains("ConnectionString : Data Source=" + Address + ";Database=Stock;Integrated Security=SSPI", Messages(EventLogEntryType.SuccessAudit));
        Assert.Empty(Messages(EventLogEntryType.Error));
    }

    [Fact]
    public void ShrinkLogOldShrinksTheLog() {
        Shrink(true, Address, "Stock", "sa", "Secret1");

        Assert.Equal(20, server.Databases["Stock"].SizeMB);
        // ShrinkLog_Old writes just this one success entry, with no connection-string entry, and
        // Stock drops from 40 MB to 20 MB.
        Assert.Equal(new[] { "end of shrink database : Stock" }, Messages(EventLogEntryType.SuccessAudit));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void DatabaseNameWithHyphenIsShrunk(bool old) {
        Shrink(old, Address, "Sales-2024", "sa", "Secret1");

        Assert.Equal(5, server.Databases["Sales-2024"].SizeMB);
        Assert.Equal("end of shrink database : Sales-2024", Messages(EventLogEntryType.SuccessAudit).Last());
        Assert.Empty(Messages(EventLogEntryType.Error));
    }

    [Fact]
    public void RefusedLoginAndStatementAreLoggedAsErrors() {
        Shrink(false, Address, "Sales", "sa", "Wrong1");
        Shrink(false, Address, "Stock", "reader", "Read1");

        // Mono's SqlException.Message repeats each error's text on a line of its own after the first.
        string[] errors = Messages(EventLogEntryType.Error);
        // The wrong password fails at login with error 18456, before any statement runs. The
        // reader login signs in but is refused DBCC SQLPERF with error 297. Neither log shrinks.
        Assert.Equal(2, errors.Length);
        Assert.StartsWith("error in connection database : Sales Login failed for user 'sa'.\n", errors[0]);
        Assert.StartsWith("error in shrink database : Stock The user does not have permission to perform this action.\n", errors[1]);
        Assert.Equal(100, server.Databases["Sales"].SizeMB);
        Assert.Equal(40, server.Databases["Stock"].SizeMB);
    }
}
}
