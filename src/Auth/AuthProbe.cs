using Garrotix.Configuration;

namespace Garrotix.Auth;

/// <summary>
/// GARROTIX_TEST_OAUTH=1: runs one Google sign-in round through the loopback listener and logs
/// whether a token came back.
/// </summary>
internal static class AuthProbe
{
    public static async void RunOAuthListener()
    {
        Diagnostics.Log("authprobe: starting OAuth loopback round");
        try
        {
            var token = await new OAuthLoopback().AuthenticateAsync(AppConfig.Current.BackendUrl);
            Diagnostics.Log(string.IsNullOrEmpty(token)
                ? "authprobe: no token (cancelled or timed out)"
                : $"authprobe: token received ({token.Length} chars)");
        }
        catch (Exception ex) { Diagnostics.Log("authprobe: failed: " + ex.Message); }
    }
}
