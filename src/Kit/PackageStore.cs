using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace Bridge.Kit.Packages;

/// <summary>An app's own store on disk: named JSON documents, with a log of what changed when.</summary>
/// <remarks>
///     Each store is one SQLite file in the kit's data folder. Every write raises the store's
///     version by one, and the log keeps each row's latest change under the version it was made
///     at, so a phone can ask for what changed after the version it already has.
/// </remarks>
public sealed class PackageStore
{
    /// <summary>One row's latest change, as the log answers it.</summary>
    public sealed class Change
    {
        /// <summary>The kind of row, "doc", since this store holds documents only.</summary>
        public string Kind { get; init; } = "doc";

        /// <summary>The row's name.</summary>
        public string Name { get; init; } = "";

        /// <summary>Whether the row is gone since.</summary>
        public bool Deleted { get; init; }
    }

    private readonly SqliteConnection _db;

    private PackageStore(SqliteConnection db) => _db = db;

    /// <summary>The store of this name, created on first use.</summary>
    public static PackageStore For(string name)
    {
        // BRIDGE_DATA moves the data folder, which keeps tries and tests off a user's real data.
        string folder = Environment.GetEnvironmentVariable("BRIDGE_DATA") is { Length: > 0 } data
            ? data
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Bridge");
        Directory.CreateDirectory(folder);

        var db = new SqliteConnection("Data Source=" + Path.Combine(folder, name + ".db"));
        db.Open();
        var store = new PackageStore(db);
        using SqliteCommand create = store.Command("CREATE TABLE IF NOT EXISTS docs (name TEXT PRIMARY KEY, value TEXT NOT NULL);"
            + "CREATE TABLE IF NOT EXISTS changes (name TEXT PRIMARY KEY, version INTEGER NOT NULL, deleted INTEGER NOT NULL)");
        create.ExecuteNonQuery();
        return store;
    }

    /// <summary>The value of the document of this name, or nothing where there is none.</summary>
    public JsonElement? Doc(string name)
    {
        using SqliteCommand read = Command("SELECT value FROM docs WHERE name = $name", ("$name", name));
        return read.ExecuteScalar() is string value ? JsonSerializer.Deserialize<JsonElement>(value) : null;
    }

    /// <summary>The names of all documents.</summary>
    public List<string> Docs()
    {
        using SqliteCommand read = Command("SELECT name FROM docs");
        using SqliteDataReader reader = read.ExecuteReader();
        var names = new List<string>();
        while (reader.Read())
            names.Add(reader.GetString(0));
        return names;
    }

    /// <summary>Writes the document of this name, new or replacing.</summary>
    public void SetDoc(string name, JsonElement value)
    {
        using SqliteTransaction write = _db.BeginTransaction();
        using SqliteCommand set = Command("INSERT INTO docs (name, value) VALUES ($name, $value) "
            + "ON CONFLICT (name) DO UPDATE SET value = excluded.value", ("$name", name), ("$value", value.GetRawText()));
        set.ExecuteNonQuery();
        Logged(name, false);
        write.Commit();
    }

    /// <summary>Deletes the document of this name, and answers whether there was one.</summary>
    public bool DeleteDoc(string name)
    {
        using SqliteTransaction write = _db.BeginTransaction();
        using SqliteCommand delete = Command("DELETE FROM docs WHERE name = $name", ("$name", name));
        // A delete that found nothing changed nothing, so it is not logged.
        bool found = delete.ExecuteNonQuery() > 0;
        if (found)
            Logged(name, true);
        write.Commit();
        return found;
    }

    /// <summary>The version now, and each row changed after since once, in its latest state, oldest first.</summary>
    public (long Version, bool Full, IReadOnlyList<Change> Changes) ChangesSince(long since)
    {
        using SqliteCommand last = Command("SELECT IFNULL(MAX(version), 0) FROM changes");
        long version = (long)last.ExecuteScalar()!;

        // A since of 0 holds nothing yet, and one beyond this store's version was never this
        // store's: neither can be followed, so the caller is told to take everything.
        if (since == 0 || since > version)
            return (version, true, Array.Empty<Change>());

        using SqliteCommand read = Command("SELECT name, deleted FROM changes WHERE version > $since ORDER BY version",
            ("$since", since));
        using SqliteDataReader reader = read.ExecuteReader();
        var changes = new List<Change>();
        while (reader.Read())
            changes.Add(new Change { Name = reader.GetString(0), Deleted = reader.GetBoolean(1) });
        return (version, false, changes);
    }

    /// <summary>Logs this row's change under the next version, in place of its earlier one.</summary>
    private void Logged(string name, bool deleted)
    {
        using SqliteCommand log = Command("INSERT INTO changes (name, version, deleted) "
            + "VALUES ($name, (SELECT IFNULL(MAX(version), 0) + 1 FROM changes), $deleted) "
            + "ON CONFLICT (name) DO UPDATE SET version = excluded.version, deleted = excluded.deleted",
            ("$name", name), ("$deleted", deleted));
        log.ExecuteNonQuery();
    }

    /// <summary>A command on this store, with every value as a parameter.</summary>
    private SqliteCommand Command(string sql, params (string Name, object Value)[] values)
    {
        SqliteCommand command = _db.CreateCommand();
        command.CommandText = sql;
        foreach ((string name, object value) in values)
            command.Parameters.AddWithValue(name, value);
        return command;
    }
}
