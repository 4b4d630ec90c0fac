/*
 * Defines the JSON contracts for the backend client API, mapping each property to its snake_case
 * key with JsonPropertyName. Every response is wrapped in ApiEnvelope<T>, and ServiceApiClient
 * unwraps it into ServicePayload for sync, ConnectionInfo for credentials and HeartbeatResponse
 * for heartbeats. ServicePayload nests the per-topic sections. Property initializers supply the
 * values kept when a key is absent from the JSON.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace SyvoTia.Models
{
    /// <summary>
    /// Common wrapper around every API response. SendAsync returns Data only when the HTTP status
    /// is a success, Ok is true and Data is non-null. Otherwise Message becomes the exception text.
    /// </summary>
    public sealed class ApiEnvelope<T>
    {
        [JsonPropertyName("ok")]      public bool Ok { get; set; }
        [JsonPropertyName("code")]    public string? Code { get; set; }
        [JsonPropertyName("message")] public string? Message { get; set; }
        /// <summary>
        /// Null when the key is missing or JSON null, and the client rejects such an envelope.
        /// </summary>
        [JsonPropertyName("data")]    public T? Data { get; set; }
    }

    /// <summary>
    /// Result of the sync call. Each nested section starts as an empty instance, so an absent
    /// section yields that class's defaults instead of null. An explicit JSON null still replaces
    /// the instance with null.
    /// </summary>
    public sealed class ServicePayload
    {
        /// <summary>
        /// Nullable, so a sync response may leave the token out.
        /// </summary>
        [JsonPropertyName("access_token")]        public string? AccessToken { get; set; }
        [JsonPropertyName("token_expires_in_days")] public int? TokenExpiresInDays { get; set; }
        [JsonPropertyName("service")]             public ServiceInfo Service { get; set; } = new ServiceInfo();
        [JsonPropertyName("traffic")]             public TrafficInfo Traffic { get; set; } = new TrafficInfo();
        [JsonPropertyName("network")]             public NetworkInfo Network { get; set; } = new NetworkInfo();
        [JsonPropertyName("branding")]            public BrandingInfo Branding { get; set; } = new BrandingInfo();
        [JsonPropertyName("capabilities")]        public Capabilities Capabilities { get; set; } = new Capabilities();
        [JsonPropertyName("client")]              public ClientInfo Client { get; set; } = new ClientInfo();
        [JsonPropertyName("connection")]          public ConnectionInfo Connection { get; set; } = new ConnectionInfo();
        [JsonPropertyName("renewal")]             public RenewalInfo Renewal { get; set; } = new RenewalInfo();
    }

    /// <summary>
    /// Timestamps stay as the raw strings from the server and are not parsed here. DaysRemaining is
    /// null when the key is absent.
    /// </summary>
    public sealed class ServiceInfo
    {
        [JsonPropertyName("id")]                    public long Id { get; set; }
        [JsonPropertyName("name")]                  public string Name { get; set; } = "";
        [JsonPropertyName("type")]                  public string Type { get; set; } = "";
        [JsonPropertyName("status")]                public string Status { get; set; } = "";
        [JsonPropertyName("plan_name")]             public string PlanName { get; set; } = "";
        [JsonPropertyName("is_trial")]              public bool IsTrial { get; set; }
        [JsonPropertyName("connection_allowed")]    public bool ConnectionAllowed { get; set; }
        [JsonPropertyName("starts_at")]             public string? StartsAt { get; set; }
        [JsonPropertyName("first_connected_at")]    public string? FirstConnectedAt { get; set; }
        [JsonPropertyName("expires_at")]            public string? ExpiresAt { get; set; }
        [JsonPropertyName("days_remaining")]        public int? DaysRemaining { get; set; }
    }

    /// <summary>
    /// UsedBytes falls back to 0 when missing. LimitBytes and RemainingBytes stay null when absent,
    /// which is distinct from 0, and Unlimited is carried as its own flag.
    /// </summary>
    public sealed class TrafficInfo
    {
        [JsonPropertyName("unlimited")]        public bool Unlimited { get; set; }
        [JsonPropertyName("limit_bytes")]      public long? LimitBytes { get; set; }
        [JsonPropertyName("used_bytes")]       public long UsedBytes { get; set; }
        [JsonPropertyName("remaining_bytes")]  public long? RemainingBytes { get; set; }
    }

    public sealed class NetworkInfo
    {
        [JsonPropertyName("current_public_ip")] public string CurrentPublicIp { get; set; } = "";
        [JsonPropertyName("check_ip_url")]      public string CheckIpUrl { get; set; } = "";
    }

    /// <summary>
    /// The initializers are the branding used when the server sends no branding values.
    /// </summary>
    public sealed class BrandingInfo
    {
        [JsonPropertyName("app_name")]    public string AppName { get; set; } = "SyvoTia";
        [JsonPropertyName("theme_color")] public string ThemeColor { get; set; } = "#ed4422";
    }

    /// <summary>
    /// Every flag is false unless the server sends it as true.
    /// </summary>
    public sealed class Capabilities
    {
        [JsonPropertyName("vpn")]               public bool Vpn { get; set; }
        [JsonPropertyName("ddns")]              public bool Ddns { get; set; }
        [JsonPropertyName("traffic")]           public bool Traffic { get; set; }
        [JsonPropertyName("software_update")]   public bool SoftwareUpdate { get; set; }
        [JsonPropertyName("heartbeat")]         public bool Heartbeat { get; set; }
        [JsonPropertyName("credential_refresh")] public bool CredentialRefresh { get; set; }
    }

    /// <summary>
    /// Both intervals are in seconds, and each defaults to 300 (five minutes) when absent.
    /// </summary>
    public sealed class ClientInfo
    {
        [JsonPropertyName("sync_interval_seconds")]      public int SyncIntervalSeconds { get; set; } = 300;
        [JsonPropertyName("ddns_update_interval_seconds")] public int DdnsUpdateIntervalSeconds { get; set; } = 300;
        [JsonPropertyName("restore_connection_default")] public bool RestoreConnectionDefault { get; set; } = true;
        [JsonPropertyName("update")]                     public UpdateInfo Update { get; set; } = new UpdateInfo();
    }

    /// <summary>
    /// Returned inside ServicePayload and also on its own by CredentialsAsync. When keys are
    /// absent, the port defaults to 1194 and the protocol to "tcp", and Domains is an empty list
    /// rather than null. The password, certificate and key fields stay null when not sent.
    /// </summary>
    public sealed class ConnectionInfo
    {
        [JsonPropertyName("mode")]                      public string Mode { get; set; } = "";
        [JsonPropertyName("domains")]                   public List<string> Domains { get; set; } = new List<string>();
        [JsonPropertyName("ddns_username")]             public string DdnsUsername { get; set; } = "";
        [JsonPropertyName("ddns_password")]             public string? DdnsPassword { get; set; }
        [JsonPropertyName("assigned_ip")]               public string? AssignedIp { get; set; }
        [JsonPropertyName("route_all_traffic")]         public bool RouteAllTraffic { get; set; }
        [JsonPropertyName("server_host")]               public string ServerHost { get; set; } = "";
        [JsonPropertyName("server_port")]               public int ServerPort { get; set; } = 1194;
        [JsonPropertyName("protocol")]                  public string Protocol { get; set; } = "tcp";
        [JsonPropertyName("client_certificate_required")] public bool ClientCertificateRequired { get; set; }
        [JsonPropertyName("username")]                  public string Username { get; set; } = "";
        [JsonPropertyName("password")]                  public string? Password { get; set; }
        [JsonPropertyName("ca_certificate")]            public string? CaCertificate { get; set; }
        [JsonPropertyName("client_certificate")]        public string? ClientCertificate { get; set; }
        [JsonPropertyName("client_private_key")]        public string? ClientPrivateKey { get; set; }
    }

    /// <summary>
    /// Versions are kept as strings. The initializers apply only when the server omits the keys.
    /// </summary>
    public sealed class UpdateInfo
    {
        [JsonPropertyName("required")]         public bool Required { get; set; }
        [JsonPropertyName("latest_version")]   public string LatestVersion { get; set; } = "1.0.1";
        [JsonPropertyName("minimum_version")]  public string MinimumVersion { get; set; } = "1.0.1";
        [JsonPropertyName("download_url")]     public string DownloadUrl { get; set; } = "";
        [JsonPropertyName("release_notes")]    public string ReleaseNotes { get; set; } = "";
    }

    public sealed class HeartbeatResponse
    {
        [JsonPropertyName("connection_allowed")] public bool ConnectionAllowed { get; set; }
        [JsonPropertyName("service_status")]     public string ServiceStatus { get; set; } = "";
        [JsonPropertyName("connection_state")]   public string ConnectionState { get; set; } = "";
    }

    /// <summary>
    /// Both amounts are whole numbers of type long. Their unit is not given here.
    /// </summary>
    public sealed class RenewalInfo
    {
        [JsonPropertyName("can_renew")]       public bool CanRenew { get; set; }
        [JsonPropertyName("renewal_price")]   public long RenewalPrice { get; set; }
        [JsonPropertyName("wallet_balance")]  public long WalletBalance { get; set; }
    }

    public sealed class DdnsUpdateResult
    {
        [JsonPropertyName("changed")] public bool Changed { get; set; }
        [JsonPropertyName("ip")]      public string Ip { get; set; } = "";
    }
}
