/*
 * Gives each WPF window that loads without an icon of its own one shared application icon. The
 * icon is decoded from a packed resource the first time it is needed.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PelbeTor.App.Infrastructure;

public static class ApplicationBranding
{
    private static bool _registered;
    /// <summary>
    /// Lazy defers decoding until the first window needs the icon. Freezing the frame lets every
    /// window share the same image instance.
    /// </summary>
    private static readonly Lazy<ImageSource> Icon = new(() =>
    {
        var frame = BitmapFrame.Create(new Uri("pack://application:,,,/ResinDrareDex;component/Assets/Branding/ResinDrareDex.ico", UriKind.Absolute), BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        frame.Freeze();
        return frame;
    });

    public static void Register()
    {
        // This guard stops a second call from adding another class handler, which would run the
        // check twice for each window.
        if (_registered) return;
        _registered = true;
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler((sender, e) =>
        {
            // Only the window's own Loaded event counts. A window that already has an icon is left
            // alone, and SetCurrentValue fills the property without replacing its bindings.
            if (sender is Window window && ReferenceEquals(e.OriginalSource, window) && window.Icon is null) window.SetCurrentValue(Window.IconProperty, Icon.Value);
        }));
    }
}
