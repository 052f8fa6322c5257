using System.Buffers.Binary;
using System.Globalization;
using System.IO;

namespace PelbeTor.Tests.Spectra;

/// <summary>Minimal Bruker experiment folders (acqus + pdata/1) written the way 002 reads them.</summary>
static class BrukerFixture
{
    public static string TempDir()
    {
        var p = Path.Combine(Path.GetTempPath(), "pelbetor-spectra-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(p);
        return p;
    }

    static string Arr(int n, int at, double v) => string.Create(CultureInfo.InvariantCulture, $"(0..{n - 1})\n@{at}*(0) {v} @{n - 1 - at}*(0)");

    /// <summary>A stebpgp1s1d experiment: GPZ6 = gradient %, D20 = 0.1 s, P30 = 1000 µs, CDCl3, RG 32, NS 16.</summary>
    public static string Experiment(string root, int expno, double gradient, double date, int[] spectrum, int ncProc = 0, double sweepPpm = 0)
    {
        var e = Path.Combine(root, expno.ToString(CultureInfo.InvariantCulture)); Directory.CreateDirectory(e);
        File.WriteAllText(Path.Combine(e, "acqus"), string.Create(CultureInfo.InvariantCulture,
            $"##TITLE= test\n##$PULPROG= <stebpgp1s1d>\n##$NUC1= <1H>\n##$SOLVENT= <CDCl3>\n##$TD= 16\n##$BYTORDA= 0\n##$DTYPA= 0\n##$AQ_mod= 3\n" +
            $"##$RG= 32\n##$NS= 16\n##$TE= 298\n##$DATE_START= {date}\n##$GPZ= {Arr(32, 6, gradient)}\n##$D= {Arr(64, 20, 0.1)}\n##$P= {Arr(64, 30, 1000)}\n##END=\n"));
        var pd = Path.Combine(e, "pdata", "1"); Directory.CreateDirectory(pd);
        File.WriteAllText(Path.Combine(pd, "procs"), $"##$SI= {spectrum.Length}\n##$BYTORDP= 0\n##$DTYPP= 0\n##$NC_proc= {ncProc}\n##$SW_p= {400 * (sweepPpm > 0 ? sweepPpm : spectrum.Length)}\n##$SF= 400\n##$OFFSET= 10\n##END=\n");
        var bytes = new byte[spectrum.Length * 4];
        for (int i = 0; i < spectrum.Length; i++) BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(4 * i), spectrum[i]);
        File.WriteAllBytes(Path.Combine(pd, "1r"), bytes);
        return e;
    }

    /// <summary>Four-level ramp, experiments 1–4, gradients 5/20/50/80 %.</summary>
    public static string Ramp()
    {
        var root = TempDir();
        double[] gradients = [5, 20, 50, 80];
        for (int i = 0; i < gradients.Length; i++) Experiment(root, i + 1, gradients[i], 1000 + i, [0, 10, 40 - 8 * i, 10, 0, 0, 0, 0]);
        return root;
    }

    /// <summary>
    /// A ramp made from known signals (ppm, D in 1e-9 m2/s, amplitude): experiment i at gradients[i] %, its
    /// spectrum (10 → 0 ppm) a sum of Lorentzians attenuated by exp(−b·D) with b = (g/100)²·1e9/coefficient s/m²,
    /// plus Gaussian noise of <paramref name="noise"/> (relative to the largest amplitude).
    /// </summary>
    public static string DiffusionRamp((double Ppm, double D, double Amplitude)[] signals, double coefficient = 0.3,
        double[]? gradients = null, int points = 2048, double noise = 0, double widthPpm = 0.02, int seed = 1)
    {
        var root = TempDir();
        gradients ??= Enumerable.Range(0, 12).Select(i => 100 * Math.Sqrt(0.0025 + i * (0.9025 - 0.0025) / 11)).ToArray();
        var random = new Random(seed);
        double scale = 1e7 / signals.Max(s => s.Amplitude);
        for (int e = 0; e < gradients.Length; e++)
        {
            double b = Math.Pow(gradients[e] / 100, 2) * 1e9 / coefficient;
            var spectrum = new int[points];
            for (int i = 0; i < points; i++)
            {
                double ppm = 10 - i * 10.0 / points, y = 0;
                foreach (var s in signals)
                    y += s.Amplitude * Math.Exp(-b * s.D * 1e-9) / (1 + Math.Pow((ppm - s.Ppm) / widthPpm, 2));
                double gauss = Math.Sqrt(-2 * Math.Log(1 - random.NextDouble())) * Math.Cos(2 * Math.PI * random.NextDouble());
                spectrum[i] = (int)Math.Round(scale * (y + noise * signals.Max(s => s.Amplitude) * gauss));
            }
            Experiment(root, e + 1, gradients[e], 1000 + e, spectrum, sweepPpm: 10);
        }
        return root;
    }
}
