using System.IO;
namespace PelbeTor.Core;

public static class PeakFinder
{
    /// <summary>Index of the largest intensity within <paramref name="radiusPpm"/> of <paramref name="ppm"/>; the nearest point when the window holds none.</summary>
    public static int FindMaximum(double[] axis, double[] intensity, double ppm, double radiusPpm)
    {
        if (axis.Length == 0 || axis.Length != intensity.Length) throw new ArgumentException(UiText.L("Espectro vacío o incoherente.", "Empty or inconsistent spectrum."));
        int best = -1, nearest = 0;
        for (int i = 0; i < axis.Length; i++)
        {
            if (Math.Abs(axis[i] - ppm) < Math.Abs(axis[nearest] - ppm)) nearest = i;
            if (Math.Abs(axis[i] - ppm) <= radiusPpm && double.IsFinite(intensity[i]) && (best < 0 || intensity[i] > intensity[best])) best = i;
        }
        return best >= 0 ? best : nearest;
    }
}
