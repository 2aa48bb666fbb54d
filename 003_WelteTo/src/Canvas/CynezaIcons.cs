using System.Drawing;

namespace WelteTo.Canvas;

/// <summary>Component icons: blank 24×24 placeholders until the real artwork is added.</summary>
internal static class CynezaIcons
{
    public static Bitmap AccountIcon { get; } = new(24, 24);
    public static Bitmap RunIcon { get; } = new(24, 24);
}
