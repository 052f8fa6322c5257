using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PelbeTor.Core;

namespace PelbeTor.DesktopUi;

/// <summary>Renders a laid-out element (or its own drawing routine) to a PNG of the size <see cref="PngExportOptions"/> decides.</summary>
public static class PngPlotExporter
{
    public static void Export(string path, FrameworkElement element, PngExportOptions options) => Export(path, element, options, null, true);

    /// <summary>
    /// With <paramref name="draw"/> the element redraws itself at export scale (sharp text and lines);
    /// without it the on-screen visual is scaled. The file is written beside the target first and then
    /// moved, so a failed export never leaves a half-written PNG under the chosen name.
    /// </summary>
    public static void Export(string path, FrameworkElement element, PngExportOptions options, Action<DrawingContext>? draw, bool overwrite = false, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path); ArgumentNullException.ThrowIfNull(element); ArgumentNullException.ThrowIfNull(options);
        element.Dispatcher.VerifyAccess();
        if (!overwrite && File.Exists(path)) throw new IOException(UiText.L("El archivo ya existe: ", "The file already exists: ") + path);
        var (width, height, scale) = options.GetDimensions((element.ActualWidth, element.ActualHeight));
        ct.ThrowIfCancellationRequested();
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            // RenderTargetBitmap scales by dpi/96, so the drawing is pre-scaled by the inverse to keep
            // the pixel size exact while the file still carries the requested resolution.
            dc.PushTransform(new ScaleTransform(scale * 96 / options.Dpi, scale * 96 / options.Dpi));
            if (draw is not null) draw(dc);
            else dc.DrawRectangle(new VisualBrush(element) { Stretch = Stretch.None, AlignmentX = AlignmentX.Left, AlignmentY = AlignmentY.Top }, null, new Rect(0, 0, element.ActualWidth, element.ActualHeight));
            dc.Pop();
        }
        var bitmap = new RenderTargetBitmap(width, height, options.Dpi, options.Dpi, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        ct.ThrowIfCancellationRequested();
        var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(bitmap));
        string full = Path.GetFullPath(path), temp = full + "." + Guid.NewGuid().ToString("N") + ".tmp";
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write)) encoder.Save(stream);
            File.Move(temp, full, overwrite);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}
