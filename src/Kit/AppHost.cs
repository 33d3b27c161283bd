using System.Text.Json;
using Bridge.Kit.Ipc;
using Bridge.Kit.Storage;

namespace Bridge.Kit;

/// <summary>The kit's host: it starts an app's back end and lets the page and a paired phone reach it.</summary>
/// <remarks>
///     The page and the phone speak to it in JSON lines on standard input and output. A request
///     {"id", "method", "params"} is answered by {"id", "result"} or {"id", "error": {"message"}};
///     a phone's request, relayed on the same channel, also carries the "permissions" the user
///     granted it. Every notice goes out as a line {"method", "params"}.
/// </remarks>
public static class AppHost
{
    /// <summary>Serves the back end until the end of input, then answers 0.</summary>
    /// <param name="args">The command line, which this host does not read.</param>
    /// <param name="backEnd">Creates the app's back end, once.</param>
    /// <param name="options">Not used by this console host; Money passes null.</param>
    /// <param name="services">Not used by this console host; Money passes null.</param>
    public static int Run(string[] args, Func<IMobileBackEnd> backEnd, object? options, object? services)
    {
        IMobileBackEnd app = backEnd();
        object gate = new();

        // A notice may be raised while an answer is being written, so each line is written whole
        // under one lock.
        void Write(object line)
        {
            string text = JsonSerializer.Serialize(line, Rpc.Json);
            lock (gate)
                Console.Out.WriteLine(text);
        }

        app.Notify += (method, param) => Write(new { method, @params = param });

        while (Console.ReadLine() is { } line)
        {
            JsonElement? id = null;
            try
            {
                Request request = JsonSerializer.Deserialize<Request>(line, Rpc.Json)
                    ?? throw new JsonException("The request is null.");
                id = request.Id;
                string method = request.Method ?? throw new JsonException("The request has no method.");
                object? result = (request.Permissions is { } granted
                    ? app.CallFromPhone(method, request.Params, granted)
                    : app.Call(method, request.Params)).GetAwaiter().GetResult();
                Write(new { id, result });
            }
            catch (Plain plain)
            {
                Write(new { id, error = new { message = plain.Message } });
            }
            catch (Exception ex)
            {
                // Whatever went wrong, the host goes on with the next line.
                Log.Warn("host: " + ex.Message);
                Write(new { id, error = new { message = "That couldn't be done. Try again." } });
            }
        }

        return 0;
    }

    /// <summary>One line from the page; permissions are there only when a phone sent it.</summary>
    private sealed record Request(JsonElement? Id, string? Method, JsonElement? Params, List<string>? Permissions);
}
