using System.Text.Json;
using Bridge.Kit.Ipc;
using Bridge.Kit.Packages;
using Bridge.Kit.Storage;
using Bridge.Money.Contracts;

namespace Bridge.Money;

/// <summary>The back end for Money on the user's PC.</summary>
/// <remarks>
///     It keeps the ledger, answers this computer's own page and any paired
///     phone that has the right permission, and writes or reads backup files
///     when asked.
/// </remarks>
internal sealed class BackEnd : IMobileBackEnd
{
    /// <inheritdoc />
    public event Action<string, object>? Notify;

    /// <summary>
    /// The store is named "bridge-money", the same name a backup carries as its app and is checked
    /// for on restore.
    /// </summary>
    private readonly Ledger _ledger = new(PackageStore.For("bridge-money"));

    /// <summary>Reads an object at the top of a call's parameters into a contract.</summary>
    private static T Read<T>(JsonElement? param) where T : class =>
        param is { ValueKind: JsonValueKind.Object } p
            ? JsonSerializer.Deserialize<T>(p, Rpc.Json)
                ?? throw new Plain("That couldn't be read. Try again.")
            : throw new Plain("That couldn't be read. Try again.");

    /// <summary>Announces that Money's records changed.</summary>
    private void Changed() => Notify?.Invoke(Methods.MoneyChanged,
        new MoneySince());

    /// <inheritdoc />
    public Task<object?> Call(string method, JsonElement? param) => Task.FromResult(Answer(method, param));

    /// <summary>Answers a Money method, for this computer's own page or an allowed phone.</summary>
    private object? Answer(string method, JsonElement? param)
    {
        switch (method)
        {
            case Methods.MoneyPut:
                // What comes back may be a newer record already held rather than the one sent, and
                // the change is announced either way.
                MoneyDoc kept = _ledger.Put(Read<MoneyDoc>(param));
                Changed();
                return kept;

            case Methods.MoneyRemove:
                MoneyRef gone = Read<MoneyRef>(param);
                bool removed = _ledger.Remove(gone.Kind, gone.Id);
                // A remove that found nothing sends no notice, so phones aren't asked to sync for
                // nothing.
                if (removed)
                    Changed();
                return new Ack { Ok = removed };

            case Methods.MoneyChanges:
                return _ledger.Since(Read<MoneySince>(param).Since);

            case Methods.MoneyExport:
                return Backup.Export(_ledger, Read<MoneyFolder>(param).Folder);

            case Methods.MoneyImport:
                MoneyImported imported = Backup.Import(_ledger, Read<MoneyFile>(param).Path);
                // A refused restore leaves the ledger as it was, so only a successful one is
                // announced.
                if (imported.Ok)
                    Changed();
                return imported;

            default:
                throw new Plain("That isn't something Money does.");
        }
    }

    /// <inheritdoc />
    public Task<object?> CallFromPhone(string method, JsonElement? param,
        IReadOnlyList<string> permissions)
    {
        switch (method)
        {
            // Reading the money asks to see it.
            case Methods.MoneyChanges:
                // Permissions are matched as exact strings; a phone with only "money.write" still
                // can't read.
                if (!permissions.Contains("money.read"))
                    throw new Plain("This phone can't see your money.");
                break;

            // Changing it asks to change it.
            case Methods.MoneyPut:
            case Methods.MoneyRemove:
                if (!permissions.Contains("money.write"))
                    throw new Plain("This phone can only look.");
                break;

            // Backups and restores are done on the computer only.
            default:
                // Export, import and any unknown method end here, so a phone never reaches Answer
                // with them.
                throw new Plain("That is done in Money on your PC.");
        }
        // Reached only once the case's own permission check has passed.
        return Task.FromResult(Answer(method, param));
    }
}
