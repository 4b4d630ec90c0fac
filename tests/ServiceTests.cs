/*
 * Drives the LormeVia service end to end. Tests add accounts to the in-process portal or seed the
 * state folder, launch the service, then poll service-status.json until an expected State appears
 * before checking its files, log and processes. The constructor resets the state folder and the
 * netsh rules file, then starts a portal on a free port, and Start points the service at it
 * through SYVOTIA_API_URL. StopWithSigint or Dispose ends the child process so none outlives a
 * test.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using SyvoTia.Portal;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LormeVia.Tests;

// Each test runs the built service as a user does (dotnet LormeVia.dll, a child process) with the stand-ins of
// stubs/ and the portal stand-in in this process. The tests share the state folder, which each one clears first.
public sealed class ServiceTests : IDisposable
{
    /// <summary>
    /// Absolute folder shared by the service and the tests; the constructor deletes it recursively,
    /// so the tests need write access there.
    /// </summary>
    private const string StateDir = "/usr/share/SyvoTia";
    /// <summary>
    /// Read by the firewall test as one rule name per line; deleted first so rules from an earlier
    /// test don't carry over.
    /// </summary>
    private const string NetshRules = "/tmp/syvotia-netsh-rules.txt";
    /// <summary>
    /// Walks up from the test binary folder until stubs/start.sh is found.
    /// </summary>
    private static readonly string Root = FindRoot(AppContext.BaseDirectory);
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own port and portal.
    /// </summary>
    private readonly int _port = FreePort();
    /// <summary>
    /// Shared by reference with the portal, so a test can add or change accounts while the service
    /// runs and the next portal request sees it.
    /// </summary>
    private readonly List<Account> _accounts = new();
    private readonly PortalServer _portal;
    private Process? _service;

    public ServiceTests()
    {
        if (Directory.Exists(StateDir)) Directory.Delete(StateDir, true);
        File.Delete(NetshRules);
        Directory.CreateDirectory(StateDir + "/Engine/OpenVPN");
        // The service's OpenVPN engine is this stubs copy; AdapterFailure overwrites it with a
        // script.
        File.Copy(Root + "/stubs/openvpn.exe", StateDir + "/Engine/OpenVPN/openvpn.exe");
        _portal = new PortalServer(_accounts, _port);
    }

    [Fact]
    public void ConsoleRun_WaitsWithoutSavedState_AndStopsOnSigint()
    {
        Start("--console");
        WaitForState("waiting");
        StopWithSigint();
        Assert.Equal("stopped", State());
        Assert.Contains("LormeVia stopped.", Log());
    }

    [Fact]
    public void ServiceRun_StartsUnderTheControlManager_AndStopsOnStopControl()
    {
        Start();
        WaitForState("waiting");
        // Without --console the stop request goes in on standard input, which Start redirected.
        _service!.StandardInput.WriteLine("stop");
        Assert.True(_service.WaitForExit(15000));
        Assert.Equal(0, _service.ExitCode);
        Assert.Equal("stopped", State());
    }

    [Fact]
    public void Start_DeletesLegacyFirewallRule_AndAddsTcpRules()
    {
        // Seeds the legacy HTTP rule so its removal can be checked.
        File.WriteAllText(NetshRules, "SyvoTia HTTP 80\n");
        Start("--console");
        WaitForState("waiting");
        var rules = File.ReadAllLines(NetshRules);
        Assert.DoesNotContain("SyvoTia HTTP 80", rules);
        Assert.Contains("SyvoTia TCP 80", rules);
        Assert.Contains("SyvoTia TCP 443", rules);
        StopWithSigint();
    }

    [Fact]
    public void SavedState_WithoutAutoConnectIsIdle_AndOneNotUnprotectedIsLost()
    {
        SaveState("any-token", autoConnect: false);
        Start("--console");
        WaitForState("idle");
        // Replaces the saved state with plain JSON; the service is expected to drop it, log "State
        // load error" and fall back to waiting.
        File.WriteAllText(StateDir + "/service-state.dat", "{\"AccessToken\":\"any-token\",\"AutoConnect\":true}");
        WaitForState("waiting");
        Assert.Contains("State load error", Log());
        StopWithSigint();
    }

    [Fact]
    public void Sync_UnpaidAccountIsBlocked_WithoutOpenVpn()
    {
        AddAccount();
        Start("--console");
        WaitForState("blocked");
        Thread.Sleep(7000); // past the 5 s wait: the next round, before the next sync, keeps it blocked
        Assert.Equal("blocked", State());
        Assert.DoesNotContain("Worker error", Log());
        Assert.False(File.Exists(StateDir + "/runtime/service-client.ovpn"));
        Assert.False(OpenVpnRunning());
        StopWithSigint();
    }

    /// <summary>
    /// Rows checked against MayConnect: active may connect; pending may connect only as an allowed
    /// trial; a traffic limit of 1000 with 1000 used fails UsedBytes &lt; limit. Connectable rows
    /// then stop at manual-disconnect because of the flag, the rest at blocked.
    /// </summary>
    [Theory]
    [InlineData("active", false, false, false, "manual-disconnect")]
    [InlineData("pending", true, true, false, "manual-disconnect")]
    [InlineData("pending", true, false, false, "blocked")]
    [InlineData("active", false, false, true, "blocked")]
    public void Sync_SubscriptionAndTrafficDecideBlocked(string status, bool trial, bool allowed, bool trafficUsedUp, string expected)
    {
        var account = AddAccount();
        (account.Status, account.IsTrial, account.ConnectionAllowed) = (status, trial, allowed);
        if (trafficUsedUp) account.UsedBytes = account.TrafficLimitBytes!.Value;
        // With this flag, an account that may connect waits as manual-disconnect and does not
        // start OpenVPN.
        File.WriteAllText(StateDir + "/manual-disconnect.flag", "1");
        Start("--console");
        // Waits for whatever state comes after starting, since the expected state differs per row.
        WaitUntil(() => State() is not (null or "starting"), "the first sync");
        Assert.Equal(expected, State());
        StopWithSigint();
    }

    [Fact]
    public void ApiError_UnknownTokenGivesErrorWithPortalMessage()
    {
        // No account has this token, so the portal answers 401 with the message asserted below.
        SaveState("unknown-token", autoConnect: true);
        Start("--console");
        WaitForState("error");
        Assert.Equal("Invalid or expired access token.", Status().GetProperty("Message").GetString());
        StopWithSigint();
    }

    [Fact]
    public void Connect_WritesConfigStartsOpenVpn_AndSendsHeartbeat()
    {
        // Active status lets MayConnect pass; host, port 443, udp and CA-TEXT from AddAccount show
        // up in the config checks.
        var account = AddAccount(usable: true);
        Start("--console");
        WaitForState("connected");
        var config = File.ReadAllText(StateDir + "/runtime/service-client.ovpn");
        Assert.Contains("remote vpn.test.example 443\n", config);
        Assert.Contains("proto udp\n", config);
        Assert.Contains("<ca>\nCA-TEXT\n</ca>\n", config);
        // AddAccount leaves RouteAllTraffic false, and the config is expected to ignore pushed
        // gateway and DNS options.
        Assert.Contains("pull-filter ignore \"redirect-gateway\"\npull-filter ignore \"dhcp-option DNS\"\n", config);
        // Only a heartbeat writes ConnectionState on the shared account, so this proves one
        // arrived.
        WaitUntil(() => account.ConnectionState == "connected", "a heartbeat");
        StopWithSigint();
        Assert.False(OpenVpnRunning());
    }

    [Fact]
    public void Commands_DisconnectHoldsConnectResumesReloadSyncsAgain()
    {
        var account = AddAccount(usable: true);
        Start("--console");
        WaitForState("connected");
        File.WriteAllText(StateDir + "/service-command.txt", "disconnect");
        WaitForState("manual-disconnect");
        Assert.Equal("1", File.ReadAllText(StateDir + "/manual-disconnect.flag"));
        Assert.False(OpenVpnRunning());
        Assert.False(File.Exists(StateDir + "/runtime/service-auth.txt"));
        File.WriteAllText(StateDir + "/service-command.txt", "connect");
        WaitForState("connected");
        // Using up the traffic (1000 of 1000) and reloading makes the next sync report blocked and
        // end OpenVPN.
        account.UsedBytes = account.TrafficLimitBytes!.Value;
        File.WriteAllText(StateDir + "/service-command.txt", "reload");
        WaitForState("blocked");
        Assert.False(OpenVpnRunning());
        StopWithSigint();
    }

    [Fact]
    public void AdapterFailure_GivesNetworkErrorAndManualHold()
    {
        var exe = StateDir + "/Engine/OpenVPN/openvpn.exe";
        // The script prints an adapter error, then stays alive for 30 s, so the service sees the
        // message while the process still runs.
        File.WriteAllText(exe, "#!/bin/sh\necho 'There are no TAP-Windows adapters on this system.'\nexec sleep 30\n");
        AddAccount(usable: true);
        Start("--console");
        WaitForState("network-error");
        Assert.Equal("1", File.ReadAllText(StateDir + "/manual-disconnect.flag"));
        StopWithSigint();
    }

    /// <summary>
    /// By default the account is pending and not a trial, so the service ends up blocked; usable
    /// makes it active. The state is saved with auto-connect on.
    /// </summary>
    private Account AddAccount(bool usable = false)
    {
        var account = new Account
        {
            Token = "test-token", TrafficLimitBytes = 1000, UsedBytes = 10, ServerHost = "vpn.test.example", ServerPort = 443,
            Protocol = "udp", Username = "user", Password = "secret", CaCertificate = "CA-TEXT"
        };
        if (usable) account.Status = "active";
        _accounts.Add(account);
        SaveState(account.Token, autoConnect: true);
        return account;
    }

    /// <summary>
    /// The state file is produced by the stubs script; the call blocks until it exits.
    /// </summary>
    private static void SaveState(string token, bool autoConnect) =>
        Process.Start("bash", [Root + "/stubs/save-state.sh", token, autoConnect ? "true" : "false"]).WaitForExit();

    private void Start(params string[] args)
    {
        // env --default-signal: SIGINT reaches the service even when this run inherited it ignored.
        var psi = new ProcessStartInfo("env", ["--default-signal=INT", "dotnet", Path.Combine(AppContext.BaseDirectory, "LormeVia.dll"), .. args])
        { RedirectStandardInput = true, RedirectStandardError = true };
        // Puts the stubs folder first, so its commands are found ahead of system ones.
        psi.Environment["PATH"] = Root + "/stubs:" + psi.Environment["PATH"];
        psi.Environment["LD_LIBRARY_PATH"] = Root + "/stubs/native/bin";
        psi.Environment["SYVOTIA_API_URL"] = $"http://127.0.0.1:{_port}";
        _service = Process.Start(psi)!;
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int kill(int pid, int signal);

    private void StopWithSigint()
    {
        // Signal 2 is SIGINT; the service must exit with code 0 within 15 s.
        kill(_service!.Id, 2);
        Assert.True(_service.WaitForExit(15000));
        Assert.Equal(0, _service.ExitCode);
    }

    private static JsonElement Status()
    {
        // A missing or half-written status file gives a default element, for which State returns
        // null.
        try { return JsonDocument.Parse(File.ReadAllText(StateDir + "/service-status.json")).RootElement; }
        catch (Exception ex) when (ex is IOException or JsonException) { return default; }
    }

    private static string? State() => Status() is { ValueKind: JsonValueKind.Object } s ? s.GetProperty("State").GetString() : null;

    private static void WaitForState(string state) => WaitUntil(() => State() == state, "status " + state);

    /// <summary>
    /// Polls every 50 ms for up to 20 s; the failure message carries the last state seen.
    /// </summary>
    private static void WaitUntil(Func<bool> condition, string what)
    {
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, $"no {what} in 20 s; status {State()}");
            Thread.Sleep(50);
        }
    }

    private static string Log() => File.ReadAllText(StateDir + "/service.log");

    /// <summary>
    /// Looks for any process whose command line names the client config; a process that ends during
    /// the scan counts as not running.
    /// </summary>
    private static bool OpenVpnRunning() => Directory.GetDirectories("/proc").Any(dir =>
    {
        try { return File.ReadAllText(dir + "/cmdline").Contains("service-client.ovpn"); }
        catch (IOException) { return false; }
    });

    private static int FreePort()
    {
        // Port 0 lets the system pick a free port, which is released again for the portal to bind.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static string FindRoot(string dir) => File.Exists(dir + "/stubs/start.sh") ? dir : FindRoot(Path.GetDirectoryName(dir.TrimEnd('/'))!);

    public void Dispose()
    {
        // Kills the whole process tree, so an engine started by the service also ends when a test
        // fails before stopping it.
        if (_service is { HasExited: false }) _service.Kill(entireProcessTree: true);
        _portal.Dispose();
    }
}
