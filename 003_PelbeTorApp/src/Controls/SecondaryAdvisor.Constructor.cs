/*
 * Builds the advisor's controls and wires them into a host window. It stores the callbacks that
 * supply the snapshot and switches, and fills in defaults for the activity check and the clock. It
 * then creates an expandable advice strip and a lower-right popup, and rewraps the window's
 * existing content so both sit around it. Button clicks, window input, deactivation, closing and
 * language changes are routed to the class's handlers. The instance is attached to the window, the
 * labels are filled in, and a one-second dispatcher timer starts calling Tick.
 */
namespace PelbeTor.App.Controls;

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using PelbeTor.Core;

// The constructor MainWindow.AttachSecondaryBeatrix calls; the rest of the class uses the fields it sets.
public sealed partial class SecondaryAdvisor
{
    /// <param name="active">When the advisor may refresh on its own; by default while its window is the active one.</param>
    /// <param name="now">Clock for the settling, popup and pause delays; the wall clock by default.</param>
    /// <param name="rank">Optional local-model ranking of the popup's sources; without it the rule text stands alone.</param>
    public SecondaryAdvisor(Window window, Func<SecondaryAdviceSnapshot> snapshot, Func<bool> enabled, Func<bool> popups,
        Action<Window, Func<SecondaryAdviceSnapshot>> explain, Func<bool>? active, Func<DateTimeOffset>? now,
        Func<SecondaryAdviceSnapshot, CancellationToken, Task<AssistantDocument[]>>? rank)
    {
        _window = window; _snapshot = snapshot; _enabled = enabled; _popups = popups; _explain = explain; _rank = rank;
        // Without these arguments, activity means the window is the active one and time is the
        // local wall clock.
        _active = active ?? (() => window.IsActive);
        _now = now ?? (() => DateTimeOffset.Now);
        // Ordinal comparison: entries match only as exact strings.
        _seen = new HashSet<string>(StringComparer.Ordinal);
        // All five timestamps start at DateTimeOffset.MinValue, earlier than any clock reading.
        _lastPopup = _opened = _changed = _interaction = _paused = DateTimeOffset.MinValue;

        // Bottom strip: the heading serves as the expander header, and identity, summary and
        // buttons fill its body.
        _heading = new TextBlock { FontWeight = FontWeights.SemiBold };
        _summary = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
        _identity = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 11, Opacity = .75 };
        _explainButton = new Button { Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(0, 6, 6, 0) };
        _hide = new Button { Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(0, 6, 6, 0) };
        _pause = new Button { Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(0, 6, 6, 0) };
        _show = new Button { Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(0, 6, 6, 0) };
        var buttons = new WrapPanel();
        foreach (var b in new[] { _show, _explainButton, _pause, _hide }) buttons.Children.Add(b);
        var body = new StackPanel();
        foreach (UIElement e in new UIElement[] { _identity, _summary, buttons }) body.Children.Add(e);
        _expand = new Expander { Header = _heading, Content = body, Margin = new Thickness(12, 4, 12, 6) };

        // The popup card starts collapsed and is aligned to the lower right, over the window
        // content.
        _toastTitle = new TextBlock { FontWeight = FontWeights.SemiBold };
        _toastSummary = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
        _next = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
        _source = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 11, Opacity = .75, Margin = new Thickness(0, 4, 0, 0) };
        _toastExplain = new Button { Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(0, 6, 6, 0) };
        _toastDismiss = new Button { Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(0, 6, 0, 0) };
        var toastButtons = new WrapPanel();
        toastButtons.Children.Add(_toastExplain); toastButtons.Children.Add(_toastDismiss);
        var toastBody = new StackPanel();
        foreach (UIElement e in new UIElement[] { _toastTitle, _toastSummary, _next, _source, toastButtons }) toastBody.Children.Add(e);
        _toast = new Border
        {
            Child = toastBody, MaxWidth = 420, Padding = new Thickness(12), Margin = new Thickness(16),
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom,
            Background = new SolidColorBrush(Color.FromRgb(250, 250, 246)), BorderBrush = new SolidColorBrush(Color.FromRgb(18, 155, 143)),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Visibility = Visibility.Collapsed
        };

        // The window's own content stays as it is; the advice strip docks below it and the popup floats
        // over its lower right corner, so no control of the window moves or changes its binding.
        var content = window.Content as UIElement;
        // The old content is detached first because a WPF element can have only one logical
        // parent, and adding it to the dock while it is still the window's content would fail.
        window.Content = null;
        var dock = new DockPanel();
        // The strip docks at the bottom, and the content, added last, takes the remaining space
        // because a DockPanel's last child fills it.
        DockPanel.SetDock(_expand, Dock.Bottom);
        dock.Children.Add(_expand);
        if (content is not null) dock.Children.Add(content);
        // Both children share the Grid's single cell; the popup is added later, so it draws over
        // the docked content.
        var root = new Grid();
        root.Children.Add(dock);
        root.Children.Add(_toast);
        window.Content = root;

        _show.Click += (_, _) => ShowAdvice();
        _explainButton.Click += (_, _) => Explain();
        _toastExplain.Click += (_, _) => Explain();
        _pause.Click += (_, _) => TogglePause();
        _hide.Click += (_, _) => Dismiss();
        _toastDismiss.Click += (_, _) => Dismiss();
        // Preview events tunnel down from the window, so input anywhere is seen before any control
        // handles it.
        _window.PreviewMouseDown += Interaction; _window.PreviewMouseWheel += Interaction; _window.PreviewKeyDown += Interaction;
        _window.Deactivated += Deactivated; _window.Closed += Closed;
        UiText.LanguageChanged += LanguageChanged;
        // Stores this advisor on the window through an attached property.
        _window.SetValue(InstanceProperty, this);
        RefreshLabels();
        // A DispatcherTimer ticks on the window's UI thread, so Tick can touch these controls
        // directly; it fires every second from here on.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += Tick;
        _timer.Start();
    }
}
