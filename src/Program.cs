using Bridge.Kit;

namespace Bridge.Money;

/// <summary>Money's entry point, which hands everything over to the kit.</summary>
internal static class Program
{
    /// <summary>Entry point; the kit's host does everything else.</summary>
    [STAThread]
    private static int Main(string[] args) => AppHost.Run(args, () => new BackEnd(), null, null);
}
