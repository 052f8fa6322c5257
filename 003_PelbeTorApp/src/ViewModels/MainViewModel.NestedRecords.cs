/*
 * Builds a run-specific copy of a project that carries the scientific reviews matching that run,
 * together with their applications. It also computes an order-independent hash of a dataset's
 * input-file listing and declares small records that the rest of the view model uses.
 */
using System.Buffers.Binary;
using System.Data;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using PelbeTor.App.Infrastructure;
using PelbeTor.Core;
using ResinDrareDex.LocalAI;

namespace PelbeTor.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    AnalysisProject WithScientificReviewsForRun(AnalysisProject project, RunRecord run)
    {
        // Reviews come from the view model's own _project, not from the project passed in, and are
        // filtered by provenance against the given project and run.
        var reviews = _project.ScientificReviews.Where(r => ScientificReviewProvenance.MatchesRun(r, project, run)).ToArray();
        // With no matching review the original instance is returned without cloning.
        if (reviews.Length == 0) return project;
        var result = AnalysisRunner.Clone(project);
        var targetIds = reviews.Select(r => r.Id).ToHashSet(StringComparer.Ordinal);
        // DistinctBy keeps the first occurrence, so a review already in the clone wins over the
        // same Id from _project.
        result.ScientificReviews = result.ScientificReviews.Concat(reviews).DistinctBy(r => r.Id).Select(r => r.Snapshot()).ToList();
        var applications = result.ScientificReviewApplications.ToList();
        var applicationIds = applications.Select(a => a.Id).ToHashSet(StringComparer.Ordinal);
        foreach (var application in _project.ScientificReviewApplications.Where(a => targetIds.Contains(a.ReviewId)))
        {
            // An application whose PreviousId is not yet present is skipped, so a chain entry is
            // added only if its predecessor appeared earlier in _project's order.
            if (applicationIds.Contains(application.Id) || application.PreviousId is not null && !applicationIds.Contains(application.PreviousId)) continue;
            applications.Add(application with { });
            applicationIds.Add(application.Id);
        }
        result.ScientificReviewApplications = applications;
        PelbeTor.Core.ScientificReviewApplications.Validate(result.ScientificReviewApplications, result.ScientificReviews);
        return result;
    }

    /// <summary>
    /// Files are sorted by ordinal path so that manifest order does not change the hash; only path,
    /// size and Sha256 feed in.
    /// </summary>
    internal static string HashOriginalInputFiles(DatasetManifest manifest) => ScientificReliability.Hash(new
    {
        schema = "workbench-original-input-files-v1",
        root = manifest.RawDataRoot,
        files = manifest.Files
            .OrderBy(f => f.RelativePath, StringComparer.Ordinal)
            .Select(f => new { f.RelativePath, f.Size, f.Sha256 })
            .ToArray()
    });

    public sealed record BatchResultRunOption(RunRecord Run, string Display);

    sealed record AcquiredRampCoverage(SampleConfiguration Sample, string Root, int Process, string Expression, int SelectedCount, int[] FullNumbers, int PreviewExperiment, bool Ambiguous);
    sealed record RecoveryChoice(string Label, RecoveryEntry Entry, RecoveryCandidate<ResinWorkingSnapshot> Candidate);
    sealed record CalculationReviewFinding(BatchSample Target, string Reason, string ContextKey);
    public sealed record ReportMapChoice(string Code, string Display);

    sealed partial record ResultScopeDisplay
    {
        public string GlobalTitle { get; init; }
        public string GlobalDetail { get; init; }
        public string RampTitle { get; init; }
        public string MeanMw { get; init; }
        public string MeanD { get; init; }
        public string MeanRh { get; init; }
        public string StatisticsNote { get; init; }
        public string SigmaHeader { get; init; }
    }
}
