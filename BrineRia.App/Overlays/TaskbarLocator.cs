using System;
using System.Runtime.InteropServices;
using System.Windows.Automation;
using Microsoft.Win32;

namespace BrineRia.App.Overlays;

/// <summary>Where the taskbar lyric chip goes, in DIP, and whether the taskbar is light.</summary>
public sealed record TaskbarSlot(double Left, double Top, double Width, double Height, bool IsLightTaskbar);

/// <summary>
/// Finds the real taskbar and the free slot on it for the lyric chip: left of the centred icons,
/// or, with left-aligned icons, before the tray.
/// </summary>
public static class TaskbarLocator
{
    private const double Gap = 12;
    private const double MaxSlotWidth = 520;
    private const double FallbackHeight = 48;

    /// <summary>
    /// Reads the taskbar's rectangle, auto-hide state, light or dark theme, icon alignment, the
    /// Start button's left edge and the tray's left edge, then computes the slot. Without a
    /// taskbar window the slot sits along the bottom of the primary screen.
    /// </summary>
    public static TaskbarSlot Locate()
    {
        bool light = ReadDword(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize", "SystemUsesLightTheme") == 1;
        // Windows 11 centres the icons unless TaskbarAl is 0; Windows 10 has no such value and
        // aligns them left.
        bool centered = Environment.OSVersion.Version.Build >= 22000
            && ReadDword(@"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced", "TaskbarAl") != 0;
        nint tray = FindWindow("Shell_TrayWnd", null);
        if (tray == 0 || !WindowClickThroughHelper.GetWindowRect(tray, out NativeWindowRect bar))
        {
            var screen = System.Windows.SystemParameters.PrimaryScreenWidth;
            var bottom = System.Windows.SystemParameters.PrimaryScreenHeight;
            return ComputeSlot(0, bottom - FallbackHeight, screen, FallbackHeight, true, false, light, null, screen / 2, screen, centered);
        }

        var appBar = new AppBarData { Size = (uint)Marshal.SizeOf<AppBarData>(), Window = tray };
        bool autoHide = (SHAppBarMessage(AbmGetState, ref appBar) & AbsAutoHide) != 0;
        double scale = GetDpiForWindow(tray) is var dpi and > 0 ? dpi / 96.0 : 1.0;
        nint notify = FindWindowEx(tray, 0, "TrayNotifyWnd", null);
        double trayLeft = notify != 0 && WindowClickThroughHelper.GetWindowRect(notify, out NativeWindowRect notifyRect) ? notifyRect.Left : bar.Right;
        double iconsLeft = StartButtonLeft(tray) ?? bar.Left + bar.Width / 2.0 - 240 * scale;
        return ComputeSlot(bar.Left, bar.Top, bar.Width, bar.Height, bar.Width >= bar.Height, autoHide, light, scale, iconsLeft, trayLeft, centered);
    }

    /// <summary>
    /// The pure slot computation. Positions are pixels divided by dpiScale (null: already DIP).
    /// A horizontal bar gives a slot as tall as the bar: with centred icons from the bar's left
    /// edge to the first icon, otherwise right-aligned before the tray over half the space from
    /// the first icon; each keeps a 12 DIP gap and is at most 520 wide. A vertical bar gives a
    /// slot across its top end. When the bar auto-hides, the slot stands just above it, so the
    /// lyric stays in view while the bar is hidden.
    /// </summary>
    public static TaskbarSlot ComputeSlot(double taskbarLeft, double taskbarTop, double taskbarWidth, double taskbarHeight,
        bool horizontal, bool autoHide, bool isLightTaskbar, double? dpiScale, double iconsLeft, double trayLeft, bool iconsCentered)
    {
        double scale = dpiScale is > 0 ? dpiScale.Value : 1.0;
        double left = taskbarLeft / scale, top = taskbarTop / scale, width = taskbarWidth / scale, height = taskbarHeight / scale;
        double icons = iconsLeft / scale, tray = trayLeft / scale;
        if (!horizontal)
        {
            return new TaskbarSlot(left, top + Gap, width, Math.Min(FallbackHeight, height), isLightTaskbar);
        }

        double slotLeft, slotWidth;
        if (iconsCentered)
        {
            slotLeft = left + Gap;
            slotWidth = Math.Min(MaxSlotWidth, Math.Max(0, icons - Gap - slotLeft));
        }
        else
        {
            slotWidth = Math.Min(MaxSlotWidth, Math.Max(0, tray - Gap - (icons + Gap)) / 2);
            slotLeft = tray - Gap - slotWidth;
        }

        return new TaskbarSlot(slotLeft, autoHide ? top - height : top, slotWidth, height, isLightTaskbar);
    }

    private static double? StartButtonLeft(nint tray)
    {
        try
        {
            var start = AutomationElement.FromHandle(tray)
                .FindFirst(TreeScope.Descendants, new PropertyCondition(AutomationElement.AutomationIdProperty, "StartButton"));
            return start is null || start.Current.BoundingRectangle.IsEmpty ? null : start.Current.BoundingRectangle.Left;
        }
        catch (Exception ex) when (ex is ElementNotAvailableException or COMException or InvalidOperationException)
        {
            return null;
        }
    }

    private static int ReadDword(string key, string name)
        => Registry.CurrentUser.OpenSubKey(key)?.GetValue(name) is int value ? value : -1;

    private const uint AbmGetState = 0x00000004;
    private const uint AbsAutoHide = 0x0000001;

    [StructLayout(LayoutKind.Sequential)]
    private struct AppBarData
    {
        public uint Size;
        public nint Window;
        public uint CallbackMessage;
        public uint Edge;
        public NativeWindowRect Rect;
        public nint Param;
    }

    [DllImport("shell32.dll")]
    private static extern uint SHAppBarMessage(uint message, ref AppBarData data);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint FindWindow(string className, string? windowName);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint FindWindowEx(nint parent, nint childAfter, string className, string? windowName);

    [DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(nint hwnd);
}
