// STAND-IN (stubs/): the product's update service can't be had here, so this window only reports
// that no update service is reachable; it downloads and installs nothing.
using System.Windows;
using System.Windows.Controls;
using PelbeTor.Core;

namespace PelbeTor.DesktopUi;

public sealed class DesktopUpdateWindow : Window
{
    public DesktopUpdateWindow(Window owner, string product, Func<Window, Task<bool>> saveForRecovery)
    {
        Owner = owner;
        Title = UiText.L("Actualizaciones", "Updates");
        Width = 420; SizeToContent = SizeToContent.Height; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var close = new Button { Content = UiText.L("Cerrar", "Close"), IsCancel = true, IsDefault = true, Padding = new Thickness(12, 4, 12, 4), HorizontalAlignment = HorizontalAlignment.Right };
        close.Click += (_, _) => Close();
        Content = new StackPanel
        {
            Margin = new Thickness(16),
            Children =
            {
                new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12),
                    Text = UiText.L($"No hay ningún servicio de actualizaciones accesible para {product}. No se ha descargado ni instalado nada.",
                                    $"No update service is reachable for {product}. Nothing was downloaded or installed.") },
                close
            }
        };
    }
}
