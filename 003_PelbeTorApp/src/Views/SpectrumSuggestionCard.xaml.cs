/*
 * Defines the content records for spectrum hover text and a card control that turns its choose,
 * close and reference button clicks into events for its host.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace PelbeTor.App.Views;

public sealed record SpectrumHoverItem(string Title, string Evidence, string? CandidateId = null);
public sealed record SpectrumHoverContent(
    string Heading, string Scope, IReadOnlyList<SpectrumHoverItem> Items, string Note,
    bool HasReferences = false);

public partial class SpectrumSuggestionCard : UserControl
{
    /// <summary>
    /// Each event is raised with the card as sender and EventArgs.Empty, and nothing happens when
    /// no handler is attached.
    /// </summary>
    public event EventHandler? ChooseRequested;
    public event EventHandler? CloseRequested;
    public event EventHandler? ReferenceRequested;

    public SpectrumSuggestionCard()
    {
        InitializeComponent();
    }

    private void Choose_Click(object sender, RoutedEventArgs e) =>
        ChooseRequested?.Invoke(this, EventArgs.Empty);

    private void Close_Click(object sender, RoutedEventArgs e) =>
        CloseRequested?.Invoke(this, EventArgs.Empty);

    private void Reference_Click(object sender, RoutedEventArgs e) =>
        ReferenceRequested?.Invoke(this, EventArgs.Empty);
}
