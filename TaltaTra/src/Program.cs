using System.Windows;
using System.Windows.Interop;
using System.IO.Pipes;
using System.Windows.Controls;
using System.Text.Json;
using TaltaTra.Branding;

namespace TaltaTra
{
    public partial class MainWindow : Window
    {
    }
}
