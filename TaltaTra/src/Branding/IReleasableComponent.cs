/*
 * A component panel that can give up what it holds (timers, devices, native handles) when the
 * window that hosts it lets it go.
 */
namespace TaltaTra.Branding
{
    public interface IReleasableComponent
    {
        void Release();
    }
}
