using System.IO;
namespace PelbeTor.Core;

/// <summary>
/// Size and resolution of a PNG plot export. Rendering itself needs WPF and lives in
/// PelbeTor.DesktopUi (PngPlotExporter); this part only decides the pixel size.
/// </summary>
public sealed class PngExportOptions
{
    public int PixelWidth { get; init; } = 2400;
    public double Dpi { get; init; } = 300;

    /// <summary>
    /// Pixel size for a plot laid out at <paramref name="logical"/> device-independent units: the
    /// width is fixed and the height keeps the on-screen aspect ratio, so an export never distorts.
    /// </summary>
    public (int PixelWidth, int PixelHeight, double Scale) GetDimensions((double Width, double Height) logical)
    {
        if (PixelWidth is < 16 or > 20000) throw new ArgumentOutOfRangeException(nameof(PixelWidth), UiText.L("Anchura en píxeles fuera de rango (16–20000).", "Pixel width out of range (16–20000)."));
        if (!double.IsFinite(Dpi) || Dpi is < 24 or > 2400) throw new ArgumentOutOfRangeException(nameof(Dpi), UiText.L("Resolución fuera de rango (24–2400 ppp).", "Resolution out of range (24–2400 dpi)."));
        if (!double.IsFinite(logical.Width) || !double.IsFinite(logical.Height) || logical.Width <= 0 || logical.Height <= 0)
            throw new InvalidOperationException(UiText.L("El gráfico no tiene tamaño visible que exportar.", "The plot has no laid-out size to export."));
        double scale = PixelWidth / logical.Width;
        int height = Math.Max(1, (int)Math.Round(logical.Height * scale));
        if (height > 20000) throw new InvalidOperationException(UiText.L("La imagen resultante es demasiado alta.", "The resulting image is too tall."));
        return (PixelWidth, height, scale);
    }
}
