/*
 * Possible results of a login attempt, checked against Success before continuing.
 */
namespace Garrotix.Auth;

public enum AuthOutcome { Success, BadCredentials, NetworkError }
