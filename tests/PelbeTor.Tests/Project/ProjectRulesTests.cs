/*
 * Unit tests pin the project model's rules on small, self-made inputs. They cover mass
 * confirmation and its review flag, the link between total, solute and solvent mass, path and
 * decimal-text parsing, and which resin roles count. They also cover ramp identity, the
 * temperature factor, folder validation and the change notices of batch samples. Each test builds
 * its own objects, so no test depends on another's state.
 */
using PelbeTor.Core;

namespace PelbeTor.Tests.Project;

public sealed class ProjectRulesTests
{
    /// <summary>
    /// Each row must make Confirm throw and still leave the sample flagged for review. The rows are
    /// a zero solute, a zero solvent and a NaN solute.
    /// </summary>
    [Theory]
    [InlineData(0, 500)]
    [InlineData(10, 0)]
    [InlineData(double.NaN, 500)]
    public void ConfirmRefusesMassesThatCannotDescribeASolution(double solute, double solvent)
    {
        var sample = new SampleConfiguration { SoluteMassMg = solute, SolventMassMg = solvent };
        Assert.Throws<InvalidOperationException>(() => PreparationService.Confirm(sample));
        Assert.True(sample.PreparationRequiresReview);
    }

    [Fact]
    public void RangeChangeDropsTitleWeighingsAndConfirmation()
    {
        // The source kind starts as "ramp-title" so the test can see the range change clear it.
        var sample = new SampleConfiguration { SoluteMassMg = 10, SolventMassMg = 500, PreparationSourceKind = "ramp-title" };
        PreparationService.Confirm(sample);
        Assert.False(sample.PreparationRequiresReview);
        // Confirm has just turned the review flag off, so the flag turning on again comes from the
        // range change. The same call also clears the confirmation time and the source kind.
        PreparationService.RequireReviewAfterRangeChange(sample);
        Assert.True(sample.PreparationRequiresReview);
        Assert.Null(sample.PreparationConfirmedUtc);
        Assert.Equal("", sample.PreparationSourceKind);
    }

    [Fact]
    public void TotalMassIsSoluteplusSolvent()
    {
        var sample = new SampleConfiguration { SoluteMassMg = 10, SolventMassMg = 500 };
        // Setting the total keeps the solute and derives the solvent: 600 total − 10 solute = 590
        // mg.
        sample.TotalMassMg = 600;
        Assert.Equal(590, sample.SolventMassMg);
    }

    /// <summary>
    /// A trailing separator or a case difference still compares equal, and different folders do
    /// not. Two empty strings count as not equal.
    /// </summary>
    [Theory]
    [InlineData("/data/resin", "/data/resin/", true)]
    [InlineData("/data/Resin", "/data/resin", true)]
    [InlineData("/data/resin", "/data/other", false)]
    [InlineData("", "", false)]
    public void PathEqualIgnoresCaseAndTrailingSeparators(string a, string b, bool equal)
        => Assert.Equal(equal, PathSemantics.PathEqual(a, b));

    /// <summary>
    /// "12,5" and "12.5" both give 12.5, and non-numeric or whitespace text gives null. The
    /// expected value is parsed with the invariant culture so the check does not depend on the
    /// machine's locale.
    /// </summary>
    [Theory]
    [InlineData("12.345", "12.345")]
    [InlineData("12,5", "12.5")]
    [InlineData("abc", null)]
    [InlineData(" ", null)]
    public void ExactDecimalTextReadsEitherDecimalMark(string text, string? expected)
        => Assert.Equal(expected is null ? null : decimal.Parse(expected, System.Globalization.CultureInfo.InvariantCulture), ExactDecimalText.Parse(text));

    /// <summary>
    /// A null role counts as contributing, like "unreviewed" and "resin"; "solvent" does not.
    /// </summary>
    [Theory]
    [InlineData(null, true)]
    [InlineData("unreviewed", true)]
    [InlineData("resin", true)]
    [InlineData("solvent", false)]
    public void OnlyResinOrUnreviewedRolesContribute(string? role, bool contributes)
        => Assert.Equal(contributes, ResinScope.CanContribute(role));

    [Fact]
    public void SameRampComparesFolderExperimentsAndProcessing()
    {
        var a = new SampleConfiguration { DataRoot = "/d/r", ExperimentExpression = "10-12", ProcessNumber = 1 };
        // This sample differs from a only by a trailing slash and by listing 10,11,12 instead of
        // 10-12, and it still counts as the same ramp. A different process number alone makes it a
        // different ramp.
        Assert.True(SummaryMembershipService.SameRamp(a, new SampleConfiguration { DataRoot = "/d/r/", ExperimentExpression = "10,11,12", ProcessNumber = 1 }));
        Assert.False(SummaryMembershipService.SameRamp(a, new SampleConfiguration { DataRoot = "/d/r", ExperimentExpression = "10-12", ProcessNumber = 2 }));
    }

    [Fact]
    public void TemperaturePlanUsesManualTemperatureAndNormalisesOnlyWhenAsked()
    {
        var settings = new AnalysisSettings { UseAcquisitionTemperature = false, ManualTemperatureK = 300, ReferenceTemperatureK = 298.15 };
        // With CorrectTemperature unset the factor is 1. Once set, it becomes reference over
        // manual temperature, 298.15 / 300 ≈ 0.99383 (checked to 12 places), and the output is
        // reported at the reference. Asking for the acquisition temperature with an empty
        // experiment list throws.
        Assert.Equal(1, TemperaturePlan.Create(settings, []).Factor);
        settings.CorrectTemperature = true;
        var plan = TemperaturePlan.Create(settings, []);
        Assert.Equal(298.15 / 300, plan.Factor, 12);
        Assert.Equal(298.15, plan.OutputK);
        Assert.Throws<InvalidOperationException>(() => TemperaturePlan.Create(new AnalysisSettings { UseAcquisitionTemperature = true }, []));
    }

    [Fact]
    public void ValidateRefusesAMissingDataFolder()
    {
        var project = new AnalysisProject();
        // The random GUID in the folder name ensures the path does not exist.
        project.Sample.DataRoot = Path.Combine(Path.GetTempPath(), "missing-" + Guid.NewGuid().ToString("N"));
        project.Sample.ExperimentExpression = "10";
        Assert.Throws<InvalidOperationException>(() => AnalysisRunner.Validate(project, true));
    }

    [Fact]
    public void BatchSampleRaisesDisplayWhenRenamed()
    {
        var sample = new BatchSample { Configuration = new SampleConfiguration { ExperimentExpression = "10-20" } };
        var changed = new List<string?>();
        sample.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
        // Display joins the name and the experiment expression with " · exp. ". Renaming must also
        // raise PropertyChanged for Display, not only for Name.
        sample.Name = "R1";
        Assert.Equal("R1 · exp. 10-20", sample.Display);
        Assert.Contains(nameof(BatchSample.Display), changed);
    }
}
