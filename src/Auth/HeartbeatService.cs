using System.Text.Json;
using Garrotix.Configuration;
using Garrotix.Session;

namespace Garrotix.Auth;

/// <summary>
/// Re-verifies the session every RuntimeConfig.HeartbeatIntervalSeconds: a rotated token is
/// stored, a config is handed on, a 401 ends the session once, and network blips are
/// tolerated. Callbacks run on a pool thread.
/// </summary>
public sealed class HeartbeatService
{
    private readonly VerifyService _verify;
    private readonly Func<IReadOnlyDictionary<string, string>> _hotkeys;
    private readonly Action<JsonElement> _onConfig;
    private readonly Action _onInvalid;
    private CancellationTokenSource? _cts;

    public HeartbeatService(string baseUrl, Func<IReadOnlyDictionary<string, string>> hotkeys,
        Action<JsonElement> onConfig, Action onInvalid)
    {
        _verify = new VerifyService(baseUrl);
        _hotkeys = hotkeys;
        _onConfig = onConfig;
        _onInvalid = onInvalid;
    }

    public void Start()
    {
        Stop();
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        _ = Task.Run(() => RunAsync(ct));
    }

    public void Stop()
    {
        _cts?.Cancel();
        _cts = null;
    }

    private async Task RunAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await Task.Delay(TimeSpan.FromSeconds(Math.Max(1, RuntimeConfig.Current.HeartbeatIntervalSeconds)), ct);
                var token = SessionManager.Current.Token;
                if (string.IsNullOrEmpty(token)) continue;
                var r = await _verify.VerifyAsync(token, _hotkeys(), ct);
                if (ct.IsCancellationRequested) return;
                Diagnostics.Log($"heartbeat: {r.Status}");
                switch (r.Status)
                {
                    case VerifyStatus.Ok:
                        if (!string.IsNullOrEmpty(r.Token) && r.Token != token) SessionManager.Current.UpdateToken(r.Token);
                        if (r.Config.ValueKind == JsonValueKind.Object) _onConfig(r.Config);
                        break;
                    case VerifyStatus.SessionInvalid:
                        _onInvalid();
                        return;
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Diagnostics.Log("heartbeat: stopped: " + ex.Message); }
    }
}
