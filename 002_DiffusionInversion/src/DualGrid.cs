/*
 * Fits a nonnegative matrix x so that a·x approximates y. It uses one of two solvers, picked by
 * the option method. "pdhg_l1" runs a primal-dual iteration on least squares plus an L1 penalty,
 * over all columns at once. Any other method solves each column's nonnegative ridge problem by a
 * semismooth Newton method on its dual, then rebuilds x from the dual point. Both paths pass x,
 * the objective, the convergence state and diagnostics to Solvers.Result.
 */
using System.Diagnostics;
using MathNet.Numerics.LinearAlgebra;

namespace DiffusionInversion;

internal static class DualGrid
{
    private static readonly MatrixBuilder<double> M = Matrix<double>.Build;
    private static readonly VectorBuilder<double> V = Vector<double>.Build;
    internal static FitResult Fit(DiffusionProblem p, double[] d, Matrix<double> k, Matrix<double> a, Matrix<double> y, GridOptions o, Stopwatch clock)
    {
        Matrix<double> x = M.Dense(a.ColumnCount, y.ColumnCount);
        double alpha = o.Regularization;
        if (o.Method == "pdhg_l1")
        {
            // Chambolle-Pock for nonnegative L1.
            double tau = 0.99 / a.Svd(false).S[0], objective = double.PositiveInfinity;
            Matrix<double> extrapolated = x.Clone(), dualVariable = M.Dense(y.RowCount, y.ColumnCount);
            bool converged = false;
            int iteration;
            for (iteration = 1; iteration <= o.MaxIterations; iteration++)
            {
                // Proximal step of the conjugate of 0.5‖·−y‖²: (v − tau·y)/(1+tau), where v is the
                // dual ascent point.
                dualVariable = (dualVariable + tau * (a * extrapolated - y)) / (1 + tau);
                // Proximal step of alpha·sum(x) plus nonnegativity: shift every entry down by
                // alpha, then clip at zero.
                Matrix<double> next = (x - tau * (a.TransposeThisAndMultiply(dualVariable) + M.Dense(x.RowCount, x.ColumnCount, alpha))).Map(v => Math.Max(0, v));
                extrapolated = 2 * next - x;
                x = next;
                Matrix<double> g = a.TransposeThisAndMultiply(a * x - y) + M.Dense(x.RowCount, x.ColumnCount, alpha);
                // Distance between x and its projected gradient step, which is zero exactly at a
                // minimizer over x ≥ 0.
                objective = (x - (x - g).Map(v => Math.Max(0, v))).FrobeniusNorm();
                if (objective <= o.Tolerance * Math.Max(1, a.TransposeThisAndMultiply(y).FrobeniusNorm()))
                { converged = true; break; }
            }
            // A loop that ends without converging leaves iteration at MaxIterations+1, hence the
            // Math.Min. Because x ≥ 0, its entry sum equals its L1 norm.
            return Solvers.Result(p, o.Method, d, x, k, 0.5 * Solvers.SumSquares(a * x - y) + alpha * x.Enumerate().Sum(),
                converged, Math.Min(iteration, o.MaxIterations), clock,
                new Dictionary<string, object> { ["projected_gradient_norm"] = objective, ["step"] = tau, ["engine"] = "Chambolle-Pock positive L1; not upstream PDHGM2" });
        }
        if (!double.IsFinite(alpha) || alpha <= 0) throw new ArgumentException("BRD needs positive regularization");
        bool allConverged = true; int brdIterations = 0; double dual = 0;
        List<object> trace = [];
        for (int column = 0; column < y.ColumnCount; column++)
        {
            Vector<double> z = V.Dense(a.RowCount), target = y.Column(column);
            // Dual objective whose gradient is the residual below; its minimizer z gives the
            // primal column max(0, aᵀz).
            double Objective(Vector<double> v)
            {
                Vector<double> proj = a.TransposeThisAndMultiply(v).Map(entry => Math.Max(0, entry));
                return 0.5 * alpha * v.DotProduct(v) + 0.5 * proj.DotProduct(proj) - target.DotProduct(v);
            }
            bool columnConverged = false; List<object> columnTrace = [];
            int columnIterations = 0;
            // Allows a final residual check after the last step. With MaxIterations 3, residuals
            // are tested at counts 0 to 3, and at most three Newton steps are taken.
            for (; columnIterations <= o.MaxIterations; columnIterations++)
            {
                Vector<double> atz = a.TransposeThisAndMultiply(z);
                Vector<double> residual = alpha * z + a * atz.Map(v => Math.Max(0, v)) - target;
                if (residual.L2Norm() <= o.Tolerance * Math.Max(1, target.L2Norm())) { columnConverged = true; break; }
                if (columnIterations == o.MaxIterations) break;
                Matrix<double> jacobian = alpha * M.DenseIdentity(a.RowCount);
                // Generalized Jacobian: only columns with aᵀz > 0 add their outer product.
                for (int j = 0; j < a.ColumnCount; j++) if (atz[j] > 0) jacobian += a.Column(j).OuterProduct(a.Column(j));
                Vector<double> direction = jacobian.Cholesky().Solve(-residual);
                double old = Objective(z), step = 1; bool accepted = false; Vector<double> next = z;
                // Armijo backtracking with at most 60 halvings; if none is accepted, the column
                // stops unconverged.
                for (int attempt = 0; attempt < 60; attempt++) { next = z + step * direction; if (Objective(next) <= old + 1e-4 * step * residual.DotProduct(direction)) { accepted = true; break; } step *= .5; }
                if (!accepted) break;
                z = next;
                // Records every tenth step, numbered from one (1, 11, 21, ...), with the residual
                // norm measured before the step.
                if (columnIterations % 10 == 0) columnTrace.Add(new { iteration = columnIterations + 1, residual = residual.L2Norm(), step });
            }
            x.SetColumn(column, a.TransposeThisAndMultiply(z).Map(v => Math.Max(0, v)));
            Vector<double> bdual = -alpha * z, projected = a.TransposeThisAndMultiply(-bdual).Map(v => Math.Max(0, v));
            // Lagrange dual of the column's nonnegative ridge problem at bdual = −alpha·z. By weak
            // duality it bounds the primal objective from below, so the reported gap is
            // nonnegative.
            dual += -0.5 * bdual.DotProduct(bdual) - bdual.DotProduct(target) - .5 / alpha * projected.DotProduct(projected);
            allConverged &= columnConverged; brdIterations += columnIterations; trace.Add(columnTrace);
        }
        // Primal objective that matches this dual: the penalty is 0.5·alpha‖x‖², not the L1 term
        // of the other path.
        double objectiveValue = 0.5 * Solvers.SumSquares(a * x - y) + 0.5 * alpha * Solvers.SumSquares(x);
        Matrix<double> g2 = a.TransposeThisAndMultiply(a * x - y) + alpha * x;
        return Solvers.Result(p, o.Method, d, x, k, objectiveValue, allConverged, brdIterations, clock,
            new Dictionary<string, object> { ["dual_bound"] = dual, ["primal_dual_gap"] = objectiveValue - dual, ["projected_gradient_norm"] = (x - (x - g2).Map(v => Math.Max(0, v))).FrobeniusNorm(),
                ["trace"] = trace, ["engine"] = "BRD dual damped semismooth Newton; fixed alpha; identity penalty" });
    }
}
