using System;
using System.Collections.Generic;

namespace PelbeTor.App.Services;

/// <summary>
/// The source of a report's data, fixed at the moment the report is requested: the run it belongs to
/// (<see cref="RunId"/>), the sample and experiments it describes, the original and active result
/// directories, and the fingerprints of the protocol (<see cref="ProtocolSha256"/>) and of each result
/// file (<see cref="FileSha256"/>).
/// </summary>
public sealed record FrozenResinReportSource(
    Guid RunId,
    string Sample,
    string Experiments,
    string OriginalDirectory,
    string ActiveResultDirectory,
    string ProtocolSha256,
    IReadOnlyDictionary<string, string> FileSha256);
