using System.Text.Json;

namespace TaltaTra.Branding
{
    internal sealed partial class ComponentDownloadWindow
    {
    }
}
