/*
 * Receives one stream's events: text tokens, completion usage, server errors and connection
 * failures.
 */
namespace Garrotix.Net;

/// <summary>Consumes one in-flight stream.</summary>
public interface IStreamSink {
    void OnToken(string text);
    void OnDone(QueryUsage usage);
    void OnServerError(ServerError error);
    void OnConnectionError(string message);
}
