namespace Garrotix.Threads
{
    // One row of the thread-history manifest.
    public sealed record ThreadSummary(
        Guid Id,
        ThreadKind Kind,
        string Preview,
        DateTimeOffset Timestamp,
        int Count,
        string ThumbnailPath,
        string CustomTitle);
}
