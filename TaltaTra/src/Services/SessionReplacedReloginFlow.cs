/*
 * Runs one recovery pass for a replaced session. It skips if already running or no longer
 * replaced, then prepares, acknowledges once per sustained event, and logs in. It rechecks the
 * replacement between steps.
 */
namespace TaltaTra.Services;

/// <summary>
/// Orchestrates one recovery from a server-replaced session. Runtime teardown,
/// server-side acknowledgement, and ordinary login are injected actions so the
/// sequencing contract can be tested without UI or network I/O.
/// </summary>
internal sealed class SessionReplacedReloginFlow
{
    /// <summary>
    /// The running flag blocks a nested Run started from inside one of the callbacks.
    /// </summary>
    private bool running;
    private bool acknowledged;

    /// <summary>
    /// Clearing the flag lets the next replacement event acknowledge again.
    /// </summary>
    public void Reset() => acknowledged = false;

    public void Run(
        Func<bool> stillReplaced,
        Action prepare,
        Action acknowledge,
        Action login)
    {
        if (running || !stillReplaced()) return;
        running = true;
        try
        {
            prepare();
            if (!acknowledged && stillReplaced())
            {
                // At-least-once delivery remains acceptable; make at most one
                // request/cooldown for one sustained replacement event.
                acknowledge();
                acknowledged = true;
            }
            if (stillReplaced()) login();
        }
        finally
        {
            running = false;
        }
    }
}
