/*
 * Runs each of Money's jobs through the back end as the program creates it, through the Money
 * helpers: Start points BRIDGE_DATA at a data folder, and Page or Phone serialize a contract to
 * JSON and wait on Call or CallFromPhone as the host does. Notices are caught by subscribing to
 * Notify after the setup writes, so only the call under test is counted. The last test starts the
 * built program itself and checks the exact lines AppHost writes.
 */
using System.Diagnostics;
using System.Text.Json;
using Bridge.Kit.Ipc;
using Bridge.Money.Contracts;
using Xunit;

namespace Bridge.Money.Tests;

/// <summary>Each of Money's jobs once, through the back end as the program creates it.</summary>
public class JobTests
{
    [Fact]
    public void PutKeepsTheRecordAndAnswersIt()
    {
        string folder = Money.NewFolder();
        // Tx leaves Modified at 0, so the answer shows whether the put stamped the record itself.
        var kept = (MoneyDoc)Money.Start(folder).Page(Methods.MoneyPut, Money.Tx("coffee01", "{\"amount\":-450}"))!;

        Assert.Equal(("tx", "coffee01", "{\"amount\":-450}"), (kept.Kind, kept.Id, kept.Data));
        // A stamp above 1.7e12 shows the 0 that Tx sent was replaced.
        Assert.True(kept.Modified > 1.7e12);
        // The next start on the same folder still has it.
        Assert.Equal("coffee01", Assert.Single(Money.Start(folder).All()).Id);
    }

    [Fact]
    public void RemoveAnswersWhetherThereWasOneAndAnnouncesOnlyThen()
    {
        BackEnd app = Money.Start();
        app.Page(Methods.MoneyPut, Money.Tx("coffee01", "{}"));
        var notices = new List<string>();
        app.Notify += (method, _) => notices.Add(method);

        // The first remove finds the record and answers true; the second finds nothing and answers
        // false.
        Assert.True(((Ack)app.Page(Methods.MoneyRemove, new MoneyRef { Kind = "tx", Id = "coffee01" })!).Ok);
        Assert.False(((Ack)app.Page(Methods.MoneyRemove, new MoneyRef { Kind = "tx", Id = "coffee01" })!).Ok);
        // Only one notice arrives, from the first remove, because the put ran before the
        // subscription.
        Assert.Equal(new[] { Methods.MoneyChanged }, notices);
        Assert.Empty(app.All());
    }

    [Fact]
    public void ChangesAnswerWhatCameAfterSinceEachOnceWithRemovalsGone()
    {
        BackEnd app = Money.Start();
        foreach (string id in new[] { "aaaa", "bbbb", "cccc", "aaaa" })
            app.Page(Methods.MoneyPut, Money.Tx(id, "{}"));
        app.Page(Methods.MoneyRemove, new MoneyRef { Kind = "tx", Id = "cccc" });

        // MoneySince carries the version a phone already holds; Since wraps the call and the cast.
        MoneyChanges Since(double since) => (MoneyChanges)app.Page(Methods.MoneyChanges, new MoneySince { Since = since })!;

        // Versions 1 to 5: aaaa, bbbb, cccc, aaaa again, cccc removed; bbbb came before 2 ended.
        MoneyChanges later = Since(2);
        // Five writes put the version at 5, and 2 lies within it, so the answer is a list of
        // changes, not a full one.
        Assert.Equal((5d, false), (later.Version, later.Full));
        Assert.Equal("aaaa", Assert.Single(later.Docs).Id);
        Assert.Equal("cccc", Assert.Single(later.Gone).Id);

        // A phone holding nothing, or a version this ledger never reached, gets the whole ledger.
        foreach (double since in new[] { 0d, 99d })
        {
            // Since 0 and since 99 (above the version of 5) both take the full-ledger branch.
            MoneyChanges full = Since(since);
            Assert.Equal((5d, true), (full.Version, full.Full));
            // Order sorts the ids, so the test does not depend on the order of a full answer; cccc
            // is absent because it was removed.
            Assert.Equal(new[] { "aaaa", "bbbb" }, full.Docs.Select(d => d.Id).Order());
        }
    }

    [Fact]
    public void ExportWritesTheBackupAndTheSpreadsheet()
    {
        BackEnd app = Money.Start();
        app.Page(Methods.MoneyPut, Money.Tx("coffee01", "{\"date\":\"2026-12-01\",\"payee\":\"Cafe\",\"amount\":-450}"));

        var exported = (MoneyExported)app.Page(Methods.MoneyExport, new MoneyFolder { Folder = Money.NewFolder() })!;

        Assert.True(exported.Ok);
        Assert.Contains("\"coffee01\"", File.ReadAllText(exported.Backup!));
        // The stored amount of -450 appears as -4.50, so amounts are kept in hundredths.
        Assert.Contains("2026-12-01,Cafe,-4.50,", File.ReadAllText(exported.Csv!));
    }

    [Fact]
    public void ImportRestoresAnExportedLedgerAndKeepsTheMainSettings()
    {
        BackEnd app = Money.Start();
        app.Page(Methods.MoneyPut, Money.Tx("coffee01", "{}"));
        // The backup holds only coffee01, and the next two puts come after it.
        string backup = ((MoneyExported)app.Page(Methods.MoneyExport, new MoneyFolder { Folder = Money.NewFolder() })!).Backup!;
        app.Page(Methods.MoneyPut, Money.Tx("rent0001", "{}"));
        app.Page(Methods.MoneyPut, new MoneyDoc { Kind = "settings", Id = "main", Data = "{}" });
        var notices = new List<string>();
        app.Notify += (method, _) => notices.Add(method);

        var imported = (MoneyImported)app.Page(Methods.MoneyImport, new MoneyFile { Path = backup })!;

        // Count is 1, the one record in the backup.
        Assert.Equal((true, 1d), (imported.Ok, imported.Count));
        // After the restore, rent0001 is gone and the settings record main, which the backup never
        // held, is still there.
        Assert.Equal(new[] { "coffee01", "main" }, app.All().Select(d => d.Id).Order());
        Assert.Equal(new[] { Methods.MoneyChanged }, notices);
    }

    [Fact]
    public void APhoneDoesOnlyWhatItsPermissionsAllow()
    {
        BackEnd app = Money.Start();

        // money.write alone does not allow reading changes.
        Assert.Equal("This phone can't see your money.", Assert.Throws<Plain>(() =>
            app.Phone(Methods.MoneyChanges, new MoneySince(), "money.write")).Message);
        Assert.Equal("This phone can only look.", Assert.Throws<Plain>(() =>
            app.Phone(Methods.MoneyPut, Money.Tx("coffee01", "{}"), "money.read")).Message);
        // Export is refused to a phone even when it holds both permissions.
        Assert.Equal("That is done in Money on your PC.", Assert.Throws<Plain>(() =>
            app.Phone(Methods.MoneyExport, new MoneyFolder { Folder = Money.NewFolder() }, "money.read", "money.write")).Message);

        // money.write alone is enough to put; the read then lists the record in full, since
        // MoneySince starts at 0.
        app.Phone(Methods.MoneyPut, Money.Tx("coffee01", "{}"), "money.write");
        Assert.Equal("coffee01", Assert.Single(((MoneyChanges)app.Phone(Methods.MoneyChanges, new MoneySince(), "money.read")!).Docs).Id);
    }

    [Fact]
    public void TheProgramAnswersEachLineAndAnnouncesChanges()
    {
        var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Bridge.Money.dll"))
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
        };
        // The child process reads BRIDGE_DATA, so its store opens in a new empty folder.
        start.Environment["BRIDGE_DATA"] = Money.NewFolder();
        using Process program = Process.Start(start)!;
        // Each request ends in a newline, so ReadLine hands the host one line at a time.
        program.StandardInput.Write(string.Join('\n',
            """{"id":1,"method":"money.put","params":{"kind":"tx","id":"coffee01","data":"{}"}}""",
            """{"id":2,"method":"money.put","params":{"kind":"tx","id":"coffee01","data":"{}"},"permissions":["money.read"]}""",
            "not json",
            """{"id":3,"method":"money.import","params":{"path":"/nowhere.json"}}""",
            """{"id":4,"method":"money.remove","params":{"kind":"tx","id":"coffee01"}}""") + "\n");
        // Closing input ends the host's read loop, so Run returns 0.
        program.StandardInput.Close();
        // Dropping empty entries removes the empty piece after the last newline.
        string[] lines = program.StandardOutput.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries);
        program.WaitForExit();

        Assert.Equal(0, program.ExitCode);
        // The notice comes before the answer to id 1: the put raises it while Call is still
        // running, and the answer is written only after Call returns.
        Assert.Equal("""{"method":"money.changed","params":{"since":0}}""", lines[0]);
        Assert.StartsWith("""{"id":1,"result":{"kind":"tx","id":"coffee01","data":"{}","modified":""", lines[1]);
        // The phone's request is refused with its Plain message. The unreadable line leaves id
        // null and gets the general error. A failed import still answers a result with ok false.
        // The remove notifies and then acknowledges.
        Assert.Equal(new[]
        {
            """{"id":2,"error":{"message":"This phone can only look."}}""",
            """{"id":null,"error":{"message":"That couldn't be done. Try again."}}""",
            """{"id":3,"result":{"ok":false,"error":"That isn't a Bridge Money backup file.","count":null}}""",
            """{"method":"money.changed","params":{"since":0}}""",
            """{"id":4,"result":{"ok":true}}"""
        }, lines[2..]);
    }
}
