/*
 * Hosts the companion's pages in one control and keeps the access callbacks, authorization values
 * and shared state that the other parts of this class read. The shell first supplies access
 * callbacks and, before the plugin is built, optional authorization values;
 * EnsurePluginInitializedAsync reads those values once when it creates the plugin. Access has two
 * tiers: membership (HasFeatureAccess) and free (HasFreeFeatureAccess). Each tier has a request
 * variant that returns at once when access is already held, otherwise calls the shell, and in most
 * paths checks again afterwards. Two nested provider classes serialize an authorization
 * expectation to JSON, pass it to the shell callback and turn the JSON reply back into a result
 * record.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Windows.Media;
using System.Security;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Automation;
using ZENBEREX.SystemCompanion.Contracts;
using ZENBEREX.SystemCompanion.Components;
using ZENBEREX.SystemCompanion.Plugin;
using ZENBEREX.SystemCompanion.SystemLoad.Models;
using ZENBEREX.SystemCompanion.Runtime;
using ZENBEREX.SystemCompanion.Runtime.Modules.SystemCompanion.SystemLoadOptimization;
using ZENBEREX.SystemCompanion.Runtime.Modules.SystemCompanion.SystemProtection;
using Microsoft.Win32;

namespace TaltaTra;

public partial class SystemCompanionHost : UserControl
{
    /// <summary>
    /// Both callbacks must be non-null. The checks run in order, so hasAccess is already stored
    /// when a null requestAccess throws.
    /// </summary>
    public void SetFeatureAccessCallbacks(Func<bool> hasAccess, Func<Task<bool>> requestAccess)
    {
        hasFeatureAccess = hasAccess ?? throw new ArgumentNullException(nameof(hasAccess));
        requestFeatureAccess = requestAccess ?? throw new ArgumentNullException(nameof(requestAccess));
    }

    /// <summary>
    /// Stores the free-tier pair under the same null rules as the membership pair;
    /// RequestFreeFeatureAccessAsync later rechecks hasAccess after requestAccess reports success.
    /// </summary>
    public void SetFreeFeatureAccessCallbacks(Func<bool> hasAccess, Func<Task<bool>> requestAccess)
    {
        hasFreeFeatureAccess = hasAccess ?? throw new ArgumentNullException(nameof(hasAccess));
        requestFreeFeatureAccess = requestAccess ?? throw new ArgumentNullException(nameof(requestAccess));
    }

    /// <summary>
    /// Must run before the plugin is built. The session ID must be non-blank, at most 256
    /// characters long and free of CR and LF; a 257-character ID, for example, throws
    /// ArgumentException.
    /// </summary>
    public void SetCapabilityAuthorizationCallback(
        string componentBuildId,
        string shellSessionId,
        Func<string, Task<string>> authorize)
    {
        // Refused after initialization because the plugin has already been built from the stored
        // values, so a later change could not reach it.
        if (pluginInitialized)
            throw new InvalidOperationException("System companion capability provider is already initialized.");
        capabilityBuildId = !string.IsNullOrWhiteSpace(componentBuildId)
            ? componentBuildId
            : throw new ArgumentException("Component BuildId is required.", nameof(componentBuildId));
        capabilityShellSessionId = !string.IsNullOrWhiteSpace(shellSessionId)
            && shellSessionId.Length <= 256
            && shellSessionId.IndexOfAny(['\r', '\n']) < 0
            ? shellSessionId
            : throw new ArgumentException("Shell session ID is invalid.", nameof(shellSessionId));
        capabilityAuthorizationCallback = authorize
            ?? throw new ArgumentNullException(nameof(authorize));
    }

    /// <summary>
    /// When all six values are set, EnsurePluginInitializedAsync builds the plugin with a
    /// ShellDeviceLicenseProvider; otherwise it builds the default plugin. Here the session ID only
    /// has to be non-blank, with no length or line-break check.
    /// </summary>
    public void SetDeviceLicenseAuthorizationCallback(
        string componentBuildId,
        Func<string> accountId,
        string deviceBindingHash,
        string shellSessionId,
        string sessionPipeName,
        Func<string, Task<string>> authorize)
    {
        if (pluginInitialized)
            throw new InvalidOperationException(
                "System companion is already initialized.");

        capabilityBuildId = !string.IsNullOrWhiteSpace(componentBuildId)
            ? componentBuildId
            : throw new ArgumentException("Component BuildId is required.", nameof(componentBuildId));
        // Kept as a delegate rather than a string, so ShellDeviceLicenseProvider.AccountId reads
        // the current account on every access, even after initialization.
        deviceLicenseAccountId = accountId
            ?? throw new ArgumentNullException(nameof(accountId));
        deviceLicenseBindingHash = !string.IsNullOrWhiteSpace(deviceBindingHash)
            ? deviceBindingHash
            : throw new ArgumentException(
                "Device binding hash is required.",
                nameof(deviceBindingHash));
        capabilityShellSessionId = !string.IsNullOrWhiteSpace(shellSessionId)
            ? shellSessionId
            : throw new ArgumentException(
                "Shell session ID is required.",
                nameof(shellSessionId));
        deviceLicenseSessionPipeName = !string.IsNullOrWhiteSpace(sessionPipeName)
            ? sessionPipeName
            : throw new ArgumentException(
                "Session pipe name is required.",
                nameof(sessionPipeName));
        capabilityAuthorizationCallback = authorize
            ?? throw new ArgumentNullException(nameof(authorize));
    }

    /// <summary>
    /// A missing callback counts as no access, because the null from ?. is not equal to true.
    /// </summary>
    private bool HasFeatureAccess() => hasFeatureAccess?.Invoke() == true;

    /// <summary>
    /// Returns true without prompting when access is already held. With no request callback it
    /// returns false; otherwise the callback's answer is used as given, with no recheck.
    /// </summary>
    private async Task<bool> RequestFeatureAccessAsync()
    {
        if (HasFeatureAccess()) return true;
        return requestFeatureAccess is not null && await requestFeatureAccess();
    }

    private bool HasFreeFeatureAccess() => hasFreeFeatureAccess?.Invoke() == true;

    /// <summary>
    /// Unlike the membership tier, this checks HasFreeFeatureAccess again after the request reports
    /// success, so a request that returns true without granting access still yields false.
    /// </summary>
    private async Task<bool> RequestFreeFeatureAccessAsync()
    {
        if (HasFreeFeatureAccess()) return true;
        return requestFreeFeatureAccess is not null
            && await requestFreeFeatureAccess()
            && HasFreeFeatureAccess();
    }

    /// <summary>
    /// Decides which access tier a confirmation needs. A popup-ad scan that is still busy counts as
    /// member-only even after its page has been left.
    /// </summary>
    private bool IsMemberOnlyPageVisible()
    {
        return SystemProtectionPage.Visibility == Visibility.Visible ||
            PopupAdScanPage.Visibility == Visibility.Visible ||
            SystemCrashReportPage.Visibility == Visibility.Visible ||
            popupAdScanViewModel?.IsBusy == true;
    }

    private bool HasConfirmationAccess(bool membershipRequired)
    {
        // Refuses once shutdown has begun, so a confirmation that finishes during ShutdownAsync
        // cannot approve an action.
        if (disposed || lifetime.IsCancellationRequested) return false;
        return membershipRequired
            ? HasFeatureAccess()
            : HasFreeFeatureAccess();
    }

    private async Task<bool> RequestConfirmationAccessAsync(bool membershipRequired)
    {
        bool granted = membershipRequired
            ? await RequestFeatureAccessAsync()
            : await RequestFreeFeatureAccessAsync();
        // Checked again after the await, because access or the lifetime can change while the
        // request is pending.
        return granted && HasConfirmationAccess(membershipRequired);
    }

    private async Task<bool> RequestSystemProtectionAccessAsync()
    {
        // Checks disposal and access again after a possibly long request, and requires all three
        // checks to pass.
        return await RequestFeatureAccessAsync()
            && !disposed && !lifetime.IsCancellationRequested
            && HasFeatureAccess();
    }

    /// <summary>
    /// May be called from any thread. When membership access is gone, it moves only the three
    /// protection pages back to the dashboard and leaves other pages as they are.
    /// </summary>
    public void EnforceSystemProtectionFeatureAccess()
    {
        if (!Dispatcher.CheckAccess())
        {
            // BeginInvoke queues the call on the UI thread; the caller does not wait for it to
            // run.
            _ = Dispatcher.BeginInvoke(EnforceSystemProtectionFeatureAccess);
            return;
        }
        if (disposed || HasFeatureAccess()) return;
        if (SystemProtectionPage.Visibility == Visibility.Visible ||
            PopupAdScanPage.Visibility == Visibility.Visible ||
            SystemCrashReportPage.Visibility == Visibility.Visible)
            TryReturnToDashboard();
    }

    /// <summary>
    /// Wraps the protection title in a horizontal row with a badge and keeps the title's slot in
    /// its parent panel. It does nothing when the title is not found or its parent is not a Panel.
    /// </summary>
    private void AddSystemProtectionVipBadge()
    {
        TextBlock title = FindSystemProtectionTitle(Dashboard);
        if (title?.Parent is not Panel parent) return;

        // The index is taken before removal so that the Insert below puts the row back in the same
        // position.
        int index = parent.Children.IndexOf(title);
        parent.Children.RemoveAt(index);
        var titleRow = new StackPanel { Orientation = Orientation.Horizontal };
        titleRow.Children.Add(title);
        var badge = new TextBlock
        {
            Text = "V",
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 12,
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(Color.FromRgb(255, 90, 104)),
            Margin = new Thickness(6, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip = "VIP专享"
        };
        AutomationProperties.SetName(badge, "VIP专享");
        // Visibility follows a dynamic resource key, so whoever defines that resource decides
        // whether the badge shows.
        badge.SetResourceReference(UIElement.VisibilityProperty, "VipFeatureBadgeVisibility");
        titleRow.Children.Add(badge);
        parent.Children.Insert(index, titleRow);
    }

    /// <summary>
    /// Depth-first search of the logical tree. It returns the first TextBlock whose text matches
    /// the fixed title exactly, or null when none matches.
    /// </summary>
    private static TextBlock FindSystemProtectionTitle(DependencyObject root)
    {
        if (root is TextBlock text && text.Text == "系统保护、隐藏流氓软件卸载")
            return text;
        foreach (object child in LogicalTreeHelper.GetChildren(root))
        {
            if (child is DependencyObject dependencyChild)
            {
                var match = FindSystemProtectionTitle(dependencyChild);
                if (match is not null) return match;
            }
        }
        return null;
    }

    /// <summary>
    /// Given to the plugin when the host session is created, so the plugin's confirmations and
    /// folder pickers go through this control.
    /// </summary>
    private readonly ISystemLoadPromptService prompt;
    /// <summary>
    /// The plugin, session and four view models stay null until EnsurePluginInitializedAsync
    /// succeeds, and are then assigned together.
    /// </summary>
    private ISystemCompanionPluginV2 plugin;
    private ISystemCompanionHostSessionV1 hostSession;
    private SystemLoadOptimizationViewModel systemLoadViewModel;
    private DesktopApplicationMigrationViewModel applicationMigrationViewModel;
    private PopupAdScanViewModel popupAdScanViewModel;
    private SystemCrashReportViewModel systemCrashReportViewModel;
    private readonly WindowsSystemStatusProvider systemStatusProvider = new();
    private Func<bool> hasFeatureAccess;
    private Func<Task<bool>> requestFeatureAccess;
    private Func<bool> hasFreeFeatureAccess;
    private Func<Task<bool>> requestFreeFeatureAccess;
    /// <summary>
    /// Authorization values that EnsurePluginInitializedAsync reads only once, when it builds the
    /// plugin.
    /// </summary>
    private string capabilityBuildId;
    private string capabilityShellSessionId;
    private Func<string, Task<string>> capabilityAuthorizationCallback;
    private Func<string> deviceLicenseAccountId;
    private string deviceLicenseBindingHash;
    private string deviceLicenseSessionPipeName;
    /// <summary>
    /// While above zero, ShellPromptService answers from current access without showing the
    /// overlay. It is a counter so that overlapping silent runs nest correctly.
    /// </summary>
    private int silentConfirmationScopeDepth;
    /// <summary>
    /// Holds tasks started through TrackOperation until they finish; ShutdownAsync waits for
    /// whatever is still here.
    /// </summary>
    private readonly HashSet<Task> activeOperations = [];
    /// <summary>
    /// Cancelled at shutdown. Its token is passed to every plugin and session call.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// A single-slot semaphore, so only one plugin initialization runs at a time.
    /// </summary>
    private readonly SemaphoreSlim pluginInitializationGate = new(1, 1);
    /// <summary>
    /// Set when activation starts and cleared when activation fails or loads only partly, so a
    /// later ActivateAsync call retries.
    /// </summary>
    private bool dashboardLoaded;
    private bool pluginInitialized;
    /// <summary>
    /// Drops dashboard clicks while a navigation is already running.
    /// </summary>
    private bool dashboardNavigationBusy;
    /// <summary>
    /// Counts overlapping busy scopes; the dashboard stays disabled while it is above zero.
    /// </summary>
    private int dashboardBusyScopeDepth;
    /// <summary>
    /// Limits automatic cleanup to one run per instance unless the run is forced.
    /// </summary>
    private bool automaticCleanupRan;
    private bool disposed;
    /// <summary>
    /// The result of the pending overlay; null when no confirmation is open.
    /// </summary>
    private TaskCompletionSource<bool> confirmationCompletion;

    public SystemCompanionHost()
    {
        // Must run first, because the named pages exist only after the markup is loaded.
        InitializeComponent();
        RemoveComponentRootFrame(Dashboard);
        RemoveComponentRootFrame(SystemLoadPage);
        RemoveComponentRootFrame(CacheCleanupPage);
        RemoveComponentRootFrame(ApplicationMigrationPage);
        RemoveComponentRootFrame(SystemProtectionPage);
        RemoveComponentRootFrame(PopupAdScanPage);
        RemoveComponentRootFrame(SystemCrashReportPage);
        AddSystemProtectionVipBadge();
        prompt = new ShellPromptService(this);
        SubscribeEvents();
    }

    /// <summary>
    /// V1 authorization always refuses. V2 production authorization checks the shell session, then
    /// sends the expectation to the shell callback as JSON and reads the reply.
    /// </summary>
    private sealed class ShellCapabilityProvider(
        string shellSessionId,
        Func<string, Task<string>> authorize) : IComponentCapabilityProviderV2
    {
        /// <summary>
        /// Writes camelCase names and matches names case-insensitively on read, so the reply's
        /// property casing does not have to match.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true
        };

        public string ShellSessionId { get; } = shellSessionId;

        public ValueTask<CapabilityAuthorizationResultV1> AuthorizeAsync(
            CapabilityExpectationV1 expectation,
            CancellationToken cancellationToken = default)
        {
            // Every V1 request fails with ProviderUnavailable unless it has been cancelled.
            cancellationToken.ThrowIfCancellationRequested();
            return ValueTask.FromResult(new CapabilityAuthorizationResultV1(
                false,
                CapabilityFailureCodeV1.ProviderUnavailable,
                null,
                "Production capability V2 is required for system companion mutations."));
        }

        public async ValueTask<CapabilityAuthorizationResultV2> AuthorizeProductionAsync(
            CapabilityExpectationV2 expectation,
            CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Ordinal comparison; on a mismatch the request is rejected before the callback is
            // ever called.
            if (!string.Equals(expectation.ShellSessionId, ShellSessionId, StringComparison.Ordinal))
                return new CapabilityAuthorizationResultV2(
                    false,
                    CapabilityFailureCodeV1.ShellBindingMismatch,
                    null,
                    null,
                    "Shell session binding did not match.");
            try
            {
                string expectationJson = JsonSerializer.Serialize(expectation, JsonOptions);
                // WaitAsync stops waiting when the token is cancelled, but it does not stop the
                // callback itself.
                string resultJson = await authorize(expectationJson).WaitAsync(cancellationToken);
                // A reply of literal null yields InvalidResponse; malformed JSON throws and falls
                // into the general catch.
                return JsonSerializer.Deserialize<CapabilityAuthorizationResultV2>(
                    resultJson,
                    JsonOptions) ?? new CapabilityAuthorizationResultV2(
                        false,
                        CapabilityFailureCodeV1.InvalidResponse,
                        null,
                        null,
                        "Shell capability response was empty.");
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown rather than turned into a failure result.
                throw;
            }
            catch
            {
                // Serialization errors, callback exceptions and malformed JSON all become
                // ProviderUnavailable, and the exception details are discarded.
                return new CapabilityAuthorizationResultV2(
                    false,
                    CapabilityFailureCodeV1.ProviderUnavailable,
                    null,
                    null,
                    "Shell capability provider was unavailable.");
            }
        }
    }

    /// <summary>
    /// Forwards device-license requests to the shell callback. The reply is expected in the
    /// DeviceLicenseBridgeResponse JSON shape.
    /// </summary>
    private sealed class ShellDeviceLicenseProvider(
        Func<string> accountId,
        string deviceBindingHash,
        string shellSessionId,
        string sessionPipeName,
        Func<string, Task<string>> authorize) : IDeviceLicenseProviderV1
    {
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true
        };

        /// <summary>
        /// Calls the delegate on every read instead of storing one value.
        /// </summary>
        public string AccountId => accountId();

        public string DeviceBindingHash { get; } = deviceBindingHash;

        public string ShellSessionId { get; } = shellSessionId;

        public string SessionPipeName { get; } = sessionPipeName;

        public async ValueTask<DeviceLicenseAuthorizationResultV1> GetDeviceLicenseAsync(
            DeviceLicenseExpectationV1 expectation,
            CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                string expectationJson = JsonSerializer.Serialize(expectation, JsonOptions);
                string responseJson = await authorize(expectationJson).WaitAsync(cancellationToken);
                var response = JsonSerializer.Deserialize<DeviceLicenseBridgeResponse>(responseJson, JsonOptions);
                // Succeeds only when Success is true and LicenseJson is non-null. Success with a
                // null LicenseJson fails with the reply's own Failure code, which is cast straight
                // to CapabilityFailureCodeV1.
                return response is not null && response.Success && response.LicenseJson is not null
                    ? new DeviceLicenseAuthorizationResultV1(
                        true,
                        CapabilityFailureCodeV1.None,
                        response.LicenseJson,
                        null)
                    : new DeviceLicenseAuthorizationResultV1(
                        false,
                        response is null
                            ? CapabilityFailureCodeV1.InvalidResponse
                            : (CapabilityFailureCodeV1)response.Failure,
                        null,
                        response?.Message ?? "System companion authorization failed.");
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception exception)
            {
                // Unlike the capability provider, this passes the exception message back in the
                // result.
                return new DeviceLicenseAuthorizationResultV1(
                    false,
                    CapabilityFailureCodeV1.ProviderUnavailable,
                    null,
                    exception.Message);
            }
        }
    }

    /// <summary>
    /// The JSON reply shape from the shell callback; Failure holds the numeric failure code.
    /// </summary>
    private sealed record DeviceLicenseBridgeResponse(
        bool Success,
        int Failure,
        string LicenseJson,
        string Message);
}
