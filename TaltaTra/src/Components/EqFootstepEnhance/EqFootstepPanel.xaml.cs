/*
 * Part of a WPF user control that the rest of the program can also treat as an
 * IReleasableComponent.
 */
using System.Drawing;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using ComboBox = System.Windows.Controls.ComboBox;
using ComboBoxItem = System.Windows.Controls.ComboBoxItem;
using TextBox = System.Windows.Controls.TextBox;
using Clipboard = System.Windows.Clipboard;
using Timer = System.Windows.Threading.DispatcherTimer;
using Path = System.IO.Path;
using SystemDrawingIcon = System.Drawing.Icon;
using SystemDrawingSize = System.Drawing.Size;
using TaltaTra.Branding;

namespace TaltaTra.Components.EqFootstepEnhance
{
    public sealed partial class EqFootstepPanel : System.Windows.Controls.UserControl, IReleasableComponent
    {
        /// <summary>
        /// Release has an empty body, so releasing this panel through the interface runs no cleanup
        /// and can be called any number of times.
        /// </summary>
        public void Release()
        {
        }
    }
}
