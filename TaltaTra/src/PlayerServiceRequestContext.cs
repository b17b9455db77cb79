/*
 * Identifies one player service page load: the token of its request and the token source the main
 * window stored for it, so IsCurrentPlayerServiceRequest can tell a stale load from the current
 * one.
 */
namespace TaltaTra;

internal readonly record struct PlayerServiceRequestContext(
    CancellationToken cancellationToken,
    CancellationTokenSource? requestCts);
