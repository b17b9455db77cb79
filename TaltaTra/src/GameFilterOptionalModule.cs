/*
 * Wraps a filter session object whose type is known only at run time, reaching all of its members
 * through reflection by name. The constructor attaches the session to the workspace element and
 * relays the workspace's ExpandRequested and AutoStartChanged events through this object's own
 * events. The panel flags read and write public bool properties on the workspace, while state
 * queries and the async operations go to the session. After Dispose, session state reads report
 * false and session calls throw ObjectDisposedException. Dispose unhooks the relays before it
 * disposes the session.
 */
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Windows;

namespace TaltaTra;

internal sealed class GameFilterOptionalModule : IDisposable
{
    private readonly object session;
    private readonly Type sessionType;
    private readonly EventInfo? expandRequestedEvent;
    private readonly Delegate? expandRequestedHandler;
    private readonly EventInfo? autoStartChangedEvent;
    private readonly Delegate? autoStartChangedHandler;
    /// <summary>
    /// Set once by Dispose, and checked by the session state getters and by every session call.
    /// </summary>
    private bool disposed;

    /// <summary>
    /// Calls the session's first public one-argument Attach whose parameter type accepts this
    /// workspace, and throws MissingMethodException when there is none. Only then are the relays
    /// hooked, so if Attach throws (Invoke wraps it in TargetInvocationException), no handler is
    /// left on the workspace.
    /// </summary>
    internal GameFilterOptionalModule(FrameworkElement workspace, object session, Type sessionType)
    {
        Workspace = workspace;
        this.session = session;
        this.sessionType = sessionType;

        (sessionType.GetMethods(BindingFlags.Public | BindingFlags.Instance)
            .FirstOrDefault(method => string.Equals(method.Name, "Attach", StringComparison.Ordinal)
                && method.GetParameters().Length == 1
                && method.GetParameters()[0].ParameterType.IsInstanceOfType(workspace))
            ?? throw new MissingMethodException(sessionType.FullName, "Attach"))
            .Invoke(session, [workspace]);

        // Looks the event up on the workspace's runtime type under this class's own event name.
        // When the event is absent, nothing is hooked and ExpandRequested never fires.
        expandRequestedEvent = workspace.GetType().GetEvent(nameof(ExpandRequested), BindingFlags.Public | BindingFlags.Instance);
        if (expandRequestedEvent?.EventHandlerType is not null)
        {
            var relay = GetType().GetMethod(nameof(RelayExpandRequested), BindingFlags.NonPublic | BindingFlags.Instance)
                ?? throw new MissingMethodException(GetType().FullName, nameof(RelayExpandRequested));
            // Binds the private relay to this instance as the event's own delegate type, so that
            // type must be callable with an (object?, EventArgs) signature or CreateDelegate
            // throws.
            expandRequestedHandler = Delegate.CreateDelegate(expandRequestedEvent.EventHandlerType, this, relay);
            expandRequestedEvent.AddEventHandler(workspace, expandRequestedHandler);
        }

        // Same wiring as above, for AutoStartChanged.
        autoStartChangedEvent = workspace.GetType().GetEvent(nameof(AutoStartChanged), BindingFlags.Public | BindingFlags.Instance);
        if (autoStartChangedEvent?.EventHandlerType is not null)
        {
            var relay = GetType().GetMethod(nameof(RelayAutoStartChanged), BindingFlags.NonPublic | BindingFlags.Instance)
                ?? throw new MissingMethodException(GetType().FullName, nameof(RelayAutoStartChanged));
            autoStartChangedHandler = Delegate.CreateDelegate(autoStartChangedEvent.EventHandlerType, this, relay);
            autoStartChangedEvent.AddEventHandler(workspace, autoStartChangedHandler);
        }
    }

    internal FrameworkElement Workspace { get; }
    internal event EventHandler? ExpandRequested;
    internal event EventHandler? AutoStartChanged;

    /// <summary>
    /// These flags live on the workspace, not on the session, and the disposed flag does not guard
    /// them.
    /// </summary>
    internal bool IsAutoStartEnabled
    {
        get => GetWorkspaceBoolean(nameof(IsAutoStartEnabled));
        set => SetWorkspaceBoolean(nameof(IsAutoStartEnabled), value);
    }

    internal bool IsSettingsOpen
    {
        get => GetWorkspaceBoolean(nameof(IsSettingsOpen));
        set => SetWorkspaceBoolean(nameof(IsSettingsOpen), value);
    }

    internal bool IsExpanded
    {
        get => GetWorkspaceBoolean(nameof(IsExpanded));
        set => SetWorkspaceBoolean(nameof(IsExpanded), value);
    }

    internal bool IsApplied
    {
        get
        {
            if (disposed) return false;
            // A bool IsApplied on the session takes precedence; otherwise the answer is inferred
            // from the session's ViewModel.
            if (sessionType.GetProperty(nameof(IsApplied), BindingFlags.Public | BindingFlags.Instance)?.GetValue(session) is bool applied)
            {
                return applied;
            }

            var viewModel = sessionType.GetProperty("ViewModel", BindingFlags.Public | BindingFlags.Instance)?.GetValue(session);
            if (viewModel is null) return false;
            // True when the view model's private _keptFilterState field holds any non-null value;
            // a missing field counts as false.
            var hasKeptFilterState = viewModel.GetType().GetField("_keptFilterState", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(viewModel) is not null;
            var hasPendingDisplayChange = viewModel.GetType()
                .GetProperty("HasPendingDisplayChange", BindingFlags.Public | BindingFlags.Instance)
                ?.GetValue(viewModel) is bool pendingDisplayChange && pendingDisplayChange;
            // Example: kept state null and HasPendingDisplayChange true gives true; with no
            // ViewModel at all, the method has already returned false.
            return hasKeptFilterState || hasPendingDisplayChange;
        }
    }

    internal Task InitializeAsync()
    {
        return InvokeSessionTaskAsync("InitializeAsync");
    }

    internal bool SupportsRecoveryState
    {
        // Reports only whether the session type declares the property, so it stays true after
        // Dispose, while IsRecoveryPending then returns false.
        get => sessionType.GetProperty(nameof(IsRecoveryPending), BindingFlags.Public | BindingFlags.Instance) is not null;
    }

    internal bool IsRecoveryPending
    {
        get
        {
            if (disposed) return false;
            // A missing property or a non-bool value reads as false.
            return sessionType.GetProperty(nameof(IsRecoveryPending), BindingFlags.Public | BindingFlags.Instance)?.GetValue(session) is bool value
                && value;
        }
    }

    internal bool ShouldIgnoreDisplayEvents
    {
        get
        {
            if (disposed) return false;
            return sessionType.GetProperty(nameof(ShouldIgnoreDisplayEvents), BindingFlags.Public | BindingFlags.Instance)?.GetValue(session) is bool value
                && value;
        }
    }

    internal Task RetryRecoveryAsync()
    {
        return InvokeSessionTaskAsync("RetryRecoveryAsync");
    }

    internal Task EmergencyRestoreAsync()
    {
        return InvokeSessionTaskAsync("EmergencyRestoreAsync");
    }

    internal Task HandleDisplayEnvironmentChangedAsync()
    {
        return InvokeSessionTaskAsync("HandleDisplayEnvironmentChangedAsync");
    }

    internal Task BeginDisplayTransitionAsync()
    {
        return InvokeOptionalTransitionAsync("BeginDisplayTransitionAsync");
    }

    internal Task EndDisplayTransitionAsync()
    {
        return InvokeOptionalTransitionAsync("EndDisplayTransitionAsync");
    }

    /// <summary>
    /// Transition methods are optional: a session with no public parameterless method of that name
    /// completes at once. The disposed check still throws first.
    /// </summary>
    private Task InvokeOptionalTransitionAsync(string methodName)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        return sessionType.GetMethod(methodName, Type.EmptyTypes) is null
            ? Task.CompletedTask
            : InvokeSessionTaskAsync(methodName);
    }

    internal Task ApplyCurrentAndKeepAsync()
    {
        return InvokeSessionTaskAsync("ApplyCurrentAndKeepAsync");
    }

    /// <summary>
    /// Reaches the session overload taking one string, because InvokeSessionTaskAsync matches
    /// parameter types from each argument's runtime type.
    /// </summary>
    internal Task ApplyCurrentAndKeepAsync(string deviceLicenseJson)
    {
        return InvokeSessionTaskAsync("ApplyCurrentAndKeepAsync", deviceLicenseJson);
    }

    /// <summary>
    /// The flag is set before any other step, so a second call returns at once, including one made
    /// while the session is being disposed.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;

        // Unhooks the relays first, so the workspace stops calling into this object before the
        // session is torn down.
        if (expandRequestedEvent is not null && expandRequestedHandler is not null)
        {
            expandRequestedEvent.RemoveEventHandler(Workspace, expandRequestedHandler);
        }

        if (autoStartChangedEvent is not null && autoStartChangedHandler is not null)
        {
            autoStartChangedEvent.RemoveEventHandler(Workspace, autoStartChangedHandler);
        }

        // A session that implements IDisposable is disposed only through the interface. Otherwise
        // any public instance Dispose found by name is invoked with no arguments.
        if (session is IDisposable disposableSession)
        {
            disposableSession.Dispose();
            return;
        }

        sessionType.GetMethod(nameof(Dispose), BindingFlags.Public | BindingFlags.Instance)?.Invoke(session, null);
    }

    /// <summary>
    /// Re-raises with the workspace's original sender and args rather than this module.
    /// </summary>
    private void RelayExpandRequested(object? sender, EventArgs e)
    {
        ExpandRequested?.Invoke(sender, e);
    }

    private void RelayAutoStartChanged(object? sender, EventArgs e)
    {
        AutoStartChanged?.Invoke(sender, e);
    }

    /// <summary>
    /// Every session operation goes through here. The method must be public and instance, must
    /// return a Task, and must have parameters that match the arguments' runtime types exactly.
    /// </summary>
    private async Task InvokeSessionTaskAsync(string methodName, params object?[] arguments)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        // A null argument is typed as object. Example: ("json") gives [string]; no arguments gives
        // an empty array, which selects the parameterless overload.
        var parameterTypes = arguments.Select(argument => argument?.GetType() ?? typeof(object)).ToArray();
        var method = sessionType.GetMethod(methodName, BindingFlags.Public | BindingFlags.Instance, binder: null, parameterTypes, modifiers: null)
            ?? throw new MissingMethodException(sessionType.FullName, methodName);
        try
        {
            // Invoke takes null for a parameterless call. A non-Task return, null included, is
            // raised as InvalidOperationException.
            if (method.Invoke(session, arguments.Length == 0 ? null : arguments) is not Task task)
            {
                throw new InvalidOperationException(methodName + " 没有返回异步任务。");
            }

            // Resumes on the captured context, so a caller on the WPF dispatcher continues on the
            // UI thread.
            await task.ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            // Rethrows whatever GameFilterOptionalRuntime.Unwrap returns for the caught exception,
            // keeping that exception's own stack trace.
            ExceptionDispatchInfo.Capture(GameFilterOptionalRuntime.Unwrap(exception)).Throw();
            throw;
        }
    }

    /// <summary>
    /// A lenient read: a missing property or a non-bool value gives false.
    /// </summary>
    private bool GetWorkspaceBoolean(string propertyName)
    {
        return Workspace.GetType().GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance)?.GetValue(Workspace) is bool value && value;
    }

    /// <summary>
    /// A strict write, unlike the read: a missing property throws MissingMemberException, and
    /// SetValue throws if the property has no setter or does not take a bool.
    /// </summary>
    private void SetWorkspaceBoolean(string propertyName, bool value)
    {
        (Workspace.GetType().GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance)
            ?? throw new MissingMemberException(Workspace.GetType().FullName, propertyName))
            .SetValue(Workspace, value);
    }
}
