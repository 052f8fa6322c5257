/*
 * Pins down calibration profile validation, the mapping from method and input mode to explicit
 * inputs, and the acquisition match. It also covers molecular model resolution, consistency checks
 * across ramp acquisitions, and the hash-sealed family calibration history. Every case starts from
 * a fresh Profile(), so mutations never leak between assertions.
 */
using PelbeTor.Core;

namespace PelbeTor.Tests.References;

public class CalibrationTests
{
    /// <summary>
    /// A valid reference-method profile that the tests break one field at a time.
    /// </summary>
    static CalibrationProfile Profile() => new()
    {
        Name = "BBO 5 mm", Source = "lab standard 2024", ProbeName = "BBO", PulseProgram = "ledbpgp2s", GradientShape = "SMSQ10.100",
        Method = "reference", Coefficient = 2.0
    };

    [Fact]
    public void Profile_validation_follows_the_encoding_identity_rules()
    {
        Profile().Validate();
        // An empty Source alone is enough to make validation fail.
        var unnamed = Profile(); unnamed.Source = "";
        Assert.Throws<InvalidDataException>(unnamed.Validate);
        var absolute = Profile(); absolute.Method = "absolute"; absolute.AbsoluteInputMode = "percentage";
        Assert.Throws<InvalidDataException>(absolute.Validate);            // no G at 100 %
        // Once the gradient at 100 % is given, the absolute percentage profile passes, so the next
        // failure comes only from the gamma value.
        absolute.Gradient100TPerM = 0.5; absolute.Validate();
        absolute.GammaRadPerSecondTesla = 42.577e6;                         // Hz/T, not rad/s/T
        Assert.Throws<InvalidDataException>(absolute.Validate);
    }

    [Theory]
    [InlineData("reference", "bValues", false)]
    [InlineData("absolute", "percentage", false)]
    [InlineData("absolute", "gradientList", true)]
    [InlineData("absolute", "bValues", true)]
    public void Only_absolute_per_experiment_modes_use_explicit_inputs(string method, string mode, bool expected)
    {
        // Per the rows, the reference method never uses explicit inputs, even with bValues. The
        // absolute method uses them for gradientList and bValues, but not for percentage.
        var p = Profile(); p.Method = method; p.AbsoluteInputMode = mode;
        Assert.Equal(expected, p.UsesExplicitInputs);
    }

    [Fact]
    public void Acquisition_must_match_program_and_nucleus()
    {
        // Surrounding spaces and letter case in the pulse program and nucleus are ignored, while a
        // different pulse program is rejected.
        Profile().ValidateAcquisition(new NumericExperimentInfo { Number = 10, PulseProgram = " LEDBPGP2S ", ObservedNucleus = "1h" });
        Assert.Throws<InvalidDataException>(() => Profile().ValidateAcquisition(new NumericExperimentInfo { Number = 10, PulseProgram = "stebpgp1s", ObservedNucleus = "1H" }));
    }

    [Fact]
    public void Molecular_model_is_never_defaulted_and_concentration_follows_the_empirical_model()
    {
        var settings = new AnalysisSettings { MolecularCalibration = "" };
        // An empty model name throws instead of falling back to any default.
        Assert.Throws<InvalidDataException>(() => MolecularCalibration.Resolve(settings));
        settings.MolecularCalibration = "ps"; settings.ApplyConcentrationCorrection = true;
        // The concentration flag is set from the model on each call: cleared for "ps" even though
        // it was true, and set for "empirical".
        MolecularCalibration.UseCurrentConcentrationSystem(settings);
        Assert.False(settings.ApplyConcentrationCorrection);
        settings.MolecularCalibration = "empirical";
        MolecularCalibration.UseCurrentConcentrationSystem(settings);
        Assert.True(settings.ApplyConcentrationCorrection);
        Assert.True(MolecularCalibration.IsLegacy("standard"));
        Assert.False(MolecularCalibration.IsLegacy("ppg"));
    }

    [Fact]
    public void Ramp_acquisitions_must_share_nucleus_program_and_solvent()
    {
        NumericExperimentInfo A(int n, string solvent) => new() { Number = n, ObservedNucleus = "1H", PulseProgram = "ledbpgp2s", Solvent = solvent };
        // Solvent names are compared without regard to case. A different solvent, or the same
        // experiment number twice, is rejected.
        MolecularDomain.Validate([A(10, "CDCl3"), A(11, "cdcl3")]);
        Assert.Throws<InvalidDataException>(() => MolecularDomain.Validate([A(10, "CDCl3"), A(11, "D2O")]));
        Assert.Throws<InvalidDataException>(() => MolecularDomain.Validate([A(10, "CDCl3"), A(10, "CDCl3")]));
    }

    [Fact]
    public void Family_history_is_append_only_and_sealed()
    {
        FamilyMapCalibrationRevision Rev(Guid? previous)
        {
            // Builds a revision linked to a predecessor and seals it by storing the hash of its
            // own contents.
            var r = new FamilyMapCalibrationRevision { PreviousRevisionId = previous, SourceMapHash = "ABC", Points = [new(1.2, 5000)] };
            r.RevisionSha256 = r.ComputeSha256();
            return r;
        }
        var first = Rev(null);
        var second = Rev(first.RevisionId);
        FamilyMapCalibration.ValidateCollection([first, second]);
        // The same two revisions are rejected when the child is listed before its predecessor.
        Assert.Throws<InvalidDataException>(() => FamilyMapCalibration.ValidateCollection([second, first]));
        var copy = second.Snapshot();
        // Editing a point in the snapshot without resealing leaves its stored hash stale, so the
        // collection fails.
        copy.Points[0] = new(1.2, 6000);
        Assert.Throws<InvalidDataException>(() => FamilyMapCalibration.ValidateCollection([first, copy]));
        Assert.Equal(5000, second.Points[0].MolarMass);   // the snapshot was independent
    }
}
