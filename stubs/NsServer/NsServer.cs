// Stand-in for the NS server, which is not this repository's and cannot be reached from here: a
// small HttpListener program serving its API (README, "NS server API") from memory. Desks are
// published and looked up, presence follows how recent a desk's last publish is, and myip answers
// with the caller's address. The licence server is not served: the app asks only its own.
using System.Collections.Concurrent;
using System.Net;
using System.Text.Json;

namespace NsServerStandIn;

public sealed class NsServer : IDisposable
{
    /// <summary>The desktop republishes every 2 minutes, so one missed publish still counts as online.</summary>
    public static readonly TimeSpan OnlineWindow = TimeSpan.FromMinutes(5);

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly ConcurrentDictionary<string, Desk> _desks = new();
    private readonly HttpListener _listener = new();
    private readonly string _path;

    public NsServer(string prefix)
    {
        _listener.Prefixes.Add(prefix);
        _path = new Uri(prefix).AbsolutePath;
    }

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(ServeLoopAsync);
    }

    public void Dispose()
    {
        try { _listener.Close(); } catch { }
    }

    private async Task ServeLoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch { break; }
            _ = Task.Run(() => HandleAsync(ctx));
        }
    }

    private async Task HandleAsync(HttpListenerContext ctx)
    {
        try
        {
            var route = ctx.Request.Url!.AbsolutePath[_path.Length..].Trim('/').Split('/');
            var method = ctx.Request.HttpMethod;
            switch (route)
            {
                case ["desks", var id] when method == "POST":
                    var desk = await JsonSerializer.DeserializeAsync<Desk>(ctx.Request.InputStream, Json);
                    if (desk is null) { await ReplyAsync(ctx, 400, new { message = "Missing desk." }); break; }
                    _desks[id] = desk with { LastSeen = DateTime.UtcNow };
                    await ReplyAsync(ctx, 200, new { ok = true });
                    break;
                case ["desks", var id]:
                    if (_desks.TryGetValue(id, out var found))
                        await ReplyAsync(ctx, 200, new { found.Alias, found.PublicIp, found.LocalIp, found.Port });
                    else
                        await ReplyAsync(ctx, 404, new { message = "Unknown Desk ID." });
                    break;
                case ["presence", var id]:
                    var online = IsOnline(id);
                    await ReplyAsync(ctx, 200, new { online, label = online ? "Online" : "Offline" });
                    break;
                case ["presence"]:
                    await ReplyAsync(ctx, 200, new { waiting = _desks.Keys.Where(IsOnline).ToArray() });
                    break;
                case ["myip"]:
                    await ReplyAsync(ctx, 200, new { ip = ctx.Request.RemoteEndPoint.Address.ToString() });
                    break;
                default:
                    await ReplyAsync(ctx, 404, new { message = "No such endpoint." });
                    break;
            }
        }
        catch
        {
            try { ctx.Response.Abort(); } catch { }
        }
    }

    private bool IsOnline(string id) =>
        _desks.TryGetValue(id, out var desk) && DateTime.UtcNow - desk.LastSeen < OnlineWindow;

    private static async Task ReplyAsync(HttpListenerContext ctx, int status, object body)
    {
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json";
        await JsonSerializer.SerializeAsync(ctx.Response.OutputStream, body, Json);
        ctx.Response.Close();
    }

    private sealed record Desk(string? Alias, string? PublicIp, string? LocalIp, int Port, DateTime LastSeen);
}
