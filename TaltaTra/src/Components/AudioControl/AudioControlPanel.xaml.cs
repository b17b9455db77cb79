/*
 * A releasable user control whose Release method performs no work at all.
 */
using System.Windows;
using System.Windows.Controls;
using TaltaTra.Branding;

namespace TaltaTra.Components.AudioControl
{
    public partial class AudioControlPanel : System.Windows.Controls.UserControl, IReleasableComponent
    {
        public void Release()
        {
        }
    }
}
