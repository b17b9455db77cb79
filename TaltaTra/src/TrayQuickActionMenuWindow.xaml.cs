/*
 * The borderless menu the tray icon's right click opens. One row per entry shows its glyph, the
 * action it offers and, where the entry has one, its live state; a click closes the menu and hands
 * the entry's kind and requested state to the invoke callback. UpdateQuickActions rebuilds the
 * rows when the slower runtime probe finishes. The window sits at the bottom-right of the work
 * area, above the tray, and closes as soon as it loses focus.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Button = System.Windows.Controls.Button;
using Color = System.Windows.Media.Color;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using VerticalAlignment = System.Windows.VerticalAlignment;

namespace TaltaTra;

public partial class TrayQuickActionMenuWindow : Window
{
    private readonly Action restore;
    private readonly Action<TrayQuickActionKind, bool> invoke;
    private readonly Action exit;

    /// <summary>
    /// Set once Close has started, so a Deactivated raised during closing does not call Close a
    /// second time (WPF throws on that).
    /// </summary>
    private bool closing;

    public TrayQuickActionMenuWindow(
        IReadOnlyList<TrayQuickActionMenuEntry> entries,
        Action restore,
        Action<TrayQuickActionKind, bool> invoke,
        Action exit)
    {
        InitializeComponent();
        this.restore = restore;
        this.invoke = invoke;
        this.exit = exit;
        Closing += (_, _) => closing = true;
        Deactivated += (_, _) => CloseMenu();
        // The height follows the rows, so the bottom edge is kept on the work area after each change.
        SizeChanged += (_, _) => PositionAboveTray();
        UpdateQuickActions(entries);
    }

    public void ShowAtTray()
    {
        Show();
        PositionAboveTray();
        // The menu must own the focus so that clicking anywhere else deactivates and closes it.
        Activate();
    }

    public void UpdateQuickActions(IReadOnlyList<TrayQuickActionMenuEntry> entries)
    {
        QuickActionPanel.Children.Clear();
        foreach (var entry in entries)
        {
            QuickActionPanel.Children.Add(CreateEntryButton(entry));
        }
    }

    private Button CreateEntryButton(TrayQuickActionMenuEntry entry)
    {
        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var glyph = new TextBlock
        {
            Text = entry.Glyph,
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 14,
            Foreground = entry.IsActive ? new SolidColorBrush(Color.FromRgb(22, 140, 255)) : Brushes.White,
            VerticalAlignment = VerticalAlignment.Center
        };
        row.Children.Add(glyph);

        var text = new TextBlock
        {
            Text = entry.Text,
            Foreground = Brushes.White,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(text, 1);
        row.Children.Add(text);

        if (entry.ShowsStatus)
        {
            var state = new TextBlock
            {
                Text = GetStatusText(entry.Status),
                Foreground = new SolidColorBrush(GetStatusColor(entry.Status)),
                FontSize = 12,
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(state, 2);
            row.Children.Add(state);
        }

        var button = new Button
        {
            Content = row,
            Height = 34,
            Padding = new Thickness(10, 0, 10, 0),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Cursor = System.Windows.Input.Cursors.Hand
        };
        button.Click += (_, _) =>
        {
            CloseMenu();
            invoke(entry.Kind, entry.IsEnable);
        };
        return button;
    }

    private static string GetStatusText(TrayQuickActionRuntimeStatus status) => status switch
    {
        TrayQuickActionRuntimeStatus.Checking => "检测中",
        TrayQuickActionRuntimeStatus.Enabled => "已开启",
        TrayQuickActionRuntimeStatus.PartiallyEnabled => "部分开启",
        TrayQuickActionRuntimeStatus.Disabled => "未开启",
        _ => "不可用"
    };

    private static Color GetStatusColor(TrayQuickActionRuntimeStatus status) => status switch
    {
        TrayQuickActionRuntimeStatus.Enabled => Color.FromRgb(46, 204, 113),
        TrayQuickActionRuntimeStatus.PartiallyEnabled => Color.FromRgb(255, 184, 67),
        TrayQuickActionRuntimeStatus.Unavailable => Color.FromRgb(255, 78, 100),
        _ => Color.FromRgb(154, 164, 178)
    };

    private void PositionAboveTray()
    {
        Rect workArea = SystemParameters.WorkArea;
        Left = workArea.Right - ActualWidth;
        Top = workArea.Bottom - ActualHeight;
    }

    private void CloseMenu()
    {
        if (!closing)
        {
            Close();
        }
    }

    private void RestoreButton_Click(object sender, RoutedEventArgs e)
    {
        CloseMenu();
        restore();
    }

    private void ExitButton_Click(object sender, RoutedEventArgs e)
    {
        CloseMenu();
        exit();
    }
}
