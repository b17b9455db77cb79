using System.Buffers.Binary;
using System.Windows;
using TaltaTra.Branding;

namespace TaltaTra
{
    public partial class MainWindow
    {
    }
}
