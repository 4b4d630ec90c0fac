/*
 * Makes the service's POST calls to the backend API. Every public method goes through SendAsync,
 * which sends a JSON body with the current AccessToken as a bearer token and unwraps
 * ApiEnvelope<T> into the typed data. Set AccessToken before calling.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SyvoTia.Models;

namespace LormeVia
{
    internal sealed class ServiceApiClient : IDisposable
    {
        /// <summary>
        /// The environment variable, when set, overrides the built-in base address. Paths are
        /// appended to it by plain string concatenation.
        /// </summary>
        private static readonly string BaseUrl = Environment.GetEnvironmentVariable("SYVOTIA_API_URL") ?? "https://www.vpn-portal.example/new";
        /// <summary>
        /// A request running past 25 seconds is cancelled by HttpClient with a
        /// TaskCanceledException.
        /// </summary>
        private readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(25) };
        private readonly JsonSerializerOptions _json = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

        public string AccessToken { get; set; } = "";

        public ServiceApiClient()
        {
            _http.DefaultRequestHeaders.UserAgent.ParseAdd("LormeVia/1.0.1");
            _http.DefaultRequestHeaders.Add("X-SyvoTia-Version", "1.0.1");
        }

        public Task<ServicePayload> SyncAsync(CancellationToken ct) =>
            SendAsync<ServicePayload>("/api/v1/client/sync", new { }, ct);

        public Task<ConnectionInfo> CredentialsAsync(CancellationToken ct) =>
            SendAsync<ConnectionInfo>("/api/v1/client/credentials", new { }, ct);

        public Task<HeartbeatResponse> HeartbeatAsync(string state, long seconds, CancellationToken ct) =>
            SendAsync<HeartbeatResponse>("/api/v1/client/heartbeat",
                new { connection_state = state, connected_seconds = seconds }, ct);

        /// <summary>
        /// Throws InvalidOperationException when the status is not a success, the envelope is null,
        /// Ok is false or Data is null. The message comes from the envelope, or reads like "API
        /// error 401". A body that is not JSON makes Deserialize throw JsonException instead.
        /// </summary>
        private async Task<T> SendAsync<T>(string path, object body, CancellationToken ct)
        {
            using (var req = new HttpRequestMessage(HttpMethod.Post, BaseUrl + path))
            {
                // The header is set on each request, so a changed AccessToken applies from the
                // next call.
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);
                req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
                using (var res = await _http.SendAsync(req, ct))
                {
                    var text = await res.Content.ReadAsStringAsync(ct);
                    var env = JsonSerializer.Deserialize<ApiEnvelope<T>>(text, _json);
                    if (!res.IsSuccessStatusCode || env == null || !env.Ok || env.Data == null)
                        throw new InvalidOperationException(env?.Message ?? $"API error {(int)res.StatusCode}");
                    return env.Data;
                }
            }
        }

        public void Dispose() => _http.Dispose();
    }
}
