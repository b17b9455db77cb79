using System.Buffers.Binary;
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using MediaBrush = System.Windows.Media.Brush;
using Microsoft.Win32;
using Drawing = System.Drawing;
using WinForms = System.Windows.Forms;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using ComboBoxItem = System.Windows.Controls.ComboBoxItem;
using ColorConverter = System.Windows.Media.ColorConverter;
using Color = System.Windows.Media.Color;
using Ellipse = System.Windows.Shapes.Ellipse;
using Grid = System.Windows.Controls.Grid;
using Image = System.Windows.Controls.Image;
using ListBox = System.Windows.Controls.ListBox;
using MessageBox = System.Windows.MessageBox;
using Path = System.IO.Path;
using Panel = System.Windows.Controls.Panel;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;
using RadioButton = System.Windows.Controls.RadioButton;
using TextBox = System.Windows.Controls.TextBox;
using Clipboard = System.Windows.Clipboard;
using Size = System.Windows.Size;
using Slider = System.Windows.Controls.Slider;
using TextBlock = System.Windows.Controls.TextBlock;
using Timer = System.Windows.Threading.DispatcherTimer;
using DispatcherObject = System.Windows.Threading.DispatcherObject;
using DispatcherPriority = System.Windows.Threading.DispatcherPriority;
using UserControl = System.Windows.Controls.UserControl;
using UniformGrid = System.Windows.Controls.Primitives.UniformGrid;
using WebView2 = Microsoft.Web.WebView2.Wpf.WebView2;
using static System.Windows.Application;
using TaltaTra.Branding;
using TaltaTra.Icons;
using TaltaTra.Properties;
using TaltaTra.Components.AimTrainer;

namespace TaltaTra
{
    public partial class MainWindow : Window
    {
    }
}
