namespace Garrotix.Net;

/// <summary>
/// A decoded event from the Garrotix rotation proxy's SSE stream.
///
/// <para>The proxy serialises token deltas and lifecycle events as JSON data frames;
/// <see cref="SseParser"/> turns each frame into one of these variants so the UI never
/// touches raw JSON.</para>
/// </summary>
public abstract record ProxyEvent
{
    /// <summary>An incremental slice of model-generated text.</summary>
    /// <param name="Text">The next piece of response text to append.</param>
    public sealed record Chunk(string Text) : ProxyEvent;

    /// <summary>The proxy reported a failure; see <see cref="ServerError"/> for the specifics.</summary>
    /// <param name="ServerError">Structured error frame from the proxy.</param>
    public sealed record Error(ServerError ServerError) : ProxyEvent;

    /// <summary>The final frame of a successful query, carrying that request's usage counters.</summary>
    /// <param name="Usage">Token and lifetime counters for the completed request.</param>
    public sealed record Done(QueryUsage Usage) : ProxyEvent;

    /// <summary>
    /// A frame that is empty, not JSON, or whose <c>type</c> discriminator is absent or unrecognised.
    /// </summary>
    /// <param name="Reason">Why the frame was classified as unknown (shape or discriminator).</param>
    public sealed record Unknown(string Reason) : ProxyEvent;
}
