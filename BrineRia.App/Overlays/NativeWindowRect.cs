/*
 * Four 32-bit edges in sequential order for native interop. Width and Height are edge differences,
 * so Left 10 and Right 110 give a Width of 100.
 */
using System.Runtime.InteropServices;

namespace BrineRia.App.Overlays;

[StructLayout(LayoutKind.Sequential)]
public struct NativeWindowRect
{
    public int Left;
    public int Top;
    public int Right;
    public int Bottom;

    public readonly int Width => Right - Left;
    public readonly int Height => Bottom - Top;
}
