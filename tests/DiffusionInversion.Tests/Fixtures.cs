using System.Buffers.Binary;
using DiffusionInversion;

namespace DiffusionInversion.Tests;

/// Small synthetic inputs the tests build for themselves: exponential decays and Bruker folders.
static class Fx
{
    public static double[] Lin(double a, double b, int n) => Enumerable.Range(0, n).Select(i => a + (b - a) * i / (n - 1)).ToArray();

    /// y[i,j] = sum_k amp[k,j] exp(-b_i D_k): the model every diffusion fit inverts.
    public static double[,] Decays(double[] b, double[] d, double[,] amp)
    {
        var y = new double[b.Length, amp.GetLength(1)];
        for (int i = 0; i < b.Length; i++) for (int j = 0; j < amp.GetLength(1); j++) for (int k = 0; k < d.Length; k++) y[i, j] += amp[k, j] * Math.Exp(-b[i] * d[k]);
        return y;
    }

    /// Equality within a relative tolerance, for SI values far below 1.
    public static void Rel(double expected, double actual, double tol = 1e-12) => Assert.Equal(expected, actual, Math.Abs(expected) * tol);

    public static string TempDir()
    {
        var p = Path.Combine(Path.GetTempPath(), "di-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(p);
        return p;
    }

    static string Arr(int n, int at, double v) => $"(0..{n - 1})\n@{at}*(0) {v} @{n - 1 - at}*(0)";

    /// acqus of a stebpgp1s1d experiment: GPZ6 = gradient %, D20 = 0.1 s, P30 = 1000 us, complex int32 TD.
    public static string Acqus(double gradient, double date, int td = 16, double te = 298, string extra = "") =>
        $"##TITLE= test\n##$PULPROG= <stebpgp1s1d>\n##$NUC1= <1H>\n##$PROBHD= <probe>\n##$TD= {td}\n##$BYTORDA= 0\n##$DTYPA= 0\n##$AQ_mod= 3\n" +
        $"##$SW_h= 1000\n##$SFO1= 400\n##$O1= 2000\n##$GRPDLY= 0\n##$TE= {te}\n##$DATE_START= {date}\n" +
        $"##$GPZ= {Arr(32, 6, gradient)}\n##$D= {Arr(64, 20, 0.1)}\n##$P= {Arr(64, 30, 1000)}\n{extra}##END=\n";

    public static void Ints(string path, IEnumerable<int> values, int padTo = 0)
    {
        var v = values.ToArray(); var bytes = new byte[Math.Max(v.Length * 4, padTo)];
        for (int i = 0; i < v.Length; i++) BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(4 * i), v[i]);
        File.WriteAllBytes(path, bytes);
    }

    /// Writes pdata/1 with a 1r spectrum of SI points; ppm runs from OFFSET=10 down by SW_p/SF/SI = 1 ppm per point.
    public static void Processed(string exp, int[] spectrum, int ncProc = 0)
    {
        var pd = Path.Combine(exp, "pdata", "1"); Directory.CreateDirectory(pd);
        File.WriteAllText(Path.Combine(pd, "procs"), $"##$SI= {spectrum.Length}\n##$BYTORDP= 0\n##$DTYPP= 0\n##$NC_proc= {ncProc}\n##$SW_p= {400 * spectrum.Length}\n##$SF= 400\n##$OFFSET= 10\n##END=\n");
        Ints(Path.Combine(pd, "1r"), spectrum);
    }

    /// An experiment folder: acqus and a processed peak whose height is `height`.
    public static string Experiment(string root, string expno, double gradient, double date, int height)
    {
        var e = Path.Combine(root, expno); Directory.CreateDirectory(e);
        File.WriteAllText(Path.Combine(e, "acqus"), Acqus(gradient, date));
        Processed(e, [0, height / 2, height, height / 2, 0, 0, 0, 0]);
        return e;
    }
}
