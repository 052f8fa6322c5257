/*
 * Lists the video files in Tutorials/<product> under the application base directory, filtered by
 * extension and sorted by name without regard to case. Double-clicking an entry opens that file
 * through the shell, so the system's default handler for the file type plays it. If the folder is
 * missing, the list is empty and the note names the folder that was searched. Launch errors are
 * shown in a warning box.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using PelbeTor.Core;

namespace PelbeTor.DesktopUi;

/// <summary>
/// Lists the tutorial videos shipped with the product (Tutorials/&lt;product&gt; beside the program) and
/// opens the chosen one in the system player. Nothing is downloaded.
/// </summary>
public sealed class TutorialVideosWindow : Window
{
    /// <summary>
    /// Compared with the lower-cased file extension, so entries here must be lowercase.
    /// </summary>
    static readonly string[] Extensions = [".mp4", ".webm", ".mkv", ".avi", ".wmv"];

    public TutorialVideosWindow(string product, Window owner)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(product);
        Owner = owner; Width = 640; Height = 460; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Title = UiText.L("Vídeos de aprendizaje", "Tutorial videos");
        ScientificWorkflowTheme.Set(this, ScientificWorkflowTheme.IsDark(owner));
        var folder = Path.Combine(AppContext.BaseDirectory, "Tutorials", product);
        // EnumerateFiles without options lists only the top folder, not its subfolders.
        var videos = Directory.Exists(folder)
            ? Directory.EnumerateFiles(folder).Where(f => Extensions.Contains(Path.GetExtension(f).ToLowerInvariant())).Order(StringComparer.OrdinalIgnoreCase).ToArray()
            : [];
        var root = new DockPanel { Margin = new Thickness(16) };
        var note = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8), Text = videos.Length > 0
            ? UiText.L("Doble clic para abrir un vídeo en el reproductor del sistema.", "Double-click to open a video in the system player.")
            : UiText.L("No hay vídeos instalados en ", "No videos are installed in ") + folder };
        DockPanel.SetDock(note, Dock.Top); root.Children.Add(note);
        var close = new Button { Content = UiText.L("Cerrar", "Close"), IsCancel = true, HorizontalAlignment = HorizontalAlignment.Right, Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(0, 8, 0, 0) };
        DockPanel.SetDock(close, Dock.Bottom); root.Children.Add(close);
        // Content shows the name without its extension; Tag keeps the full path for launching.
        var list = new ListBox { ItemsSource = videos.Select(v => new ListBoxItem { Content = Path.GetFileNameWithoutExtension(v), Tag = v }).ToArray() };
        list.MouseDoubleClick += (_, _) =>
        {
            // A double-click with nothing selected, for example on empty list space, does nothing.
            if (list.SelectedItem is not ListBoxItem { Tag: string path }) return;
            // UseShellExecute is required to open a non-executable file through its file
            // association.
            try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
            catch (Exception exception) { MessageBox.Show(this, exception.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning); }
        };
        root.Children.Add(list);
        Content = root;
    }
}
