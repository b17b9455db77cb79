namespace TaltaTra
{
    public partial class MainWindow
    {
    }
}
