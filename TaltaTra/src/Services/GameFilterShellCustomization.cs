/*
 * Adjusts an already built filter workspace by walking its visual tree. Attach adds a notice
 * beside the auto-start check box, relabels each Custom scene radio button and wraps its command
 * in MembershipGuardedCommand. It also registers one ParameterAccessBinding per workspace, which
 * re-runs Refresh when the data context or its scene properties change. Refresh asks the access
 * callback, moves a denied Custom selection to a fallback scene, and enables or disables the
 * parameter controls. Only controls already in the visual tree are found, and calling Attach again
 * updates the callbacks instead of adding a second binding.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TaltaTra.Services;

internal static class GameFilterShellCustomization
{
    internal const string NoticeText = "真不影响任何性能的滤镜 iCC滤镜";
    private const string NoticeName = "GameFilterPerformanceNotice";

    internal static void Attach(
        FrameworkElement workspace,
        ResourceDictionary shellResources,
        Func<System.Threading.Tasks.Task<bool>> authorize,
        Func<bool> hasAccess,
        Action<Exception> reportFailure)
    {
        // Either the element name or the automation name is enough for a match; if neither is
        // found, no notice is added.
        var autoStartCheckBox = workspace.Descendants<CheckBox>()
            .FirstOrDefault(control => control.Name == "AutoStartFilterCheckBox" ||
                System.Windows.Automation.AutomationProperties.GetName(control) == "自动开启iCC滤镜");
        // The notice is added only when the check box's direct visual parent is a Grid with at
        // least three columns and holds no notice of this name yet, so repeated Attach calls do
        // not stack notices.
        if (autoStartCheckBox is not null &&
            VisualTreeHelper.GetParent(autoStartCheckBox) is Grid optionGrid &&
            optionGrid.ColumnDefinitions.Count >= 3 &&
            !optionGrid.Children.OfType<TextBlock>().Any(text => text.Name == NoticeName))
        {
            // The notice sits in its own column next to the check box and does not take part
            // in hit testing, so it never intercepts clicks.
            var notice = new TextBlock
            {
                Name = NoticeName,
                Text = NoticeText,
                FontFamily = new FontFamily("Microsoft YaHei UI"),
                FontSize = 12,
                FontWeight = FontWeights.Normal,
                Foreground = new SolidColorBrush(Color.FromRgb(111, 143, 171)),
                Margin = new Thickness(12, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxHeight = 38,
                IsHitTestVisible = false,
                ClipToBounds = true
            };
            System.Windows.Automation.AutomationProperties.SetName(notice, NoticeText);
            // Column 1 always exists here because of the three-column check above.
            Grid.SetColumn(notice, 1);
            optionGrid.Children.Add(notice);
        }

        // Locate the Custom option within the App's existing filter group and never expose
        // its parameter as user-facing text.
        foreach (var radioButton in SceneButtons(workspace)
            .Where(button => string.Equals(button.CommandParameter?.ToString(), "Custom", StringComparison.Ordinal)))
        {
            // Buttons are matched by the ordinal string form of CommandParameter, so a value
            // differing only in case is left untouched.
            radioButton.Content = "自定义滤镜";
            // A missing resource or one that is not a DataTemplate gives null here, and the plain
            // content is shown.
            radioButton.ContentTemplate = shellResources["VipContentTemplate"] as DataTemplate;
            // A fixed width keeps the premium badge inside the option.
            radioButton.Width = 98;
            System.Windows.Automation.AutomationProperties.SetName(radioButton, "自定义滤镜");
            // Wrapping is skipped when there is no command or it is already guarded, so repeated
            // Attach calls never nest guards.
            if (radioButton.Command is not null and not MembershipGuardedCommand)
            {
                // Non-members and expired-session users keep visibility, but cannot switch or load Custom.
                radioButton.Command = new MembershipGuardedCommand(
                    radioButton.Command, authorize, hasAccess,
                    () => RestoreSceneSelection(workspace), reportFailure);
            }
        }

        // The table is keyed by the workspace instance: an existing binding keeps its
        // subscriptions and only swaps callbacks, while a new binding subscribes in its
        // constructor.
        if (ParameterAccessBindings.TryGetValue(workspace, out var existingBinding))
        {
            existingBinding.UpdateCallbacks(hasAccess, reportFailure);
        }
        else
        {
            var binding = new ParameterAccessBinding(workspace, hasAccess, reportFailure);
            ParameterAccessBindings.Add(workspace, binding);
        }
        ParameterAccessBindings.TryGetValue(workspace, out var currentBinding);
        // Refresh runs at once so the controls match access at attach time, not only after the
        // next property change.
        currentBinding?.Refresh();
    }

    internal static void RefreshParameterEditAccess(FrameworkElement workspace)
    {
     // Does nothing for a workspace that was never passed to Attach.
     if (ParameterAccessBindings.TryGetValue(workspace, out var binding))
        {
            binding.Refresh();
        }
    }

    // When membership expires while Custom is selected, return this single mutually-exclusive
    // scene back to the App's existing fallback.
    internal static void ResetExpiredCustomSelection(FrameworkElement workspace)
    {
        // Returns unless a Scene button with parameter Custom is currently checked.
        if (!SceneButtons(workspace).Any(button =>
                button.CommandParameter?.ToString() == "Custom" && button.IsChecked == true))
        {
            return;
        }

        // Natural is preferred, then Training; if neither exists or its command cannot run now,
        // the selection stays, but the settings toggle below is still closed.
        var fallback = SceneButtons(workspace).FirstOrDefault(button =>
                           button.CommandParameter?.ToString() == "Natural")
                       ?? SceneButtons(workspace).FirstOrDefault(button =>
                           button.CommandParameter?.ToString() == "Training");
        if (fallback?.Command?.CanExecute(fallback.CommandParameter) == true)
        {
            fallback.Command.Execute(fallback.CommandParameter);
            // After the fallback command runs, bound IsChecked values are pushed back into the
            // buttons so the visuals follow the view model.
            RestoreSceneSelection(workspace);
        }

        // Expiry also closes the integrated settings view.
        foreach (var settingsToggle in workspace.Descendants<System.Windows.Controls.Primitives.ToggleButton>()
            .Where(toggle => toggle is not RadioButton && toggle.Name == "SettingsToggle"))
        {
            // SetCurrentValue changes the value without replacing a binding on the toggle.
            settingsToggle.SetCurrentValue(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, false);
        }
    }

    private static void RestoreSceneSelection(FrameworkElement workspace)
    {
        // Preserve the existing App selection after a blocked click on a locked Custom action.
        foreach (var radioButton in SceneButtons(workspace))
        {
            // UpdateTarget re-reads IsChecked from its source, discarding the checked state a
            // blocked click left on the control; buttons without an IsChecked binding are
            // unchanged.
            radioButton.GetBindingExpression(RadioButton.IsCheckedProperty)?.UpdateTarget();
        }
    }

    /// <summary>
    /// Only radio buttons in group Scene count, so other radio buttons with a Custom parameter are
    /// ignored.
    /// </summary>
    private static IEnumerable<RadioButton> SceneButtons(DependencyObject workspace) =>
        workspace.Descendants<RadioButton>().Where(button => button.GroupName == "Scene");

    /// <summary>
    /// Lazy depth-first walk: the root itself is never yielded, and a matching child is still
    /// searched for nested matches.
    /// </summary>
    private static IEnumerable<T> Descendants<T>(this DependencyObject root) where T : DependencyObject
    {
        for (var index = 0; index < VisualTreeHelper.GetChildrenCount(root); index++)
        {
            var child = VisualTreeHelper.GetChild(root, index);
            if (child is T match)
            {
                yield return match;
            }

            foreach (var nested in child.Descendants<T>())
            {
                yield return nested;
            }
        }
    }

    // One binding per workspace observes the view model and keeps the parameter controls'
    // enabled state in line with the current access.
    private static readonly ConditionalWeakTable<FrameworkElement, ParameterAccessBinding> ParameterAccessBindings = new();

    private sealed class ParameterAccessBinding
    {
        private readonly FrameworkElement workspace;
        /// <summary>
        /// Created once and handed to the view model, so the view model keeps calling the same
        /// delegate while UpdateCallbacks swaps the callbacks it reads.
        /// </summary>
        private readonly Func<bool> liveAccessCheck;
        private Func<bool> hasAccess;
        private Action<Exception> reportFailure;
        private INotifyPropertyChanged? observedViewModel;
        /// <summary>
        /// Blocks re-entry, since Refresh runs fallback commands and view model methods that can
        /// raise PropertyChanged and call Refresh again.
        /// </summary>
        private bool refreshing;

        internal ParameterAccessBinding(FrameworkElement workspace, Func<bool> hasAccess, Action<Exception> reportFailure)
        {
            this.workspace = workspace;
            this.hasAccess = hasAccess;
            this.reportFailure = reportFailure;
            liveAccessCheck = CheckAccess;
            workspace.DataContextChanged += OnDataContextChanged;
            BindViewModel();
        }

        internal void UpdateCallbacks(Func<bool> access, Action<Exception> failure)
        {
            hasAccess = access;
            reportFailure = failure;
        }

        /// <summary>
        /// An exception from the access callback is reported and treated as a denial, so a failing
        /// check locks the controls.
        /// </summary>
        private bool CheckAccess()
        {
            try
            {
                return hasAccess();
            }
            catch (Exception error)
            {
                reportFailure(error);
                return false;
            }
        }

        private void OnDataContextChanged(object? sender, DependencyPropertyChangedEventArgs e)
        {
            BindViewModel();
            Refresh();
        }

        private void BindViewModel()
        {
            // The old view model is unsubscribed first so it stops triggering refreshes after the
            // data context changes.
            if (observedViewModel is not null)
            {
                observedViewModel.PropertyChanged -= OnPropertyChanged;
            }
            observedViewModel = workspace.DataContext as INotifyPropertyChanged;
            if (observedViewModel is not null)
            {
                observedViewModel.PropertyChanged += OnPropertyChanged;
            }
            var viewModel = workspace.DataContext;
            // Found by reflection with an exact Func<bool> parameter; a view model without that
            // method is skipped silently.
            viewModel?.GetType()
                .GetMethod("SetCustomParameterAccessCheck", [typeof(Func<bool>)])?
                .Invoke(viewModel, [liveAccessCheck]);
        }

        private void OnPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // A null or empty property name means all properties changed, so it also triggers a
            // refresh.
            if (e.PropertyName is "SelectedScene" or "IsCustomSceneSelected" or null or "")
            {
                Refresh();
            }
        }

        internal void Refresh()
        {
            if (refreshing)
            {
                return;
            }

            refreshing = true;
            try
            {
                // This local hides the field of the same name and holds the guarded result, not
                // the callback.
                var hasAccess = CheckAccess();
                if (!hasAccess)
                {
                    // A denied check first moves a checked Custom scene to the fallback, before
                    // SelectedScene is read below.
                    ResetExpiredCustomSelection(workspace);
                }

                // Parameter editing is only enabled while Custom is selected and access is granted.
                var viewModel = workspace.DataContext;
                // Skipped for view models without a parameterless RefreshParameterEditAccess.
                viewModel?.GetType()
                    .GetMethod("RefreshParameterEditAccess", Type.EmptyTypes)?
                    .Invoke(viewModel, null);
                // Example: access granted and SelectedScene converting to Custom gives true;
                // denied access gives false whatever the scene.
                var isCustom = hasAccess &&
                    string.Equals(viewModel?.GetType().GetProperty("SelectedScene")?.GetValue(viewModel)?.ToString(),
                        "Custom", StringComparison.Ordinal);
                foreach (var element in workspace.Descendants<FrameworkElement>())
                {
                    // Matched by the runtime type's short name, so any type named ParameterSlider
                    // or ToneCurveControl qualifies regardless of namespace.
                    var kind = (element as object).GetType().Name ?? string.Empty;
                    // The protection check box and reset button are found by exact string content;
                    // non-string content never matches.
                    var isProtectionToggle = element is CheckBox checkbox &&
                        checkbox.Content as string == "高光保护";
                    var isReset = element is Button button && button.Content as string == "重置";
                    if (kind is "ParameterSlider" or "ToneCurveControl" || isProtectionToggle || isReset)
                    {
                        // SetCurrentValue keeps any IsEnabled binding on the control in place.
                        element.SetCurrentValue(UIElement.IsEnabledProperty, isCustom);
                    }
                }
            }
            catch (Exception error)
            {
                reportFailure(error);
            }
            finally
            {
                // Cleared in finally so an exception cannot leave the flag set and block every
                // later refresh.
                refreshing = false;
            }
        }
    }
}
