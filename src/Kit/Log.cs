namespace Bridge.Kit.Storage;

/// <summary>The kit's log, one line a message on standard error.</summary>
/// <remarks>Never standard output, where the host speaks to the page and the phone.</remarks>
public static class Log
{
    /// <summary>Something that went as it should.</summary>
    public static void Info(string message) => Console.Error.WriteLine("info: " + message);

    /// <summary>Something that failed and was answered calmly.</summary>
    public static void Warn(string message) => Console.Error.WriteLine("warn: " + message);
}
