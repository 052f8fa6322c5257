/*
 * Immutable record of fitted scales and diffusion values with nullable standard errors, plus
 * success, conditioning, RSS, degrees-of-freedom and evaluation diagnostics.
 */
using static System.Math;

namespace DiffusionInversion;

public sealed record LegacyErrorResult(double[] Scales,double[] Diffusion,double?[] StandardErrorD,bool Success,bool UncertaintyDefined,double? JacobianCondition,double Rss,int DegreesOfFreedom,int Evaluations,string Interpretation="GNAT legacy display error; native LM; not calibrated intervals");
