using System.Text.Json.Nodes;
using DiffusionInversion;
using static DiffusionInversion.Tests.Fx;

namespace DiffusionInversion.Tests;

public class CalibrationTests
{
    /// <summary>
    /// Gyromagnetic ratio of 1H in rad/(s T).
    /// </summary>
    const double Gamma = 2.6752218708e8;
    static JsonNode J(string json) => JsonNode.Parse(json)!;
    static double V(JsonNode n, string k) => n[k]!.GetValue<double>();
    static string Ser(object o) => System.Text.Json.JsonSerializer.Serialize(o);

    [Fact]
    public void EncodingPhysicsConvertsUnitsAndAgreesBetweenPgseAndWaveform()
    {
        // At 0.5 T/m full scale, 40 percent is 0.2 T/m.
        Assert.Equal(0.2, EncodingPhysics.GradientToSi([40, 100], "percent", 0.5)[0], 12);
        // 1 G/cm is 0.01 T/m, so 10 G/cm is 0.1 T/m.
        Assert.Equal(0.1, EncodingPhysics.GradientToSi([10], "G/cm")[0], 12);
        double g = 0.3, d = 0.002, big = 0.05;
        // Stejskal-Tanner for rectangular pulses: b = (gamma g delta)^2 (Delta - delta/3).
        Assert.Equal(Math.Pow(Gamma * g * d, 2) * (big - d / 3), EncodingPhysics.RectangularPgse([g], d, big, Gamma)[0], 6);
        // A back-to-back bipolar pair is the PGSE case Delta = delta: b = 2/3 (gamma g delta)^2 delta.
        Assert.Equal(EncodingPhysics.RectangularPgse([g], d, d, Gamma)[0], EncodingPhysics.Waveform([d, d], [g, -g], Gamma), 6);
    }

    [Fact]
    public void EncodingPhysicsRejectsMissingCalibrationAndBadTiming()
    {
        // Percent needs the full-scale gradient, which is missing here.
        Assert.Throws<ArgumentException>(() => EncodingPhysics.GradientToSi([40], "percent"));
        Assert.Throws<ArgumentException>(() => EncodingPhysics.GradientToSi([1], "gauss"));
        // Delta shorter than delta is refused.
        Assert.Throws<ArgumentException>(() => EncodingPhysics.RectangularPgse([1], 0.01, 0.005, Gamma));
        Assert.Throws<ArgumentException>(() => EncodingPhysics.Waveform([0.001], [0.1], Gamma));
        // A negative segment duration is refused.
        Assert.Throws<ArgumentException>(() => EncodingPhysics.Waveform([0.001, -1], [0.1, -0.1], Gamma));
    }

    [Fact]
    public void ShapeTimingStokesTemperatureAndArrheniusGiveTheirFormulas()
    {
        var s = Calibration.Shape("rectangle");
        Assert.Equal(1.0, V(s, "area_squared"));
        Assert.Equal(1 / 3.0, V(s, "c_monopolar"), 12);
        Assert.Equal(1 / 3.0, V(s, "c_bipolar"), 12);
        var t = Calibration.Run("timing", J("""{"delta_s":0.002,"Delta_s":0.1,"family":"monopolar","shape":"rectangle"}"""));
        // F = Delta - c delta with c = 1/3 for a rectangle: 0.1 - 0.002/3.
        Assert.Equal(0.1 - 0.002 / 3, V(t, "F_s"), 12);
        // H = delta^2 F, and 0.002^2 = 4e-6.
        Assert.Equal(4e-6 * (0.1 - 0.002 / 3), V(t, "H_s3"), 15);
        var st = Calibration.Run("stokes", J("""{"temperature_k":298,"viscosity_pa_s":8.9e-4,"radius_angstrom":2}"""));
        // Stokes-Einstein D = kT / (6 pi eta r), with 2 angstrom = 2e-10 m.
        Rel(1.380649e-23 * 298 / (6 * Math.PI * 8.9e-4 * 2e-10), V(st, "diffusion_m2_s"));
        var te = Calibration.Temperature(J("""{"temperatures_k":[297,299]}"""));
        // The mean of 297 and 299 K is 298 K, so the factor is 293/298.
        Assert.Equal(293 / 298.0, V(te, "factor"), 12);
        Assert.Equal(2, te["warnings"]!.AsArray().Count); // drift over 1 K, fixed viscosity
        var ar = Calibration.Arrhenius(J("""{"u":[1,2,3],"temperatures_k":[298,298,298],"reference_k":298,"reference_diffusion_m2_s":1e-9,"activation_j_mol":2e4}"""));
        // Every temperature equals the reference, so the Arrhenius factor is 1 and D stays at the
        // reference value.
        Rel(1e-9, V(ar, "diffusion_m2_s"));
    }

    [Theory]
    [InlineData("signal_nonlinear")]
    [InlineData("log_linear")]
    public void FitRecoversAReferenceDecay(string method)
    {
        double[] b = [0, 1e9, 2e9, 3e9];
        // Noise-free signal 5 exp(-7e-10 b), so both methods must return D = 7e-10 and amplitude
        // 5.
        var r = Calibration.Fit(J($$"""{"b":{{Ser(b)}},"signal":{{Ser(b.Select(x => 5 * Math.Exp(-x * 7e-10)))}},"method":"{{method}}"}"""));
        Rel(7e-10, V(r, "diffusion_m2_s"), 1e-7);
        Assert.Equal(5, V(r, "amplitude"), 6);
    }

    [Fact]
    public void EncodingTurnsProfilesIntoB()
    {
        const string prof = "\"reviewed\":true,\"id\":\"i\",\"source\":\"s\",\"reviewer\":\"r\",\"review_date\":\"d\",\"probe\":\"p\",\"pulse_program\":\"pp\",\"gradient_shape\":\"rectangle\",\"nucleus\":\"1H\"";
        const string acq = "\"probe\":\"p\",\"pulse_program\":\"pp\",\"gradient_shape\":\"rectangle\",\"nucleus\":\"1H\",\"Delta_s\":0.05,\"delta_s\":0.002,\"tau_s\":0";
        static string A(string id, string more = "") => "{\"id\":\"" + id + "\"," + more + acq + "}";
        // Inputs match acquisitions by id, not order; s/mm2 times 1e6 gives 100 -> 1e8 and 2000 ->
        // 2e9.
        var pb = Calibration.Encoding(J($$"""{"profile":{{{prof}},"mode":"provided_b","input_unit":"s/mm2"},"acquisitions":[{{A("a")}},{{A("b")}}],"inputs":[{"id":"b","value":2000},{"id":"a","value":100}]}"""));
        Assert.Equal(new[] { 1e8, 2e9 }, pb["b_s_m2"]!.AsArray().Select(x => x!.GetValue<double>()));
        var ab = Calibration.Run("encoding", J($$"""{"profile":{{{prof}},"mode":"absolute_gradient","input_unit":"percent","gradient_verified":true,"gamma_rad_s_t":{{Gamma}},"amplitude":"peak","g100":{"value":0.5,"unit":"T/m"},"timing":{"family":"monopolar","shape":"rectangle"} },"acquisitions":[{{A("a", "\"percent\":50,")}},{{A("b", "\"percent\":100,")}}]}"""));
        // 50 and 100 percent of the 0.5 T/m peak are 0.25 and 0.5 T/m.
        var expect = EncodingPhysics.RectangularPgse([0.25, 0.5], 0.002, 0.05, Gamma);
        var got = ab["b_s_m2"]!.AsArray().Select(x => x!.GetValue<double>()).ToArray();
        Rel(expect[0], got[0]);
        Rel(expect[1], got[1]);
        // The only true in the profile is reviewed, so this sends an unreviewed profile, which is
        // refused.
        Assert.Throws<ArgumentException>(() => Calibration.Encoding(J($$"""{"profile":{{{prof.Replace("true", "false")}},"mode":"provided_b"},"acquisitions":[]}""")));
    }

    [Fact]
    public void CorrectionAppliesOnceToTheMeasure()
    {
        var c = Calibration.Correction(J("""{"temperature":{"factor":0.98,"output_k":293,"warnings":[]},"reference":{"reviewed":true,"identity":"x","source":"y","selection":"z","ramp_id":"r1"},"measured_reference_m2_s":2e-9,"expected_reference_m2_s":2.2e-9}"""));
        // expected / measured = 2.2e-9 / 2e-9 = 1.1, times the temperature factor 0.98.
        Assert.Equal(1.1 * 0.98, V(c, "f_total"), 12);
        var m = Calibration.Apply(J("""{"diffusion_unit":"m2/s","representation":"atoms","diffusion":[1e-10,1e-9],"masses":[1,2],"ramp_id":"r1"}"""), c);
        // 1e-9 x 1.078 = 1.078e-9.
        Rel(1.078e-9, m["diffusion"]![1]!.GetValue<double>());
        Assert.Equal(1e-9, m["base_diffusion_m2_s"]![1]!.GetValue<double>());
        // A measure that already carries a correction is refused a second time.
        Assert.Throws<ArgumentException>(() => Calibration.Apply(m, c));
        // Without a reviewed reference block no correction is built.
        Assert.Throws<ArgumentException>(() => Calibration.Correction(J("""{"temperature":{"factor":1},"measured_reference_m2_s":2e-9,"expected_reference_m2_s":2.2e-9}""")));
    }

    [Fact]
    public void BrukerRowsReadTimingFromAcqus()
    {
        var root = TempDir(); var e = Experiment(root, "1", 50, 100, 10);
        var row = Calibration.Run("bruker", J($$"""{"paths":[{{Ser(e)}}]}""")).AsArray().Single()!;
        Assert.Equal((50.0, 0.1, 298.0), (V(row, "percent"), V(row, "Delta_s"), V(row, "temperature_k")));
        Assert.Equal(0.002, V(row, "delta_s"), 12);
        Assert.Throws<ArgumentException>(() => Calibration.BrukerRows([e], ["r1"]));
    }

    [Fact]
    public void CalibrationRejectsUnknownOrUnphysicalInput()
    {
        Assert.Throws<ArgumentException>(() => Calibration.Run("nope", J("{}")));
        Assert.Throws<ArgumentException>(() => Calibration.Shape("triangle"));
        Assert.Throws<ArgumentException>(() => Calibration.Timing(J("""{"delta_s":0.002,"Delta_s":0.001,"family":"monopolar","shape":"rectangle"}""")));
        Assert.Throws<ArgumentException>(() => Calibration.Stokes(298, -1, 2));
        Assert.Throws<ArgumentException>(() => Calibration.Fit(J("""{"b":[0,1],"signal":[1,0.5]}""")));
        Assert.Throws<ArgumentException>(() => Calibration.Temperature(J("""{"temperatures_k":[298],"source":"guess"}""")));
    }
}
