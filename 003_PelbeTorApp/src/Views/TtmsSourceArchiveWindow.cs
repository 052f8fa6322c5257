/*
 * A modal dialog, built entirely in code, that confirms archiving a local TTMS source. It shows
 * the preparation's description read-only and keeps the archive button disabled until the
 * acknowledgement box is checked and the trimmed reason has at least 15 characters. Saving stores
 * the trimmed Reason, sets Acknowledged and closes with DialogResult true, while cancelling closes
 * with false. Callers read Reason and Acknowledged after the dialog returns.
 */
using PelbeTor.App.Services;
using PelbeTor.Core;
using PelbeTor.DesktopUi;
using System.Windows;
using System.Windows.Controls;

namespace PelbeTor.App.Views;

public sealed class TtmsSourceArchiveWindow : Window
{
    private readonly Button save;
    private readonly CheckBox ack;
    private readonly TextBox reason;
    public string Reason { get; private set; } = "";
    public bool Acknowledged { get; private set; }

    public TtmsSourceArchiveWindow(Window owner, ResinTtmsArchivePreparation preparation)
    {
        // Picks the Spanish or English text through ReferenceText.Pick.
        static string T(string es, string en) => ReferenceText.Pick(es, en);
        Owner = owner;
        Title = T("Confirmar y archivar TTMS local · sin ILT/mapas",
            "Confirm and archive local TTMS · no ILT/maps");
        // The size is capped by the work area less 28 pixels. For example, a 900-pixel-wide work
        // area gives a width of 872 instead of 980.
        Width = System.Math.Min(980, SystemParameters.WorkArea.Width - 28);
        Height = System.Math.Min(820, SystemParameters.WorkArea.Height - 28);
        MaxWidth = SystemParameters.WorkArea.Width;
        MaxHeight = SystemParameters.WorkArea.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ScientificWorkflowTheme.Set(this, ScientificWorkflowTheme.IsDark(owner));
        DesktopUiLocalization.SetSkip(this, true);
        var root = new Grid { Margin = new Thickness(20) };
        // The star row takes the remaining height for the scrollable body, and the auto row keeps
        // the buttons visible below it.
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var body = new StackPanel();
        body.Children.Add(new TextBlock {
            Text = T("Archivar una fuente no es calcular la muestra ni transferir su factor.",
                "Archiving a source is not calculating the sample or transferring its factor."),
            FontSize = 18, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        body.Children.Add(new TextBox {
            Name = "TtmsArchivePreview", Text = preparation.Describe(UiText.Language),
            IsReadOnly = true, TextWrapping = TextWrapping.Wrap, AcceptsReturn = true,
            MinHeight = 280, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Margin = new Thickness(0, 14, 0, 14) });
        body.Children.Add(new TextBlock {
            Text = T("Motivo de esta revisión de fuente (mínimo 15 caracteres)",
                "Reason for this source revision (at least15 characters)"),
            TextWrapping = TextWrapping.Wrap });
        reason = new TextBox { Name = "TtmsArchiveReason", AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap, MinHeight = 75, MaxLength = 4000,
            Margin = new Thickness(0, 7, 0, 12) };
        body.Children.Add(reason);
        ack = new CheckBox { Name = "TtmsArchiveAcknowledgement",
            Content = new TextBlock {
            Text = T("Confirmo la revisión de identidad/Rh de este TTMS y autorizo archivar únicamente esta fuente local con todos sus originales y exclusiones. No autorizo con este botón ningún destino ni una nueva inversión/mapa.",
                "I confirm this TTMS identity/Rh review and authorize archiving this local source only, with all original observations and exclusions. This button authorizes no destination or new inversion/map."), TextWrapping = TextWrapping.Wrap } };
        body.Children.Add(ack);
        root.Children.Add(new ScrollViewer { Content = body,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled });
        var buttons = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 15, 0, 0) };
        // The button starts disabled, and only RefreshState enables it.
        save = new Button { Name = "ConfirmTtmsArchiveButton",
            Content = T("Archivar sólo fuente TTMS", "Archive TTMS source only"),
            IsEnabled = false, Padding = new Thickness(14, 9, 14, 9) };
        ack.Checked += (_, _) => RefreshState();
        ack.Unchecked += (_, _) => RefreshState();
        // Any edit to the reason clears the acknowledgement, so changed text must be confirmed
        // again. The explicit refresh covers the case where the box was already unchecked, where
        // no Unchecked event fires.
        reason.TextChanged += (_, _) => { ack.IsChecked = false; RefreshState(); };
        // The state is checked again on click before accepting. The stored reason is trimmed the
        // same way the length check trims it.
        save.Click += (_, _) => { RefreshState(); if (!save.IsEnabled) return;
            Reason = reason.Text.Trim(); Acknowledged = true; DialogResult = true; };
        var cancel = new Button { Content = T("Cancelar · sin archivo", "Cancel · no archive"),
            IsCancel = true, Padding = new Thickness(14, 9, 14, 9), Margin = new Thickness(0, 0, 12, 0) };
        // IsCancel also lets the Escape key trigger this button.
        cancel.Click += (_, _) => DialogResult = false;
        buttons.Children.Add(cancel); buttons.Children.Add(save);
        Grid.SetRow(buttons, 1); root.Children.Add(buttons);
        Content = root;
    }

    /// <summary>
    /// Only trimmed text counts. "  fourteen chars  " with 14 characters inside stays disabled, and
    /// 15 characters enables the button once the box is checked.
    /// </summary>
    private void RefreshState() =>
        save.IsEnabled = ack.IsChecked == true && reason.Text.Trim().Length >= 15;
}
