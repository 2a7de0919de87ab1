using System;
using System.Runtime.InteropServices;
using BrineRia.App.Overlays;

namespace BrineRia.App;

/// <summary>
/// The user32 and comdlg32 calls Win32DesktopInterop makes: monitor enumeration and information,
/// and the colour dialog. Rectangles and points are NativeWindowRect and NativePoint.
/// </summary>
internal static unsafe class NativeMethods
{
    /// <summary>MONITORINFOEXW: the monitor's bounds and work area in physical pixels, and its device name.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct MonitorInfo
    {
        public uint Size;
        public NativeWindowRect Bounds;
        public NativeWindowRect WorkArea;
        public uint Flags;
        public fixed char DeviceName[32];
    }

    /// <summary>CHOOSECOLORW. Result holds the colour as 0x00BBGGRR.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct ChooseColorData
    {
        public uint Size;
        public nint Owner;
        public nint Instance;
        public uint Result;
        public uint* CustomColors;
        public uint Flags;
        public nint CustData;
        public nint Hook;
        public nint TemplateName;
    }

    internal delegate bool MonitorEnumProc(IntPtr hMonitor, IntPtr hdc, IntPtr lprcMonitor, IntPtr dwData);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool EnumDisplayMonitors(IntPtr hdc, IntPtr lprcClip, MonitorEnumProc lpfnEnum, IntPtr dwData);

    [DllImport("user32.dll")]
    internal static extern IntPtr MonitorFromPoint(NativePoint pt, uint dwFlags);

    [DllImport("user32.dll", EntryPoint = "GetMonitorInfoW", CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool GetMonitorInfo(IntPtr hMonitor, ref MonitorInfo lpmi);

    [DllImport("comdlg32.dll", EntryPoint = "ChooseColorW", CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool ChooseColor(ref ChooseColorData lpcc);
}
