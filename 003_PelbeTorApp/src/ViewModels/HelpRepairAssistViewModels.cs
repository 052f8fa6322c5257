/*
 * Data shapes for help and repair assist views: one option class whose display text goes through
 * SetProperty, and immutable records for sources, articles, recommendations and findings, two of
 * which derive a flag from a nullable member.
 */
using System.Collections.Generic;
using PelbeTor.App.Infrastructure;
using PelbeTor.Core;

namespace PelbeTor.App.ViewModels;

public sealed class HelpProfileOption : ObservableObject
{
    private string _display;

    public HelpProfileOption(string code, string display)
    {
        Code = code;
        _display = display;
    }

    public string Code { get; }

    public string Display
    {
        get => _display;
        // Only Display can change after construction, while Code stays fixed, so the option keeps
        // its identity when its label is updated.
        set => SetProperty(ref _display, value);
    }
}

public sealed record HelpSourceView(string Id, string Title, string Detail, string? Url)
{
    public bool HasUrl => Url is not null;
}

public sealed record HelpArticleView(
    string Id,
    string Title,
    string Text,
    string Source,
    string Origin,
    string ReviewNote,
    IReadOnlyList<HelpSourceView> Sources);

public sealed record KnowledgeRecommendationView(
    string RuleId,
    string ArticleId,
    string Title,
    string Reason,
    string Conditions,
    string Limitation,
    string NextStep,
    string Color);

public sealed record HelpFindingView(
    HelpFinding Finding,
    string Severity,
    string Color)
{
    public bool HasPage => Finding.Page is not null;
}
