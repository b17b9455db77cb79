using System.Buffers.Binary;
using System.Windows;
using TaltaTra.Branding;
using PowerPlanManager = TaltaTra.Components.ProcessPriority.PowerPlanManager;

namespace TaltaTra
{
    public partial class MainWindow
    {
    }
}
