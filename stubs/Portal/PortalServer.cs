// Stand-in for the SyvoTia portal API that LormeVia's ServiceApiClient calls, served on 127.0.0.1 with HttpListener.
// It answers POST <base>/api/v1/client/sync, /credentials and /heartbeat for the accounts of a JSON file, with the
// project's own models. Every account is served unpaid (status "pending", not a trial, connection not allowed):
// no start option, file field or endpoint changes that; only code in the same process, a test, may set it.
// Usage: Portal ACCOUNTS.json PORT
using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;
using SyvoTia.Models;

namespace SyvoTia.Portal;

/// <summary>
/// Accounts are read once from snake_case JSON into a list that the server keeps by reference, so
/// changes made to it later are seen by the next request. The constructor starts the HttpListener
/// and a background loop. For each request, the loop matches the bearer token to an account and
/// builds a reply. Heartbeats write the reported connection state back into that account.
/// MayConnect decides both the credentials reply and the heartbeat's ConnectionAllowed.
/// </summary>
public sealed class Account
{
    public string Token { get; set; } = "";
    public string Plan { get; set; } = "";
    public long? TrafficLimitBytes { get; set; }
    public long UsedBytes { get; set; }
    public string ServerHost { get; set; } = "";
    public int ServerPort { get; set; } = 1194;
    public string Protocol { get; set; } = "tcp";
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
    public string? CaCertificate { get; set; }
    public bool RouteAllTraffic { get; set; }
    [JsonIgnore] public string Status { get; set; } = "pending";
    [JsonIgnore] public bool IsTrial { get; set; }
    [JsonIgnore] public bool ConnectionAllowed { get; set; }
    [JsonIgnore] public string ConnectionState { get; set; } = "";
    [JsonIgnore] public long ConnectedSeconds { get; set; }

    public bool MayConnect => (Status == "active" || (Status == "pending" && IsTrial && ConnectionAllowed))
        && (TrafficLimitBytes is null || UsedBytes < TrafficLimitBytes);
}

public sealed class PortalServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly List<Account> _accounts;

    public PortalServer(List<Account> accounts, int port)
    {
        _accounts = accounts;
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public static List<Account> LoadAccounts(string path) => JsonSerializer.Deserialize<List<Account>>(File.ReadAllText(path),
        new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower }) ?? new List<Account>();

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); } catch { return; }
            (int status, ApiEnvelope<object> envelope) answer;
            try { answer = Answer(context.Request); }
            catch (Exception ex) { answer = Fail(400, "bad_request", ex.Message); }
            var body = JsonSerializer.SerializeToUtf8Bytes(answer.envelope);
            context.Response.StatusCode = answer.status;
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        }
    }

    private (int, ApiEnvelope<object>) Answer(HttpListenerRequest request)
    {
        var header = request.Headers["Authorization"] ?? "";
        var token = header.StartsWith("Bearer ") ? header[7..].Trim() : "";
        var account = _accounts.FirstOrDefault(a => token.Length > 0 && a.Token == token);
        if (account is null) return Fail(401, "unauthorized", "Invalid or expired access token.");
        var path = request.Url!.AbsolutePath;
        if (request.HttpMethod != "POST") return Fail(405, "method_not_allowed", "Use POST.");
        if (path.EndsWith("/api/v1/client/sync")) return Ok(Sync(account));
        if (path.EndsWith("/api/v1/client/credentials"))
            return account.MayConnect ? Ok(Connection(account)) : Fail(403, "service_inactive", "This subscription may not connect.");
        if (!path.EndsWith("/api/v1/client/heartbeat")) return Fail(404, "not_found", "No such endpoint.");
        using var body = JsonDocument.Parse(request.InputStream);
        account.ConnectionState = body.RootElement.GetProperty("connection_state").GetString() ?? "";
        account.ConnectedSeconds = body.RootElement.GetProperty("connected_seconds").GetInt64();
        return Ok(new HeartbeatResponse
        { ConnectionAllowed = account.MayConnect, ServiceStatus = account.Status, ConnectionState = account.ConnectionState });
    }

    private ServicePayload Sync(Account account) => new()
    {
        Service = new ServiceInfo
        {
            Id = _accounts.IndexOf(account) + 1, Name = account.Plan, Type = "vpn", Status = account.Status, PlanName = account.Plan,
            IsTrial = account.IsTrial, ConnectionAllowed = account.ConnectionAllowed
        },
        Traffic = new TrafficInfo
        {
            Unlimited = account.TrafficLimitBytes is null, LimitBytes = account.TrafficLimitBytes, UsedBytes = account.UsedBytes,
            RemainingBytes = account.TrafficLimitBytes - account.UsedBytes
        },
        Capabilities = new Capabilities { Vpn = true, Heartbeat = true },
        Connection = Connection(account)
    };

    private static ConnectionInfo Connection(Account account) => new()
    {
        Mode = "openvpn", ServerHost = account.ServerHost, ServerPort = account.ServerPort, Protocol = account.Protocol,
        Username = account.Username, Password = account.Password, CaCertificate = account.CaCertificate,
        RouteAllTraffic = account.RouteAllTraffic
    };

    private static (int, ApiEnvelope<object>) Ok(object data) => (200, new ApiEnvelope<object> { Ok = true, Code = "ok", Data = data });

    private static (int, ApiEnvelope<object>) Fail(int status, string code, string message) =>
        (status, new ApiEnvelope<object> { Ok = false, Code = code, Message = message });

    public void Dispose() => _listener.Close();
}

public static class Program
{
    public static void Main(string[] args)
    {
        if (args.Length != 2) { Console.Error.WriteLine("usage: Portal ACCOUNTS.json PORT"); Environment.Exit(2); }
        using var server = new PortalServer(PortalServer.LoadAccounts(args[0]), int.Parse(args[1]));
        Console.WriteLine($"SyvoTia portal stand-in on http://127.0.0.1:{args[1]} (accounts served unpaid)");
        Thread.Sleep(Timeout.Infinite);
    }
}
