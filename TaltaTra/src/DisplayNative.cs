/*
 * The user32/gdi32 display calls that the game page's own display code shares: listing the display
 * devices attached to the desktop, reading their modes, and reading or writing a display's gamma
 * ramp through a device context created for that display.
 */
using System.Runtime.InteropServices;

namespace TaltaTra;

internal static class DisplayNative
{
    internal const int DisplayDeviceAttachedToDesktop = 0x00000001;
    internal const int DisplayDevicePrimaryDevice = 0x00000004;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct DisplayDevice
    {
        public int cb;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceString;
        public int StateFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceKey;
    }

    /// <summary>
    /// DEVMODEW with the display part of its unions; only the size and pixel fields are read.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct DevMode
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
        public short dmSpecVersion;
        public short dmDriverVersion;
        public short dmSize;
        public short dmDriverExtra;
        public int dmFields;
        public int dmPositionX;
        public int dmPositionY;
        public int dmDisplayOrientation;
        public int dmDisplayFixedOutput;
        public short dmColor;
        public short dmDuplex;
        public short dmYResolution;
        public short dmTTOption;
        public short dmCollate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
        public short dmLogPixels;
        public int dmBitsPerPel;
        public int dmPelsWidth;
        public int dmPelsHeight;
        public int dmDisplayFlags;
        public int dmDisplayFrequency;
        public int dmICMMethod;
        public int dmICMIntent;
        public int dmMediaType;
        public int dmDitherType;
        public int dmReserved1;
        public int dmReserved2;
        public int dmPanningWidth;
        public int dmPanningHeight;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplayDevices(string? lpDevice, int iDevNum, ref DisplayDevice lpDisplayDevice, int dwFlags);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    internal static extern bool EnumDisplaySettings(string deviceName, int modeNum, ref DevMode devMode);

    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
    internal static extern IntPtr CreateDC(string? driver, string device, string? output, IntPtr initData);

    [DllImport("gdi32.dll")]
    internal static extern bool DeleteDC(IntPtr hdc);

    /// <summary>
    /// The ramp is 3 × 256 WORDs: red, then green, then blue.
    /// </summary>
    [DllImport("gdi32.dll", SetLastError = true)]
    internal static extern bool SetDeviceGammaRamp(IntPtr hdc, ushort[] ramp);

    /// <summary>
    /// The display adapters attached to the desktop, in enumeration order; a detached or mirroring
    /// entry is skipped.
    /// </summary>
    internal static IReadOnlyList<DisplayDevice> GetAttachedDisplays()
    {
        var displays = new List<DisplayDevice>();
        for (var index = 0; ; index++)
        {
            var device = new DisplayDevice { cb = Marshal.SizeOf<DisplayDevice>() };
            if (!EnumDisplayDevices(null, index, ref device, 0))
            {
                return displays;
            }

            if ((device.StateFlags & DisplayDeviceAttachedToDesktop) != 0)
            {
                displays.Add(device);
            }
        }
    }

    /// <summary>
    /// Writes one ramp to one display; false when the display context can't be created or the
    /// driver refuses the ramp (for example while HDR is on).
    /// </summary>
    internal static bool TrySetGammaRamp(string deviceName, ushort[] ramp)
    {
        var hdc = CreateDC(null, deviceName, null, IntPtr.Zero);
        if (hdc == IntPtr.Zero)
        {
            return false;
        }

        try
        {
            return SetDeviceGammaRamp(hdc, ramp);
        }
        finally
        {
            DeleteDC(hdc);
        }
    }
}
