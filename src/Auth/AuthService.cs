using System.Net;
using System.Text;
using System.Text.Json;

namespace Garrotix.Auth;

/// <summary>
/// Token and Config are set only on Success; Message is what the login window shows otherwise.
/// </summary>
public sealed record AuthResult(AuthOutcome Outcome, string Token, JsonElement Config, string? Message);

/// <summary>Email and password sign-in against the backend's app-login endpoint.</summary>
public sealed class AuthService
{
    private static readonly HttpClient Http = Net.AppHttp.Create(TimeSpan.FromSeconds(20));

    public async Task<AuthResult> LoginAsync(string email, string password,
        IReadOnlyDictionary<string, string> hotkeys, CancellationToken ct = default)
    {
        // The same device fields as VerifyService, best-effort.
        var body = new Dictionary<string, object?> { ["email"] = email, ["password"] = password };
        try
        {
            body["osVersion"] = SystemInfo.OsVersion();
            body["cpuArch"] = SystemInfo.CpuArch();
            body["hotkeys"] = hotkeys;
        }
        catch { }

        HttpStatusCode status;
        string text;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post,
                Configuration.AppConfig.Current.BackendUrl + "/api/auth/app-login");
            request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            using var response = await Http.SendAsync(request, ct);
            status = response.StatusCode;
            text = await response.Content.ReadAsStringAsync(ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            Diagnostics.Log("login: request failed: " + ex.Message);
            return Fail(AuthOutcome.NetworkError, "Couldn't reach the server. Check your connection and try again.");
        }

        JsonElement root = default;
        try { root = JsonDocument.Parse(text).RootElement.Clone(); } catch (JsonException) { }
        if (status == HttpStatusCode.Unauthorized)
            return Fail(AuthOutcome.BadCredentials, ServerMessage(root) ?? "Incorrect email or password.");
        if (status == HttpStatusCode.OK && Str(root, "token") is { Length: > 0 } token)
        {
            var config = root.TryGetProperty("config", out var c) ? c.Clone() : default;
            return new AuthResult(AuthOutcome.Success, token, config, null);
        }
        Diagnostics.Log($"login: unexpected HTTP {(int)status}");
        return Fail(AuthOutcome.NetworkError, ServerMessage(root) ?? $"Sign-in failed (HTTP {(int)status}). Please try again.");
    }

    private static AuthResult Fail(AuthOutcome outcome, string message) => new(outcome, "", default, message);

    private static string? ServerMessage(JsonElement root) => Str(root, "message") ?? Str(root, "error");

    private static string? Str(JsonElement o, string name) =>
        o.ValueKind == JsonValueKind.Object && o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;
}
