using Microsoft.UI.Dispatching;
using Garrotix.Net;
using Garrotix.Pipeline;

namespace Garrotix.Render;

/// <summary>
/// The stream consumer wired into the rendering subsystem: tokens and completion arrive on a
/// background thread, and this marshals each one onto the UI thread — the only place WebView2
/// may be touched. Everything else in the subsystem is UI-thread-only by construction.
/// </summary>
public sealed class StreamRenderSink : IStreamSink
{
    private readonly RenderController _controller;
    private readonly DispatcherQueue _dispatcher;
    private readonly Action<ServerError> _onServerError;
    private readonly Action<QueryUsage>? _onUsage;

    public PipelineTimer? Timer { get; set; }
    public Action<string>? OnCompleted { get; set; }
    public Action<QueryUsage>? OnDoneUsage { get; set; }
    public DateTimeOffset? FirstTokenAt { get; set; }

    public StreamRenderSink(RenderController controller, Action<ServerError> onServerError,
        Action<QueryUsage>? onUsage = null)
    {
        _controller = controller;
        _dispatcher = controller.Dispatcher;
        _onServerError = onServerError;
        _onUsage = onUsage;
    }

    /// <summary>
    /// TryEnqueue's result is ignored, so a token that cannot be queued, for example after the
    /// dispatcher shuts down, is lost.
    /// </summary>
    public void OnToken(string text) => _dispatcher.TryEnqueue(() =>
    {
        // Only the first token sets this; the UI thread runs it, so there is no race.
        FirstTokenAt ??= DateTimeOffset.UtcNow;
        _controller.AppendToken(text);
    });

    public void OnDone(QueryUsage usage) => _dispatcher.TryEnqueue(() =>
    {
        // Streaming is stopped before OnCompleted reads the text, so that read is the final
        // answer.
        _controller.Complete();
        _onUsage?.Invoke(usage);
        OnCompleted?.Invoke(_controller.CurrentText);
        OnDoneUsage?.Invoke(usage);
        Timer?.Mark("render", $"tokens used={usage.TokensUsed} remaining={usage.TokensRemaining}");
    });

    public void OnServerError(ServerError error) => _dispatcher.TryEnqueue(() => _onServerError(error));
    public void OnConnectionError(string message) => _dispatcher.TryEnqueue(() => _controller.ShowConnectionError(message));
}
