/*
 * Declares three private positional records nested in the partial DosyWindow class. They bundle
 * map and report state into values with init-only properties, and they hold data only, with no
 * behavior of their own.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.IO.Compression;
using System.Windows.Shapes;
using PelbeTor.Core;
using Media = System.Windows.Media;
using UiPath = System.Windows.Shapes.Path;

namespace PelbeTor.App.Views;

public sealed partial class DosyWindow : Window
{
    /// <summary>
    /// Pairs a map result with the generation number, owner fingerprint and owner revision it is
    /// tied to, plus a cancellation token. As a record, two instances compare equal only when all
    /// five values are equal, the token included.
    /// </summary>
    private sealed record MapPublication(
        long Generation,
        DosyMapResult Source,
        string OwnerFingerprint,
        long OwnerRevision,
        CancellationToken Token);

    /// <summary>Immutable UI/project snapshot used only by the generated MWOSY report.</summary>
    private sealed record MwosyReportCapture(
        DosyMapResult Map,
        IReadOnlyList<BatchReportEntry> Entries,
        AnalysisSettings Molecular,
        string Mode,
        bool Corrected,
        double Threshold,
        string Representation,
        DosyGaussianField Field,
        DosyProjectionModel Projection,
        DosyViewport Viewport,
        int SelectedBand,
        DosyCrossPeak SelectedPeak,
        long MapGeneration,
        long OwnerRevision);

    /// <summary>Report data already parsed and validated before any UI state changes.</summary>
    private sealed record PreparedMwosyReport(
        string Folder,
        MwosyReportFigureMetadata Metadata,
        string Sample,
        string Experiments);
}
