using System; using System.Collections.Generic; using System.Diagnostics; using System.Linq; using System.Numerics; using System.Text.Json; using System.Text.RegularExpressions;
using MathNet.Numerics.LinearAlgebra; using MathNet.Numerics.LinearAlgebra.Factorization;
namespace DiffusionInversion;
/// <summary>Legacy complex FDM-RRT map. Not a resolved distribution of masses.</summary>
public sealed record FdmRrtResult(string Method,Complex[,] ComplexMap,double[,] Display,Complex[][,] Pencils,Complex[] OverlapVector,double MatrixScale,double Seconds,
string Representation="legacy complex DOSY map; not masses");
