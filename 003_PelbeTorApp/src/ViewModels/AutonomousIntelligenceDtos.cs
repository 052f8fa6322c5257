/*
 * Immutable records carry a selected signal's snapshot and proactive tips, with display time and
 * accent derived per tip.
 */
using PelbeTor.Core;

namespace PelbeTor.App.ViewModels;

public sealed record WorkbenchSelectionSnapshot(
	WorkbenchSignal Signal,
	AnalysisSettings Settings,
	string AcquisitionFingerprint,
	string Notice)
{
	/// <summary>
	/// Optional; null unless an initializer supplies a check.
	/// </summary>
	public Func<CancellationToken, Task>? ValidateSource { get; init; }

	public string OriginalContentHash { get; init; }
}

public sealed record ProactiveTip(
	string Key,
	string Identity,
	string Title,
	string Summary,
	string Detail,
	string Origin,
	string Source,
	DateTimeOffset Created,
	double? Ppm,
	string ArticleId,
	bool IsLlm,
	AssistantCandidate? Reference = null)
{
	/// <summary>
	/// Record equality includes this fresh Guid, so otherwise identical tips compare unequal.
	/// </summary>
	public Guid Id { get; init; } = Guid.NewGuid();

	public bool IsSpectralCandidate { get; init; }

	/// <summary>
	/// Local 24-hour time, e.g. 14:05:09.
	/// </summary>
	public string TimeLabel => Created.LocalDateTime.ToString("HH:mm:ss");

	/// <summary>
	/// IsLlm picks between two hex colour strings.
	/// </summary>
	public string Accent => IsLlm ? "#117F76" : "#A45A09";
}
