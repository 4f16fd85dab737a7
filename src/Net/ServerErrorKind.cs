/*
 * Server error categories: RateLimited, CapExceeded, or a plain ServerMessage.
 */
namespace Garrotix.Net;

public enum ServerErrorKind { RateLimited, CapExceeded, ServerMessage }
