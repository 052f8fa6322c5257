/*
 * Immutable records hold scan results: per-experiment metadata, series that collect paths, expnos
 * and optional gradient percentages, and a result bundling series, experiments and failures.
 */
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;

namespace DiffusionInversion;

/// <summary>
/// When omitted, the timing values stay null and TimingSource is "unresolved".
/// </summary>
public sealed record BrukerExperiment(string Path, string Expno, string PulseProgram, string Kind, double? Gradient, int? GradientIndex, string Signature, double? Timestamp, double? TemperatureK, double? DummyScans, string[] Warnings, double? DiffusionTimeS = null, double? GradientDurationS = null, string TimingSource = "unresolved");

public sealed record BrukerSeries(string Id, string[] Paths, string[] Expnos, string PulseProgram, string Kind, double?[] GradientsPercent, string[] Evidence, string[] Ambiguities, double? DiffusionTimeS = null, double? GradientDurationS = null, string TimingSource = "unresolved");

/// <summary>
/// Each failure is a string-to-string map.
/// </summary>
public sealed record Discovery(BrukerSeries[] Groups, BrukerExperiment[] Experiments, Dictionary<string, string>[] Failures);
