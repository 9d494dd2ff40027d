/*
 * The reasons a sign-in fails; LoginFailureException gives each its user-facing text.
 */
namespace Nortavia.Core;

public enum LoginFailure
{
    EntranceUnavailable, RequestTimedOut, ConnectionFailed, InvalidCredentials, AccountDisabled,
    RateLimited, InvalidInput, LocalTrustState, SessionNotSaved, ServiceError,
}
