/*
 * Tests the report path from a calculated result folder: PDF export, MwOSY figure bundles and
 * their binding to a run, captured map averages, the saved and extended quality audits, and the
 * evidence and component views. MadeResult writes a result folder to disk and loads it back with
 * ResultLoader.LoadExact into a BatchReportEntry. That folder holds a project snapshot, an input
 * manifest and the summary, calibration, reference, attenuation and component CSV tables. The run
 * record carries the SHA-256 of the manifest bytes, so the code under test can tie saved figures,
 * averages and audits to that run. Most tests then read the written files back, or change one byte
 * or field and expect a refusal. Each test takes its own temporary root, so no files are shared
 * between tests.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
using PelbeTor.Core;

namespace PelbeTor.Tests.Reports;

/// <summary>A calculated result folder with the columns of result-tables.md, its project snapshot and an intact input manifest.</summary>
static class MadeResult
{
    /// <summary>
    /// A GUID in the folder name keeps tests that run in parallel from writing into one another's
    /// roots.
    /// </summary>
    public static string Root() { var root = Path.Combine(Path.GetTempPath(), "pelbetor-reports-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(root); return root; }

    /// <summary>
    /// Builds one complete ramp. referenceApplied only changes the two reference columns of the
    /// calibration table: true writes factor 1.05 with source "local", false leaves both cells
    /// empty. The exports read that as "Internal reference applied" or "No internal reference
    /// applied". name sets the sample name and the data folder, so two entries in one root stay
    /// apart.
    /// </summary>
    public static BatchReportEntry Create(string root, bool referenceApplied = true, string name = "Resin A")
    {
        var project = new AnalysisProject { Name = "Resins", SampleName = name };
        project.Sample.DataRoot = Path.Combine(root, "data", name); project.Sample.ExperimentExpression = "1-8";
        project.Sample.References.Add(new ReferenceSelection { Label = "TTMS", Ppm = 0.2, Enabled = true, IsPrimary = true, KnownRadiusAngstrom = 4.0 });
        project.Settings.CorrectTemperature = true; project.Settings.MolecularCalibration = "ps";
        // Six hex characters of a fresh GUID let two ramps with the same sample name share one
        // root without sharing a result folder.
        var folder = Path.Combine(root, "results", name + "-" + Guid.NewGuid().ToString("N")[..6]); Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, ResultFiles.ProjectSnapshot), JsonSerializer.Serialize(project, JsonDefaults.Options));
        // This manifest file is hashed after it is written, further down. Any later edit to it
        // makes it disagree with the run's InputManifestSha256.
        var manifest = new DatasetManifest { RawDataRoot = project.Sample.DataRoot, Experiments = [1, 2, 3, 4, 5, 6, 7, 8], Files = [new() { RelativePath = "1/fid", Size = 4, Sha256 = new string('a', 64) }] };
        File.WriteAllText(Path.Combine(folder, ResultFiles.InputManifest), JsonSerializer.Serialize(manifest, JsonDefaults.Options));
        string reference = referenceApplied ? ",1.05,local" : ",,";
        // P2 has a NaN Mw and an empty PDI. The PDF must not print "NaN", and the saved audit must
        // write those two values as JSON null.
        File.WriteAllText(Path.Combine(folder, ResultFiles.Summary),
            "PeakLabel,PeakNumber,SelectedComponentNumber,ResinSignalRole,AverageObservedDiffusion_1e9m2s,AverageHydrodynamicRadiusAngstrom,WeightAverageMolecularWeightDa,PDI,IncludedInResinSummary\n" +
            "P1,1,0,resin,0.512,7.85,1234,1.42,1\nP2,2,0,resin,0.9,4.5,NaN,,1\n");
        // With the reference applied the data row reads 1.05,1.05,local,298.1,1.002,298.15,298.15.
        // The audit reports the 298.1 as TemperatureK.
        File.WriteAllText(Path.Combine(folder, ResultFiles.Calibration),
            "TotalCorrectionFactor,ReferenceFactor,ReferenceFactorSource,TemperatureK,TemperatureFactor,ReferenceTemperatureK,OutputTemperatureK\n" +
            "1.05" + reference + ",298.1,1.002,298.15,298.15\n");
        File.WriteAllText(Path.Combine(folder, ResultFiles.References), "label,factor,pointsAboveFivePercent,rSquared,measuredD,expectedD\nTTMS,1.05,8,0.999,0.55,0.58\n");
        // P2's signal at b = 2000 is NaN, so P2 keeps two finite attenuation points. The saved
        // audit reports exactly two Points for P2.
        File.WriteAllText(Path.Combine(folder, ResultFiles.Attenuations), "B_s_mm2,Signal_P1,Fit_P1,Signal_P2,Fit_P2\n0,1,1,1,1\n1000,0.6,0.6,0.4,0.41\n2000,0.36,0.36,NaN,0.17\n");
        // Peak 1 splits into C1, with fraction 0.8 and full moments, and C2, a boundary component
        // with fraction 0.2 and NaN moments. The audit reports BoundaryFraction 0.2 for P1, and
        // the component view marks C2 as incomplete for a boundary reason.
        File.WriteAllText(Path.Combine(folder, ResultFiles.Components),
            "SourcePeakNumber,ComponentNumber,ComponentSignalFraction,WeightAverageMolecularWeightDa,PDI,IsBoundaryComponent\n1,1,0.8,1234,1.42,0\n1,2,0.2,NaN,NaN,1\n");
        var run = new RunRecord
        {
            RunId = Guid.NewGuid(), SampleName = name, Status = "Completado", OutputDirectory = folder, ConfigurationSha256 = new string('c', 64),
            InputManifestSha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Path.Combine(folder, ResultFiles.InputManifest)))),
        };
        // LoadExact reads the tables just written, so the entry's Results match the CSV text
        // above.
        return new BatchReportEntry(project, run, ResultLoader.LoadExact(folder));
    }

    /// <summary>A small consistent map of the entry's ramp, calculated from the same input manifest.</summary>
    public static DosyMapResult Map(BatchReportEntry entry) => new()
    {
        Project = AnalysisRunner.Clone(entry.Project), Options = new DosyOptions(), InputManifestSha256 = entry.Run.InputManifestSha256,
        Ppm = [7.2, 3.5, 1.2], WidthPpm = [.1, .1, .1], Excluded = [false, false, false], MeasuredD = [0.1, 0.3, 1.0],
        Weights = [0, 1, 0, 0.2, 0.5, 0, 0, 0, 2], BValuesSi = [0, 1e9], Spectra = [[1, 1, 1], [.5, .5, .5]],
    };

    /// <summary>
    /// A 4×3 image of one grey shade with alpha 200. Different shades give different PNG bytes, so
    /// a replaced figure never matches the saved one.
    /// </summary>
    public static byte[] Png(byte shade)
    {
        // With an alpha channel, as the program's WPF renderer writes its figures.
        using var image = new SixLabors.ImageSharp.Image<SixLabors.ImageSharp.PixelFormats.Rgba32>(4, 3, new SixLabors.ImageSharp.PixelFormats.Rgba32(shade, shade, shade, 200));
        using var stream = new MemoryStream(); SixLabors.ImageSharp.ImageExtensions.SaveAsPng(image, stream); return stream.ToArray();
    }

    public static Dictionary<string, string> Images(string root)
    {
        // One image per report language, with shades 10 and 20, so the Spanish and English figures
        // differ in their bytes.
        var images = new Dictionary<string, string> { ["es"] = Path.Combine(root, "es.png"), ["en"] = Path.Combine(root, "en.png") };
        File.WriteAllBytes(images["es"], Png(10)); File.WriteAllBytes(images["en"], Png(20));
        return images;
    }
}

public class ReportExportTests
{
    /// <summary>The text of every page's content, decompressed (the report writes WinAnsi strings).</summary>
    static string PdfText(string path)
    {
        using var document = PdfReader.Open(path, PdfDocumentOpenMode.Modify);
        // CreateSingleContent joins each page's content streams and UnfilteredValue yields them
        // decompressed. Latin1 maps every byte to one char, so drawn ASCII text can be searched as
        // plain strings.
        return string.Concat(document.Pages.Cast<PdfSharp.Pdf.PdfPage>().Select(p => Encoding.Latin1.GetString(p.Contents.CreateSingleContent().Stream.UnfilteredValue)));
    }

    /// <summary>
    /// Its only method throws. A test that passes with it shows the export took its figure from a
    /// saved bundle or drew none, and never asked a provider.
    /// </summary>
    sealed class NoProvider : IMwosyReportFigureProvider
    {
        public Task<MwosyReportPreparation> PrepareAsync(BatchReportEntry entry, string language, IProgress<string>? progress, CancellationToken ct) => throw new InvalidOperationException("not used");
    }

    [Fact]
    public async Task ExportWritesAPdfUnderReportExportsWithTheSummaryValuesAndTheSelectedFigure()
    {
        var root = MadeResult.Root(); var entry = MadeResult.Create(root);
        // selected: true marks this bundle as the chosen figure, which the export with Source
        // "selected" then looks up.
        await MwosyReportFigures.SaveAsync(entry, MadeResult.Map(entry), new MwosyReportView(), MadeResult.Images(root), CancellationToken.None, selected: true);
        var path = await new ReportExportService(new NoProvider()).ExportAsync("Resins report", [entry], ReportScope.SingleRamp, "en", root, options: new ReportMapOptions { Source = "selected" });
        Assert.StartsWith(Path.Combine(root, "report_exports") + Path.DirectorySeparatorChar, path);
        Assert.Equal("%PDF-", Encoding.ASCII.GetString(File.ReadAllBytes(path), 0, 5));
        var text = PdfText(path);
        // Each value comes from the summary CSV. The reference sentence comes from the calibration
        // table's reference columns.
        foreach (var value in new[] { "P1", "0.512", "7.85", "1234", "1.42", "P2", "0.9", "Internal reference applied" }) Assert.Contains(value, text);
        // P2's NaN Mw must be left out or shown another way, never printed as "NaN".
        Assert.DoesNotContain("NaN", text);
        // The raw file bytes are searched because the image lives in an XObject, not in page
        // content. Its presence shows the saved figure was embedded.
        Assert.Contains("/Subtype/Image", Encoding.Latin1.GetString(File.ReadAllBytes(path)));
    }

    [Fact]
    public async Task AMissingSelectedFigureBecomesANoteNotASubstitute()
    {
        // No figure bundle is saved for this entry, and its calibration carries no reference
        // factor.
        var root = MadeResult.Root(); var entry = MadeResult.Create(root, referenceApplied: false);
        var path = await new ReportExportService(new NoProvider()).ExportAsync("R", [entry], ReportScope.SingleRamp, "en", root, options: new ReportMapOptions { Source = "selected" });
        var text = PdfText(path);
        Assert.Contains("No MwOSY figure was selected", text);
        Assert.Contains("No internal reference applied", text);
        // With no selected figure, the PDF holds a note and no image at all, not a figure from
        // elsewhere.
        Assert.DoesNotContain("/Subtype/Image", Encoding.Latin1.GetString(File.ReadAllBytes(path)));
        // "No figure" is stored as map mode "none": the figure provider is never asked.
        var summary = await new ReportExportService(new NoProvider()).ExportAsync("R", [entry], ReportScope.ResinSummary, "en", root, options: new ReportMapOptions { Mode = "none", Source = "mean" });
        // The resin-summary scope writes an explanation of how its rows group ramps, even with no
        // map figure.
        Assert.Contains("Each row groups the ramps", PdfText(summary));
    }

    [Fact]
    public async Task ABatchTableCellTooLongForItsColumnIsWrappedWhole()
    {
        var root = MadeResult.Root(); var entry = MadeResult.Create(root);
        var path = await new ReportExportService(new NoProvider()).ExportAsync("R", [entry], ReportScope.Batch, "en", root, options: new ReportMapOptions { Mode = "none", Source = "mean" });
        // The drawn strings in order: a wrapped cell's lines follow each other. The data folder is printed only in the table.
        var drawn = string.Concat(System.Text.RegularExpressions.Regex.Matches(PdfText(path), @"\((.*?)\)\s*Tj").Select(m => m.Groups[1].Value));
        // Spaces are removed on both sides, so the match does not depend on whether a line break
        // fell on a space in the path.
        Assert.Contains(entry.Project.Sample.DataRoot.Replace(" ", ""), drawn.Replace(" ", ""));
    }
}

public class ReportFigureTests
{
    [Fact]
    public async Task ASavedFigureLoadsBackWithItsBytesAndAChangedPngIsRefused()
    {
        var root = MadeResult.Root(); var entry = MadeResult.Create(root); var images = MadeResult.Images(root);
        var bundle = await MwosyReportFigures.SaveAsync(entry, MadeResult.Map(entry), new MwosyReportView(), images, CancellationToken.None, selected: true);
        // Load reads the Spanish PNG of the bundle and checks it against the bundle's record.
        var es = MwosyReportFigures.Load(entry, "es", bundle);
        Assert.Equal(File.ReadAllBytes(images["es"]), es.PngBytes);
        // The metadata binds the figure to the run's id, and its Revision is the run's
        // SourceFingerprint.
        Assert.Equal((entry.Run.RunId, MwosyReportFigures.SourceFingerprint(entry)), (es.Metadata.RunId, es.Metadata.Revision));
        // The English lookup finds the same bundle, so one save with selected: true covers both
        // languages.
        Assert.Equal(bundle, MwosyReportFigures.LoadLatestSelected(entry, "en")!.Folder);
        // Shade 99 gives different bytes under the same file name. Load must detect the change and
        // refuse it.
        File.WriteAllBytes(Path.Combine(bundle, "mwosy_es.png"), MadeResult.Png(99));
        Assert.Throws<InvalidDataException>(() => MwosyReportFigures.Load(entry, "es", bundle));
        // Another run of the same folder does not own the figure.
        var rerun = entry with { Run = AnalysisRunner.Clone(entry.Run) }; rerun.Run.RunId = Guid.NewGuid();
        // The untouched English figure is still refused for the other run, so ownership is checked
        // by run, not only by bytes.
        Assert.Throws<InvalidDataException>(() => MwosyReportFigures.Load(rerun, "en", bundle));
        // The latest-selected lookup answers null for a run that owns no figure instead of
        // throwing.
        Assert.Null(MwosyReportFigures.LoadLatestSelected(rerun, "en"));
    }

    [Fact]
    public void BindingRefusesAMapOfAnotherRampOrOtherInputs()
    {
        var root = MadeResult.Root(); var entry = MadeResult.Create(root); var map = MadeResult.Map(entry);
        // A map built from the same project and manifest hash passes without an exception.
        MwosyReportFigures.ValidateBinding(entry, map);
        // Only the experiment range differs, 1-7 against the run's 1-8, and that alone is enough
        // to refuse the map.
        var other = MadeResult.Map(entry); other.Project.Sample.ExperimentExpression = "1-7";
        Assert.Throws<InvalidDataException>(() => MwosyReportFigures.ValidateBinding(entry, other));
        // Same project and options but a different manifest hash, so the map was calculated from
        // other inputs.
        Assert.Throws<InvalidDataException>(() => MwosyReportFigures.ValidateBinding(entry, new DosyMapResult { Project = map.Project, Options = map.Options, InputManifestSha256 = new string('F', 64) }));
    }

    [Fact]
    public async Task TheAutomaticFigureIsDrawnOnceAndFoundAgainByItsView()
    {
        var root = MadeResult.Root(); var entry = MadeResult.Create(root); var view = new MwosyReportView(Threshold: 1);
        // The overload with a language and a key draws the figure itself instead of taking PNG
        // files.
        var figure = await MwosyReportFigures.SaveAsync(entry, MadeResult.Map(entry), view, "en", "KEY1", CancellationToken.None);
        // A width above 100 shows a figure was drawn from the map, not one of the 4×3 test images.
        using (var image = SixLabors.ImageSharp.Image.Load(figure.PngBytes)) Assert.True(image.Width > 100);
        // Saving the other language under the same key and view reuses the existing bundle folder.
        Assert.Equal(figure.Folder, (await MwosyReportFigures.SaveAsync(entry, MadeResult.Map(entry), view, "es", "KEY1", CancellationToken.None)).Folder);
        Assert.Equal(figure.SourceId, (await MwosyReportFigures.TryLoadAsync(entry, view, view, CancellationToken.None))!.SourceId);
        // A view with a different threshold finds no figure, so the lookup is keyed on the whole
        // view.
        Assert.Null(await MwosyReportFigures.TryLoadAsync(entry, view with { Threshold = 2 }, view, CancellationToken.None));
        // Reusing key "KEY1" with a different view is refused rather than overwriting the bundle.
        await Assert.ThrowsAsync<InvalidDataException>(() => MwosyReportFigures.SaveAsync(entry, MadeResult.Map(entry), view with { Threshold = 2 }, "en", "KEY1", CancellationToken.None));
    }

    [Fact]
    public async Task AFamilyFigureIsRenderedOverItsOwnRampsAndReadBack()
    {
        var root = MadeResult.Root(); var a = MadeResult.Create(root); var b = MadeResult.Create(root, name: "Resin B");
        // Builds a map source from an entry, with its run id in "N" format as Id and its sample
        // name as Label.
        RampMapSource Source(BatchReportEntry e) => new() { Id = e.Run.RunId.ToString("N"), Label = e.Project.SampleName, Map = MadeResult.Map(e) };
        var folder = Path.Combine(root, "map_figures", "en");
        ReportMapAverage? drawn = null;
        // Records the average it is given and returns a fixed PNG, so the test can see what the
        // figure was drawn over.
        Task<byte[]> Render(ReportMapAverage? average, RampMapSource first, string language, CancellationToken ct) { drawn = average; return Task.FromResult(MadeResult.Png(50)); }
        // Before any save, the key "mwosy-1" finds nothing in the folder.
        Assert.Null(await MwosyReportFigures.TryLoadMapFigureAsync(folder, "mwosy-1", CancellationToken.None));
        var figure = await MwosyReportFigures.SaveMapFigureAsync(folder, "mwosy-1", [Source(a)], "ppm", "en", "{}", Render, null, new OrderedRampFigureRatifier(CancellationToken.None));
        // With no average passed in, the figure is drawn over an average of exactly the one source
        // given.
        Assert.Single(drawn!.Sources);
        // Reading back by folder and key returns the same PNG bytes that were saved.
        Assert.Equal(figure.PngBytes, (await MwosyReportFigures.TryLoadMapFigureAsync(folder, "mwosy-1", CancellationToken.None))!.PngBytes);
        // An average over ramp b passed with sources from ramp a is refused, since the figure must
        // cover its own ramps.
        await Assert.ThrowsAsync<InvalidDataException>(() => MwosyReportFigures.SaveMapFigureAsync(folder, "mwosy-2", [Source(a)], "ppm", "en", "{}", Render,
            new ReportMapAverage([Source(b)], "DOSY"), new OrderedRampFigureRatifier(CancellationToken.None)));
    }
}

public class CapturedAverageTests
{
    [Fact]
    public async Task ACapturedAverageRoundTripsAndATamperedFileIsRefused()
    {
        var root = MadeResult.Root(); var entry = MadeResult.Create(root);
        // Axis gives the source its own D axis, matching the map's three MeasuredD values.
        var source = new RampMapSource { Id = entry.Run.RunId.ToString("N"), Label = "Resin A", Map = MadeResult.Map(entry), Axis = [0.1, 0.3, 1.0] };
        var folder = Path.Combine(root, "captured_average_reports", "one");
        // The key is derived from the project's sample, the same as in ReportKeysTests.
        var key = CapturedAverageReportBinding.ResinSampleKey(entry.Project);
        await ReportMapCapturedAverage.CreateAsync(new ReportMapAverage([source], "DOSY"), new MwosyReportView(), key, "Resin A", MadeResult.Png(1), MadeResult.Png(2), folder, CancellationToken.None);
        // Reads back the average.json snapshot written by CreateAsync.
        var average = AverageReportExporter.DeserializeSnapshot(folder)!;
        Assert.Equal(("DOSY", source.Id), (average.AxisMode, average.Sources.Single().Id));
        // The weight matrix survives the round trip unchanged.
        Assert.Equal(source.Map.Weights, average.Sources[0].Map.Weights);
        // Creating into a folder that already holds a snapshot throws IOException instead of
        // replacing it.
        await Assert.ThrowsAsync<IOException>(() => ReportMapCapturedAverage.CreateAsync(average, new MwosyReportView(), key, "Resin A", MadeResult.Png(1), MadeResult.Png(2), folder, CancellationToken.None));
        // A folder that does not exist gives null, not an exception.
        Assert.Null(AverageReportExporter.DeserializeSnapshot(Path.Combine(root, "none")));
        // One appended space is enough for a refusal, so the check is on exact bytes, not on
        // parsed JSON.
        File.AppendAllText(Path.Combine(folder, "average.json"), " ");
        Assert.Throws<InvalidDataException>(() => AverageReportExporter.DeserializeSnapshot(folder));
    }
}

public class SavedQualityAuditTests
{
    [Fact]
    public async Task TheSavedAuditWritesTheWindowKeysWithNullsAndFlagsAnUnappliedReference()
    {
        var root = MadeResult.Root(); var applied = MadeResult.Create(root); var unapplied = MadeResult.Create(root, referenceApplied: false, name: "Resin B");
        var s = applied.Project.Sample;
        // A trailing separator on the data root and the experiment range written as "1:8".
        var current = new[] { new QualitySelection(s.DataRoot + Path.DirectorySeparatorChar, "1:8", 1, "other") };
        // The temporary root is passed as a third folder but is not a result folder, and only two
        // ramps come back.
        var scope = SavedQualityAudit.Inspect([applied.Run.OutputDirectory, unapplied.Run.OutputDirectory, root], current);
        Assert.Equal(2, scope.Length);
        Assert.Equal((true, false, (bool?)false, (bool?)null), (scope[0].ReferenceApplied, scope[1].ReferenceApplied, scope[0].SelectionMatches, scope[1].SelectionMatches));
        // The saved reference prints as the label, a middle dot and the ppm to four decimals (0.2
        // gives 0.2000). TemperatureK is the 298.1 from the calibration table.
        Assert.Equal(("TTMS · 0.2000 ppm", "native", 298.1), (scope[0].SavedReference, scope[0].Engine, scope[0].TemperatureK));

        // The root is not passed this time; both result folders are audited into root/out.
        var path = await SavedQualityAudit.RunAsync([applied.Run.OutputDirectory, unapplied.Run.OutputDirectory], Path.Combine(root, "out"), current, null, CancellationToken.None);
        Assert.StartsWith(Path.Combine(root, "out", "quality_audits"), path);
        var audit = QualityAuditService.LoadVerified(path);
        Assert.Equal("saved-evidence-v1", audit.GetProperty("auditKind").GetString());
        var ramps = QualityAuditService.Items(audit.GetProperty("ramps")).ToArray();
        // Ramps are numbered from 1 in the order their folders were given. The factor 1.05 is the
        // calibration table's ReferenceFactor.
        Assert.Equal((1, true, 1.05), (ramps[0].GetProperty("ramp").GetInt32(), ramps[0].GetProperty("reference").GetProperty("available").GetBoolean(), ramps[0].GetProperty("reference").GetProperty("factor").GetDouble()));
        Assert.False(ramps[1].GetProperty("savedReferenceEnabled").GetBoolean());
        var warnings = QualityAuditService.Items(audit.GetProperty("warnings")).ToArray();
        // Only the ramp without a reference factor gets the warning, with a non-empty message in
        // both languages.
        Assert.Contains(warnings, w => w.GetProperty("ramp").GetInt32() == 2 && w.GetProperty("code").GetString() == "reference-not-applied" && w.GetProperty("messageEn").GetString()!.Length > 0 && w.GetProperty("messageEs").GetString()!.Length > 0);
        Assert.DoesNotContain(warnings, w => w.GetProperty("ramp").GetInt32() == 1 && w.GetProperty("code").GetString() == "reference-not-applied");
        var summary = QualityAuditService.Items(audit.GetProperty("summaries")).First();
        // MwMean 1234 shows P2's NaN Mw was left out. With one finite value the SD is null, while
        // SignalCount still counts both signals.
        Assert.Equal((1234, JsonValueKind.Null, 2), (summary.GetProperty("MwMean").GetDouble(), summary.GetProperty("MwSD").ValueKind, summary.GetProperty("SignalCount").GetInt32()));
        var p2 = QualityAuditService.Items(audit.GetProperty("signals")).ElementAt(1);
        Assert.Equal((JsonValueKind.Null, JsonValueKind.Null, 2, 0.9), (p2.GetProperty("Mw").ValueKind, p2.GetProperty("PDI").ValueKind, p2.GetProperty("Points").GetInt32(), p2.GetProperty("D").GetDouble()));
        // P1's boundary fraction is C2's 0.2 from the components table.
        Assert.Equal(0.2, QualityAuditService.Items(audit.GetProperty("signals")).First().GetProperty("BoundaryFraction").GetDouble(), 12);
    }

    [Fact]
    public async Task TheExtendedAuditRunsThroughMatlabAndNeedsIt()
    {
        var root = MadeResult.Root(); var entry = MadeResult.Create(root);
        // The root folder is given where the MATLAB executable is expected, so the extended audit
        // cannot start and throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => new QualityAuditService().RunAsync([root], Path.Combine(root, "no-matlab"), root, root, null, CancellationToken.None));
        // MATLAB itself is the stubs/matlab stand-in, as for the calculation's engine.
        var repository = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(repository.FullName, "stubs", "matlab", "matlab"))) repository = repository.Parent!;
        var path = await new QualityAuditService().RunAsync([entry.Run.OutputDirectory], Path.Combine(repository.FullName, "stubs", "matlab", "matlab"), root, Path.Combine(root, "out"), null, CancellationToken.None);
        var audit = QualityAuditService.LoadVerified(path);
        var p1 = QualityAuditService.Items(audit.GetProperty("sensitivity")).First();
        Assert.Equal(("P1", 1234.0), (p1.GetProperty("Peak").GetString(), p1.GetProperty("Mw").GetDouble()));
        // Both values are rounded to three decimals before comparing, so 0.5108 is compared as
        // 0.511.
        Assert.Equal(0.5108, p1.GetProperty("D").GetDouble(), 3);
        Assert.True(QualityAuditService.Items(audit.GetProperty("ramps")).Single().GetProperty("reference").GetProperty("available").GetBoolean());
    }
}

public class EvidenceAndComponentTests
{
    /// <summary>
    /// A review of kind "assignment". Its subject JSON names the context, a ppm and an assignment
    /// text built from that ppm.
    /// </summary>
    static ScientificReviewRecord Review(double ppm, string context = "ctx", bool accepted = true, string scope = "signal") => new()
    {
        Kind = "assignment", SourceScope = scope, AcquisitionFingerprint = context, IsAccepted = accepted, Rationale = "HSQC",
        SubjectJson = JsonSerializer.Serialize(new { Context = context, Ppm = ppm, Assignment = "CH2 at " + ppm }, JsonDefaults.Options),
    };

    [Fact]
    public void SelectKeepsAcceptedSignalReviewsOfTheContextWithinTolerance()
    {
        var near = Review(3.52); var nearest = Review(3.49);
        // Against context "ctx" at 3.5 ppm: 3.56 is too far away, and the others fail on context,
        // acceptance, scope or an empty subject.
        var cards = ScientificEvidenceIntegration.Select([near, nearest, Review(3.56), Review(3.5, "other"), Review(3.5, accepted: false), Review(3.5, scope: "acquisition"), Review(3.5) with { SubjectJson = "" }], "ctx", 3.5);
        // Sorted by distance from 3.5: 3.49 is 0.01 away and 3.52 is 0.02.
        Assert.Equal([nearest.Id, near.Id], cards.Select(c => c.Id));
        // The card name is the subject's Assignment and the source is the review's Rationale.
        Assert.Equal(("CH2 at 3.49", "HSQC"), (cards[0].Name, cards[0].Source));
    }

    [Fact]
    public void EligibilityAndComponentMomentsNeedFinitePositiveMwAndPdi()
    {
        Assert.True(ScientificResultPolicy.Eligible(new Dictionary<string, string> { ["WeightAverageMolecularWeightDa"] = "1200", ["PDI"] = "1.3" }));
        Assert.False(ScientificResultPolicy.Eligible(new Dictionary<string, string> { ["WeightAverageMolecularWeightDa"] = "1200", ["PDI"] = "NaN" }));
        var entry = MadeResult.Create(MadeResult.Root());
        var items = ComponentReportPresentation.Resin([entry]).ToArray();
        // C1 has finite moments. C2's NaN Mw and PDI leave its moments incomplete.
        Assert.Equal([("P1", "C1", true), ("P1", "C2", false)], items.Select(i => (i.Signal, i.Component, i.HasCompleteMoments)));
        Assert.Contains("boundary", items[1].MissingMomentsReason("en"));
        // A components table without Mw, PDI or boundary columns is refused with an exception, not
        // shown as missing moments.
        entry.Results!.Components = new CsvTable(["SourcePeakNumber", "ComponentNumber"], [new Dictionary<string, string> { ["SourcePeakNumber"] = "1", ["ComponentNumber"] = "1" }]);
        Assert.Throws<InvalidDataException>(() => ComponentReportPresentation.Resin([entry]).ToArray());
    }
}
