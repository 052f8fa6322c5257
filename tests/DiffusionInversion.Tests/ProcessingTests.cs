using System.Numerics;
using System.Text.Json;
using DiffusionInversion;
using static DiffusionInversion.Tests.Fx;

namespace DiffusionInversion.Tests;

public class ProcessingTests
{
    [Fact]
    public void GroupDelayPrefersGrpdlyAndIsZeroForNewFirmware()
    {
        Assert.Equal(67.98, Processing.GroupDelay(Jcamp.Parse("##$GRPDLY= 67.98\n")));
        Assert.Equal(0, Processing.GroupDelay(Jcamp.Parse("##$GRPDLY= -1\n##$DSPFVS= 20\n##$DECIM= 16\n")));
        // Older firmware reads the packaged table; a DECIM it lacks is refused.
        Assert.Equal(69.53125, Processing.GroupDelay(Jcamp.Parse("##$GRPDLY= -1\n##$DSPFVS= 10\n##$DECIM= 16\n")));
        Assert.Throws<InvalidDataException>(() => Processing.GroupDelay(Jcamp.Parse("##$DSPFVS= 13\n##$DECIM= 7\n")));
    }

    [Fact]
    public void RemoveDigitalFilterShiftsTheFidLeftByTheDelay()
    {
        var raw = new Complex[1, 16];
        for (int j = 0; j < 16; j++) raw[0, j] = j + 1;
        var z = Processing.RemoveDigitalFilter(raw, 3); // skip floor(3+2) = 5 points, no fold-back
        Assert.Equal(11, z.GetLength(1));
        for (int a = 0; a < 11; a++) Assert.Equal(a + 4, z[0, a].Real, 9);
        Assert.Throws<ArgumentException>(() => Processing.RemoveDigitalFilter(raw, 14));
        Assert.Throws<ArgumentException>(() => Processing.RemoveDigitalFilter(raw, -1));
    }

    [Fact]
    public void ProcessRawPutsALineAtItsOffsetInPpm()
    {
        var e = TempDir();
        File.WriteAllText(Path.Combine(e, "acqus"), Acqus(50, 1e9));
        // 8 complex points of a 250 Hz line; SW 1000 Hz, SFO1 400 MHz, O1 2000 Hz (5 ppm).
        Ints(Path.Combine(e, "fid"), Enumerable.Range(0, 8).SelectMany(t => new[] { (int)Math.Round(1000 * Math.Cos(Math.PI * t / 2)), (int)Math.Round(1000 * Math.Sin(Math.PI * t / 2)) }));
        var raw = Bruker.ReadRaw(e);
        var p = Processing.ProcessRaw(raw, removeFilter: false);
        int peak = Enumerable.Range(0, 8).MaxBy(j => p.Data[0, j].Magnitude);
        Assert.Equal(5 + 250 / 400.0, p.Ppm[peak], 9);
        Assert.Equal(8000, p.Data[0, peak].Real, 6);
        Assert.Throws<ArgumentException>(() => Processing.ProcessRaw(raw, zeroFill: 4, removeFilter: false));
        Assert.Throws<ArgumentException>(() => Processing.ProcessRaw(raw, lineBroadeningHz: -1, removeFilter: false));
    }

    [Fact]
    public void IntegrateIsTrapezoidAndCancelsALinearBaseline()
    {
        var ppm = Lin(10, 0, 11);
        var data = new double[1, 11];
        for (int j = 0; j < 11; j++) data[0, j] = 3 + 0.5 * ppm[j] + (ppm[j] == 4 ? 2 : 0);
        var plain = Processing.Integrate(data, ppm, new double[,] { { 6, 2 } });
        Assert.Equal(4 * 3 + 0.5 * (36 - 4) / 2 + 2, plain.Y[0, 0], 9);
        var flat = Processing.Integrate(data, ppm, new double[,] { { 2, 6 } }, new double[,] { { 9, 10 }, { 0, 1 } });
        Assert.Equal(2, flat.Y[0, 0], 9);
        Assert.Throws<ArgumentException>(() => Processing.Integrate(data, ppm, new double[,] { { 4.2, 4.8 } }));
        Assert.Throws<ArgumentException>(() => Processing.Integrate(data, ppm, new double[,] { { 2, 6 } }, new double[,] { { 9, 10 } }));
    }

    [Fact]
    public void FromOperatorFitsThroughTheMeasuredOperatorOnly()
    {
        double[] b = Lin(0, 4e9, 6), d = [2e-10, 1e-9];
        var y = Decays(b, d, new double[,] { { 3 }, { 1 } });
        var p = DiffusionProblem.FromOperator([1, 1, 1, 1, 1, 1], y);
        var fit = Solvers.FitOperator(p, d, Solvers.Kernel(b, d).ToArray(), new GridOptions("nnls"));
        Assert.Equal(3, fit.Masses[0, 0], 6);
        Assert.Equal(1, fit.Masses[1, 0], 6);
        Assert.Throws<ArgumentException>(() => Solvers.FitGrid(p, d));
        Assert.Throws<ArgumentException>(() => new DiffusionProblem([1, 1, 1, 1, 1, 1], y));
        Assert.Throws<ArgumentException>(() => Solvers.FitOperator(p, d, new double[5, 2]));
    }

    [Fact]
    public void PortableIoReadsProblemsAndListsAndWritesResults()
    {
        var dir = TempDir(); var f = Path.Combine(dir, "p.json");
        File.WriteAllText(f, """{"b_unit":"s/m2","orientation":"acquisitions_by_windows","b":[0,1e9],"y":[[1,2],[0.5,1]],"sigma":[0.1,0.2]}""");
        var p = PortableIo.ReadProblem(f);
        Assert.Equal(new[] { 0.1, 0.2 }, p.Sigma);
        Assert.Equal(1.0, p.Y[1, 1]);
        var r = Solvers.FitGrid(p, [5e-10, 1e-9], new GridOptions("nnls"));
        PortableIo.WriteResult(f, r);
        Assert.Equal(1e-9, JsonDocument.Parse(File.ReadAllText(f)).RootElement.GetProperty("Diffusion")[1].GetDouble());
        File.WriteAllText(f, """{"b_unit":"s/mm2","orientation":"acquisitions_by_windows","b":[0,1],"y":[[1],[1]]}""");
        Assert.Throws<ArgumentException>(() => PortableIo.ReadProblem(f));

        File.WriteAllText(f, "1 2.5 # gradients\n$$ comment\n1.5D3\n");
        Assert.Equal(new[] { 1, 2.5, 1500 }, PortableIo.ReadNumericList(f));
        File.WriteAllText(f, "1 x\n");
        Assert.Throws<InvalidDataException>(() => PortableIo.ReadNumericList(f));
        File.WriteAllText(f, "# none\n");
        Assert.Throws<InvalidDataException>(() => PortableIo.ReadNumericList(f));
    }
}
