using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PelbeTor.DesktopUi;

/// <summary>Light/dark palette of the DesktopUi windows; the flag is kept on each window so child windows can follow their owner.</summary>
public static class ScientificWorkflowTheme
{
    public static readonly DependencyProperty IsDarkProperty = DependencyProperty.RegisterAttached("IsDark", typeof(bool), typeof(ScientificWorkflowTheme), new PropertyMetadata(false));

    static readonly (string Key, string Light, string Dark)[] Palette =
    [
        ("CanvasBrush", "#F4F6F8", "#15191E"), ("PanelBrush", "#FFFFFF", "#1E242B"), ("InkBrush", "#1B2430", "#E6EAF0"),
        ("MutedBrush", "#5B6675", "#A3ADBA"), ("GridBrush", "#DDE2E8", "#39424D"), ("AccentBrush", "#1F5FBF", "#6FA8FF"),
    ];

    public static bool IsDark(Window? window) => window is not null && (bool)window.GetValue(IsDarkProperty);

    /// <summary>Writes the palette into the window's own resources, so it overrides application resources only there.</summary>
    public static void Set(Window window, bool dark)
    {
        ArgumentNullException.ThrowIfNull(window);
        window.SetValue(IsDarkProperty, dark);
        foreach (var (key, light, darkHex) in Palette)
        {
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(dark ? darkHex : light)); brush.Freeze();
            window.Resources[key] = brush;
        }
        window.SetResourceReference(Control.BackgroundProperty, "CanvasBrush");
        window.SetResourceReference(Control.ForegroundProperty, "InkBrush");
    }
}
