/*
 * Shows a message in a dialog the user can drag by its header; both buttons and the Enter key only
 * close the window.
 */
using System.Windows;
using System.Windows.Input;
using TaltaTra.Services;

namespace TaltaTra;

public partial class SessionReauthenticationWindow : Window
{
    internal SessionReauthenticationWindow(string message)
    {
        InitializeComponent();
        MessageText.Text = message;
    }

    private void Window_Loaded(object sender, RoutedEventArgs e) => ReloginButton.Focus();

    private void AcknowledgeButton_Click(object sender, RoutedEventArgs e) => Close();

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Handled in the preview phase, so Enter closes the dialog whichever control has focus.
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        Close();
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }
}
