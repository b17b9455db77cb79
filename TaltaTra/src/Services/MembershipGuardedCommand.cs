/*
 * Wraps a scene button's command so it runs only after the authorization task and a fresh access
 * check both succeed. CanExecute and CanExecuteChanged pass straight through, so the button stays
 * enabled for non-members. A denied access, a command that can no longer run, or an error triggers
 * the restore action, which resets the visible selection. A running flag prevents overlapping
 * authorizations.
 */
using System.Windows.Input;

namespace TaltaTra.Services;

internal sealed class MembershipGuardedCommand : ICommand
{
    private readonly ICommand original;
    private readonly Func<Task<bool>> authorize;
    private readonly Func<bool> hasAccess;
    private readonly Action restoreSelection;
    private readonly Action<Exception> reportFailure;
    private bool running;

    public MembershipGuardedCommand(
        ICommand original,
        Func<Task<bool>> authorize,
        Func<bool> hasAccess,
        Action restoreSelection,
        Action<Exception> reportFailure)
    {
        this.original = original;
        this.authorize = authorize;
        this.hasAccess = hasAccess;
        this.restoreSelection = restoreSelection;
        this.reportFailure = reportFailure;
    }

    public event EventHandler? CanExecuteChanged
    {
        add => original.CanExecuteChanged += value;
        remove => original.CanExecuteChanged -= value;
    }

    public bool CanExecute(object? parameter)
    {
        return original.CanExecute(parameter);
    }

    public async void Execute(object? parameter)
    {
        // WPF calls Execute and cannot await it, so the work is done in ExecuteAsync, which
        // catches its own exceptions.
        await ExecuteAsync(parameter);
    }

    public async Task ExecuteAsync(object? parameter)
    {
        // A second click while authorize is pending does not start another authorization.
        if (running)
        {
            // An authorization is already in progress; only undo the selection when access is missing.
            if (!hasAccess())
            {
                restoreSelection();
            }
            return;
        }

        running = true;
        try
        {
            if (!hasAccess())
            {
                restoreSelection();
            }
            // Re-check availability immediately before execution. This also catches mid-run
            // Membership becoming stale and any original command state that changed meanwhile.
            if (!original.CanExecute(parameter) || !(await authorize() && hasAccess()))
            {
                restoreSelection();
                return;
            }

            if (original.CanExecute(parameter))
            {
                original.Execute(parameter);
            }
            else
            {
                restoreSelection();
            }
        }
        catch (Exception error)
        {
            restoreSelection();
            reportFailure(error);
        }
        finally
        {
            // Reset in finally so a denied or failed run does not block later clicks.
            running = false;
        }
    }
}
