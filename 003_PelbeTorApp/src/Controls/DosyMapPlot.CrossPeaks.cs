using PelbeTor.Core;

namespace PelbeTor.App.Controls;

// Members DosyWindow calls on the plot.
public sealed partial class DosyMapPlot
{
    /// <summary>Every cross peak of the side projection, band by band (the same set ProjectionModel.PeakCount counts).</summary>
    public DosyCrossPeak[] DosyPeaks => ProjectionModel?.Bands.SelectMany(b => b.Peaks).ToArray() ?? [];

    /// <summary>Selects the band that holds the peak, with the peak itself; a peak in no band clears the selection.</summary>
    public void SelectCrossPeak(DosyCrossPeak peak)
    {
        var bands = ProjectionModel?.Bands ?? [];
        int band = Array.FindIndex(bands, b => b.Peaks.Contains(peak));
        SelectProjectionBand(band, band < 0 ? null : peak);
    }
}
