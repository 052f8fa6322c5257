/*
 * Builds synthetic Bruker experiment folders for the flow tests, along with the FlowInput that
 * points at them. Make loops over ramps and gradient steps and computes each step's b and encoding
 * moment. It then hands the resulting complex echo to Experiment, which writes acqus, a noisy
 * int32 fid, and a pdata/1 procs and 1r. One seeded Random is shared by every experiment in a
 * call, so the noise depends on the order in which experiments are written as well as on the seed.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Numerics;
using PelbeTor.Core;

namespace PelbeTor.Tests.Flow;

/// <summary>
/// Complex Bruker FIDs made from a known D and flow: each ramp is a stebpgp1s1d series (D20 = Δ,
/// P30 = 1 ms so δ = 2 ms) of one Lorentzian line at 3 ppm whose echo is A·e^{−bD}·e^{iav} (uniform
/// flow v, a = √(b/(Δ−δ/3))·Δ), with white Gaussian receiver noise, and a matching pdata/1/1r.
/// b is given to the program as confirmed explicit values (s/m²).
/// </summary>
internal static class FlowFidFixture
{
    public const double Ppm = 3.0;
    const int Points = 1024;
    const double SweepHz = 4000, Mhz = 400, CenterPpm = 5, T2 = 0.02, Pulse = 0.002;

    public static readonly double[] Gradients = [10, 25, 38, 50, 60, 70, 80, 90];
    /// <summary>
    /// Scales the gradient percentage quadratically: 50 gives 0.25·1e9/0.3 ≈ 8.33e8 s/m², and 10
    /// gives about 3.3e7.
    /// </summary>
    public static double B(double gradient) => Math.Pow(gradient / 100, 2) * 1e9 / 0.3;
    /// <summary>
    /// Pulse/3 is the δ/3 term of the effective diffusion time; with Δ = 0.05 s and b = 8.33e8, a ≈
    /// √(8.33e8/0.04933)·0.05 ≈ 6.5e3.
    /// </summary>
    public static double Moment(double b, double delta) => Math.Sqrt(b / (delta - Pulse / 3)) * delta;

    public static string TempDir()
    {
        // A fresh GUID per call keeps concurrent tests apart; nothing here deletes the folder
        // afterwards.
        var p = Path.Combine(Path.GetTempPath(), "pelbetor-flow-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(p);
        return p;
    }

    /// <summary>
    /// Builds a Bruker-style array of n entries with v at index at and zeros elsewhere, so Arr(64,
    /// 20, Δ) sets only D20 and Arr(32, 6, g) sets only GPZ6.
    /// </summary>
    static string Arr(int n, int at, double v) => string.Create(CultureInfo.InvariantCulture, $"(0..{n - 1})\n@{at}*(0) {v} @{n - 1 - at}*(0)");

    /// <summary>Writes ramps (first experiment 1, 11, 21, …) at the given Δ (s) and returns a FlowInput over them.</summary>
    public static FlowInput Make(string root, double d, double velocity, double[] deltas, double noise = 300, int seed = 3, bool encoding = false, double[]? rampD = null)
    {
        var random = new Random(seed);
        var samples = new List<SampleConfiguration>();
        var moments = new List<FlowEncodingMoment>();
        for (int r = 0; r < deltas.Length; r++)
        {
            // Each ramp takes a block of ten experiment numbers and uses eight of them, one per
            // entry in Gradients.
            int first = 10 * r + 1;
            var points = new List<GradientInputPoint>();
            for (int k = 0; k < Gradients.Length; k++)
            {
                double b = B(Gradients[k]), a = Moment(b, deltas[r]);
                // d is scaled by 1e-9 so that b·D is dimensionless with b in s/m², and rampD, when
                // given, replaces d for that ramp only; the 0.3 rad phase offset is removed again
                // when 1r is written.
                var echo = Complex.FromPolarCoordinates(1e6 * Math.Exp(-b * (rampD?[r] ?? d) * 1e-9), a * velocity + 0.3);
                // 1000 + expno becomes DATE_START, so acquisition times rise with experiment
                // number.
                Experiment(root, first + k, Gradients[k], deltas[r], 1000 + first + k, echo, noise, random);
                points.Add(new(first + k, b));
                // Moments are always collected but reach the FlowInput only when encoding is true.
                moments.Add(new(first + k, Math.Exp(-b * (rampD?[r] ?? d) * 1e-9), a));
            }
            samples.Add(new SampleConfiguration
            {
                DataRoot = root, ExperimentExpression = $"{first}-{first + Gradients.Length - 1}",
                Peaks = [new PeakSelection { Label = "P1", Ppm = Ppm }],
                GradientInput = new GradientInput { Mode = "bValues", Unit = "s/m²", DataRoot = root, Source = "test", Points = points.ToArray() },
            });
        }
        // The calibration fixes absolute mode with bValues input, matching the explicit b values
        // given to each sample.
        var settings = new AnalysisSettings
        {
            CustomCalibration = new CalibrationProfile { Name = "test", Source = "test", ProbeName = "probe", PulseProgram = "stebpgp1s1d", GradientShape = "smsq10", Method = "absolute", AbsoluteInputMode = "bValues" },
        };
        return new FlowInput(root, settings, samples.ToArray(), 0.1, encoding ? new FlowEncodingReview("test moments", "tester", true, moments.ToArray()) : null);
    }

    static void Experiment(string root, int expno, double gradient, double delta, double date, Complex echo, double noise, Random random)
    {
        var e = Path.Combine(root, expno.ToString(CultureInfo.InvariantCulture)); Directory.CreateDirectory(e);
        File.WriteAllText(Path.Combine(e, "acqus"), string.Create(CultureInfo.InvariantCulture,
            $"##TITLE= test\n##$PULPROG= <stebpgp1s1d>\n##$NUC1= <1H>\n##$SOLVENT= <CDCl3>\n##$PROBHD= <probe>\n##$TD= {2 * Points}\n##$BYTORDA= 0\n##$DTYPA= 0\n##$AQ_mod= 3\n" +
            $"##$SW_h= {SweepHz}\n##$SFO1= {Mhz}\n##$O1= {CenterPpm * Mhz}\n##$GRPDLY= 0\n##$DSPFVS= 20\n##$RG= 32\n##$NS= 16\n##$TE= 298\n##$DATE_START= {date}\n" +
            $"##$GPZ= {Arr(32, 6, gradient)}\n##$D= {Arr(64, 20, delta)}\n##$P= {Arr(64, 30, Pulse / 2 * 1e6)}\n##END=\n"));
        // −800 Hz: the 3 ppm line sits 2 ppm below the 5 ppm carrier at 400 MHz.
        double f = (Ppm - CenterPpm) * Mhz;
        var bytes = new byte[Points * 8];
        // Box–Muller standard normal; 1 − NextDouble lies in (0, 1], so the logarithm never sees
        // zero.
        double Gauss() => Math.Sqrt(-2 * Math.Log(1 - random.NextDouble())) * Math.Cos(2 * Math.PI * random.NextDouble());
        for (int j = 0; j < Points; j++)
        {
            double t = j / SweepHz;
            var z = echo * Complex.FromPolarCoordinates(Math.Exp(-t / T2), 2 * Math.PI * f * t);
            // Real and imaginary parts are interleaved as little-endian int32, as the header
            // declares with BYTORDA = 0, DTYPA = 0 and TD = 2·Points.
            BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(8 * j), (int)Math.Round(z.Real + noise * Gauss()));
            BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(8 * j + 4), (int)Math.Round(z.Imaginary + noise * Gauss()));
        }
        File.WriteAllBytes(Path.Combine(e, "fid"), bytes);
        var pd = Path.Combine(e, "pdata", "1"); Directory.CreateDirectory(pd);
        File.WriteAllText(Path.Combine(pd, "procs"), string.Create(CultureInfo.InvariantCulture, $"##$SI= {Points}\n##$BYTORDP= 0\n##$DTYPP= 0\n##$NC_proc= 0\n##$SW_p= {SweepHz}\n##$SF= {Mhz}\n##$OFFSET= 10\n##END=\n"));
        var spectrum = new byte[Points * 4];
        // 1/(π·T2) ≈ 15.9 Hz, which is ≈ 0.040 ppm at 400 MHz.
        double hwhm = 1 / (Math.PI * T2) / Mhz;
        for (int i = 0; i < Points; i++)
        {
            // OFFSET = 10 ppm with a 10 ppm window (4000 Hz / 400 MHz) puts point i at 10 −
            // i·10/1024 ppm.
            double ppm = 10 - i * SweepHz / Mhz / Points;
            // Height is the echo's real part after removing the 0.3 rad offset, scaled by 0.01, so
            // the flow phase a·v lowers the line by cos(a·v).
            BinaryPrimitives.WriteInt32LittleEndian(spectrum.AsSpan(4 * i), (int)Math.Round(echo.Magnitude * 0.01 * Math.Cos(echo.Phase - 0.3) / (1 + Math.Pow((ppm - Ppm) / hwhm, 2))));
        }
        File.WriteAllBytes(Path.Combine(pd, "1r"), spectrum);
    }
}
