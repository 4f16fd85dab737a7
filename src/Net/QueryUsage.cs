namespace Garrotix.Net;

/// <summary>
/// Usage counters for a single query, decoded from the <c>done</c> SSE frame.
/// </summary>
/// <param name="TokensUsed">Tokens consumed by the request that just completed.</param>
/// <param name="TokensRemaining">Tokens left in the current allotment; <c>0</c> if not reported.</param>
/// <param name="UsageWarning75">Set once cumulative usage has crossed 75% of the allotment.</param>
/// <param name="UsageWarning90">Set once cumulative usage has crossed 90% of the allotment.</param>
/// <param name="UsedFallback">True when the request was served by the fallback path.</param>
/// <param name="BlurResponses">True when responses are to be blurred in the UI.</param>
/// <param name="LifetimeQueryCount">Lifetime query count for the active allotment; <c>0</c> if not reported.</param>
/// <param name="OverCap">True when the server reports the query cap as exceeded.</param>
public sealed record QueryUsage(
    int TokensUsed,
    int TokensRemaining,
    bool UsageWarning75,
    bool UsageWarning90,
    bool UsedFallback,
    bool BlurResponses,
    int LifetimeQueryCount,
    bool OverCap);
