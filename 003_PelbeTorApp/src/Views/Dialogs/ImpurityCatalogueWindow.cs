using System.Windows;
using System.Windows.Controls;
using PelbeTor.Core;

namespace PelbeTor.App.Views;

/// <summary>
/// Documentary catalogue of common impurities (residual solvents, water, grease) for the map's nucleus
/// and solvent. It lists the sources' guidance; a ppm match never confirms an identity.
/// </summary>
public sealed class ImpurityCatalogueWindow : Window
{
    public ImpurityCatalogueWindow(string? nucleus, string? solvent)
    {
        Width = 760; Height = 620; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Title = UiText.L("Catálogo de impurezas", "Impurity catalogue");
        var root = new DockPanel { Margin = new Thickness(16) };
        var header = new StackPanel(); DockPanel.SetDock(header, Dock.Top); root.Children.Add(header);
        header.Children.Add(new TextBlock { TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.SemiBold, Text =
            UiText.L("Núcleo: ", "Nucleus: ") + (string.IsNullOrWhiteSpace(nucleus) ? UiText.L("no declarado", "not declared") : nucleus)
            + " · " + UiText.L("Disolvente: ", "Solvent: ") + (string.IsNullOrWhiteSpace(solvent) ? UiText.L("no declarado", "not declared") : solvent) });
        header.Children.Add(new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 8), Text = ImpurityReleasePolicy.Explanation(UiText.Language) });
        var search = new TextBox { Margin = new Thickness(0, 0, 0, 8) };
        header.Children.Add(search);
        var list = new StackPanel();
        root.Children.Add(new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        void Show()
        {
            // An empty query shows the whole catalogue; otherwise only entries whose keywords match.
            var documents = string.IsNullOrWhiteSpace(search.Text) ? ImpurityGuidance.Documents(UiText.Language) : ImpurityGuidance.Retrieve(search.Text, UiText.Language);
            list.Children.Clear();
            foreach (var d in documents)
            {
                var card = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
                card.Children.Add(new TextBlock { Text = d.Title, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
                card.Children.Add(new TextBlock { Text = d.Text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 2) });
                card.Children.Add(new TextBlock { Text = d.Source, FontSize = 11, TextWrapping = TextWrapping.Wrap });
                list.Children.Add(card);
            }
            if (list.Children.Count == 0) list.Children.Add(new TextBlock { Text = UiText.L("Sin entradas para esta búsqueda.", "No entries for this search.") });
        }
        search.TextChanged += (_, _) => Show();
        Show();
        Content = root;
    }
}
