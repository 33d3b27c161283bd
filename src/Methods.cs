using Bridge.Kit.Ipc;

namespace Bridge.Money;

/// <summary>The method and notification names Money speaks, which the kit leaves to each app.</summary>
/// <remarks>
///     A phone needs the "money.read" permission for changes, and
///     "money.write" for put and remove; export and import are done on the
///     computer only.
/// </remarks>
public sealed class Methods : Bridge.Kit.Ipc.Methods
{
    /// <summary>Writes one record to the ledger and answers what was kept, which may be a newer record already held.</summary>
    public const string MoneyPut = "money.put";

    /// <summary>Removes one record and answers whether there was one to remove.</summary>
    public const string MoneyRemove = "money.remove";

    /// <summary>The records changed since a version the phone already has, or all of them.</summary>
    public const string MoneyChanges = "money.changes";

    /// <summary>Announced whenever the ledger has changed.</summary>
    public const string MoneyChanged = "money.changed";

    /// <summary>Writes a backup file and a spreadsheet of the transactions to a folder.</summary>
    public const string MoneyExport = "money.export";

    /// <summary>Replaces the ledger with the one in a file, wholly or not at all.</summary>
    public const string MoneyImport = "money.import";

    /// <summary>
    /// Only the constants are meant for use, so nothing can create an instance.
    /// </summary>
    private Methods()
    {
    }
}
