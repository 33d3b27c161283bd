using System.Text.Encodings.Web;
using System.Text.Json;

namespace Bridge.Kit.Ipc;

/// <summary>An app's back end, which this computer's own page and any paired phone call into.</summary>
public interface IMobileBackEnd
{
    /// <summary>Raised with a notice's method name and parameters, for the host to pass on.</summary>
    event Action<string, object>? Notify;

    /// <summary>Answers a call from this computer's own page.</summary>
    Task<object?> Call(string method, JsonElement? param);

    /// <summary>Answers a call from a paired phone, which may do only what its permissions allow.</summary>
    Task<object?> CallFromPhone(string method, JsonElement? param, IReadOnlyList<string> permissions);
}

/// <summary>The method and notice names an app speaks, which the kit leaves each app to fill.</summary>
public class Methods
{
    /// <summary>Only an app's own names derive from this.</summary>
    protected Methods()
    {
    }
}

/// <summary>How every message and file is written and read.</summary>
public static class Rpc
{
    /// <summary>
    /// The one set of options for all of them; names are camelCase, so a class without its own
    /// names reads and writes like the contracts, and text is escaped only where JSON needs it,
    /// since nothing here is embedded in a web page.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };
}

/// <summary>A refusal whose message is a calm sentence meant for the user as it stands.</summary>
public sealed class Plain : Exception
{
    /// <summary>A refusal that says this to the user.</summary>
    public Plain(string message) : base(message)
    {
    }
}

/// <summary>An answer that says only whether the call did what it asked.</summary>
public sealed class Ack
{
    /// <summary>Whether it did.</summary>
    public bool Ok { get; set; }
}
