namespace Garrotix.Net;

/// <summary>
/// A structured error frame emitted by the rotation proxy, parsed from an SSE
/// <c>type: "error"</c> event by <see cref="SseParser"/>. The optional fields
/// <see cref="ResetInSeconds"/> and <see cref="TokensRemaining"/> and the usage-warning
/// flags default to empty / false.
/// </summary>
public sealed record ServerError(
    ServerErrorKind Kind,
    string Message,
    int? ResetInSeconds = null,
    int? TokensRemaining = null,
    bool UsageWarning75 = false,
    bool UsageWarning90 = false);
