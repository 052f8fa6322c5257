/*
 * Event data carrying a selected point's index and its X and Y values, all set once in the
 * constructor.
 */
using System;

namespace PelbeTor.App.Controls;

public sealed class PlotPointSelectedEventArgs : EventArgs
{
    public PlotPointSelectedEventArgs(int index, double x, double y)
    {
        Index = index;
        X = x;
        Y = y;
    }

    public int Index { get; }

    public double X { get; }

    public double Y { get; }
}
