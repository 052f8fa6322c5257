using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using PelbeTor.DesktopUi;

namespace PelbeTor.App;

/// <summary>
/// Maps the shared light scientific system onto application-owned dark resources.
/// Original colors remain the baseline; explicitly accented elements are preserved; lower-emphasis
/// baseline colors can use semantic dynamic brushes while bound/triggered presentations are not read
/// or overwritten.
/// </summary>
internal static class ResinTheme
{
    /// <summary>
    /// Holds the application the class handler was registered for, so a second Install with the
    /// same application does not register a second Loaded handler.
    /// </summary>
    private static Application? installed;

    /// <summary>
    /// Each key has a light and a dark hex value; Apply and ApplyWindow build a frozen brush from
    /// whichever one matches the requested theme.
    /// </summary>
    private static readonly (string Key, string Light, string Dark)[] Palette =
    [
        ("CanvasBrush", "#F4F7FA", "#101827"), ("PanelBrush", "#FFFFFF", "#182235"), ("SurfaceBrush", "#FFFFFF", "#182235"),
        ("FieldBrush", "#FFFFFF", "#1D293C"), ("InkBrush", "#172A3A", "#E8EEF9"), ("NavyBrush", "#123B5D", "#123B5D"),
        ("MutedBrush", "#657787", "#B8C5D9"), ("LineBrush", "#CDD8E2", "#53647D"), ("GridBrush", "#E8EEF3", "#2C3B52"),
        ("SoftBrush", "#E8EEF3", "#243349"), ("TipBrush", "#EAF8F6", "#203E43"), ("SelectionBrush", "#D8E9F9", "#354B68"),
        ("DisabledBrush", "#E4E9F0", "#222D40"), ("DisabledInkBrush", "#566579", "#B8C5D9"), ("SeriesBlueBrush", "#12587D", "#80B5FF"),
        ("SeriesOrangeBrush", "#EF7F1A", "#FFB459"), ("InfoBrush", "#483D8B", "#C3B6FF"), ("HintBrush", "#116C82", "#84DDED"),
        ("WarningBrush", "#925300", "#FFCC85"), ("ErrorBrush", "#A63232", "#FF9A9A"), ("GoodBrush", "#117F76", "#70D4C4")
    ];

    /// <summary>
    /// These sets hold Color.ToString() output, which is uppercase #AARRGGBB with alpha, so entries
    /// need the FF prefix to match an opaque brush.
    /// </summary>
    private static readonly HashSet<string> Pale = ["#FFFFFFFF", "#FFF4F7FA", "#FFF8FAFC", "#FFF2F8FA", "#FFF2F5FA", "#FFF0F0F0", "#FFF5F5F5"];
    private static readonly HashSet<string> Soft = ["#FFE8EEF3", "#FFEEF3F7", "#FFEAF0F8", "#FFEAF5FA"];
    /// <summary>
    /// #FFE8EEF3 also appears in Soft, so the same colour maps to LineBrush on a border property
    /// but to SoftBrush on a background.
    /// </summary>
    private static readonly HashSet<string> Lines = ["#FFCDD8E2", "#FFD8E1E9", "#FFDFE7EE", "#FFDAE2EA", "#FFE8EEF3", "#FFB0C4DE", "#FFD9E5ED"];
    // Only shared foreground roles are remapped here. Preserve application-owned
    // status/accent roles such as #8A4B59/#B55D2E and #365FCE/#4C47D6.
    private static readonly HashSet<string> Ink = ["#FF000000", "#FF172A3A", "#FF123B5D", "#FF143F60", "#FF2F4F4F", "#FF41505D"];
    private static readonly HashSet<string> Muted = ["#FF657787", "#FF536477", "#FF53647A", "#FF708090", "#FF5B6977", "#FF667684"];

    public static bool IsDark { get; private set; }

    public static void Install(Application app)
    {
        // Class handlers cannot be unregistered, so repeating Install for the same application
        // returns early to avoid handling every Loaded event twice.
        if (installed == app) return;
        installed = app;

        EventManager.RegisterClassHandler(
            typeof(FrameworkElement),
            FrameworkElement.LoadedEvent,
            new RoutedEventHandler((sender, _) =>
            {
                // The handler is registered process-wide, so it acts only while the installed
                // application is Application.Current.
                if (Application.Current != installed) return;
                if (sender is Window window)
                    ApplyWindow(window);
                else if (sender is FrameworkElement element)
                    BindPresentation(element);
            }));
    }

    public static Brush Brush(FrameworkElement element, string key, Brush fallback) =>
        element.TryFindResource(key) as Brush ?? fallback;

    /// <summary>
    /// Anything other than a SolidColorBrush, including null, is returned unchanged; unlisted solid
    /// colours keep their original brush.
    /// </summary>
    public static Brush? TextBrush(FrameworkElement element, Brush? original)
    {
        if (original is not SolidColorBrush source) return original;

        var color = source.Color.ToString();
        // Explicit info shades are checked before Ink and Muted so they map to InfoBrush.
        return color switch
        {
            "#FF483D8B" or "#FF6A5ACD" => Brush(element, "InfoBrush", original),
            var value when Ink.Contains(value) => Brush(element, "InkBrush", original),
            var value when Muted.Contains(value) => Brush(element, "MutedBrush", original),
            _ => original
        };
    }

    public static Brush? SeriesBrush(FrameworkElement element, Brush? original) =>
        original is not SolidColorBrush source ? original : source.Color switch
        {
            var value when value == System.Windows.Media.Color.FromRgb(0x12, 0x58, 0x7D) => Brush(element, "SeriesBlueBrush", original),
            var value when value == System.Windows.Media.Color.FromRgb(0xEF, 0x7F, 0x1A) => Brush(element, "SeriesOrangeBrush", original),
            _ => original
        };

    public static void Apply(bool dark)
    {
        // IsDark is updated before the null check, so windows loaded later still pick up the
        // requested theme when no application exists yet.
        IsDark = dark;
        var app = Application.Current;
        if (app is null) return;

        foreach (var (key, lightHex, darkHex) in Palette)
        {
            var brush = new SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString(dark ? darkHex : lightHex));
            // Frozen brushes can be shared across windows and threads and cannot be changed
            // afterwards by any consumer.
            brush.Freeze();
            app.Resources[key] = brush;
        }

        foreach (Window window in app.Windows)
            ApplyWindow(window, dark);
    }

    private static void ApplyWindow(Window window, bool? requestedDark = null)
    {
        // An explicit request wins; otherwise a window that already holds palette resources keeps
        // its own theme, and a fresh window follows the global IsDark.
        var dark = requestedDark ?? (window.Resources.Contains("CanvasBrush")
            ? ScientificWorkflowTheme.IsDark(window)
            : IsDark);
        ScientificWorkflowTheme.Set(window, dark);
        foreach (var (key, lightHex, darkHex) in Palette)
        {
            // Window-level copies override the application resources for that window's lookups.
            var brush = new SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString(dark ? darkHex : lightHex));
            brush.Freeze();
            window.Resources[key] = brush;
        }
        Refresh(window);
    }

    // WPF does not propagate a new DynamicResource value to existing descendants by replacing an
    // ancestor resource. Explicitly refreshing known UI elements avoids restarting long computations.
    private static void Refresh(DependencyObject node)
    {
        if (node is FrameworkElement framework)
            BindPresentation(framework);
        if (node is UIElement element)
            element.InvalidateVisual();
        // Only Visual nodes are passed to VisualTreeHelper.GetChildrenCount, which expects a
        // Visual or Visual3D.
        if (node is not Visual) return;

        // Refresh only Visual nodes.
        var count = VisualTreeHelper.GetChildrenCount(node);
        for (var index = 0; index < count; index++)
            Refresh(VisualTreeHelper.GetChild(node, index));
    }

    // Trigger-driven plot colors are authoritative; a binding is only deferred when its
    // target property is currently binding-owned. Template values, such as the custom header's
    // semantic button foregrounds, must remain eligible for the neutral theme remapping.
    private static void BindPresentation(FrameworkElement element)
    {
        // The startup connection and experiment-family cards intentionally keep a dark
        // colorful branding surface in either theme. Preserve its original foreground while
        // still allowing neutral content inside the same custom header to remap correctly.
        if (Equals(element.Tag, "BrandingSurface"))
            return;

        // The walk follows the visual parent for Visual nodes and the logical parent otherwise, so
        // elements inside a DataGrid row or cell are skipped even when they are hosted in
        // templates.
        for (DependencyObject? parent = element; parent is not null;
             parent = parent is Visual ? VisualTreeHelper.GetParent(parent) : (parent as FrameworkElement)?.Parent)
        {
            // WPF warns when styling a DataGrid cell/row brush. Their original bound light
            // values must remain authoritative; descendants such as status text are themed.
            if (parent is System.Windows.Controls.DataGridRow or System.Windows.Controls.DataGridCell)
                return;
        }

        // A Control is also checked against the TextBlock, Border and Panel tests below; in
        // practice only one of these branches applies to a given element.
        if (element is System.Windows.Controls.Control)
        {
            // Bound or trigger-driven brushes own their dynamic color. Only original
            // baseline colors may be normalized for the neutral control and text roles.
            ApplyOriginal(element, System.Windows.Controls.Control.BackgroundProperty);
            ApplyOriginal(element, System.Windows.Controls.Control.ForegroundProperty, foreground: true);
            ApplyOriginal(element, System.Windows.Controls.Control.BorderBrushProperty, border: true);
        }

        if (element is TextBlock)
            ApplyOriginal(element, TextBlock.ForegroundProperty, foreground: true);
        if (element is Border)
        {
            ApplyOriginal(element, Border.BackgroundProperty);
            ApplyOriginal(element, Border.BorderBrushProperty, border: true);
        }
        if (element is Panel)
            ApplyOriginal(element, Panel.BackgroundProperty);
    }

    // Panel, field and header backgrounds are remapped only from known baseline colors
    // so explicit surface colors survive.
    private static void ApplyOriginal(FrameworkElement element, DependencyProperty property,
        bool foreground = false, bool border = false)
    {
        // A TextBlock whose style has data triggers keeps its foreground, because a local resource
        // reference would take precedence over those trigger values.
        if (foreground && element is TextBlock text && text.Style?.Triggers.OfType<DataTrigger>().Any() == true)
            return;

        // Bound values and style or template trigger values are left alone; SetResourceReference
        // would replace the binding or hide the trigger.
        var dynamic = BindingOperations.IsDataBound(element, property);
        if (!dynamic)
        {
            var source = DependencyPropertyHelper.GetValueSource(element, property).BaseValueSource;
            dynamic = source is BaseValueSource.StyleTrigger or BaseValueSource.ParentTemplateTrigger
                || HasPropertyTrigger(element, property);
        }
        // Gradient, image and null brushes never match any colour set, so they are skipped.
        if (dynamic || element.GetValue(property) is not SolidColorBrush current) return;

        var color = current.Color.ToString();
        // Foreground roles are tried first, then borders, then backgrounds; a colour that does not
        // appear in the chosen role's sets yields null and keeps its explicit value.
        string? resourceKey = foreground
            ? Ink.Contains(color)
                ? "InkBrush"
                : Muted.Contains(color)
                    ? "MutedBrush"
                    : color is "#FF483D8B" or "#FF6A5ACD"
                        ? "InfoBrush"
                        : color == "#FF116C82" ? "HintBrush"
                        : color == "#FF925300" ? "WarningBrush"
                        : color == "#FFA63232" ? "ErrorBrush"
                        : color == "#FF117F76" ? "GoodBrush" : null
            : border
              ? Lines.Contains(color) ? "LineBrush" : null
              : Pale.Contains(color) ? "PanelBrush"
                : Soft.Contains(color) ? "SoftBrush"
                : color == "#FFEAF8F6" ? "TipBrush"
                : null;

        // A resource reference lets later theme switches recolour the element through the replaced
        // window resources and the Refresh pass.
        if (resourceKey is not null)
            element.SetResourceReference(property, resourceKey);
    }

    // Inactive style or own-template triggers on the property would be outranked by a local value.
    private static bool HasPropertyTrigger(FrameworkElement element, DependencyProperty property)
    {
        var triggers = new List<TriggerBase>();
        for (var style = element.Style; style is not null; style = style.BasedOn)
            triggers.AddRange(style.Triggers);
        if (element is System.Windows.Controls.Control control && control.Template is not null)
            triggers.AddRange(control.Template.Triggers);
        return triggers
            .SelectMany(trigger => trigger switch
            {
                Trigger t => (IEnumerable<SetterBase>)t.Setters,
                MultiTrigger m => m.Setters,
                DataTrigger d => d.Setters,
                MultiDataTrigger md => md.Setters,
                _ => Array.Empty<SetterBase>()
            })
            .OfType<Setter>()
            .Any(setter => setter.Property == property && setter.TargetName is null);
    }
}
