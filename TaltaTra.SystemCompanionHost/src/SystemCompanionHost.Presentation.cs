/*
 * Runs the in-control confirmation overlay and the prompt service the plugin calls for
 * confirmations and folder selection. ShellPromptService picks the access tier from the visible
 * page, requests access, shows the overlay, and checks access again after the user answers. Only
 * one confirmation is open at a time; starting a new one resolves the previous one as declined.
 */
using System;
using System.Security;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using ZENBEREX.SystemCompanion.SystemLoad.Models;
using ZENBEREX.SystemCompanion.Runtime;
using ZENBEREX.SystemCompanion.Runtime.Modules.SystemCompanion.SystemLoadOptimization;
using ZENBEREX.SystemCompanion.Runtime.Modules.SystemCompanion.SystemProtection;
using Orientation = System.Windows.Controls.Orientation;

namespace TaltaTra;

public partial class SystemCompanionHost
{
    private async Task<bool> ShowConfirmationAsync(string title, string message)
    {
        // Marshals to the UI thread; the double await unwraps the Task<Task<bool>> that
        // InvokeAsync returns.
        if (!Dispatcher.CheckAccess())
            return await await Dispatcher.InvokeAsync(() => ShowConfirmationAsync(title, message));

        // A confirmation that is still pending resolves as declined before it is replaced.
        confirmationCompletion?.TrySetResult(false);
        confirmationCompletion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        (string resolvedTitle, string resolvedMessage) = SystemHomeOptimizationPolicy.Confirmation(title, message);
        SystemConfirmTitleText.Text = resolvedTitle;
        SystemConfirmMessageText.Text = resolvedMessage;
        SystemConfirmOverlay.Visibility = Visibility.Visible;
        return await confirmationCompletion.Task;
    }

    private void SystemConfirmCancelButton_Click(object sender, RoutedEventArgs e) =>
        CompleteConfirmation(false);

    private void SystemConfirmAcceptButton_Click(object sender, RoutedEventArgs e) =>
        CompleteConfirmation(true);

    private void CompleteConfirmation(bool accepted)
    {
        SystemConfirmOverlay.Visibility = Visibility.Collapsed;
        var completion = confirmationCompletion;
        // The field is cleared before completion, so code that continues from the result and opens
        // a new confirmation is not wiped out.
        confirmationCompletion = null;
        completion?.TrySetResult(accepted);
    }

    /// <summary>
    /// Sets the border thickness to zero on a root Border, or on the Border inside a one-child root
    /// Grid; other layouts are left unchanged.
    /// </summary>
    private static void RemoveComponentRootFrame(ContentControl page)
    {
        if (page.Content is Border border)
            border.BorderThickness = new Thickness(0);
        else if (page.Content is Grid { Children.Count: 1 } grid &&
                 grid.Children[0] is Border innerBorder)
            innerBorder.BorderThickness = new Thickness(0);
    }

    private sealed class ShellPromptService(SystemCompanionHost owner) : ISystemLoadPromptService
    {
        public Task<bool> ConfirmAsync(string title, string message)
        {
            return owner.Dispatcher.CheckAccess()
                ? ConfirmCoreAsync()
                : owner.Dispatcher.InvokeAsync(ConfirmCoreAsync).Task.Unwrap();

            Task<bool> ConfirmCoreAsync()
            {
                // The tier is chosen from what is visible at the moment the prompt arrives.
                bool membershipRequired = owner.IsMemberOnlyPageVisible();
                // Silent runs skip both the access request and the overlay.
                if (owner.silentConfirmationScopeDepth > 0)
                    return Task.FromResult(owner.HasConfirmationAccess(membershipRequired));
                return ConfirmAfterFreshAccessAsync(membershipRequired);
            }

            async Task<bool> ConfirmAfterFreshAccessAsync(bool membershipRequired)
            {
                if (!await owner.RequestConfirmationAccessAsync(membershipRequired))
                    return false;
                // Access is checked again after the user answers, since it can change while the
                // overlay is open.
                return await owner.ShowConfirmationAsync(title, message)
                    && owner.HasConfirmationAccess(membershipRequired);
            }
        }

        public string SelectFolder(string title, string initialDirectory = null)
        {
            var dialog = new OpenFolderDialog
            {
                Title = title,
                InitialDirectory = initialDirectory ?? string.Empty,
                Multiselect = false
            };
            // Returns null when the dialog is cancelled.
            return dialog.ShowDialog(Window.GetWindow(owner)) == true ? dialog.FolderName : null;
        }
    }
}
