using System.Numerics;

namespace PelbeTor.Core;

/// <summary>
/// One observed echo: its amplitude group (a ramp, or the whole grid), diffusion weighting b
/// (10⁹ s/m²), first gradient moment a (s/m) and a0, the moment of the point the group was
/// normalised by (its phase is removed by that normalisation), the complex echo and its weight 1/σ².
/// </summary>
internal readonly record struct FlowPoint(int Group, double B, double A, double A0, double Re, double Im, double Weight);

/// <summary>A fitted flow model: D (10⁻⁹ m²/s), v (m/s), one amplitude per group and the weighted squared error.</summary>
internal sealed record FlowFitResult(string Model, double D, double Velocity, double[] Amplitudes, double Objective, bool Converged, bool AtBoundary)
{
    public Complex Predict(FlowPoint p) => Amplitudes[p.Group] * FlowFitting.Shape(Model, p, D, Velocity);
}

/// <summary>
/// The echo models of the flow review fitted by a log-D (and v) search with the amplitudes solved
/// by least squares at each trial. The models: diffusion only A·e^{−bD}; uniform flow
/// A·e^{−bD}·e^{i(a−a0)v}; symmetric flow (equal up and down flow) A·e^{−bD}·cos(av).
/// </summary>
internal static class FlowFitting
{
    public static readonly string[] Models = ["diffusion_only", "uniform_flow", "symmetric_flow"];

    public static Complex Shape(string model, FlowPoint p, double d, double v)
    {
        double decay = Math.Exp(-p.B * d);
        return model switch
        {
            "diffusion_only" => decay,
            "uniform_flow" => Complex.FromPolarCoordinates(decay, (p.A - p.A0) * v),
            "symmetric_flow" => decay * Math.Cos(p.A * v),
            _ => throw new ArgumentException("Unknown flow model: " + model),
        };
    }

    /// <summary>
    /// The largest velocity searched: a phase of π at the largest moment. Beyond it the phase
    /// aliases, so the data cannot tell v from a smaller one.
    /// </summary>
    public static double VelocityLimit(string model, IReadOnlyList<FlowPoint> points)
    {
        double a = points.Max(p => Math.Abs(model == "uniform_flow" ? p.A - p.A0 : p.A));
        return a > 0 ? Math.PI / a : 0;
    }

    /// <summary>Amplitudes solved by weighted least squares at fixed D and v, and the weighted squared error.</summary>
    public static (double[] Amplitudes, double Objective) Solve(string model, IReadOnlyList<FlowPoint> points, int groups, bool complex, double d, double v)
    {
        var num = new double[groups]; var den = new double[groups];
        foreach (var p in points)
        {
            var f = Shape(model, p, d, v);
            num[p.Group] += p.Weight * (f.Real * p.Re + (complex ? f.Imaginary * p.Im : 0));
            den[p.Group] += p.Weight * (f.Real * f.Real + (complex ? f.Imaginary * f.Imaginary : 0));
        }
        var amplitudes = num.Select((n, g) => den[g] > 0 ? n / den[g] : 0).ToArray();
        double objective = 0;
        foreach (var p in points)
        {
            var r = amplitudes[p.Group] * Shape(model, p, d, v);
            objective += p.Weight * (Math.Pow(p.Re - r.Real, 2) + (complex ? Math.Pow(p.Im - r.Imaginary, 2) : 0));
        }
        return (amplitudes, objective);
    }

    /// <summary>
    /// Fits one model: a coarse grid over log D in [dMin, dMax] (and v in ±VelocityLimit, or
    /// [0, limit] for the even symmetric model), then a Nelder–Mead refinement from the best cell.
    /// A fixed D (profile) searches v only.
    /// </summary>
    public static FlowFitResult Fit(string model, IReadOnlyList<FlowPoint> points, int groups, bool complex, double dMin, double dMax, double? fixedD = null)
    {
        if (points.Count == 0) throw new InvalidDataException("No echoes to fit.");
        bool flow = model != "diffusion_only";
        double vMax = flow ? VelocityLimit(model, points) : 0, vMin = model == "uniform_flow" ? -vMax : 0;
        double lo = Math.Log(dMin), hi = Math.Log(dMax);
        double F(double x, double v) => Solve(model, points, groups, complex, Math.Exp(Math.Clamp(x, lo, hi)), Math.Clamp(v, vMin, vMax)).Objective;
        double[] xs = fixedD is { } fd ? [Math.Log(fd)] : Enumerable.Range(0, 48).Select(i => lo + (hi - lo) * i / 47).ToArray();
        double[] vs = flow && vMax > 0 ? Enumerable.Range(0, 41).Select(i => vMin + (vMax - vMin) * i / 40).ToArray() : [0];
        (double x, double v, double f) best = (xs[0], vs[0], double.PositiveInfinity);
        foreach (var x in xs) foreach (var v in vs) { double f = F(x, v); if (f < best.f) best = (x, v, f); }
        // Nelder–Mead on (log D, v) scaled to the grid steps; the free dimensions only.
        double sx = fixedD is null ? (hi - lo) / 47 : 0, sv = vs.Length > 1 ? (vMax - vMin) / 40 : 0;
        var dims = new List<int>(); if (sx > 0) dims.Add(0); if (sv > 0) dims.Add(1);
        double[] Point(double[] u) => [best.x + (dims.IndexOf(0) is var i0 && i0 >= 0 ? u[i0] * sx : 0), best.v + (dims.IndexOf(1) is var i1 && i1 >= 0 ? u[i1] * sv : 0)];
        double G(double[] u) { var q = Point(u); return F(q[0], q[1]); }
        bool converged = true;
        double[] final = new double[dims.Count];
        if (dims.Count > 0) (final, converged) = NelderMead(G, dims.Count, 600);
        var xy = Point(final);
        double dFit = Math.Exp(Math.Clamp(xy[0], lo, hi)), vFit = Math.Clamp(xy[1], vMin, vMax);
        var (amp, obj) = Solve(model, points, groups, complex, dFit, vFit);
        // A parameter pinned within half a grid step of its search bound is not identified by the data.
        bool atBound = (fixedD is null && (xy[0] - lo < sx / 2 || hi - xy[0] < sx / 2))
                       || (flow && sv > 0 && (vMax - Math.Abs(vFit) < sv / 2 || (model == "symmetric_flow" && vFit - vMin < sv / 2)));
        return new FlowFitResult(model, dFit, vFit, amp, obj, converged && double.IsFinite(obj), atBound);
    }

    static (double[] X, bool Converged) NelderMead(Func<double[], double> f, int n, int maxIterations)
    {
        var simplex = Enumerable.Range(0, n + 1).Select(i => { var p = new double[n]; if (i > 0) p[i - 1] = 1; return p; }).ToList();
        var values = simplex.Select(f).ToList();
        for (int it = 0; it < maxIterations; it++)
        {
            var order = Enumerable.Range(0, n + 1).OrderBy(i => values[i]).ToArray();
            simplex = order.Select(i => simplex[i]).ToList(); values = order.Select(i => values[i]).ToList();
            double size = simplex.Skip(1).Max(p => p.Zip(simplex[0], (a, b) => Math.Abs(a - b)).Max());
            if (size < 1e-7 || Math.Abs(values[n] - values[0]) <= 1e-14 * (Math.Abs(values[0]) + 1e-300)) return (simplex[0], true);
            var c = Enumerable.Range(0, n).Select(j => simplex.Take(n).Average(p => p[j])).ToArray();
            double[] Along(double t) => c.Select((cj, j) => cj + t * (simplex[n][j] - cj)).ToArray();
            var r = Along(-1); double fr = f(r);
            if (fr < values[0]) { var e = Along(-2); double fe = f(e); (simplex[n], values[n]) = fe < fr ? (e, fe) : (r, fr); }
            else if (fr < values[n - 1]) (simplex[n], values[n]) = (r, fr);
            else
            {
                var k = Along(fr < values[n] ? -0.5 : 0.5); double fk = f(k);
                if (fk < Math.Min(fr, values[n])) (simplex[n], values[n]) = (k, fk);
                else for (int i = 1; i <= n; i++) { simplex[i] = simplex[i].Select((v, j) => simplex[0][j] + 0.5 * (v - simplex[0][j])).ToArray(); values[i] = f(simplex[i]); }
            }
        }
        return (simplex[0], false);
    }
}
