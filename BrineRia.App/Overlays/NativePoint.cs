/*
 * Two 32-bit integer coordinates, X then Y, in sequential layout for native interop.
 */
using System.Runtime.InteropServices;

namespace BrineRia.App.Overlays;

[StructLayout(LayoutKind.Sequential)]
public struct NativePoint
{
    public int X;
    public int Y;

    public NativePoint(int x, int y)
    {
        X = x;
        Y = y;
    }
}
