using System.Text.Json;
using Bridge.Kit.Ipc;
using Bridge.Money.Contracts;

// Every back end reads its data folder from one process-wide setting, so no two tests run at once.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Bridge.Money.Tests;

/// <summary>What the tests share: a back end on a data folder of its own, and calls into it as the host makes them.</summary>
internal static class Money
{
    /// <summary>A new empty folder for one test's data or files.</summary>
    public static string NewFolder() => Directory.CreateTempSubdirectory("bridge-money-").FullName;

    /// <summary>The back end as the program creates it, on this data folder or a new one.</summary>
    public static BackEnd Start(string? folder = null)
    {
        Environment.SetEnvironmentVariable("BRIDGE_DATA", folder ?? NewFolder());
        return new BackEnd();
    }

    /// <summary>A call from this computer's own page.</summary>
    public static object? Page(this BackEnd app, string method, object param) =>
        app.Call(method, JsonSerializer.SerializeToElement(param, Rpc.Json)).Result;

    /// <summary>A call from a phone holding these permissions.</summary>
    public static object? Phone(this BackEnd app, string method, object param, params string[] permissions) =>
        app.CallFromPhone(method, JsonSerializer.SerializeToElement(param, Rpc.Json), permissions).Result;

    /// <summary>A transaction record with this id and data.</summary>
    public static MoneyDoc Tx(string id, string data, double modified = 0) =>
        new() { Kind = "tx", Id = id, Data = data, Modified = modified };

    /// <summary>Every record the ledger holds now, as a phone that holds nothing would get them.</summary>
    public static List<MoneyDoc> All(this BackEnd app) =>
        ((MoneyChanges)app.Page(Methods.MoneyChanges, new MoneySince())!).Docs;
}
