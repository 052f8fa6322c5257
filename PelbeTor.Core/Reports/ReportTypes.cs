using System.IO;
using System.Globalization;

namespace PelbeTor.Core;

/// <summary>Which results a report covers.</summary>
public enum ReportScope { SingleRamp, ConditionalRevision, Aggregate, ResinSummary, Batch }

/// <summary>How the report's DOSY/MwOSY maps are drawn and where their figures come from ("automatic" or the user's "selected" figure).</summary>
public sealed record ReportMapOptions
{
    public string Mode { get; init; } = "DOSY";
    public string Source { get; init; } = "automatic";
}

/// <summary>A map family figure prepared for a report: sample group key, figure kind, figure id and label.</summary>
public sealed record ReportMapPreparation(string Key, string Kind, string SourceId, string Label);

/// <summary>The MwOSY figure prepared for one report entry: cache key, calibration mode and figure id.</summary>
public sealed record MwosyReportPreparation(string Key, string Mode, string SourceId);

/// <summary>A CSV result table: column order plus rows keyed by column name.</summary>
public sealed record CsvTable(IReadOnlyList<string> Columns, IReadOnlyList<IReadOnlyDictionary<string, string>> Rows)
{
    public bool HasRows => Rows.Count > 0;

    /// <summary>
    /// The column as numbers (invariant culture); a blank or non-numeric cell is NaN so rows keep
    /// their positions. A column the table does not have is an error, not an empty series.
    /// </summary>
    public double[] GetNumericColumn(string column)
    {
        if (!Columns.Contains(column)) throw new InvalidDataException(UiText.L($"La tabla no tiene la columna «{column}».", $"The table has no column '{column}'."));
        return [.. Rows.Select(row => row.TryGetValue(column, out var text)
            && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) ? value : double.NaN)];
    }
}

/// <summary>Prepares (or verifies the stored) MwOSY figure of one report entry.</summary>
public interface IMwosyReportFigureProvider
{
    Task<MwosyReportPreparation> PrepareAsync(BatchReportEntry entry, string language, IProgress<string>? progress, CancellationToken ct);
}

/// <summary>Prepares one map-family figure per sample group of a report.</summary>
public interface IReportMapFigureProvider
{
    Task<ReportMapPreparation[]> PrepareReportMapsAsync(IReadOnlyList<BatchReportEntry> entries, ReportMapOptions options, string language, string folder, IProgress<string>? progress, CancellationToken ct);
}

/// <summary>Writes the PDF report of a set of entries.</summary>
public sealed class ReportExportService(IMwosyReportFigureProvider provider)
{
    public IMwosyReportFigureProvider Provider { get; } = provider;
    /// <summary>Writes the report under <paramref name="root"/> and returns the PDF path.</summary>
    public Task<string> ExportAsync(string title, IReadOnlyList<BatchReportEntry> entries, ReportScope scope, string language, string root,
        CancellationToken ct = default, IProgress<string>? progress = null, ReportMapOptions? options = null) => throw new NotImplementedException();
}

/// <summary>Texts of the joined-edition (attenuation between points) view and export.</summary>
public static class JoinedEditionText
{
    /// <summary>Number format of the current display language.</summary>
    public static CultureInfo Culture => CultureInfo.GetCultureInfo(UiText.Language == "es" ? "es-ES" : "en-GB");
    public static string Select(string displayed, string english) => throw new NotImplementedException();
}
