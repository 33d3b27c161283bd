using System.Globalization;
using System.Text;
using System.Text.Json;
using Bridge.Kit.Ipc;
using Bridge.Kit.Storage;
using Bridge.Money.Contracts;

namespace Bridge.Money;

/// <summary>The files Money keeps of itself beside the ledger.</summary>
/// <remarks>
///     A backup is written on request as a JSON file of the whole ledger, with
///     a spreadsheet of the transactions beside it. A restore replaces the
///     ledger with a backup's records, wholly or not at all.
/// </remarks>
internal static class Backup
{
    /// <summary>The largest ledger anyone is expected to have, checked before a restore is read.</summary>
    private const long MaxFile = 64 * 1024 * 1024;

    /// <summary>The most records one ledger file may hold, checked before any are written.</summary>
    private const int MaxDocs = 200_000;

    /// <summary>Writes the ledger out as a file that is this whole data, and a spreadsheet with the transactions in it.</summary>
    public static MoneyExported Export(Ledger ledger, string? folder)
    {
        try
        {
            // The folder must be an absolute path to one that exists.
            if (!Path.IsPathFullyQualified(folder) || !Directory.Exists(folder))
                return new MoneyExported
                {
                    Error = "That folder wasn't found. Choose another."
                };

            List<MoneyDoc> docs = ledger.All();
            // The file names use the local date while Exported is UTC; a second backup on the same
            // day writes over the first pair of files.
            string stamp = DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            string backup = Path.Combine(folder, "Bridge-Money-backup-" + stamp + ".json");
            string csv = Path.Combine(folder, "Bridge-Money-transactions-" + stamp + ".csv");

            // The JSON is written without a byte order mark.
            File.WriteAllText(backup, JsonSerializer.Serialize(new LedgerFile
            {
                App = "bridge-money",
                Version = 1,
                Exported = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
                Docs = docs
            }, Rpc.Json), new UTF8Encoding(false));

            // The sheet gets a byte order mark so spreadsheet programs open it as UTF-8 rather
            // than a local code page.
            File.WriteAllText(csv, Csv(docs), new UTF8Encoding(true));

            Log.Info($"backup: {docs.Count} records exported");

            return new MoneyExported { Ok = true, Backup = backup, Csv = csv };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            Log.Warn("backup: export failed: " + ex.Message);
            return new MoneyExported
            {
                Error = "The backup couldn't be written there. Choose a folder you can save to."
            };
        }
    }

    /// <summary>Replaces the ledger with one of these files, or leaves it as it is when the file isn't one.</summary>
    public static MoneyImported Import(Ledger ledger, string? path)
    {
        try
        {
            // The file must be an absolute path to an existing .json file.
            if (!Path.IsPathFullyQualified(path)
                || !File.Exists(path) || !path.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                return new MoneyImported { Error = "That isn't a Bridge Money backup file." };

            // The size is checked before ReadAllText loads the whole file into memory.
            if (new FileInfo(path).Length > MaxFile)
                return new MoneyImported { Error = "That file is too big to be a Bridge Money backup." };

            LedgerFile? file;
            try
            {
                // Only JSON errors become a refusal here; read errors reach the outer handler
                // instead.
                file = JsonSerializer.Deserialize<LedgerFile>(File.ReadAllText(path), Rpc.Json);
            }
            catch (JsonException)
            {
                file = null;
            }

            // Another app's file has another name, a later version's has another
            // version, and neither is this data: refusing is never a loss. A
            // file that isn't JSON arrives here as nothing.
            if (file is null || file.App != "bridge-money" || file.Version != 1
                || file.Docs is null || file.Docs.Count > MaxDocs)
                return new MoneyImported { Error = "That isn't a Bridge Money backup file." };

            // Every record passes the same checks a phone's writing passes:
            // a known kind, a proper id, and data that is a small enough JSON
            // object. Nothing is changed if one of them fails.
            if (file.Docs.Any(d => d is null || !Ledger.Names(d.Kind, d.Id) || !Ledger.Sound(d.Data)))
                return new MoneyImported { Error = "That backup file is damaged. Nothing was changed." };

            // Two records with the same kind and id, such as "tx-abcd" twice, would share one row
            // and make the count wrong, so the file is refused.
            if (file.Docs.GroupBy(d => d.Kind + "-" + d.Id).Any(g => g.Count() > 1))
                return new MoneyImported { Error = "That backup file is damaged. Nothing was changed." };

            // Replace runs only once every check has passed, so a refused file never touches the
            // ledger.
            int count = ledger.Replace(file.Docs);

            Log.Info($"backup: {count} records restored");

            return new MoneyImported { Ok = true, Count = count };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            Log.Warn("backup: import failed: " + ex.Message);
            return new MoneyImported { Error = "That file couldn't be read. Nothing was changed." };
        }
    }

    /// <summary>The transactions as RFC 4180 lines with a header, newest first.</summary>
    internal static string Csv(IEnumerable<MoneyDoc> docs)
    {
        // Only transactions are listed, and only these fields of them.
        var rows = new List<(string Date, string Line)>();

        // Bills, goals and settings are left out of the sheet.
        foreach (MoneyDoc doc in docs.Where(d => d.Kind == "tx"))
        {
            try
            {
                using JsonDocument data = JsonDocument.Parse(doc.Data);
                JsonElement root = data.RootElement;

                string Text(string name) =>
                    root.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.String
                        ? v.GetString() ?? ""
                        : "";

                // Amounts are whole cents: 12345 becomes "123.45" and -500 becomes "-5.00"; a
                // fractional or text amount leaves the cell empty.
                string amount = root.TryGetProperty("amount", out JsonElement a)
                    && a.ValueKind == JsonValueKind.Number && a.TryGetInt64(out long cents)
                    ? (cents / 100M).ToString("0.00", CultureInfo.InvariantCulture)
                    : "";

                // The raw date is kept apart from the line so rows sort on it, not on a quoted or
                // escaped cell.
                rows.Add((Text("date"), string.Join(',', new[]
                {
                    Cell(Text("date")), Cell(Text("payee")), Cell(amount), Cell(Text("account")),
                    Cell(Text("to")), Cell(Text("tag")), Cell(Text("note"))
                })));
            }
            catch (JsonException)
            {
                // A record whose text won't read is left out of the sheet rather
                // than written into it as something it isn't.
            }
        }

        // RFC 4180 ends each line with CRLF, the header included.
        var text = new StringBuilder("Date,Payee,Amount,Account,To,Tag,Note\r\n");
        // ISO dates order by their text; newest first.
        foreach (var row in rows.OrderByDescending(x => x.Date, StringComparer.Ordinal))
            text.Append(row.Line).Append("\r\n");

        return text.ToString();
    }

    /// <summary>One CSV cell, quoted when it must be and with nothing that opens as a formula.</summary>
    internal static string Cell(string text)
    {
        // A cell that opens with a formula marker is read by a spreadsheet as
        // a formula, so it gets a leading quote; a plain number, such as a
        // negative amount, passes through unchanged.
        if (text.Length > 0 && "=+-@\t\r".Contains(text[0])
            && !decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out _))
            text = "'" + text;

        // The formula quote is added first, so it ends up inside the quotes; a"b becomes "a""b".
        return text.IndexOfAny(new[] { ',', '"', '\n', '\r' }) >= 0
            ? "\"" + text.Replace("\"", "\"\"") + "\""
            : text;
    }

    /// <summary>One ledger file: the app's own name and its document list.</summary>
    private sealed class LedgerFile
    {
        public string App { get; set; } = "";
        /// <summary>
        /// A file without a version reads as 0 here and fails the version check.
        /// </summary>
        public int Version { get; set; }
        public string Exported { get; set; } = "";
        public List<MoneyDoc> Docs { get; set; } = new();
    }
}
