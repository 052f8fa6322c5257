/*
 * Bundles delegates that let shared UI code read the current context hash, spectrum, busy flag and
 * optional scientific facts, then prepare a plan from a string and run that plan with progress
 * reporting and cancellation, which yields a string.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using PelbeTor.Core;

namespace PelbeTor.SharedUI;

public sealed class BeatrixStationUiHost
{
    public required Func<string> ContextSha256 { get; init; }
    public required Func<SpectrumData> Spectrum { get; init; }
    public required Func<bool> IsBusy { get; init; }
    public Func<BeatrixStationScientificContext>? ScientificContext { get; init; }

    public required Func<string, CancellationToken, Task<BeatrixStationUiPlan>> PrepareAsync { get; init; }

    public required Func<BeatrixStationUiPlan, IProgress<string>, CancellationToken, Task<string>> ExecuteAsync { get; init; }
}

public sealed record BeatrixStationUiPlan(
    string ContextSha256,
    string Summary,
    string OutputDirectory,
    bool CanExecute,
    IReadOnlyList<string> ValidationIssues,
    object Payload,
    string ReviewConfigurationJson = "");

public sealed record BeatrixStationScientificContext(
    string Identity,
    IReadOnlyDictionary<string, string> Facts);
