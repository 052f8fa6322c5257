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
    public static string Experiment(string root, int expno, double gradient, double date, int[] spectrum, int ncProc = 0)
    {
        var e = Path.Combine(root, expno.ToString(CultureInfo.InvariantCulture)); Directory.CreateDirectory(e);
        File.WriteAllText(Path.Combine(e, "acqus"), string.Create(CultureInfo.InvariantCulture,
            $"##TITLE= test\n##$PULPROG= <stebpgp1s1d>\n##$NUC1= <1H>\n##$SOLVENT= <CDCl3>\n##$TD= 16\n##$BYTORDA= 0\n##$DTYPA= 0\n##$AQ_mod= 3\n" +
            $"##$RG= 32\n##$NS= 16\n##$TE= 298\n##$DATE_START= {date}\n##$GPZ= {Arr(32, 6, gradient)}\n##$D= {Arr(64, 20, 0.1)}\n##$P= {Arr(64, 30, 1000)}\n##END=\n"));
        var pd = Path.Combine(e, "pdata", "1"); Directory.CreateDirectory(pd);
        File.WriteAllText(Path.Combine(pd, "procs"), $"##$SI= {spectrum.Length}\n##$BYTORDP= 0\n##$DTYPP= 0\n##$NC_proc= {ncProc}\n##$SW_p= {400 * spectrum.Length}\n##$SF= 400\n##$OFFSET= 10\n##END=\n");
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
}
