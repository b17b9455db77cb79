/*
 * Switches between the game companion pages by a page key taken from the clicked button's Tag.
 * Visiting a page also starts that page's refresh. Visibility, the placeholder title and the
 * button styles are all derived from selectedValorantCompanionPage in one pass, so that field is
 * the single source of which page is shown.
 */
using System;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Forms = System.Windows.Forms;
using TaltaTra.Components;
using TaltaTra.Components.AimTrainer;
using TaltaTra.Services;

namespace TaltaTra;

public partial class MainWindow
{
    private void ValorantCompanionPageButton_Click(object sender, RoutedEventArgs e)
    {
        // Only elements whose Tag is a string switch pages; other senders are ignored.
        if (sender is FrameworkElement element && element.Tag is string page)
        {
            selectedValorantCompanionPage = page;
            UpdateValorantCompanionPageVisibility();
            if (string.Equals(page, "A", StringComparison.OrdinalIgnoreCase))
            {
                // These refreshes are called without awaiting, so the click handler returns before
                // they finish.
                RefreshGameCompanionASystemStateAsync();
            }
            if (string.Equals(page, "D", StringComparison.OrdinalIgnoreCase))
            {
                RefreshEqFootstepStatusAsync();
            }
            if (string.Equals(page, "C", StringComparison.OrdinalIgnoreCase))
            {
                // Passes true for the repair-download argument, unlike the startup path, which
                // loads with false.
                EnsureGameFilterLoadedAsync(true);
            }
        }
    }

    private void UpdateValorantCompanionPageVisibility()
    {
        // Keys are compared case-insensitively here, but the title switch below matches exactly,
        // so a key such as "a" shows page A with the default title.
        var isA = string.Equals(selectedValorantCompanionPage, "A", StringComparison.OrdinalIgnoreCase);
        var isB = string.Equals(selectedValorantCompanionPage, "B", StringComparison.OrdinalIgnoreCase);
        var isC = string.Equals(selectedValorantCompanionPage, "C", StringComparison.OrdinalIgnoreCase);
        var isGame43 = string.Equals(selectedValorantCompanionPage, "game43", StringComparison.OrdinalIgnoreCase);
        var isD = string.Equals(selectedValorantCompanionPage, "D", StringComparison.OrdinalIgnoreCase);
        ValorantPageAPanel.Visibility = isA ? Visibility.Visible : Visibility.Collapsed;
        AimTrainerPanel.Visibility = isB ? Visibility.Visible : Visibility.Collapsed;
        GameFilterPanel.Visibility = isC ? Visibility.Visible : Visibility.Collapsed;
        Game43InfoBar.Visibility = isGame43 ? Visibility.Visible : Visibility.Collapsed;
        Game43SettingsCard.Visibility = isGame43 ? Visibility.Visible : Visibility.Collapsed;
        EqFootstepPanel.Visibility = isD ? Visibility.Visible : Visibility.Collapsed;
        // The placeholder appears for any key that matches no page, including null.
        ValorantCompanionPlaceholder.Visibility = !isA && !isB && !isC && !isGame43 && !isD
            ? Visibility.Visible
            : Visibility.Collapsed;
        if (isB)
        {
            // Scores are reloaded from the host every time page B is shown.
            AimTrainerPanel.RefreshScoresFromHost();
        }
        ValorantCompanionPlaceholderTitle.Text = selectedValorantCompanionPage switch
        {
            "A" => "游戏优化",
            "B" => "练枪练枪",
            "C" => "游戏滤镜",
            _ => "游戏优化"
        };
        SetValorantPageButtonStyle(ValorantPageAButton, "A");
        SetValorantPageButtonStyle(ValorantPageBButton, "B");
        SetValorantPageButtonStyle(ValorantPageCButton, "C");
        SetValorantPageButtonStyle(ValorantPageDButton, "D");
        SetValorantPageButtonStyle(ValorantGame43Button, "game43");
        if (isC)
        {
            // The filter page needs its embedded workspace laid out again once it becomes visible.
            QueueGameFilterWorkspaceLayoutRefresh();
        }
    }

    /// <summary>
    /// The trainer ships inside the game companion component, so a missing trainer executable
    /// offers that component's repair download.
    /// </summary>
    private async void AimTrainerPanel_ComponentMissingRequested(object? sender, EventArgs e)
    {
        await ShowComponentRepairOverlayAsync(gameComponentManager);
    }
}
