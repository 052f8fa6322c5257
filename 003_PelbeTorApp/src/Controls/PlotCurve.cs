/*
 * Holds one curve's X and Y arrays, its brush and drawing-style flags.
 */
using System.Windows.Media;

namespace PelbeTor.App.Controls;

public sealed record PlotCurve(
    double[] X,
    double[] Y,
    Brush Brush,
    bool Dashed = false,
    bool Points = false,
    bool PointsOnly = false,
    bool Closed = false);
