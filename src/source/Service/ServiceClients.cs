/*
 * Runs an OpenVPN child process as a background connection and drives it from a polling loop that
 * reacts to stored commands and to account state fetched from the server. ServiceWorker.RunAsync
 * reads a command and the saved state through MachineStateStore on each pass, refreshes a payload
 * from ServiceApiClient at most every 30 seconds, and tells ServiceOpenVpn to connect or
 * disconnect. ServiceOpenVpn writes a credentials file and a config into the runtime directory,
 * starts openvpn.exe, and turns its output lines into ConnectionChanged and FatalNetworkError
 * events. The worker subscribes to those events in its constructor, so status records are written
 * both from the loop and from process output threads.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using SyvoTia.Models;

namespace LormeVia;

internal sealed class ServiceOpenVpn : IDisposable
{
    /// <summary>
    /// The current openvpn process, replaced on each start; IsRunning reads its live state instead
    /// of keeping a separate flag.
    /// </summary>
    private Process? _process;
    /// <summary>
    /// Set only when the output reports initialization complete and cleared on exit or disconnect,
    /// so IsConnected needs this value and a live process.
    /// </summary>
    private DateTime? _connectedAt;
    /// <summary>
    /// Path of the credentials file written for the current run, kept so cleanup deletes that same
    /// file.
    /// </summary>
    private string? _authPath;
    public bool IsRunning => _process is { HasExited: false };
    public bool IsConnected => _connectedAt.HasValue && IsRunning;
    /// <summary>
    /// Whole seconds since the completion line was seen, clamped at 0; for example, connected at
    /// 10:00:00 and read at 10:01:30 gives 90.
    /// </summary>
    public long ConnectedSeconds => _connectedAt.HasValue ? Math.Max(0, (long)(DateTime.Now - _connectedAt.Value).TotalSeconds) : 0;
    public event Action<bool>? ConnectionChanged;
    public event Action<string>? FatalNetworkError;

    /// <summary>
    /// Returns once the process has started, not when the tunnel is up; success is reported later
    /// through ConnectionChanged(true). Returns at once if a process is still running.
    /// </summary>
    public async Task ConnectAsync(ConnectionInfo c, CancellationToken ct)
    {
        if (IsRunning) return;
        if (string.IsNullOrWhiteSpace(c.ServerHost) || string.IsNullOrWhiteSpace(c.Username) || string.IsNullOrWhiteSpace(c.Password))
            throw new InvalidOperationException("Incomplete OpenVPN credentials.");
        var exe = ResolveOpenVpnExe();
        if (!File.Exists(exe)) throw new FileNotFoundException("OpenVPN Community openvpn.exe not found.", exe);
        var config = Path.Combine(MachineStateStore.RuntimeDirectory, "service-client.ovpn");
        // Deletes any credentials file left by an earlier run before a new one is written.
        CleanupRuntimeSecret();
        var auth = Path.Combine(MachineStateStore.RuntimeDirectory, "service-auth.txt");
        _authPath = auth;
        // Username and password go on separate CRLF-terminated lines in UTF-8 without a BOM, the
        // layout the config's auth-user-pass line reads.
        await File.WriteAllTextAsync(auth, $"{c.Username}\r\n{c.Password}\r\n", new UTF8Encoding(false), ct);
        await File.WriteAllTextAsync(config, BuildConfig(c, auth), new UTF8Encoding(false), ct);
        // Both streams are redirected so every line can be parsed by HandleLine instead of going
        // to a console.
        var psi = new ProcessStartInfo { FileName = exe, Arguments = $"--config \"{config}\" --auth-nocache", WorkingDirectory = Path.GetDirectoryName(exe), UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8 };
        _process = new Process { StartInfo = psi, EnableRaisingEvents = true };
        // Both streams feed the same handler, and the two handlers can run at the same time on
        // separate threads.
        _process.OutputDataReceived += (_, e) => HandleLine(e.Data);
        _process.ErrorDataReceived += (_, e) => HandleLine(e.Data);
        // Runs whenever the process ends, including after Kill in Disconnect, so a manual
        // disconnect can raise ConnectionChanged(false) twice.
        _process.Exited += (_, _) => { _connectedAt = null; ConnectionChanged?.Invoke(false); CleanupRuntimeSecret(); MachineStateStore.Log("OpenVPN process stopped."); };
        if (!_process.Start()) throw new InvalidOperationException("OpenVPN process did not start.");
        // Asynchronous reading must begin after Start; without these calls no lines reach
        // HandleLine and no connection is ever reported.
        _process.BeginOutputReadLine(); _process.BeginErrorReadLine();
    }

    public void Disconnect()
    {
        // Kills the whole process tree and waits up to 5 seconds; errors are swallowed so state is
        // still cleared and the event still fires when no process is running.
        try { if (_process is { HasExited: false }) { _process.Kill(entireProcessTree: true); _process.WaitForExit(5000); } } catch { }
        _connectedAt = null;
        CleanupRuntimeSecret();
        ConnectionChanged?.Invoke(false);
    }

    private void CleanupRuntimeSecret()
    {
        // With no remembered path it falls back to the default file name, so a file left by an
        // earlier service instance is also removed; delete errors are ignored.
        try { var auth = _authPath ?? Path.Combine(MachineStateStore.RuntimeDirectory, "service-auth.txt"); if (File.Exists(auth)) File.Delete(auth); } catch { }
        _authPath = null;
    }

    private void HandleLine(string? line)
    {
        // Redirected streams deliver null at end of stream; null and blank lines are skipped.
        if (string.IsNullOrWhiteSpace(line)) return;
        MachineStateStore.Log("OpenVPN: " + line);
        // Matching is a case-insensitive substring test, and only the first matching branch acts
        // on a line.
        if (line.Contains("Initialization Sequence Completed", StringComparison.OrdinalIgnoreCase))
        { _connectedAt = DateTime.Now; ConnectionChanged?.Invoke(true); }
        else if (line.Contains("AUTH_FAILED", StringComparison.OrdinalIgnoreCase))
        { ConnectionChanged?.Invoke(false); }
        else if (line.Contains("create_adapter:", StringComparison.OrdinalIgnoreCase)
            || line.Contains("All tap-windows6 adapters", StringComparison.OrdinalIgnoreCase)
            || line.Contains("There are no TAP-Windows adapters", StringComparison.OrdinalIgnoreCase))
        { FatalNetworkError?.Invoke(line); }
    }

    /// <summary>
    /// Returns the first candidate that exists; when none exists it returns the first path, so
    /// ConnectAsync's existence check fails naming that path.
    /// </summary>
    private static string ResolveOpenVpnExe()
    {
        var candidates = new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SyvoTia", "Engine", "OpenVPN", "openvpn.exe"),
            Path.Combine(AppContext.BaseDirectory, "Engine", "OpenVPN", "openvpn.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "SyvoTia", "Engine", "OpenVPN", "openvpn.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "SyvoTia", "Engine", "OpenVPN", "openvpn.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "OpenVPN", "bin", "openvpn.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "OpenVPN", "bin", "openvpn.exe")
        };
        foreach (var candidate in candidates)
        {
            if (string.IsNullOrWhiteSpace(candidate) || !File.Exists(candidate)) continue;
            MachineStateStore.Log("OpenVPN engine: " + candidate);
            return candidate;
        }
        return candidates[0];
    }

    private static string BuildConfig(ConnectionInfo c, string authPath)
    {
        // Any value other than "udp", case-insensitive and including null, gives tcp-client.
        var proto = string.Equals(c.Protocol, "udp", StringComparison.OrdinalIgnoreCase) ? "udp" : "tcp-client";
        var sb = new StringBuilder();
        sb.AppendLine("client");
        sb.AppendLine("dev tun");
        sb.AppendLine("dev-node \"SyvoTia TAP\"");
        sb.AppendLine($"proto {proto}");
        // The port is clamped to 1–65535; for example, 0 becomes 1 and 70000 becomes 65535.
        sb.AppendLine($"remote {c.ServerHost} {Math.Clamp(c.ServerPort,1,65535)}");
        sb.AppendLine("nobind");
        sb.AppendLine("persist-tun");
        sb.AppendLine("remote-cert-tls server");
        sb.AppendLine("auth-nocache");
        sb.AppendLine("data-ciphers AES-128-GCM:AES-256-CBC:AES-128-CBC");
        sb.AppendLine("data-ciphers-fallback AES-256-CBC");
        sb.AppendLine("verb 3");
        // After the retry limit the process can exit, and the worker's loop then starts a new one
        // under its 10-second throttle.
        sb.AppendLine("connect-retry 3 10");
        sb.AppendLine("connect-retry-max 2");
        sb.AppendLine("resolv-retry infinite");
        // Full tunnel adds redirect-gateway; otherwise server-pushed gateway and DNS options are
        // filtered out so the default route and DNS stay local.
        if (c.RouteAllTraffic)
            sb.AppendLine("redirect-gateway def1");
        else
        {
            sb.AppendLine("pull-filter ignore \"redirect-gateway\"");
            sb.AppendLine("pull-filter ignore \"dhcp-option DNS\"");
        }
        // Backslashes are doubled for OpenVPN's quoted-string escaping; for example, C:\r\a.txt
        // becomes C:\\r\\a.txt.
        sb.AppendLine($"auth-user-pass \"{authPath.Replace("\\", "\\\\")}\"");
        AppendInlineBlock(sb, "ca", c.CaCertificate);
        // The client certificate and key are written only when required, and each is still skipped
        // if blank.
        if (c.ClientCertificateRequired)
        {
            AppendInlineBlock(sb, "cert", c.ClientCertificate);
            AppendInlineBlock(sb, "key", c.ClientPrivateKey);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Removes existing opening and closing tags for the same name, so a value may arrive wrapped
    /// or bare; "&lt;ca&gt; X &lt;/ca&gt;" yields body "X" wrapped once.
    /// </summary>
    private static void AppendInlineBlock(StringBuilder sb, string tag, string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return;
        var body = value.Trim();
        body = Regex.Replace(body, $"<\\s*/+\\s*{Regex.Escape(tag)}\\s*>", string.Empty, RegexOptions.IgnoreCase);
        body = Regex.Replace(body, $"<\\s*{Regex.Escape(tag)}\\s*>", string.Empty, RegexOptions.IgnoreCase).Trim();
        // A value holding nothing but tags writes no block at all.
        if (body.Length == 0) return;
        sb.AppendLine($"<{tag}>");
        sb.AppendLine(body);
        sb.AppendLine($"</{tag}>");
    }

    /// <summary>
    /// Disposing only disconnects; event subscribers stay attached.
    /// </summary>
    public void Dispose() => Disconnect();
}

internal sealed class ServiceWorker
{
    private readonly ServiceOpenVpn _vpn = new();
    /// <summary>
    /// Timestamps start at MinValue so the first pass syncs, may connect, and may send a heartbeat
    /// immediately.
    /// </summary>
    private DateTime _lastSyncUtc = DateTime.MinValue;
    private DateTime _lastHeartbeatUtc = DateTime.MinValue;
    private DateTime _lastConnectAttemptUtc = DateTime.MinValue;
    /// <summary>
    /// Persisted hold that blocks automatic connecting until a "connect" command clears it.
    /// </summary>
    private bool _manualHold;
    /// <summary>
    /// Last synced payload, reused between syncs.
    /// </summary>
    private ServicePayload? _payload;

    public ServiceWorker()
    {
        // The hold is restored from storage so a user disconnect survives a service restart.
        _manualHold = MachineStateStore.LoadManualHold();
        _vpn.ConnectionChanged += connected => MachineStateStore.WriteStatus(Status(connected ? "connected" : (_manualHold ? "manual-disconnect" : "disconnected"), connected, connected ? "اتصال پس\u200Cزمینه برقرار است." : (_manualHold ? "اتصال توسط کاربر متوقف شده است." : "اتصال پس\u200Cزمینه قطع است.")));
        // A fatal adapter error sets and saves the hold, so the loop stops reconnecting until the
        // next "connect" command.
        _vpn.FatalNetworkError += message =>
        {
            _manualHold = true;
            MachineStateStore.SaveManualHold(true);
            MachineStateStore.WriteStatus(Status("network-error", false, "رابط شبکه SyvoTia آماده نیست. برنامه را Repair یا دوباره نصب کنید."));
            MachineStateStore.Log("Network adapter fatal error: " + message);
        };
    }

    public async Task RunAsync(CancellationToken ct)
    {
        MachineStateStore.Log("LormeVia started.");
        EnsureFirewallRules();
        MachineStateStore.WriteStatus(Status("starting", false, "سرویس در حال شروع است."));
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // One command is consumed per pass; values other than the three below are ignored.
                var command = MachineStateStore.ConsumeCommand();
                if (command == "disconnect")
                {
                    // The hold is set before Disconnect because the ConnectionChanged handler
                    // reads it, so that status also reports manual-disconnect.
                    _manualHold = true;
                    MachineStateStore.SaveManualHold(true);
                    _vpn.Disconnect();
                    MachineStateStore.WriteStatus(Status("manual-disconnect", false, "اتصال توسط کاربر قطع شده است."));
                }
                else if (command == "connect")
                {
                    _manualHold = false;
                    MachineStateStore.SaveManualHold(false);
                    // Clearing the attempt time lets the connect happen on this pass instead of
                    // waiting out the 10-second throttle.
                    _lastConnectAttemptUtc = DateTime.MinValue;
                }
                else if (command == "reload")
                {
                    // Forces a fresh sync on this pass.
                    _lastSyncUtc = DateTime.MinValue;
                }
                var state = MachineStateStore.Load();
                if (state is null || string.IsNullOrWhiteSpace(state.AccessToken))
                {
                    _vpn.Disconnect();
                    MachineStateStore.WriteStatus(Status("waiting", false, "کلید اشتراک برای سرویس پس\u200Cزمینه ذخیره نشده است."));
                    await Task.Delay(3000, ct);
                    continue;
                }
                if (!state.AutoConnect)
                {
                    _vpn.Disconnect();
                    MachineStateStore.WriteStatus(Status("idle", false, "اتصال خودکار غیرفعال است."));
                    await Task.Delay(3000, ct);
                    continue;
                }
                // A new client is created for each pass and disposed at the end of that pass,
                // including on continue.
                using var api = new ServiceApiClient { AccessToken = state.AccessToken };
                try
                {
                    if ((DateTime.UtcNow - _lastSyncUtc).TotalSeconds >= 30 || _payload is null)
                    {
                        _payload = await api.SyncAsync(ct);
                        _lastSyncUtc = DateTime.UtcNow;
                    }
                    // Blocked when the service status is not usable or traffic is limited with
                    // remaining bytes at or below 0; a null remaining value counts as 0.
                    if (!CanUseService(_payload) || (!_payload.Traffic.Unlimited && (_payload.Traffic.RemainingBytes ?? 0) <= 0))
                    {
                        _vpn.Disconnect();
                        MachineStateStore.WriteStatus(Status("blocked", false, "سرویس یا ترافیک قابل استفاده نیست."));
                        await Task.Delay(5000, ct);
                        continue;
                    }
                    if (!_manualHold && _payload.Capabilities.Vpn && !_vpn.IsRunning)
                    {
                        // Attempts are spaced at least 10 seconds apart, and the time is recorded
                        // before fetching credentials so a failed attempt still waits.
                        if ((DateTime.UtcNow - _lastConnectAttemptUtc).TotalSeconds >= 10)
                        {
                            _lastConnectAttemptUtc = DateTime.UtcNow;
                            MachineStateStore.WriteStatus(Status("connecting", false, "در حال اتصال قبل از ورود کاربر به Windows..."));
                            var creds = await api.CredentialsAsync(ct);
                            await _vpn.ConnectAsync(creds, ct);
                        }
                    }
                    // While connected, a heartbeat is sent at most every 60 seconds.
                    if (_vpn.IsConnected && (DateTime.UtcNow - _lastHeartbeatUtc).TotalSeconds >= 60)
                    {
                        await api.HeartbeatAsync("connected", _vpn.ConnectedSeconds, ct);
                        _lastHeartbeatUtc = DateTime.UtcNow;
                    }
                    var managed = _manualHold ? "manual-disconnect" : "idle";
                    var managedMessage = _manualHold ? "اتصال توسط کاربر متوقف شده است." : "سرویس آماده است.";
                    // A running but unfinished process reports connecting; no process reports the
                    // hold state or idle.
                    MachineStateStore.WriteStatus(Status(_vpn.IsConnected ? "connected" : (_vpn.IsRunning ? "connecting" : managed), _vpn.IsConnected, _vpn.IsConnected ? "اتصال پس\u200Cزمینه برقرار است." : (_vpn.IsRunning ? "در حال برقراری اتصال..." : managedMessage)));
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
                catch (Exception ex)
                {
                    MachineStateStore.Log("Worker error: " + ex);
                    MachineStateStore.WriteStatus(Status("error", _vpn.IsConnected, ex.Message));
                }
                // Base polling interval; cancellation during this delay is caught by the outer
                // handler.
                await Task.Delay(2000, ct);
            }
        }
        catch (OperationCanceledException) { }
        finally
        {
            // Disconnect runs before Dispose, which disconnects again, and the final status is
            // written last.
            _vpn.Disconnect();
            _vpn.Dispose();
            MachineStateStore.WriteStatus(Status("stopped", false, "سرویس متوقف شد."));
            MachineStateStore.Log("LormeVia stopped.");
        }
    }

    /// <summary>
    /// Connected seconds are included only when the connected flag is true.
    /// </summary>
    private BackgroundServiceStatus Status(string state, bool connected, string message) => new()
    { State = state, Connected = connected, ConnectedSeconds = connected ? _vpn.ConnectedSeconds : 0, Message = message, UpdatedAtUtc = DateTime.UtcNow };

    private static void EnsureFirewallRules()
    {
        // The two TCP rule names are in this list, so each start deletes and re-adds them instead
        // of piling up duplicates.
        foreach (var rule in new[] { "SyvoTia HTTP 80", "SyvoTia HTTPS 443", "SyvoTia TCP 80", "SyvoTia TCP 443" })
            DeleteFirewallRuleIfPresent(rule);

        foreach (var port in new[] { 80, 443 })
        {
            var rule = $"SyvoTia TCP {port}";
            try
            {
                var add = RunNetsh($"advfirewall firewall add rule name=\"{rule}\" dir=in action=allow protocol=TCP localport={port} profile=any");
                MachineStateStore.Log(add == 0 ? $"Firewall rule added: TCP/{port}" : $"Firewall rule add failed: TCP/{port}, exit={add}");
            }
            catch (Exception ex)
            {
                MachineStateStore.Log($"Firewall {port} error: {ex.Message}");
            }
        }
    }

    private static bool FirewallRuleExists(string name)
        => RunNetsh($"advfirewall firewall show rule name=\"{name}\"") == 0;

    private static void DeleteFirewallRuleIfPresent(string name)
    {
        if (!FirewallRuleExists(name))
            return;
        _ = RunNetsh($"advfirewall firewall delete rule name=\"{name}\"");
        MachineStateStore.Log("Removed legacy firewall rule: " + name);
    }

    /// <summary>
    /// Returns netsh's exit code, or -1 when it cannot start, throws, or has not exited within 5
    /// seconds; output is redirected but never read.
    /// </summary>
    private static int RunNetsh(string arguments)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo { FileName = "netsh.exe", Arguments = arguments, UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true });
            if (process is null) return -1;
            process.WaitForExit(5000);
            return process.HasExited ? process.ExitCode : -1;
        }
        catch { return -1; }
    }

    /// <summary>
    /// Active services pass; pending ones pass only as a trial with VPN capability and connection
    /// allowed.
    /// </summary>
    private static bool CanUseService(ServicePayload payload)
        => payload.Service.Status == "active"
        || (payload.Service.Status == "pending" && payload.Capabilities.Vpn && payload.Service.IsTrial && payload.Service.ConnectionAllowed);
}
