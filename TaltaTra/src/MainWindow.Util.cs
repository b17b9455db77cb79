using System.IO;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using TaltaTra.Branding;
using Microsoft.Win32;
using Button = System.Windows.Controls.Button;
using ListBox = System.Windows.Controls.ListBox;
using Path = System.IO.Path;
using Point = System.Windows.Point;
using WinForms = System.Windows.Forms;

namespace TaltaTra
{
    public partial class MainWindow
    {
    }
}
