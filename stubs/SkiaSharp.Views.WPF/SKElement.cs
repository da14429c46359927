// Stand-in for the SkiaSharp.Views.WPF package (not served by the registry): only what CadCanvas uses.
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SkiaSharp.Views.Desktop;

namespace SkiaSharp.Views.WPF;

/// <summary>
/// Stand-in: a WPF element that, on each render, paints through an <see cref="SKSurface"/> into a
/// <see cref="WriteableBitmap"/> of its pixel size (<see cref="OnPaintSurface"/> / <see cref="PaintSurface"/>)
/// and draws that bitmap.
/// </summary>
public class SKElement : FrameworkElement
{
    private WriteableBitmap? _bitmap;

    public event EventHandler<SKPaintSurfaceEventArgs>? PaintSurface;

    protected virtual void OnPaintSurface(SKPaintSurfaceEventArgs e) => PaintSurface?.Invoke(this, e);

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);
        var dpi = VisualTreeHelper.GetDpi(this);
        int w = (int)Math.Max(0, Math.Round(ActualWidth * dpi.DpiScaleX));
        int h = (int)Math.Max(0, Math.Round(ActualHeight * dpi.DpiScaleY));
        if (w == 0 || h == 0 || Visibility != Visibility.Visible) return;

        if (_bitmap == null || _bitmap.PixelWidth != w || _bitmap.PixelHeight != h)
            _bitmap = new WriteableBitmap(w, h, 96 * dpi.DpiScaleX, 96 * dpi.DpiScaleY, PixelFormats.Pbgra32, null);

        var info = new SKImageInfo(w, h, SKColorType.Bgra8888, SKAlphaType.Premul);
        _bitmap.Lock();
        try
        {
            using (var surface = SKSurface.Create(info, _bitmap.BackBuffer, _bitmap.BackBufferStride))
                OnPaintSurface(new SKPaintSurfaceEventArgs(surface, info));
            _bitmap.AddDirtyRect(new Int32Rect(0, 0, w, h));
        }
        finally
        {
            _bitmap.Unlock();
        }
        drawingContext.DrawImage(_bitmap, new Rect(0, 0, ActualWidth, ActualHeight));
    }
}
