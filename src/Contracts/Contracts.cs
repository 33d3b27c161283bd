using System.Text.Json.Serialization;

namespace Bridge.Money.Contracts;

/// <summary>One record as the ledger and the phone share it.</summary>
/// <remarks>
///     Data stays the JSON text it is stored as, so this back end never needs
///     to know a record's own shape; modified is in milliseconds since 1970.
/// </remarks>
public sealed class MoneyDoc
{
    /// <summary>The kind of record, which is also the first part of its row's name.</summary>
    [JsonPropertyName("kind")] public string Kind { get; set; } = "";

    /// <summary>The record's name within its kind, 4 to 32 lowercase ASCII letters and digits.</summary>
    [JsonPropertyName("id")] public string Id { get; set; } = "";

    /// <summary>The whole record as the app stores it, at most 65536 characters of JSON.</summary>
    [JsonPropertyName("data")] public string Data { get; set; } = "";

    /// <summary>When the record was last changed, in milliseconds since 1970.</summary>
    [JsonPropertyName("modified")] public double Modified { get; set; }
}

/// <summary>A record's full name, which together with the kind identifies it.</summary>
public sealed class MoneyRef
{
    /// <summary>The kind of record.</summary>
    [JsonPropertyName("kind")] public string Kind { get; set; } = "";

    /// <summary>Its name within its kind.</summary>
    [JsonPropertyName("id")] public string Id { get; set; } = "";
}

/// <summary>The version a phone already has, from its last ask for changes.</summary>
public sealed class MoneySince
{
    /// <summary>The highest version the phone already has.</summary>
    [JsonPropertyName("since")] public double Since { get; set; }
}

/// <summary>What a phone reads back when asking for changes: the new highest version, and what changed since the version asked.</summary>
public sealed class MoneyChanges
{
    /// <summary>The newest version in the log now; a phone records this as its new since for the next ask.</summary>
    [JsonPropertyName("version")] public double Version { get; set; }

    /// <summary>Whether Docs holds the whole ledger, because the log can't be followed from the version asked.</summary>
    [JsonPropertyName("full")] public bool Full { get; set; }

    /// <summary>The records changed after since and still there: new, or edited again since it was last asked.</summary>
    [JsonPropertyName("docs")] public List<MoneyDoc> Docs { get; set; } = new();

    /// <summary>The records changed after since and gone, which a phone must remove rather than keep serving.</summary>
    [JsonPropertyName("gone")] public List<MoneyRef> Gone { get; set; } = new();
}

/// <summary>Which folder on the PC a backup is written into.</summary>
public sealed class MoneyFolder
{
    /// <summary>The folder's full path.</summary>
    [JsonPropertyName("folder")] public string Folder { get; set; } = "";
}

/// <summary>Which file on the PC a set of records is read from.</summary>
public sealed class MoneyFile
{
    /// <summary>The file's full path.</summary>
    [JsonPropertyName("path")] public string Path { get; set; } = "";
}

/// <summary>What a backup was: whether writing it worked, what was written, and why it did not.</summary>
public sealed class MoneyExported
{
    /// <summary>Whether both files were written: the backup and the spreadsheet.</summary>
    [JsonPropertyName("ok")] public bool Ok { get; set; }

    /// <summary>A calm sentence saying why the backup failed, when it did.</summary>
    [JsonPropertyName("error")] public string? Error { get; set; }

    /// <summary>The full path the data file was written to, so the screen can say where.</summary>
    [JsonPropertyName("backup")] public string? Backup { get; set; }

    /// <summary>The full path the spreadsheet was written to.</summary>
    [JsonPropertyName("csv")] public string? Csv { get; set; }
}

/// <summary>What a restore was: whether reading the file worked, what it held, and why it did not.</summary>
public sealed class MoneyImported
{
    /// <summary>Whether the ledger was replaced by the file's records.</summary>
    [JsonPropertyName("ok")] public bool Ok { get; set; }

    /// <summary>A calm sentence saying why the restore failed, when it did.</summary>
    [JsonPropertyName("error")] public string? Error { get; set; }

    /// <summary>How many records were restored, where reading the file worked.</summary>
    [JsonPropertyName("count")] public double? Count { get; set; }
}
