/*
 * Posts a bearer token, along with the OS version, CPU architecture and hotkeys, to the backend's
 * app-verify endpoint and sorts the reply. A 401 gives SessionInvalid; any other non-success
 * status, a send or read failure, or unparsable JSON gives Transient; a parsable 2xx gives Ok. One
 * static HttpClient serves every instance.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Garrotix.Auth;

public enum VerifyStatus { Ok, SessionInvalid, Transient }

/// <summary>
/// Token and Config carry values only with Ok; the other statuses return null and a default
/// JsonElement.
/// </summary>
public sealed record VerifyResult(VerifyStatus Status, string? Token, JsonElement Config);

/// <summary>Distinguishes a TRANSIENT failure (keep going) from a CONFIRMED-invalid
/// session (teardown): 401 = invalid; any other failure or network error = transient.</summary>
public sealed class VerifyService {
    private static readonly HttpClient Http = Net.AppHttp.Create(System.TimeSpan.FromSeconds(20));
    private readonly string _baseUrl;

    public VerifyService(string baseUrl) {
        _baseUrl = baseUrl;
    }

    public async Task<VerifyResult> VerifyAsync(
        string token,
        IReadOnlyDictionary<string, string> hotkeys,
        CancellationToken ct) {
        var body = new Dictionary<string, object?>();
        // If a SystemInfo call throws, the fields set before it stay and the request is still
        // sent, e.g. a throwing CpuArch leaves only osVersion.
        try {
            body["osVersion"] = SystemInfo.OsVersion();
            body["cpuArch"] = SystemInfo.CpuArch();
            body["hotkeys"] = hotkeys;
        } catch { }

        HttpResponseMessage response;
        string responseBody;
        try {
            using var request = new HttpRequestMessage(HttpMethod.Post, _baseUrl + "/api/auth/app-verify");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            response = await Http.SendAsync(request, ct);
            responseBody = await response.Content.ReadAsStringAsync(ct);
        } catch (OperationCanceledException) when (ct.IsCancellationRequested) {
            throw;
        } catch {
            return new VerifyResult(VerifyStatus.Transient, null, default);
        }

        // 401 is the contract flag for dead sessions; anything else non-200 is transient.
        if (response.StatusCode == HttpStatusCode.Unauthorized) {
            return new VerifyResult(VerifyStatus.SessionInvalid, null, default);
        }
        if (!response.IsSuccessStatusCode) {
            return new VerifyResult(VerifyStatus.Transient, null, default);
        }

        try {
            using var json = JsonDocument.Parse(responseBody);
            var root = json.RootElement;
            // If the reply has no string token, the sent token is returned, so an Ok result always
            // carries one.
            var newToken = root.TryGetProperty("token", out var t) && t.ValueKind == JsonValueKind.String
                ? t.GetString() : token;
            var configElement = root.TryGetProperty("config", out var c) ? c.Clone() : default;
            // Clone outlives the dispose.
            return new VerifyResult(VerifyStatus.Ok, newToken, configElement);
        } catch {
            return new VerifyResult(VerifyStatus.Transient, null, default);
        }
    }
}
