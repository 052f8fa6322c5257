using System.Security.Cryptography;
using System.Text.Json;

namespace PelbeTor.Core;

/// <summary>What a secondary window shows Beatrix: its surface, the visible selection and the documents that apply.</summary>
public sealed record SecondaryAdviceSnapshot
{
    public SecondaryAdviceSnapshot(string Kind, string Title, string Summary, string SelectedData, AssistantDocument[] Articles, bool Busy, bool Flow = false)
    {
        Surface = Kind; Identity = Title; this.Summary = Summary; Detail = SelectedData; Documents = Articles; this.Busy = Busy; this.Flow = Flow;
    }
    public string Surface { get; }
    public string Identity { get; }
    public string Summary { get; }
    public string Detail { get; }
    public AssistantDocument[] Documents { get; }
    public bool Busy { get; }
    /// <summary>The window shows a flow/convection state, whose guidance takes priority.</summary>
    public bool Flow { get; }
    public string NextStep { get; init; } = "";

    /// <summary>
    /// Identity of the content (not of the busy flag), so advice shown for one selection is
    /// recognised as stale once anything visible changes.
    /// </summary>
    public string Key => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(
        new { Surface, Identity, Summary, Detail, NextStep, Flow, documents = Documents.Select(d => d.Id) }, LocalAssistantContract.JsonOptions)));

    public const string HelpKind = "scientific_help";

    /// <summary>Help articles as assistant documents, in the given language.</summary>
    public static AssistantDocument[] Articles(string language, params string[] ids) =>
        ids.Select(ScientificHelpKnowledge.Get).Select(a => new AssistantDocument(a.Id, a.Title(language), a.Text(language), a.Source, HelpKind)).ToArray();
}

/// <summary>A documentary answer: a text built from the window's facts and the documents it rests on, most relevant first.</summary>
public sealed record SecondaryAnswer(string Text, AssistantDocument[] Documents);

/// <summary>Answers questions about a secondary window from its own facts and documents, without inference.</summary>
public static class SecondaryQuestions
{
    public static SecondaryAnswer Answer(SecondaryAdviceSnapshot snapshot, string question, string language)
    {
        var words = question.Split([' ', ',', ';', '.', '?', '¿', '!', '¡', ':', '\n', '\t'], StringSplitOptions.RemoveEmptyEntries).Where(w => w.Length > 3).ToArray();
        int Score(AssistantDocument d) => words.Count(w => (d.Title + " " + d.Text).Contains(w, StringComparison.OrdinalIgnoreCase));
        // Stable ordering keeps the window's own order among equally relevant documents.
        var documents = snapshot.Documents.Select((d, i) => (d, i)).OrderByDescending(x => Score(x.d)).ThenBy(x => x.i).Select(x => x.d).ToArray();
        var lines = new List<string> { snapshot.Summary };
        if (!string.IsNullOrWhiteSpace(snapshot.NextStep)) lines.Add((language == "en" ? "Next step: " : "Siguiente paso: ") + snapshot.NextStep);
        if (documents.FirstOrDefault() is { } first) lines.Add(first.Title + "\n" + first.Text);
        lines.Add(language == "en" ? "Facts come from this window; no calculation, assignment or result is changed." : "Los hechos proceden de esta ventana; no se cambia ningún cálculo, asignación ni resultado.");
        return new(string.Join("\n\n", lines.Where(l => !string.IsNullOrWhiteSpace(l))), documents);
    }
}
