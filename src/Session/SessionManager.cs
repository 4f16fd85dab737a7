using System.Text.Json;

namespace Garrotix.Session
{
    // Process-wide tokenized-session state. The token lives in memory only.
    public sealed class SessionManager
    {
        public static SessionManager Current { get; } = new();

        public string? Token { get; private set; }
        /// <summary>
        /// Default JsonElement has ValueKind Undefined; readers such as UsageState.Parse return
        /// Empty for it.
        /// </summary>
        public JsonElement Config { get; private set; }
        /// <summary>
        /// An empty token counts as not authenticated, as does null.
        /// </summary>
        public bool IsAuthenticated => !string.IsNullOrEmpty(Token);

        // Usage parsed from the server config. Updated on login and on each
        // heartbeat.
        public UsageState Usage { get; private set; } = UsageState.Empty;

        private SessionManager() { }

        public void Set(string token, JsonElement config)
        {
            Token = token;
            Config = config;
        }

        /// <summary>
        /// Replaces only the token; Config and Usage stay from the last Set or heartbeat.
        /// </summary>
        public void UpdateToken(string token) => Token = token;

        public void SetUsage(UsageState usage) => Usage = usage;

        // Clear all session state.
        public void Clear()
        {
            Token = null;
            // Config is reset to default rather than kept, so no stale server config outlives the
            // session.
            Config = default;
            Usage = UsageState.Empty;
        }
    }

    // Usage shape (tokensRemaining/tokenCap/warnings) with 75%/90% threshold
    // flags. Parsed from the backend config blob on login and each heartbeat.
    public sealed record UsageState(
        int TokensUsed,
        int TokensRemaining,
        int TokenCap,
        bool UsageWarning75,
        bool UsageWarning90,
        bool BlurResponses,
        string Plan,
        string SubscriptionStatus)
    {
        public static readonly UsageState Empty = new(0, 0, 0, false, false, false, "", "");

        // Usage after a query's done frame: its tokens added, the server's remaining count and
        // flags taken. A done frame that reports no remaining count (0 without overCap) leaves
        // the remaining count less this query's tokens.
        public UsageState After(Garrotix.Net.QueryUsage q) => this with
        {
            TokensUsed = TokensUsed + q.TokensUsed,
            TokensRemaining = q.TokensRemaining > 0 || q.OverCap ? q.TokensRemaining : Math.Max(0, TokensRemaining - q.TokensUsed),
            UsageWarning75 = q.UsageWarning75,
            UsageWarning90 = q.UsageWarning90,
            BlurResponses = q.BlurResponses,
        };

        // Tolerant read of a config element — missing fields yield 0 / false /
        // empty rather than faulting.
        public static UsageState Parse(JsonElement config)
        {
            // Non-object input, including a cleared default config, yields Empty instead of
            // throwing on property access.
            if (config.ValueKind != JsonValueKind.Object) return Empty;
            return new UsageState(
                GetInt(config, "tokensUsed"),
                GetInt(config, "tokensRemaining"),
                GetInt(config, "tokenCap"),
                GetBool(config, "usageWarning75"),
                GetBool(config, "usageWarning90"),
                GetBool(config, "blurResponses"),
                GetString(config, "plan") ?? "",
                GetString(config, "subscriptionStatus") ?? "");
        }

        /// <summary>
        /// Numbers that are non-integer or outside int range read as 0, the same as a missing
        /// field.
        /// </summary>
        private static int GetInt(JsonElement o, string n) =>
            o.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number &&
            v.TryGetInt32(out var i) ? i : 0;

        /// <summary>
        /// Only a JSON true counts; a string such as "true" reads as false.
        /// </summary>
        private static bool GetBool(JsonElement o, string n) =>
            o.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.True;

        private static string? GetString(JsonElement o, string n) =>
            o.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    }
}
