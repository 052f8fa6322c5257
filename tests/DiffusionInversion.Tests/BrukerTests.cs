/*
 * Tests for reading Bruker data: decoding raw ser records, inspecting acquisition parameters,
 * scaling processed spectra with a ppm axis, grouping experiment folders into a diffusion sweep,
 * mapping a manifest onto series rows, and parsing JCAMP parameter text. Each test builds its
 * inputs in its own temporary directory, then checks the decoded values and the exceptions raised
 * on malformed input.
 */
using DiffusionInversion;
using static DiffusionInversion.Tests.Fx;

namespace DiffusionInversion.Tests;

public class BrukerTests
{
    [Fact]
    public void ReadRawAndInspectDecodeASerExperiment()
    {
        var e = TempDir();
        File.WriteAllText(Path.Combine(e, "acqus"), Acqus(50, 1e9));
        File.WriteAllText(Path.Combine(e, "acqu2s"), "##$TD= 2\n##END=\n");
        // Two records of TD=16 int32 values, each padded to one 1024-byte block.
        var rec = Enumerable.Range(0, 256).Select(i => i < 16 ? i + 1 : 0);
        Ints(Path.Combine(e, "ser"), rec.Concat(rec.Select(v => -v)));
        var raw = Bruker.ReadRaw(e);
        // TD counts int32 values, so 16 values make 8 complex points per record.
        Assert.Equal((2, 8), (raw.Data.GetLength(0), raw.Data.GetLength(1)));
        // Point 2 takes values 4 and 5 of the record, which hold 5 and 6 as real and imaginary
        // parts.
        Assert.Equal(new System.Numerics.Complex(5, 6), raw.Data[0, 2]);
        // The second record is the first one negated, so point 7, from values 14 and 15, is (-15,
        // -16).
        Assert.Equal(new System.Numerics.Complex(-15, -16), raw.Data[1, 7]);
        // The row size is the padded block of 256 ints times 4 bytes, not the 64 bytes of data.
        Assert.Equal(1024, raw.RowBytes);

        var x = Bruker.Inspect(Path.Combine(e, "acqus"));
        Assert.Equal(("ser", 50.0, 6, 0.1, 298.0), (x.Kind, x.Gradient!.Value, x.GradientIndex!.Value, x.DiffusionTimeS!.Value, x.TemperatureK!.Value));
        Assert.Equal(0.002, x.GradientDurationS!.Value, 12); // P30 = 1000 us, times 2
        Assert.Empty(x.Warnings);
        // ExperimentPath climbs from the pdata/1 folder back to the experiment folder.
        Assert.Equal(e, Bruker.ExperimentPath(Path.Combine(e, "pdata", "1")));
    }

    [Fact]
    public void ReadRawRejectsBadFiles()
    {
        var e = TempDir();
        File.WriteAllText(Path.Combine(e, "acqus"), Acqus(50, 1e9));
        File.WriteAllText(Path.Combine(e, "acqu2s"), "##$TD= 3\n##END=\n");
        Ints(Path.Combine(e, "ser"), new int[512]);
        // 512 ints are 2048 bytes, which is two 1024-byte records against the three in acqu2s.
        Assert.Throws<InvalidDataException>(() => Bruker.ReadRaw(e)); // 2 records, 3 declared
        // An interrupted acquisition may be read when the caller allows it; extra records may not.
        Assert.Equal(["PARTIAL_ACQUISITION: 2/3"], Bruker.ReadRaw(e, allowPartial: true).Warnings);
        // An expected count of 1 is below the 2 records present, so allowPartial does not help.
        Assert.Throws<InvalidDataException>(() => Bruker.ReadRaw(e, expectedRecords: 1, allowPartial: true));
        // 300 ints are 1200 bytes, which does not divide into 1024-byte rows.
        Ints(Path.Combine(e, "ser"), new int[300]);
        Assert.Throws<InvalidDataException>(() => Bruker.ReadRaw(e)); // not whole rows
        File.WriteAllText(Path.Combine(e, "fid"), "");
        Assert.Throws<InvalidDataException>(() => Bruker.ReadRaw(e)); // fid and ser together
        Assert.Throws<InvalidDataException>(() => Bruker.ExperimentPath(Path.Combine(e, "pdata")));
        Assert.Throws<ArgumentException>(() => Bruker.Inspect(e, diffusionDelayIndex: 20)); // partial timing mapping
    }

    [Fact]
    public void ReadProcessedScalesAndBuildsPpmAxis()
    {
        var e = TempDir();
        File.WriteAllText(Path.Combine(e, "acqus"), Acqus(50, 1e9));
        Processed(e, [1, 2, 3, 4], ncProc: 2);
        var s = Bruker.ReadProcessed(e);
        // With ncProc 2 the stored values are multiplied by 2^2 = 4, so 1..4 become 4..16.
        Assert.Equal(new double[] { 4, 8, 12, 16 }, Enumerable.Range(0, 4).Select(i => s.Data[0, i]));
        Assert.Equal(new double[] { 10, 9, 8, 7 }, s.Ppm);
        Assert.Throws<InvalidDataException>(() => Bruker.ReadProcessed(e, component: "2rr"));
    }

    [Fact]
    public void DiscoverGroupsASweepThatLoadsAndMaps()
    {
        var root = TempDir();
        // Folder order differs from acquisition order; the series follows DATE_START.
        Experiment(root, "12", 70, 300, 10);
        Experiment(root, "10", 10, 100, 90);
        Experiment(root, "11", 40, 200, 50);
        var disc = AcquisitionDiscovery.Discover(root);
        var g = Assert.Single(disc.Groups);
        // Expnos and gradients come out in start-time order, 10 then 11 then 12.
        Assert.Equal(new[] { "10", "11", "12" }, g.Expnos);
        Assert.Equal(new double?[] { 10, 40, 70 }, g.GradientsPercent);
        Assert.Empty(g.Ambiguities);
        // Column 2 of the loaded series gives 90, 50, 10, which matches the group's expno order.
        Assert.Equal(new[] { 90.0, 50, 10 }, Enumerable.Range(0, 3).Select(i => PortableIo.LoadSeries(g).Data[i, 2]));

        var m = Path.Combine(root, "manifest.json");
        // Rows follow the manifest's order, so row 0 holds expno 10 (90) and row 1 holds expno 12
        // (10).
        File.WriteAllText(m, """{"version":1,"b_unit":"s/m2","acquisitions":[{"path":"10","b":1e8},{"path":"12","b":9e8}]}""");
        var map = AcquisitionManifest.Load(m);
        Assert.Equal(new[] { 1e8, 9e8 }, map.B);
        Assert.Equal((90.0, 10.0), (map.Data[0, 2].Real, map.Data[1, 2].Real));
        File.WriteAllText(m, """{"version":1,"b_unit":"s/m2","acquisitions":[{"path":"10","b":1e8},{"path":"10","b":9e8}]}""");
        Assert.Throws<ArgumentException>(() => AcquisitionManifest.Load(m)); // same row twice
        File.WriteAllText(m, """{"version":1,"b_unit":"s/mm2","acquisitions":[]}""");
        // A manifest with b_unit s/mm2 and an empty acquisition list is also rejected.
        Assert.Throws<ArgumentException>(() => AcquisitionManifest.Load(m));
        // A negative temperature tolerance is refused as an argument error.
        Assert.Throws<ArgumentException>(() => Bruker.Discover(root, temperatureToleranceK: -1));
    }

    [Fact]
    public void JcampParsesArraysStringsAndExponents()
    {
        // A is declared as entries 1 to 4: @2*(1.5D2) fills two entries with 150, <a b> fills one
        // with text, yes fills one as a boolean, and $$ begins a note.
        var j = Jcamp.Parse("##TITLE= x\n##$A= (1..4)\n@2*(1.5D2) <a b> yes $$ note\n##$S= <12>\n##$N= -3e-2\n##END=");
        Assert.Equal(150.0, j.AtNumber("A", 2));
        Assert.Equal("a b", j.At("A", 3));
        // The lowercase key still finds A.
        Assert.Equal(true, j.At("a", 4));
        // Index 0 is below the declared range 1..4, so it yields null.
        Assert.Null(j.At("A", 0));
        // The angle brackets are stripped from the string value, and -3e-2 reads as -0.03.
        Assert.Equal(("12", -0.03), (j.Text("S"), j.Number("N")));
    }

    [Fact]
    public void JcampStrictModeRejectsWhatLenientModeRecords()
    {
        // The range (0..2) declares three entries, but only two values follow.
        const string shortArray = "##$A= (0..2) 1 2\n";
        Assert.Throws<InvalidDataException>(() => Jcamp.Parse(shortArray));
        Assert.Single(Jcamp.Parse(shortArray, strict: false).Warnings);
        // A and a count as the same key, so strict mode rejects the second one as a duplicate.
        Assert.Throws<InvalidDataException>(() => Jcamp.Parse("##$A= 1\n##$a= 2\n"));
        // Lenient mode keeps the later value, 2.
        Assert.Equal(2.0, Jcamp.Parse("##$A= 1\n##$a= 2\n", strict: false).Number("A"));
    }
}
