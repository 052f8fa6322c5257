using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PelbeTor.Core;

public enum HelpSeverity { Guidance, Observation, Warning, Blocked }

/// <summary>One rule finding of the live help; ArticleId names the help article that explains it, Page the program page to open.</summary>
public sealed record HelpFinding(string Id, HelpSeverity Severity, string Title, string Evidence, string Interpretation, string NextStep, string ArticleId, int? Page = null);

/// <summary>Read-only picture of the program state that help and advice rules read (copies, never the live objects).</summary>
public sealed record ScientificHelpContext
{
    public SampleConfiguration Sample { get; init; } = new();
    public AnalysisSettings Settings { get; init; } = new();
    public string Identity { get; init; } = "";
    public int CurrentPageIndex { get; init; }
    public bool Busy { get; init; }
    public bool HasSpectrum { get; init; }
    public int? SpectrumExperiment { get; init; }
    public double? CursorPpm { get; init; }
    public double? CursorIntensity { get; init; }
    public NumericExperimentInfo[] Acquisitions { get; init; } = [];
    public ResultBundle? Results { get; init; }
    public string? ResultIdentity { get; init; }
    public bool ResultMatchesConfiguration { get; init; }
    public int SelectedResultIndex { get; init; } = -1;
    public string? ConvectionSummary { get; init; }
    public string[] ConvectionDetectionStates { get; init; } = [];
    public ScientificReviewRecord[] ScientificReviews { get; init; } = [];
    public ScientificReviewApplication[] ScientificReviewApplications { get; init; } = [];
    public string? ScientificOriginalContentHash { get; init; }
}

public static class ScientificHelpEngine
{
    /// <summary>The persisted-artefact serializer: snapshots, configuration keys and saved recipes spell values the same way.</summary>
    public static JsonSerializerOptions SnapshotOptions => JsonDefaults.Options;

    /// <summary>A deep, detached copy through JSON, so later edits of the live object cannot change what was captured.</summary>
    public static T Snapshot<T>(T value) =>
        value is null ? value : JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value, SnapshotOptions), SnapshotOptions)!;

    /// <summary>Fingerprint of the calculation instructions: equal keys mean a result was computed with this configuration.</summary>
    public static string ConfigurationKey(SampleConfiguration sample, AnalysisSettings settings) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(sample, SnapshotOptions) + "\n" + JsonSerializer.Serialize(settings, SnapshotOptions))));

    public static IReadOnlyList<HelpFinding> Evaluate(ScientificHelpContext context, string language) => throw new NotImplementedException();
}

/// <summary>Rule advice shown proactively: only the findings that need attention, keyed to the context they were computed for.</summary>
public static class ProactiveAdvice
{
    public static IReadOnlyList<HelpFinding> Findings(ScientificHelpContext context, string language) =>
        ScientificHelpEngine.Evaluate(context, language).Where(f => f.Severity is HelpSeverity.Blocked or HelpSeverity.Warning).ToArray();

    /// <summary>Changes whenever anything the advice depends on changes (configuration, page, spectrum, results, language).</summary>
    public static string ContextKey(ScientificHelpContext context, string language, long spectrumRevision, long resultRevision) =>
        Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new
        {
            configuration = ScientificHelpEngine.ConfigurationKey(context.Sample, context.Settings),
            context.Identity, context.CurrentPageIndex, context.HasSpectrum, context.SpectrumExperiment, context.CursorPpm,
            context.ResultIdentity, context.ResultMatchesConfiguration, context.SelectedResultIndex, context.ConvectionSummary,
            language, spectrumRevision, resultRevision
        }, ScientificHelpEngine.SnapshotOptions)));
}

/// <summary>A candidate question prepared for the assistant from the current spectrum focus.</summary>
public sealed record ProactiveAdvicePlan(AssistantInput Input, double? FocusPpm);
