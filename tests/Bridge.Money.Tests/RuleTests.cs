/*
 * Checks the rules under Money's jobs: a put keeps the record with the newer modified mark, a put
 * refuses a bad record with one calm message, the settings record survives removal, and a restore
 * either takes a whole valid backup or changes nothing. The last test calls Backup.Csv directly on
 * records and compares the full spreadsheet text.
 */
using System.Text.Json;
using Bridge.Kit.Ipc;
using Bridge.Money.Contracts;
using Xunit;

namespace Bridge.Money.Tests;

/// <summary>The rules Money's jobs rest on: what the ledger keeps, what a restore refuses, and what the spreadsheet holds.</summary>
public class RuleTests
{
    [Fact]
    public void PutKeepsTheNewerRecordAndTurnsAwayBadOnes()
    {
        BackEnd app = Money.Start();
        // The stored mark is 5000; later puts are compared against it.
        app.Page(Methods.MoneyPut, Money.Tx("coffee01", "{\"n\":1}", 5000));

        // An older edit arriving late answers the newer one held; an equal mark is taken.
        Assert.Equal("{\"n\":1}", ((MoneyDoc)app.Page(Methods.MoneyPut, Money.Tx("coffee01", "{\"n\":2}", 4000))!).Data);
        // A mark equal to the held one, 5000, replaces the data.
        Assert.Equal("{\"n\":3}", ((MoneyDoc)app.Page(Methods.MoneyPut, Money.Tx("coffee01", "{\"n\":3}", 5000))!).Data);
        // A time beyond any clock is replaced by now.
        Assert.InRange(((MoneyDoc)app.Page(Methods.MoneyPut, Money.Tx("coffee01", "{}", 5e12))!).Modified, 1.7e12, 4e12);

        // Each record is rejected with the same message: the unknown kind "cash", a hyphen in the
        // id, data that is an array, data that is not JSON, and data longer than Ledger.MaxData
        // once the wrapper text is added to its x characters.
        foreach (MoneyDoc bad in new[]
        {
            new MoneyDoc { Kind = "cash", Id = "coffee01", Data = "{}" },
            Money.Tx("cof-fee01", "{}"),
            Money.Tx("coffee01", "[1]"), Money.Tx("coffee01", "not json"),
            Money.Tx("coffee01", "{\"a\":\"" + new string('x', Ledger.MaxData) + "\"}")
        })
            Assert.Equal("That couldn't be kept. Try again.",
                Assert.Throws<Plain>(() => app.Page(Methods.MoneyPut, bad)).Message);
    }

    [Fact]
    public void TheSettingsRecordIsNotRemoved()
    {
        BackEnd app = Money.Start();
        app.Page(Methods.MoneyPut, new MoneyDoc { Kind = "settings", Id = "main", Data = "{}" });

        // A remove of settings main answers false.
        Assert.False(((Ack)app.Page(Methods.MoneyRemove, new MoneyRef { Kind = "settings", Id = "main" })!).Ok);
        Assert.Equal("main", Assert.Single(app.All()).Id);
    }

    [Fact]
    public void ImportRefusesWhatIsNotAWholeBackupAndChangesNothing()
    {
        BackEnd app = Money.Start();
        app.Page(Methods.MoneyPut, Money.Tx("coffee01", "{}"));
        string folder = Money.NewFolder();
        // Backup builds a file in the shape a restore reads: the app name, a version and the docs.
        string Backup(string appName, object docs) =>
            JsonSerializer.Serialize(new { app = appName, version = 1, docs }, Rpc.Json);
        object tx = new { kind = "tx", id = "rent0001", data = "{}", modified = 1 };

        // A file that cannot be read, or one with another app's name, is not a backup. A backup
        // with one bad record (the id "BAD") or the same record twice is called damaged.
        foreach ((string text, string error) in new[]
        {
            ("{not json", "That isn't a Bridge Money backup file."),
            (Backup("other-app", new[] { tx }), "That isn't a Bridge Money backup file."),
            (Backup("bridge-money", new[] { tx, new { kind = "tx", id = "BAD", data = "{}", modified = 1 } }),
                "That backup file is damaged. Nothing was changed."),
            (Backup("bridge-money", new[] { tx, tx }), "That backup file is damaged. Nothing was changed.")
        })
        {
            // Each case overwrites the same file.
            string path = Path.Combine(folder, "backup.json");
            File.WriteAllText(path, text);
            var imported = (MoneyImported)app.Page(Methods.MoneyImport, new MoneyFile { Path = path })!;
            Assert.Equal((false, error), (imported.Ok, imported.Error));
            // After each refusal the ledger still holds only coffee01, so even the valid rent0001
            // was not taken.
            Assert.Equal("coffee01", Assert.Single(app.All()).Id);
        }
    }

    [Fact]
    public void TheSpreadsheetListsTransactionsNewestFirstInSafeCells()
    {
        MoneyDoc Doc(string kind, string data) => new() { Kind = kind, Id = "abcd", Data = data };

        string csv = Bridge.Money.Backup.Csv(new[]
        {
            Doc("tx", """{"date":"2026-01-02","payee":"Shop, \"Big\"","amount":12345}"""),
            Doc("bill", """{"date":"2026-09-09","payee":"Power","amount":100}"""),
            Doc("tx", """{"date":"2026-03-04","payee":"=SUM(A1)","amount":-500,"note":"-5 off"}"""),
            Doc("tx", """{"date":"2026-02-03","amount":1.5}""")
        });

        // The bill row is left out, and rows run by date, newest first. Cells that start with = or
        // - get a leading apostrophe. A payee holding a comma and quotes is wrapped in quotes,
        // with each quote doubled. 12345 becomes 123.45, and -500 becomes -5.00. An amount of 1.5
        // and a missing payee leave their cells empty. Every line ends in CRLF.
        Assert.Equal("Date,Payee,Amount,Account,To,Tag,Note\r\n"
            + "2026-03-04,'=SUM(A1),-5.00,,,,'-5 off\r\n"
            + "2026-02-03,,,,,,\r\n"
            + "2026-01-02,\"Shop, \"\"Big\"\"\",123.45,,,,\r\n", csv);
    }
}
