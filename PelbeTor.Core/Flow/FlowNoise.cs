using System.Globalization;
using System.Numerics;
using DiffusionInversion;

namespace PelbeTor.Core;

/// <summary>Reads the receiver FID of one experiment for the read-only noise inspector.</summary>
public static class FlowNoiseInspection
{
    /// <summary>
    /// The first FID of the experiment, unapodized, with the digital-filter group delay (GRPDLY)
    /// removed by 002 so the index axis starts at the true time origin.
    /// </summary>
    public static Complex[] ReadReceiverFid(string directory)
    {
        var raw = Bruker.ReadRaw(directory);
        var delay = Processing.GroupDelay(raw.Acquisition);
        var data = delay > 0 ? Processing.RemoveDigitalFilter(raw.Data, delay) : raw.Data;
        if (data.GetLength(0) == 0 || data.GetLength(1) == 0) throw new InvalidDataException("Empty FID: " + directory);
        return Enumerable.Range(0, data.GetLength(1)).Select(i => data[0, i]).ToArray();
    }
}

/// <summary>Noise level and white-noise checks on a tail window of an FID.</summary>
public static class FlowNoise
{
    // Exploration tolerances, not an approval test: real/imaginary and first/second-half standard
    // deviations may differ by 25 %, and the lag-1 autocorrelation must stay within ±3/√n, the 3σ
    // band of white noise.
    const double RatioLimit = 1.25;

    /// <summary>
    /// σ of the window from start (fraction of the FID) to its end, after removing each channel's
    /// mean (the baseline offset is treated separately). Passed means the window looks white:
    /// balanced channels, no lag-1 correlation and the same level in both halves.
    /// </summary>
    public static (double Sigma, bool Passed, string Evidence) Estimate(Complex[] fid, double start)
    {
        ArgumentNullException.ThrowIfNull(fid);
        if (!double.IsFinite(start) || start < 0 || start >= 1) throw new ArgumentOutOfRangeException(nameof(start));
        var window = fid[(int)Math.Floor(start * fid.Length)..];
        if (window.Length < 32) throw new ArgumentException("The noise window needs at least 32 points.", nameof(fid));
        var re = Center(window.Select(z => z.Real).ToArray());
        var im = Center(window.Select(z => z.Imaginary).ToArray());
        double sr = Std(re), si = Std(im), sigma = Math.Sqrt((sr * sr + si * si) / 2);
        double balance = si > 0 ? sr / si : double.PositiveInfinity;
        double limit = 3 / Math.Sqrt(window.Length);
        double r1 = Math.Max(Math.Abs(Lag1(re)), Math.Abs(Lag1(im)));
        int half = window.Length / 2;
        double s1 = Math.Sqrt((Math.Pow(Std(re[..half]), 2) + Math.Pow(Std(im[..half]), 2)) / 2);
        double s2 = Math.Sqrt((Math.Pow(Std(re[half..]), 2) + Math.Pow(Std(im[half..]), 2)) / 2);
        double halves = s2 > 0 ? s1 / s2 : double.PositiveInfinity;
        bool balanced = Within(balance), white = r1 <= limit, stationary = Within(halves);
        var inv = CultureInfo.InvariantCulture;
        var evidence = $"n={window.Length}; σRe/σIm={balance.ToString("G3", inv)} {(balanced ? "✓" : "✗")}; |r1|max={r1.ToString("G3", inv)} (≤{limit.ToString("G3", inv)}) {(white ? "✓" : "✗")}; σ1/σ2={halves.ToString("G3", inv)} {(stationary ? "✓" : "✗")}";
        return (sigma, balanced && white && stationary, evidence);
    }

    static bool Within(double ratio) => double.IsFinite(ratio) && ratio >= 1 / RatioLimit && ratio <= RatioLimit;
    static double[] Center(double[] x) { var m = x.Average(); return x.Select(v => v - m).ToArray(); }
    static double Std(double[] x) { var m = x.Average(); return Math.Sqrt(x.Sum(v => (v - m) * (v - m)) / Math.Max(1, x.Length - 1)); }
    static double Lag1(double[] x)
    {
        double den = x.Sum(v => v * v);
        if (den <= 0) return 0;
        double num = 0;
        for (int i = 1; i < x.Length; i++) num += x[i] * x[i - 1];
        return num / den;
    }
}
