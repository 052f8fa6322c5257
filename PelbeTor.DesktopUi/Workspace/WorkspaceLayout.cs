using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using PelbeTor.Core;

namespace PelbeTor.DesktopUi;

/// <summary>Saved workspace geometry: three panel sizes (device-independent units) and the navigation side.</summary>
public sealed record WorkspaceLayoutState(double NavigationWidth, double InspectorWidth, double FooterHeight, bool NavigationRight);

/// <summary>Per-product layout file under the user's local application data.</summary>
public sealed class WorkspaceLayoutStore
{
    readonly string _path;

    public WorkspaceLayoutStore(string product)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(product);
        if (product.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) throw new ArgumentException("Invalid product name.", nameof(product));
        _path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), product, "workspace-layout.json");
    }

    /// <summary>Automated UI fixtures set this variable so stored user preferences never change their layout.</summary>
    public static bool IsAutomatedFixture => Environment.GetEnvironmentVariable("PELBETOR_AUTOMATED_FIXTURE") is "1" or "true";

    /// <summary>No file yet means the XAML defaults; a damaged file is reported rather than silently replaced.</summary>
    public WorkspaceLayoutState Load()
    {
        if (!File.Exists(_path)) return new WorkspaceLayoutState(205, 320, 190, false);
        var state = JsonSerializer.Deserialize<WorkspaceLayoutState>(File.ReadAllText(_path))
            ?? throw new InvalidDataException(UiText.L("Preferencias de espacio de trabajo vacías: ", "Empty workspace preferences: ") + _path);
        if (!(double.IsFinite(state.NavigationWidth) && double.IsFinite(state.InspectorWidth) && double.IsFinite(state.FooterHeight)) || state.NavigationWidth <= 0 || state.InspectorWidth <= 0 || state.FooterHeight <= 0)
            throw new InvalidDataException(UiText.L("Preferencias de espacio de trabajo no válidas: ", "Invalid workspace preferences: ") + _path);
        return state;
    }

    public void Save(WorkspaceLayoutState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var temp = _path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(state));
        File.Move(temp, _path, true);
    }
}

/// <summary>Moves a tab control's content into a separate synchronized window and back.</summary>
public sealed class WorkspacePanels
{
    readonly Window _owner;
    Window? _detached;
    TabControl? _tabs;
    Panel? _parent; int _index;

    public WorkspacePanels(Window owner) { _owner = owner ?? throw new ArgumentNullException(nameof(owner)); owner.Closed += (_, _) => Restore(); }

    public bool IsDetached => _detached is not null;

    /// <summary>
    /// The same TabControl instance is moved, not copied, so bindings and selection stay shared with
    /// the main view model; closing the separate window brings it back.
    /// </summary>
    public void Toggle(TabControl tabs, string title)
    {
        ArgumentNullException.ThrowIfNull(tabs);
        if (_detached is not null) { Restore(); return; }
        if (tabs.Parent is not Panel parent) throw new InvalidOperationException(UiText.L("Este panel no se puede separar.", "This panel cannot be detached."));
        _tabs = tabs; _parent = parent; _index = parent.Children.IndexOf(tabs);
        parent.Children.Remove(tabs);
        _detached = new Window { Owner = _owner, Title = title, Content = tabs, Width = Math.Max(640, _owner.ActualWidth * .7), Height = Math.Max(480, _owner.ActualHeight * .8), DataContext = _owner.DataContext };
        _detached.Closed += (_, _) => Reattach();
        _detached.Show();
    }

    public void Restore() => _detached?.Close();

    void Reattach()
    {
        if (_tabs is null || _parent is null) { _detached = null; return; }
        if (_detached is not null) _detached.Content = null;
        _parent.Children.Insert(Math.Min(_index, _parent.Children.Count), _tabs);
        _detached = null; _tabs = null; _parent = null;
    }
}
