using PelbeTor.Core;

namespace PelbeTor.App.ViewModels;

/// <summary>Presentation-only wrapper around a RegionMatch.</summary>
public sealed record RegionView(RegionMatch Match, string Title, string Observation, string Detail, string Url);

/// <summary>One evidence excerpt with its source.</summary>
public sealed record AssistantEvidenceView(string Id, string Title, string Text, string Source);

/// <summary>Presentation wrapper around an assistant candidate.</summary>
public sealed record AssistantCandidateView(AssistantCandidate Candidate, string Title, string Detail);
