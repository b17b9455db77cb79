/*
 * Two borderless WPF windows for the tray companion. The settings dialog loads each flag of a
 * TrayQuickActionSettings into a check box. Save replaces SelectedSettings with the check box
 * states and closes the dialog with a true result. The status window keeps a queue of
 * notifications and shows one at a time. Each one gets a severity-coloured border, is placed at
 * the bottom-right of the work area and stays up for its own duration. When the queue runs out, a
 * single DispatcherTimer's tick hides the window, so all calls belong on the window's dispatcher
 * thread.
 */
using System.IO.Compression;
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.IO.Pipes;
using System.Linq.Expressions;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.Metadata;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Runtime.Versioning;
using System.Runtime.ExceptionServices;
using System.Security;
using System.Text.Json;
using System.Text.Encodings.Web;
using System.Text.Unicode;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using Clipboard = System.Windows.Clipboard;
using ComboBox = System.Windows.Controls.ComboBox;
using Control = System.Windows.Controls.Control;
using Color = System.Windows.Media.Color;
using Brushes = System.Windows.Media.Brushes;
using CheckBox = System.Windows.Controls.CheckBox;
using DataFormats = System.Windows.DataFormats;
using DataObject = System.Windows.DataObject;
using DragDrop = System.Windows.DragDrop;
using DragDropEffects = System.Windows.DragDropEffects;
using FlowDirection = System.Windows.FlowDirection;
using FormsApplication = System.Windows.Forms.Application;
using FormsMessageBox = System.Windows.Forms.MessageBox;
using FormsMessageBoxButtons = System.Windows.Forms.MessageBoxButtons;
using FormsMessageBoxIcon = System.Windows.Forms.MessageBoxIcon;
using FormsMessageBoxDefaultButton = System.Windows.Forms.MessageBoxDefaultButton;
using FormsMessageBoxOptions = System.Windows.Forms.MessageBoxOptions;
using FormsUserControl = System.Windows.Forms.UserControl;
using IOPath = System.IO.Path;
using Image = System.Windows.Controls.Image;
using Cursors = System.Windows.Input.Cursors;
using MenuItem = System.Windows.Controls.MenuItem;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Orientation = System.Windows.Controls.Orientation;
using Path = System.IO.Path;
using CancellationTokenSource = System.Threading.CancellationTokenSource;
using IDataObject = System.Windows.IDataObject;
using Keyboard = System.Windows.Input.Keyboard;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using Rectangle = System.Windows.Shapes.Rectangle;
using Point = System.Windows.Point;
using VerticalAlignment = System.Windows.VerticalAlignment;
using QRCodeGenerator = QRCoder.QRCodeGenerator;
using PngByteQRCode = QRCoder.PngByteQRCode;
using Thickness = System.Windows.Thickness;
using TextBox = System.Windows.Controls.TextBox;
using SystemFonts = System.Windows.SystemFonts;
using Window = System.Windows.Window;
using WpfToolTip = System.Windows.Controls.ToolTip;
using Label = System.Windows.Controls.Label;
using Binding = System.Windows.Data.Binding;
using DragEventArgs = System.Windows.DragEventArgs;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using Size = System.Windows.Size;
using ToolTipIcon = System.Windows.Forms.ToolTipIcon;

namespace TaltaTra
{
    public partial class TrayQuickActionSettingsWindow : Window
    {
        // ===== 2. Constructor and property declaration =====

        public TrayQuickActionSettingsWindow(TrayQuickActionSettings settings)
        {
            InitializeComponent();
            DesktopBeautyCheckBox.IsChecked = settings.DesktopBeauty;
            GameModeCheckBox.IsChecked = settings.GameMode;
            RecordingCheckBox.IsChecked = settings.Recording;
            IccFilterCheckBox.IsChecked = settings.IccFilter;
            EqEnhancementCheckBox.IsChecked = settings.EqEnhancement;
            GameFourByThreeCheckBox.IsChecked = settings.GameFourByThree;
            DouyinCheckBox.IsChecked = settings.Douyin;
            // SelectedSettings starts as the result of settings.Copy(), so a caller that reads it
            // after Cancel or the ✕ button gets that value rather than null.
            SelectedSettings = settings.Copy();
        }

        /// <summary>
        /// Only the constructor and SaveButton_Click assign this, so callers read it after
        /// ShowDialog returns.
        /// </summary>
        public TrayQuickActionSettings SelectedSettings { get; private set; }

        // ===== 3. Event handling =====

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws InvalidOperationException unless the left button is down, so the
            // drag starts only on a press.
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // IsChecked is a bool?, and comparing with true turns both false and the indeterminate
            // null into false.
            SelectedSettings = new TrayQuickActionSettings
            {
                DesktopBeauty = DesktopBeautyCheckBox.IsChecked == true,
                GameMode = GameModeCheckBox.IsChecked == true,
                Recording = RecordingCheckBox.IsChecked == true,
                IccFilter = IccFilterCheckBox.IsChecked == true,
                EqEnhancement = EqEnhancementCheckBox.IsChecked == true,
                GameFourByThree = GameFourByThreeCheckBox.IsChecked == true,
                Douyin = DouyinCheckBox.IsChecked == true
            };
            // Setting DialogResult closes the window and becomes the return value of ShowDialog;
            // it only works on a window opened with ShowDialog.
            DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Both the Cancel button and the header's ✕ button route here, so either one leaves
            // SelectedSettings as it was set in the constructor.
            DialogResult = false;
        }
    }
    
    public partial class TrayStatusNotificationWindow : Window
    {
        // ===== 1. Field Declarations =====
        private readonly Queue<StatusNotification> pendingNotifications = new();

        /// <summary>
        /// One timer is reused for every notification. The one-second interval set in the
        /// constructor is always overwritten before the timer is first started.
        /// </summary>
        private readonly DispatcherTimer hideTimer;

        /// <summary>
        /// This is true from the first dequeue until the queue is found empty. It decides whether
        /// ShowStatus starts the display or only queues the message.
        /// </summary>
        private bool notificationVisible;

        // ===== 2. Constructor and property declaration =====
        /// <summary>
        /// Create the notification window and its hide timer.
        /// </summary>
        public TrayStatusNotificationWindow()
        {
            InitializeComponent();
            // A DispatcherTimer raises Tick on the dispatcher it was created on, so HideTimer_Tick
            // can touch the window directly.
            hideTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            hideTimer.Tick += HideTimer_Tick;
        }

        /// <summary>
        /// Enqueue a status notification.
        /// </summary>
        public void ShowStatus(string message, ToolTipIcon severity, TimeSpan displayDuration)
        {
            // A null message throws here through Trim. The text "  Saved " is shown as "Saved".
            pendingNotifications.Enqueue(new StatusNotification(message.Trim(), severity, displayDuration));
            // While a notification is up, the new one waits until the timer ticks for the current
            // one.
            if (!notificationVisible)
            {
                ShowNextNotification();
            }
        }

        /// <summary>
        /// Clear the notification queue and close the notification window.
        /// </summary>
        public void CloseNotification()
        {
            // The timer is stopped before Close so that no later tick calls ShowNextNotification
            // on a closed window.
            hideTimer.Stop();
            pendingNotifications.Clear();
            Close();
        }

        private void ShowNextNotification()
        {
            StatusNotification notification;
            // With nothing queued, the flag is cleared so the next ShowStatus shows at once. The
            // window is made fully transparent and hidden but not closed, so it can be shown
            // again.
            if (!pendingNotifications.TryDequeue(out notification))
            {
                notificationVisible = false;
                Opacity = 0;
                Hide();
                return;
            }

            notificationVisible = true;
            StatusText.Text = notification.Message;
            // Error maps to red and Warning to amber. Every other value, such as Info or None,
            // maps to the blue that is also the border's starting colour in XAML.
            NotificationBorder.BorderBrush = new SolidColorBrush(notification.Severity switch
            {
                ToolTipIcon.Error => Color.FromRgb(255, 78, 100),
                ToolTipIcon.Warning => Color.FromRgb(255, 184, 67),
                _ => Color.FromRgb(22, 140, 255)
            });
            // The position is worked out again for every notification, so it follows the current
            // work area.
            PositionAboveTaskbar();
            if (!IsVisible)
            {
                Show();
            }
            Opacity = 1;
            // Stopping, then setting the interval and starting again restarts the countdown, so a
            // 3-second notification gets the full 3 seconds from this point.
            hideTimer.Stop();
            hideTimer.Interval = notification.DisplayDuration;
            hideTimer.Start();
        }

        private void PositionAboveTaskbar()
        {
            Rect workArea = SystemParameters.WorkArea;
            // With a work area whose right edge is 1920 and bottom edge is 1040, and the 320×80
            // window size, the window goes at Left 1600 and Top 960, in device-independent units.
            Left = workArea.Right - Width;
            Top = workArea.Bottom - Height;
        }

        private void HideTimer_Tick(object sender, EventArgs e)
        {
            // The timer is stopped first. ShowNextNotification starts it again only if another
            // notification was dequeued, so with an empty queue it stays stopped.
            hideTimer.Stop();
            ShowNextNotification();
        }

        /// <summary>
        /// This is the immutable queue item. Message is already trimmed when it is created.
        /// </summary>
        private sealed record StatusNotification(
            string Message,
            ToolTipIcon Severity,
            TimeSpan DisplayDuration);
    }
}
