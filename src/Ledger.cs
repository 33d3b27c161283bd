using System.Text.Json;
using System.Text.RegularExpressions;
using Bridge.Kit.Ipc;
using Bridge.Kit.Packages;
using Bridge.Kit.Storage;
using Bridge.Money.Contracts;

namespace Bridge.Money;

/// <summary>The ledger on disk.</summary>
/// <remarks>
///     Each record is one document in the package store, named kind-id, whose
///     value is the whole record with kind, id, data and modified inside it.
///     Every call takes the ledger's one lock first.
/// </remarks>
internal sealed class Ledger
{
    /// <summary>The most characters one record's data may be.</summary>
    internal const int MaxData = 65_536;

    /// <summary>The kinds of record that exist, and no other is ever written.</summary>
    private static readonly string[] Kinds = { "tx", "bill", "goal", "settings" };

    /// <summary>
    /// \z rather than $ so a trailing newline is not accepted; ids hold no hyphen, which keeps the
    /// row name split unambiguous.
    /// </summary>
    private static readonly Regex IdForm = new("^[a-z0-9]{4,32}\\z", RegexOptions.CultureInvariant);

    private readonly PackageStore _store;
    private readonly object _lock = new();

    /// <summary>A ledger over the store this back end owns.</summary>
    public Ledger(PackageStore store) => _store = store;

    /// <summary>The time now in milliseconds since 1970, UTC.</summary>
    private static double NowMs() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>Whether kind is a known kind of record and id has the allowed form.</summary>
    internal static bool Names(string? kind, string? id) =>
        kind is not null && id is not null
        && Array.IndexOf(Kinds, kind) >= 0 && IdForm.IsMatch(id);

    /// <summary>The row name a documented record's own two fields have.</summary>
    private static string DocName(string kind, string id) => kind + "-" + id;

    /// <summary>The two fields of a row name, or nothing where it isn't a record's.</summary>
    private static (string Kind, string Id)? Split(string name)
    {
        // Kinds and ids have no hyphen, so the first one divides the name: "tx-ab12" gives ("tx",
        // "ab12"); "tx-" or "-ab12" give nothing.
        int at = name.IndexOf('-');
        return at > 0 && Names(name[..at], name[(at + 1)..])
            ? (name[..at], name[(at + 1)..])
            : null;
    }

    /// <summary>The record with this kind and id from storage, or nothing where there is none that reads as it.</summary>
    private MoneyDoc? Read(string kind, string id)
    {
        if (!Names(kind, id) || _store.Doc(DocName(kind, id)) is not { } node)
            return null;

        try
        {
            MoneyDoc? doc = JsonSerializer.Deserialize<MoneyDoc>(node, Rpc.Json);
            // A stored value whose own kind or id differs from its row name is treated as absent.
            return doc is not null && doc.Kind == kind && doc.Id == id ? doc : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Whether this text is small enough and reads as a JSON object.</summary>
    internal static bool Sound(string? data)
    {
        // Length counts UTF-16 characters, not bytes.
        if (data is null || data.Length > MaxData)
            return false;

        try
        {
            using JsonDocument value = JsonDocument.Parse(data);
            return value.RootElement.ValueKind == JsonValueKind.Object;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>Every well-formed record the ledger holds, settings included, in no particular order for files.</summary>
    public List<MoneyDoc> All()
    {
        // Since calls this while already holding the lock; lock is re-entrant on the same thread,
        // so that does not deadlock.
        lock (_lock)
            return _store.Docs()
                .Select(Split)
                .Where(n => n.HasValue)
                .Select(n => Read(n!.Value.Kind, n.Value.Id))
                .OfType<MoneyDoc>()
                .ToList();
    }

    /// <summary>Saves one record under its row name; a newer record already held, which the phone's changes may have brought, wins and is what it answers with.</summary>
    public MoneyDoc Put(MoneyDoc doc)
    {
        // Anything that isn't a known kind with a proper id and sound data is
        // turned away rather than stored.
        if (!Names(doc.Kind, doc.Id) || !Sound(doc.Data))
            throw new Plain("That couldn't be kept. Try again.");

        lock (_lock)
        {
            // With now at 1.7e12, a sent 5000 is kept, 1.9e12 becomes now, and 0, negatives or
            // 5e12 are replaced by now.
            double now = NowMs();
            MoneyDoc kept = new()
            {
                Kind = doc.Kind,
                Id = doc.Id,

                // The sender's time is kept when it is plausible, but never
                // later than now; otherwise the clock's is used.
                Modified = doc.Modified is > 0 and < 4e12 ? Math.Min(doc.Modified, now) : now,
                Data = doc.Data
            };

            // A newer record already held wins; on equal marks what arrived
            // last is kept.
            if (Read(kept.Kind, kept.Id) is { } held && held.Modified > kept.Modified)
                return held;

            // Written only when no newer record is held, so an older edit arriving late can't undo
            // a newer one.
            _store.SetDoc(DocName(kept.Kind, kept.Id),
                JsonSerializer.SerializeToElement(kept, Rpc.Json));

            return kept;
        }
    }

    /// <summary>Everything the ledger holds becomes what is given, except the main settings record, which stays when the restore lacks one.</summary>
    public int Replace(IReadOnlyList<MoneyDoc> docs)
    {
        lock (_lock)
        {
            // Row names of the records being restored, which survive the sweep below.
            var kept = docs.Select(d => DocName(d.Kind, d.Id)).ToHashSet();

            // The list is copied before deleting so the store is not changed while being
            // enumerated; rows that don't read as records are left alone.
            foreach (string name in _store.Docs().Where(n => Split(n) is not null
                && !kept.Contains(n) && n != DocName("settings", "main")).ToList())
                _store.DeleteDoc(name);

            // One time for every restored record, so they all share a single mark.
            double now = NowMs();
            foreach (MoneyDoc doc in docs)
                _store.SetDoc(DocName(doc.Kind, doc.Id), JsonSerializer.SerializeToElement(new MoneyDoc
                {
                    Kind = doc.Kind,
                    Id = doc.Id,

                    // Every restored record is stamped now, so phones take it
                    // as new.
                    Modified = now,
                    Data = doc.Data
                }, Rpc.Json));

            return docs.Count;
        }
    }

    /// <summary>Deletes the record named, and answers whether there was one; the settings record is not deleted.</summary>
    public bool Remove(string? kind, string? id)
    {
        // Bad names and settings answer false without touching the store.
        lock (_lock)
            return Names(kind, id) && kind != "settings" && _store.DeleteDoc(DocName(kind!, id!));
    }

    /// <summary>The records the phone does not yet hold, or all of them where it holds none it can be sure of.</summary>
    public MoneyChanges Since(double since)
    {
        // A since that is negative, too large or not a number is asked as 0; a fraction is
        // truncated.
        lock (_lock)
        {
            (long version, bool full, IReadOnlyList<PackageStore.Change> changes)
                = _store.ChangesSince(since is >= 0 and < 9e15 ? (long)since : 0);

            // When the log can't be followed from since, the whole ledger is sent and the phone
            // should replace what it has.
            if (full)
                return new MoneyChanges { Version = version, Full = true, Docs = All() };

            // Only document rows whose names read as records are answered
            // with; the settings record answers like any other.
            var rows = changes.Where(c => c.Kind == "doc").Select(c => (change: c, name: Split(c.Name)))
                .Where(c => c.name.HasValue).ToList();

            return new MoneyChanges
            {
                Version = version,
                Full = false,
                Docs = rows.Where(c => !c.change.Deleted).Select(c => Read(c.name!.Value.Kind,
                    c.name.Value.Id)).OfType<MoneyDoc>().ToList(),
                Gone = rows.Where(c => c.change.Deleted).Select(c => new MoneyRef
                {
                    Kind = c.name!.Value.Kind,
                    Id = c.name.Value.Id
                }).ToList()
            };
        }
    }
}
