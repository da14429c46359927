// Stand-in for the SkiaSharp.Views.WPF package (not served by the registry): only what CadCanvas uses.
using SkiaSharp;

namespace SkiaSharp.Views.Desktop;

/// <summary>Stand-in: the surface an <see cref="SkiaSharp.Views.WPF.SKElement"/> paints into, with its image info.</summary>
public class SKPaintSurfaceEventArgs : EventArgs
{
    public SKPaintSurfaceEventArgs(SKSurface surface, SKImageInfo info)
    {
        Surface = surface;
        Info = info;
    }

    public SKSurface Surface { get; }
    public SKImageInfo Info { get; }
}
