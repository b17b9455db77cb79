using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace TaltaTra
{
    public partial class MainWindow : Window
    {
    }
}
