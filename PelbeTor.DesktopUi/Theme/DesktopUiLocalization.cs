/*
 * Install wires two triggers: a class-wide Loaded handler for every Window, and a LanguageChanged
 * subscription that re-walks each open window on the application's dispatcher. Both triggers go
 * through Translate, which walks the logical tree recursively. Per-element attached properties
 * keep the untranslated source, one slot for Text or Content and one for Header. Localize uses
 * that stored source to tell a text it translated itself from a text that code replaced since the
 * last pass. The Skip flag stops the walk at a node, so the node and its whole subtree are left
 * alone.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using PelbeTor.Core;

namespace PelbeTor.DesktopUi;

/// <summary>
/// Translates the fixed texts of every window as it loads (TextBlocks, string contents, headers and
/// tool tips) through <see cref="UiText.TranslateDisplay(string)"/>, and again when the language
/// changes. The original text is kept aside so switching back and forth never translates a translation.
/// </summary>
public static class DesktopUiLocalization
{
    /// <summary>
    /// Default false; when true on a window or element, that element and all its logical
    /// descendants are not touched.
    /// </summary>
    public static readonly DependencyProperty SkipProperty = DependencyProperty.RegisterAttached("Skip", typeof(bool), typeof(DesktopUiLocalization), new PropertyMetadata(false));
    static readonly DependencyProperty OriginalProperty = DependencyProperty.RegisterAttached("Original", typeof(string), typeof(DesktopUiLocalization));
    static readonly DependencyProperty OriginalHeaderProperty = DependencyProperty.RegisterAttached("OriginalHeader", typeof(string), typeof(DesktopUiLocalization));
    /// <summary>
    /// Set by the first Install only, so later calls are ignored, including any different product
    /// value passed to them.
    /// </summary>
    static Application? _app;

    public static string Product { get; private set; } = "";

    public static void SetSkip(DependencyObject element, bool value) => element.SetValue(SkipProperty, value);
    public static bool GetSkip(DependencyObject element) => (bool)element.GetValue(SkipProperty);

    public static void Install(Application application, string product)
    {
        ArgumentNullException.ThrowIfNull(application);
        if (_app is not null) return;
        _app = application; Product = product;
        // A class handler runs for every Window instance, including windows created after Install,
        // so each window is translated when it loads.
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler((s, _) => Translate((Window)s)));
        // Invoke runs the walk on the application's UI thread, where the elements belong, and
        // blocks the raising thread until every window has been walked.
        UiText.LanguageChanged += (_, _) => application.Dispatcher.Invoke(() => { foreach (Window w in application.Windows) Translate(w); });
    }

    public static void Translate(Window window) { if (!GetSkip(window)) Walk(window); }

    static void Walk(DependencyObject node)
    {
        if (GetSkip(node)) return;
        switch (node)
        {
            // A TextBlock is only rewritten when it holds at most one plain Run and its Text is
            // not bound, because setting Text would drop formatted inlines or replace a binding.
            case TextBlock text when text.Inlines.Count <= 1 && (text.Inlines.FirstInline is null or System.Windows.Documents.Run) && BindingOperations.GetBindingExpressionBase(text, TextBlock.TextProperty) is null:
                text.Text = Localize(text, text.Text, OriginalProperty); break;
            case HeaderedContentControl { Header: string header } headered:
                headered.Header = Localize(headered, header, OriginalHeaderProperty); break;
            case HeaderedItemsControl { Header: string header } items:
                items.Header = Localize(items, header, OriginalHeaderProperty); break;
        }
        // HeaderedContentControl is excluded here, so only its Header is translated; bound Content
        // is left as is.
        if (node is ContentControl { Content: string content } control and not HeaderedContentControl && BindingOperations.GetBindingExpressionBase(control, ContentControl.ContentProperty) is null)
            control.Content = Localize(control, content, OriginalProperty);
        if (node is FrameworkElement { ToolTip: string tip } element) element.ToolTip = UiText.TranslateDisplay(tip);
        // Only logical children are visited, so elements created by control templates are not
        // reached; non-DependencyObject children such as raw strings are skipped.
        foreach (var child in LogicalTreeHelper.GetChildren(node)) if (child is DependencyObject d) Walk(d);
    }

    static string Localize(DependencyObject owner, string current, DependencyProperty original)
    {
        var source = owner.GetValue(original) as string;
        // A text changed by code since the last pass is a new original.
        if (source is null || current != UiText.TranslateDisplay(source)) { source = current; owner.SetValue(original, source); }
        return UiText.TranslateDisplay(source);
    }
}
