/*
 * Covers the smaller parts behind reports. These are PNG export sizes, numeric CSV columns,
 * verified quality-audit files, applying and withdrawing scientific reviews, run content hashes,
 * report keys and hashes, figure fingerprints and review-record rules. Each test builds its inputs
 * in memory or in its own temporary folder and checks one rule, usually by expecting a specific
 * exception.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PelbeTor.Core;

namespace PelbeTor.Tests.Reports;

public class PngExportOptionsTests
{
    [Fact]
    public void KeepsTheLaidOutAspectRatio()
    {
        // The pixel width fixes the scale against the laid-out width: 4800 / 1200 = 4. The height
        // follows as 620 × 4 = 2480.
        var (w, h, scale) = new PngExportOptions { PixelWidth = 4800, Dpi = 300 }.GetDimensions((1200, 620));
        Assert.Equal((4800, 2480, 4.0), (w, h, scale));
    }

    [Fact]
    public void RejectsAnUnlaidPlotOrOutOfRangeOptions()
    {
        // A zero laid-out width means the plot was never laid out, which is a different error from
        // an option out of range.
        Assert.Throws<InvalidOperationException>(() => new PngExportOptions().GetDimensions((0, 100)));
        Assert.Throws<ArgumentOutOfRangeException>(() => new PngExportOptions { PixelWidth = 4 }.GetDimensions((100, 100)));
        Assert.Throws<ArgumentOutOfRangeException>(() => new PngExportOptions { Dpi = double.NaN }.GetDimensions((100, 100)));
    }
}

public class CsvTableTests
{
    [Fact]
    public void NumericColumnKeepsRowPositionsAndRejectsUnknownColumns()
    {
        var table = new CsvTable(["B", "Signal"], [
            new Dictionary<string, string> { ["B"] = "1.5e9", ["Signal"] = "" },
            new Dictionary<string, string> { ["B"] = "x" }]);
        var b = table.GetNumericColumn("B");
        // "x" does not parse, so its row becomes NaN while keeping its position.
        Assert.Equal(1.5e9, b[0]); Assert.True(double.IsNaN(b[1]));
        // Both an empty cell and a key missing from the row read as NaN.
        Assert.All(table.GetNumericColumn("Signal"), v => Assert.True(double.IsNaN(v)));
        // An unknown column name throws instead of giving a column of NaNs.
        Assert.Throws<InvalidDataException>(() => table.GetNumericColumn("Fit"));
    }
}

public class QualityAuditServiceTests
{
    static string Write(string json, bool hash = true)
    {
        var dir = Path.Combine(Path.GetTempPath(), "pelbetor-quality-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, "quality_audit.json"); File.WriteAllText(path, json);
        // The sidecar follows the sha256sum line format: lower-case hex, two spaces, then the file
        // name.
        if (hash) File.WriteAllText(path + ".sha256", Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(path))) + "  quality_audit.json\n");
        return path;
    }

    [Fact]
    public void LoadsOnlyAnAuditMatchingItsFingerprint()
    {
        var path = Write("""{"ramps":[{"a":1}],"warnings":null}""");
        var audit = QualityAuditService.LoadVerified(path);
        Assert.Single(QualityAuditService.Items(audit.GetProperty("ramps")));
        // A JSON null list reads as empty.
        Assert.Empty(QualityAuditService.Items(audit.GetProperty("warnings")));
        // One appended space makes the file disagree with its sidecar hash.
        File.AppendAllText(path, " ");
        Assert.Throws<InvalidDataException>(() => QualityAuditService.LoadVerified(path));
        // A file with no sidecar is refused too.
        Assert.Throws<InvalidDataException>(() => QualityAuditService.LoadVerified(Write("{}", hash: false)));
    }

    [Fact]
    public void ItemsRejectsANonList() =>
        Assert.Throws<InvalidDataException>(() => QualityAuditService.Items(JsonDocument.Parse("{}").RootElement).ToArray());
}

public class ScientificReviewApplicationsTests
{
    static ScientificReviewRecord Review(string context = "ctx") => new() { AcquisitionFingerprint = context, IsAccepted = true };

    [Fact]
    public void AppendRequiresAnAcceptedReviewOfTheOpenContext()
    {
        var review = Review();
        // The first application needs no earlier records, and the decision keeps the review id,
        // the open context and the given content hash.
        var decision = ScientificReviewApplications.Append([], [review], review, "ctx", "peak", "note", "hash", CancellationToken.None);
        Assert.Equal((review.Id, "ctx", "hash"), (decision.ReviewId, decision.AcquisitionFingerprint, decision.OriginalContentHash));
        Assert.Throws<InvalidOperationException>(() => ScientificReviewApplications.Append([], [review], review, "other", "peak", "", "hash", CancellationToken.None));
        // The review must also be accepted in the review list itself.
        Assert.Throws<InvalidOperationException>(() => ScientificReviewApplications.Append([], [review with { IsAccepted = false }], review with { IsAccepted = false }, "ctx", "peak", "", "hash", CancellationToken.None));
    }

    [Fact]
    public void WithdrawalCancelsAnActiveApplicationOnce()
    {
        var review = Review();
        var applied = ScientificReviewApplication.Create(review, "peak", "");
        // Withdrawal points back to the application it cancels through PreviousId.
        var withdrawal = ScientificReviewApplications.Withdraw([applied], [review], applied.Id, "undo");
        Assert.Equal(applied.Id, withdrawal.PreviousId);
        ScientificReviewApplications.Validate([applied, withdrawal], [review]);
        // A second withdrawal of the same application makes the history invalid.
        Assert.Throws<InvalidDataException>(() => ScientificReviewApplications.Validate([applied, withdrawal, withdrawal with { Id = "again" }], [review]));
        // An application whose review is missing from the list is invalid.
        Assert.Throws<InvalidDataException>(() => ScientificReviewApplications.Validate([applied], []));
    }
}

public class ScientificReviewProvenanceTests
{
    [Fact]
    public void RunContentHashIsTheManifestContentFingerprintWhenTheManifestIsIntact()
    {
        var dir = Path.Combine(Path.GetTempPath(), "pelbetor-run-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(dir);
        var manifest = new DatasetManifest { RawDataRoot = "/data", Experiments = [1], Files = [new() { RelativePath = "1/acqus", Size = 3, Sha256 = new string('a', 64) }] };
        var path = Path.Combine(dir, "input_manifest.json");
        File.WriteAllText(path, JsonSerializer.Serialize(manifest, JsonDefaults.Options));
        // Lower-case hex of the exact manifest bytes, which ties the run to this file.
        var run = new RunRecord { OutputDirectory = dir, InputManifestSha256 = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(path))) };
        Assert.True(ScientificReviewProvenance.TryRunContentHash(run, out var hash));
        // The content hash comes from the manifest's content, not from its file hash.
        Assert.Equal(TraceabilityService.ContentFingerprint(manifest), hash);
        // One appended newline breaks the match with the recorded hash.
        File.AppendAllText(path, "\n");
        Assert.False(ScientificReviewProvenance.TryRunContentHash(run, out _));
        Assert.False(ScientificReviewProvenance.TryRunContentHash(null, out _));
    }
}

public class ReportKeysTests
{
    [Fact]
    public void ResinSampleKeyIgnoresPathSpellingButNotProcessing()
    {
        var root = Path.GetTempPath();
        AnalysisProject Project(string dataRoot, int process) => new() { Sample = new() { DataRoot = dataRoot, ProcessNumber = process } };
        var key = CapturedAverageReportBinding.ResinSampleKey(Project(Path.Combine(root, "resin"), 1));
        // A trailing separator on the same folder gives the same key.
        Assert.Equal(key, CapturedAverageReportBinding.ResinSampleKey(Project(Path.Combine(root, "resin") + Path.DirectorySeparatorChar, 1)));
        // A different process number gives a different key for the same folder.
        Assert.NotEqual(key, CapturedAverageReportBinding.ResinSampleKey(Project(Path.Combine(root, "resin"), 2)));
    }

    [Fact]
    public void ReliabilityHashFollowsContent()
    {
        // Two separately built objects with equal content hash the same.
        Assert.Equal(ScientificReliability.Hash(new { a = 1, b = new[] { 2.0 } }), ScientificReliability.Hash(new { a = 1, b = new[] { 2.0 } }));
        Assert.NotEqual(ScientificReliability.Hash(new { a = 1 }), ScientificReliability.Hash(new { a = 2 }));
    }
}

public class MwosyReportFiguresTests
{
    [Fact]
    public void SourceFingerprintChangesWithTheRecordedRunInputs()
    {
        var run = new RunRecord { RunId = Guid.NewGuid(), ConfigurationSha256 = new string('a', 64), InputManifestSha256 = new string('b', 64) };
        var entry = new BatchReportEntry(new AnalysisProject(), run, null);
        // Same run id and configuration, only the input manifest hash differs.
        var changed = new BatchReportEntry(new AnalysisProject(), new RunRecord { RunId = run.RunId, ConfigurationSha256 = run.ConfigurationSha256, InputManifestSha256 = new string('c', 64) }, null);
        // A record copy with no changes keeps the fingerprint.
        Assert.Equal(MwosyReportFigures.SourceFingerprint(entry), MwosyReportFigures.SourceFingerprint(entry with { }));
        Assert.NotEqual(MwosyReportFigures.SourceFingerprint(entry), MwosyReportFigures.SourceFingerprint(changed));
    }
}

public class ScientificReviewRecordTests
{
    [Fact]
    public void ValidateEnforcesScopeRules()
    {
        var review = new ScientificReviewRecord { Kind = "joint-reconstruction-pilot", AcquisitionFingerprint = "ctx", OriginalContentHash = new string('a', 64) };
        // The base record is valid, and each case below breaks one rule.
        review.Validate();
        Assert.Throws<InvalidDataException>(() => (review with { AcquisitionFingerprint = "" }).Validate());
        Assert.Throws<InvalidDataException>(() => (review with { SourceScope = "acquisition" }).Validate());
        // "abc" is not a 64-character hash, so validation refuses it.
        Assert.Throws<InvalidDataException>(() => (review with { OriginalContentHash = "abc" }).Validate());
        Assert.Throws<InvalidDataException>(() => (review with { SourceScope = "screenshot" }).Validate());
    }
}
