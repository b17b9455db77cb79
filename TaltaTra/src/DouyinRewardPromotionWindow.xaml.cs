/*
 * Shows the Douyin reward announcement in a borderless dialog the user can drag by its header. The
 * copy button puts the official Douyin id on the clipboard and shows the result on its label for
 * 1.2 seconds; the acknowledge button, Enter and Escape close the window. Whether the
 * announcement is due today is decided by the caller through DailyPromotionStore.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;

namespace TaltaTra;

public partial class DouyinRewardPromotionWindow : Window
{
    private const string OfficialDouyinId = "demo_official_id";

    public DouyinRewardPromotionWindow()
    {
        InitializeComponent();
        OfficialDouyinIdText.Text = OfficialDouyinId;
    }

    private async void CopyDouyinIdButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Opening the clipboard can fail while another program holds it.
            Clipboard.SetText(OfficialDouyinId);
            CopyDouyinIdButton.Content = "已复制";
        }
        catch (ExternalException)
        {
            CopyDouyinIdButton.Content = "复制失败";
        }

        await Task.Delay(1200);
        CopyDouyinIdButton.Content = "复制抖音号";
    }

    private void AcknowledgeButton_Click(object sender, RoutedEventArgs e) => Close();

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key is not (Key.Enter or Key.Escape)) return;
        e.Handled = true;
        Close();
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }
}
