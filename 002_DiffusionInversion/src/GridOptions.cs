namespace DiffusionInversion;

/// <summary>
/// Options for <see cref="DiffusionInversion.Grid"/>.
/// </summary>
public sealed record GridOptions
(
  string Method = "tikhonov",
  double Regularization = 0.001,
  int Order = 2,
  double L1 = 0.0,
  int MaxIterations = 5000,
  double Tolerance = 1e-8,
  double? NoiseRadius = default,
  double EntropyWeight = 0.1,
  int OuterIterations = 10,
  double LowRank = 0.1
);
