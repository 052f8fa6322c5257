/*
 * Wraps distribution records as selectable, view-bound rows for a resin workbench view, together
 * with their component options and filter options. Each row builds its component choices from the
 * result's component table: entry 0 means automatic selection by the largest signal area, and each
 * eligible component of the same peak is added after it. A row's initial choice and resin-summary
 * inclusion come from the record's source summary row. The row-level and option-level
 * RefreshLanguage methods re-raise property changes, so bindings re-read labels and details in the
 * current UiText language.
 */
using System.Globalization;
using System.Text.Json;
using System.Windows.Media;
using PelbeTor.App.Infrastructure;
using PelbeTor.App.Services;
using PelbeTor.Core;

namespace PelbeTor.App.ViewModels;

public sealed class ComponentChoice : ObservableObject
{
    public ComponentChoice(int number, string description)
    {
        Number = number;
        Description = description;
    }

    public int Number { get; }
    public string Description { get; }
    /// <summary>
    /// Number 0 is the automatic entry, so its label is a translated fixed text instead of the
    /// empty description it was built with.
    /// </summary>
    public string Label => Number == 0 ? UiText.T("Automática: mayor área de señal") : Description;

    public void RefreshLanguage() => OnPropertyChanged(nameof(Label));
}

public sealed class DistributionRow : ObservableObject
{
    private bool _visible = true;
    private bool _includedInResinSummary;
    private ComponentChoice? _selectedChoice;

    public DistributionRow(DistributionRecord record, Brush color)
    {
        Record = record;
        Color = color;
        // The summary decides only the starting value. Later toggles change this row property
        // alone.
        _includedInResinSummary = ResinSummary.IsIncluded(record.SourceSummaryRow());
        Choices = CreateChoices(record);
    }

    public DistributionRecord Record { get; }
    public string Label => Record.Identity;
    /// <summary>
    /// The text is rebuilt on every read. It falls back through the contract, then partial capture
    /// metadata, then a historical note. Noise diagnostics and the acquisition audit come from the
    /// review entry whose SourcePeakNumber matches this record's peak, and the audit part is empty
    /// when that entry or audit is null.
    /// </summary>
    public string Detail =>
        $"{Record.RunStatus} · {Record.Calibration}\n{Record.Folder}\n" +
        (Record.Contract is { } contract
            ? $"{contract.Diffusion.Describe(UiText.Language)}\n{contract.Mass?.Describe(UiText.Language)}"
            : Record.Results.DistributionContracts is { CaptureStatus: "partial" } relic
                ? (UiText.Language == "es"
                    ? $"Metadata parcial: {string.Join(" ", relic.MetadataLimitations)}"
                    : $"Partial metadata: {string.Join(" ", relic.MetadataLimitations)}")
                : UiText.Language == "es"
                    ? "Histórico: contrato de bins/ponderación no documentado; originales conservados."
                    : "Historical: bin/weighting contract not documented; originals preserved.") +
        $"\n{Record.Results.DistributionContracts?.DescribeSourceVerificationLimitations(UiText.Language)}\n" +
        (Record.Results.ForwardNoiseReview?.Entries
            .FirstOrDefault(e => e.SourcePeakNumber == Record.PeakNumber)?
            .ForwardDiagnostics.Describe(UiText.Language)
            ?? (UiText.Language == "es"
                ? "Modelo directo/ruido no registrado en este resultado histórico: compatibilidad desconocida."
                : "Forward/noise model was not recorded in this historical result: compatibility unknown.")) +
        "\n" + (Record.Results.ForwardNoiseReview?.Entries
            .FirstOrDefault(e => e.SourcePeakNumber == Record.PeakNumber)?
            .ForwardModel.AcquisitionAudit?.Describe(UiText.Language));

    public void RefreshLanguage() => OnPropertyChanged(nameof(Detail));
    public Brush Color { get; }
    public bool Visible { get => _visible; set => SetProperty(ref _visible, value); }
    public bool IncludedInResinSummary
    {
        get => _includedInResinSummary;
        set => SetProperty(ref _includedInResinSummary, value);
    }
    public ComponentChoice[] Choices { get; }
    public ComponentChoice SelectedChoice
    {
        // The choice is resolved lazily on first read and then cached. If the saved number matches
        // no listed choice, for example a saved component 3 that is no longer eligible, it falls
        // back to Choices[0], the automatic entry.
        get => _selectedChoice ??= Choices.FirstOrDefault(c =>
            c.Number == SavedChoice(Record)) ?? Choices[0];
        // The viewer's component picker lists the selected signal's Choices: when another signal is
        // selected, WPF clears the picker and writes null back to the row it leaves, which would drop
        // that row's unsaved choice. A row always holds one of its choices, so null is not taken.
        set { if (value is not null) SetProperty(ref _selectedChoice, value); }
    }
    /// <summary>
    /// A saved number is returned only when the policy is "manual" and the number parses. For
    /// example, "manual" with "2" gives 2, while "auto", or "manual" with text that is not a
    /// number, gives 0.
    /// </summary>
    private static int SavedChoice(DistributionRecord r)
    {
        var row = r.SourceSummaryRow();
        return row?.GetValueOrDefault("ComponentSelectionPolicy") == "manual" &&
               int.TryParse(row.GetValueOrDefault("SelectedComponentNumber"), out var number)
            ? number : 0;
    }
    /// <summary>
    /// The automatic entry is always at index 0, so Choices[0] exists even when no components
    /// qualify. Rows are matched by comparing text against PeakNumber.ToString(). Rows without the
    /// eligibility column are kept, and otherwise the value must be "1" or "true". The fraction is
    /// shown as a one-decimal percentage and Mw is rounded to whole daltons; int.Parse and
    /// double.Parse throw on malformed cells.
    /// </summary>
    private static ComponentChoice[] CreateChoices(DistributionRecord r)
    {
        var choices = new List<ComponentChoice> { new(0, "") };
        if (r.Results.Components.Columns.Contains("IsPrincipalComponent"))
            foreach (var component in r.Results.Components.Rows.Where(c =>
                c.GetValueOrDefault("SourcePeakNumber") == r.PeakNumber.ToString() &&
                (!c.ContainsKey("ComponentEligibleForSummary") ||
                 c.GetValueOrDefault("ComponentEligibleForSummary") is "1" or "true")))
                choices.Add(new(
                    int.Parse(component["ComponentNumber"]),
                    $"C{component["ComponentNumber"]} · {double.Parse(component["ComponentSignalFraction"], CultureInfo.InvariantCulture):P1} · Mw {double.Parse(component["WeightAverageMolecularWeightDa"], CultureInfo.InvariantCulture):F0} Da"));
        return choices.ToArray();
    }
}
public sealed class DistributionFilterOption : ObservableObject
{
    private string? _translation;
    /// <summary>
    /// A null translation shows Value literally. Otherwise the translation key is passed through
    /// UiText.T each time Label is read.
    /// </summary>
    public DistributionFilterOption(string value, string? translation = null)
    {
        _translation = translation;
        Value = value;
    }
    public string Value { get; }
    public string Label => _translation is null ? Value : UiText.T(_translation);
    public void RefreshLanguage() => OnPropertyChanged(nameof(Label));
}
