/*
 * Tells whether the primary display's native resolution is 2560 × 1440, the only panel the
 * 2088 × 1440 game resolution preset is offered for. The native resolution is the largest mode
 * the primary display device lists. Runs on a worker thread (MainWindow passes it to Task.Run).
 */
using System.Runtime.InteropServices;

namespace TaltaTra;

internal static class PrimaryDisplayPresetSupport
{
    private const int QhdWidth = 2560;
    private const int QhdHeight = 1440;

    /// <summary>
    /// False when there is no primary display device or it lists no modes.
    /// </summary>
    internal static bool IsPrimaryQhdMonitor()
    {
        var primary = DisplayNative.GetAttachedDisplays()
            .FirstOrDefault(display => (display.StateFlags & DisplayNative.DisplayDevicePrimaryDevice) != 0);
        if (string.IsNullOrEmpty(primary.DeviceName))
        {
            return false;
        }

        var largestMode = (Width: 0, Height: 0);
        var mode = new DisplayNative.DevMode { dmSize = (short)Marshal.SizeOf<DisplayNative.DevMode>() };
        for (var index = 0; DisplayNative.EnumDisplaySettings(primary.DeviceName, index, ref mode); index++)
        {
            if ((long)mode.dmPelsWidth * mode.dmPelsHeight > (long)largestMode.Width * largestMode.Height)
            {
                largestMode = (mode.dmPelsWidth, mode.dmPelsHeight);
            }
        }

        return largestMode == (QhdWidth, QhdHeight);
    }
}
