using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using FolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;
using DialogResult = System.Windows.Forms.DialogResult;

namespace TaltaTra;

public partial class MainWindow
{
    /// <summary>
    /// Shows an automation caller's instruction as the recording page status before the start
    /// click it precedes; it runs on the dispatcher like that click.
    /// </summary>
    private void GHubAutomationSetRecordingStatus(string text)
    {
        PageSubtitleText.Text = text;
    }
}
