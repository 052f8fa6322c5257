// Reads a DOSY problem (b values and window integrals, one row per acquisition), picks the number of
// discrete diffusion components by BIC and prints each component's D and its amplitude per window.
using System.Globalization;
using DiffusionInversion;

if (args.Length != 1)
{
    Console.Error.WriteLine("usage: DiffusionExample <problem.json>");
    return 2;
}
var problem = PortableIo.ReadProblem(args[0]);
var fit = Components.SelectDiscrete(problem, maximumComponents: 3);
var inv = CultureInfo.InvariantCulture;
Console.WriteLine(string.Format(inv, "{0} acquisitions, {1} windows, b up to {2:0.00e+00} s/m2; {3} components by BIC",
    problem.B.Length, problem.Y.ColumnCount, problem.B.Max(), fit.Diffusion.Length));
Console.WriteLine("D (m2/s)    " + string.Concat(Enumerable.Range(1, problem.Y.ColumnCount).Select(w => $"  window {w}")));
for (int k = 0; k < fit.Diffusion.Length; k++)
    Console.WriteLine(fit.Diffusion[k].ToString("0.000e+00", inv) + "  " +
        string.Concat(Enumerable.Range(0, problem.Y.ColumnCount).Select(w => fit.Masses[k, w].ToString("0.0000", inv).PadLeft(10))));
return 0;
