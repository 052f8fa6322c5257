/*
 * Turns raw FIDs into phased spectra on a descending ppm axis. ProcessRaw reads SW_H, SFO1 and O1
 * and can remove the digital-filter group delay: GroupDelay finds the delay and
 * RemoveDigitalFilter shifts each FID by it. It then apodizes, zero-fills, transforms and phases
 * each row, and returns the spectra, the axis and the settings used. WindowIntegrals holds what
 * Integrate returns.
 */
using System.Numerics;
namespace DiffusionInversion;

public static partial class Processing
{
    public static double GroupDelay(Jcamp p)
    {
        // A positive GRPDLY is used as is; otherwise the delay is derived from DSPFVS and DECIM.
        double g = p.Number("GRPDLY", 0);
        if (g > 0) return g;
        int f = (int)p.Number("DSPFVS", -1), d = (int)p.Number("DECIM", -1);
        if (f >= 14) return 0;
        using var s = typeof(Processing).Assembly.GetManifestResourceStream("DiffusionInversion.dsp_table.json")!;
        var table = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, double>>>(s)!;
        // Keys are the integer values as strings, and a missing parameter defaults to -1 and is
        // looked up under that key. Any combination absent from the embedded table throws.
        if (!table.TryGetValue(f.ToString(), out var row) || !row.TryGetValue(d.ToString(), out g)) throw new System.IO.InvalidDataException("Unsupported legacy DSPFVS/DECIM");
        return g;
    }
    public static Complex[,] RemoveDigitalFilter(Complex[,] raw, double delay)
    {
        int R = raw.GetLength(0), A0 = raw.GetLength(1);
        // skip is the number of samples cut from the end after the shift, and overlap is the
        // number folded back; for example, delay 10.5 gives skip 12 and overlap 6.
        int skip = (int)Math.Floor(delay + 2), overlap = Math.Max(skip - 6, 0);
        if (!double.IsFinite(delay) || delay < 0 || skip >= A0) throw new ArgumentException("Invalid delay or short FID");
        var output = new Complex[R, A0 - skip];
        for (int r = 0; r < R; r++)
        {
            // This rotates by A0/2 before the transform, and the rotation by (A0+1)/2 after the
            // inverse adds up to A0, so the two cancel and leave only the delay shift.
            var x = Enumerable.Range(0, A0).Select(j => raw[r, (j + A0 / 2) % A0]).ToArray();
            MathNet.Numerics.IntegralTransforms.Fourier.Forward(x, MathNet.Numerics.IntegralTransforms.FourierOptions.NoScaling);
            // A linear phase ramp of 2π·delay·k/A0 advances the FID circularly by delay samples,
            // and fractional delays work too.
            for (int k = 0; k < A0; k++) x[k] *= Complex.Exp(Complex.ImaginaryOne * 2 * Math.PI * delay * k / A0);
            MathNet.Numerics.IntegralTransforms.Fourier.Inverse(x, MathNet.Numerics.IntegralTransforms.FourierOptions.AsymmetricScaling);
            var y = Enumerable.Range(0, A0).Select(j => x[(j + (A0 + 1) / 2) % A0]).ToArray();
            // Samples that wrapped to the tail are added back onto the first overlap points before
            // the tail is cut off.
            for (int k = 0; k < overlap; k++) y[k] += y[A0 - 1 - k];
            for (int a = 0; a < A0 - skip; a++) output[r, a] = y[a];
        }
        return output;
    }
    public static ProcessedRaw ProcessRaw(BrukerRaw raw, int? zeroFill = null, double lineBroadeningHz = 0, double phase0Deg = 0, double phase1Deg = 0, bool removeFilter = true)
    {
        // O1 in Hz divided by SFO1 in MHz gives the carrier in ppm.
        double sw = raw.Acquisition.Number("SW_H", double.NaN), sfo = raw.Acquisition.Number("SFO1", double.NaN), centerPpm = raw.Acquisition.Number("O1", 0) / sfo;
        if (!(sw > 0 && sfo > 0) || !double.IsFinite(lineBroadeningHz) || lineBroadeningHz < 0 || !double.IsFinite(phase0Deg) || !double.IsFinite(phase1Deg))
            throw new ArgumentException("Invalid processing settings");
        double delay = removeFilter ? GroupDelay(raw.Acquisition) : 0;
        var corrected = removeFilter ? RemoveDigitalFilter(raw.Data, delay) : raw.Data;
        int zf = zeroFill ?? corrected.GetLength(1), R = corrected.GetLength(0);
        if (zf < corrected.GetLength(1)) throw new ArgumentException("Zero fill shorter than corrected FID");
        var cols = new Complex[R, zf]; var ppm = new double[zf];
        // The axis is stored reversed, so ppm[0] is highest. With zf 4, sw 4000 and sfo 400 the
        // step is 2.5 ppm, giving ppm[0] = centre + 2.5 and ppm[3] = centre - 5.
        for (int j = 0; j < zf; j++) ppm[zf - 1 - j] = centerPpm + (j - zf / 2) * sw / zf / sfo;
        for (int r = 0; r < R; r++)
        {
            var row = new Complex[zf];
            // The weighting exp(-π·LB·t) uses t = j/sw, and points past the FID stay zero, which
            // provides the zero fill.
            for (int j = 0; j < corrected.GetLength(1); j++) row[j] = corrected[r, j] * Math.Exp(-Math.PI * lineBroadeningHz * j / sw);
            MathNet.Numerics.IntegralTransforms.Fourier.Forward(row, MathNet.Numerics.IntegralTransforms.FourierOptions.NoScaling);
            // Zero frequency is moved to the centre and the order reversed to match the ppm axis.
            // The first-order phase grows linearly to phase1 over the index before reversal.
            for (int k = 0; k < zf; k++) cols[r, zf - 1 - k] = row[(k + (zf + 1) / 2) % zf] * Complex.Exp(Complex.ImaginaryOne * Math.PI / 180 * (phase0Deg + phase1Deg * k / Math.Max(1, zf - 1)));
        }
        return new(cols, ppm, new() { ["digital_filter"] = removeFilter, ["group_delay"] = delay, ["zero_fill"] = zf, ["phase0_deg"] = phase0Deg, ["phase1_deg"] = phase1Deg, ["line_broadening_hz"] = lineBroadeningHz, ["normalization"] = "none" });
    }
}
/// <summary>
/// Y is data rows by windows, and Weights is windows by ppm points.
/// </summary>
public sealed record WindowIntegrals(double[,] Y, double[,] Weights, double[,] WindowsPpm);
