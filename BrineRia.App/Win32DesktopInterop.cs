/*
 * Wraps Win32 display and color-dialog calls for WPF code. Monitors are enumerated or located by
 * point and converted into Monitor records. A native color picker opens seeded with a WPF Color
 * and returns the choice as a #RRGGBB string. Custom colors live in one static array shared by
 * every dialog call in the process.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using BrineRia.App.Overlays;

namespace BrineRia.App;

internal static class Win32DesktopInterop
{
    private const uint MonitorInfoPrimary = 0x00000001;
    private const uint MonitorDefaultToPrimary = 0x00000001;
    private const uint MonitorDefaultToNearest = 0x00000002;

    private const uint CcRgbInit = 0x00000001;
    private const uint CcFullOpen = 0x00000002;
    /// <summary>
    /// Held across calls so custom colors added in one dialog session reappear the next time it
    /// opens; the native dialog expects exactly 16 entries.
    /// </summary>
    private static readonly uint[] CustomColors = new uint[16];

    internal sealed record Monitor(
        NativeWindowRect Bounds,
        NativeWindowRect WorkArea,
        string DeviceName,
        bool IsPrimary);

    public static IReadOnlyList<Monitor> GetMonitors()
    {
        var monitors = new List<Monitor>();
        NativeMethods.EnumDisplayMonitors(
            IntPtr.Zero,
            IntPtr.Zero,
            (handle, _, _, _) =>
            {
                // Monitors whose info cannot be read are skipped, and returning true keeps the
                // enumeration going.
                var monitor = ReadMonitor(handle);
                if (monitor is not null)
                {
                    monitors.Add(monitor);
                }
                return true;
            },
            IntPtr.Zero);

        return monitors;
    }

    public static Monitor? GetPrimaryMonitor()
    {
        // The primary monitor's origin is (0,0), so the default point combined with the primary
        // fallback resolves to the primary monitor.
        return ReadMonitor(NativeMethods.MonitorFromPoint(default, MonitorDefaultToPrimary));
    }

    public static Monitor? GetMonitorAtPoint(int x, int y)
    {
        // With the nearest fallback, an off-screen point still maps to the closest monitor instead
        // of returning null.
        return ReadMonitor(NativeMethods.MonitorFromPoint(
            new NativePoint(x, y),
            MonitorDefaultToNearest));
    }

    private static unsafe Monitor? ReadMonitor(IntPtr handle)
    {
        // Size must hold the struct's size before GetMonitorInfo will fill it.
        var info = new NativeMethods.MonitorInfo
        {
            Size = (uint)sizeof(NativeMethods.MonitorInfo),
        };

        if (handle == IntPtr.Zero || !NativeMethods.GetMonitorInfo(handle, ref info))
        {
            return null;
        }

        return new Monitor(
            info.Bounds,
            info.WorkArea,
            new string(info.DeviceName),
            (info.Flags & MonitorInfoPrimary) != 0);
    }

    public static unsafe bool TryPickColor(nint owner, Color current, out string hex)
    {
        // Pins the array so the pointer given to the dialog stays valid until it closes.
        fixed (uint* pCustom = CustomColors)
        {
            var cc = new NativeMethods.ChooseColorData
            {
                Size = (uint)sizeof(NativeMethods.ChooseColorData),
                Owner = owner,
                Result = (uint)(current.R | (current.G << 8) | (current.B << 16)),
                CustomColors = pCustom,
                Flags = CcRgbInit | CcFullOpen
            };

            if (NativeMethods.ChooseColor(ref cc))
            {
                var res = cc.Result;
                hex = $"#{res & 0xFF:X2}{(res >> 8) & 0xFF:X2}{(res >> 16) & 0xFF:X2}";
                return true;
            }
        }

        // Cancel or failure returns false with an empty hex string.
        hex = "";
        return false;
    }
}
