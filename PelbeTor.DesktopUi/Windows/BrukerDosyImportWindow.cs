/*
 * Lets the user pick a TopSpin experiment folder and a procno, reads the processed 2rr matrix with
 * Bruker.ReadProcessed, and shows it as a bitmap with a one-line summary. Choosing a folder reads
 * it straight away, and the Read button reads again with the current procno. Read checks the
 * inputs by throwing, and turns the expected failure types into the info text while clearing the
 * image. Render maps each matrix value to one BGRA pixel.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DiffusionInversion;
using Microsoft.Win32;
using PelbeTor.Core;

namespace PelbeTor.DesktopUi;

/// <summary>
/// Read-only view of a DOSY already processed in TopSpin (pdata/&lt;procno&gt;/2rr): the processed matrix
/// is read with the 002 Bruker reader and drawn as an intensity image over its ppm and F1 axes. It is
/// shown for comparison only; it never enters a calculation.
/// </summary>
public sealed class BrukerDosyImportWindow : Window
{
    /// <summary>
    /// Read-only, so the folder is only set from the folder dialog.
    /// </summary>
    readonly TextBox _folder = new() { IsReadOnly = true };
    readonly TextBox _procno = new() { Text = "1", Width = 60 };
    readonly TextBlock _info = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 8) };
    /// <summary>
    /// Fill stretches the bitmap to the border's size without keeping the aspect ratio.
    /// </summary>
    readonly Image _image = new() { Stretch = Stretch.Fill };

    public BrukerDosyImportWindow(Window owner, string product)
    {
        Owner = owner; Width = 1000; Height = 760; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Title = product + " · " + UiText.L("DOSY procesado en TopSpin (2rr)", "TopSpin-processed DOSY (2rr)");
        ScientificWorkflowTheme.Set(this, ScientificWorkflowTheme.IsDark(owner));
        var root = new DockPanel { Margin = new Thickness(16) };
        var bar = new DockPanel(); DockPanel.SetDock(bar, Dock.Top); root.Children.Add(bar);
        var browse = new Button { Content = UiText.L("Elegir experimento…", "Choose experiment…"), Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(8, 0, 0, 0) };
        var read = new Button { Content = UiText.L("Leer", "Read"), Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(8, 0, 0, 0) };
        var proc = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(8, 0, 0, 0) };
        proc.Children.Add(new TextBlock { Text = "procno", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0) }); proc.Children.Add(_procno);
        // Right-docked children stack from the right edge in the order they are added: Read ends
        // up rightmost, then procno, then Choose. _folder is added last and fills the rest of the
        // bar.
        foreach (var e in new UIElement[] { read, proc, browse }) { DockPanel.SetDock(e, Dock.Right); bar.Children.Add(e); }
        bar.Children.Add(_folder);
        DockPanel.SetDock(_info, Dock.Top); root.Children.Add(_info);
        root.Children.Add(new Border { BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1), Child = _image });
        Content = root;
        _info.Text = UiText.L("Elija la carpeta del experimento DOSY procesado.", "Choose the processed DOSY experiment folder.");
        browse.Click += (_, _) =>
        {
            var dialog = new OpenFolderDialog { Title = Title };
            if (dialog.ShowDialog(this) == true) { _folder.Text = dialog.FolderName; Read(); }
        };
        read.Click += (_, _) => Read();
    }

    void Read()
    {
        try
        {
            if (string.IsNullOrWhiteSpace(_folder.Text)) throw new InvalidOperationException(UiText.L("Elija primero un experimento.", "Choose an experiment first."));
            // procno must parse as an invariant-culture integer of at least 1; any other text
            // raises FormatException, which the catch below turns into the info text.
            if (!int.TryParse(_procno.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var procno) || procno < 1) throw new FormatException(UiText.L("procno no válido.", "Invalid procno."));
            var spectrum = Bruker.ReadProcessed(_folder.Text, procno, "2rr");
            int rows = spectrum.Data.GetLength(0), columns = spectrum.Data.GetLength(1);
            // A single row means the reader found a 1D processing, which cannot be drawn as an
            // image.
            if (rows < 2) throw new InvalidDataException(UiText.L("Este procesado no es 2D (falta proc2s).", "This processing is not 2D (proc2s is missing)."));
            _image.Source = Render(spectrum.Data);
            _info.Text = string.Format(UiText.Culture, UiText.L("{0} · {1} × {2} puntos · δ {3:0.###}…{4:0.###} ppm. Sólo visualización: no se usa en ningún cálculo.",
                "{0} · {1} × {2} points · δ {3:0.###}…{4:0.###} ppm. Display only: not used in any calculation."),
                spectrum.Source, rows, columns, spectrum.Ppm.Max(), spectrum.Ppm.Min());
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or FormatException or InvalidOperationException or UnauthorizedAccessException or ArgumentException)
        {
            // Clearing the image keeps a previous spectrum from staying on screen next to the
            // error message.
            _image.Source = null; _info.Text = exception.Message;
        }
    }

    /// <summary>Positive intensities on a square-root scale in blue, negative ones in red; the ppm axis runs left to right as stored (high to low).</summary>
    static BitmapSource Render(double[,] data)
    {
        int rows = data.GetLength(0), columns = data.GetLength(1);
        // max is the largest finite absolute value; NaN and infinities are ignored, and an
        // all-zero matrix leaves max at 0, so every pixel is white.
        double max = 0; foreach (var v in data) if (double.IsFinite(v)) max = Math.Max(max, Math.Abs(v));
        var pixels = new byte[rows * columns * 4];
        for (int r = 0; r < rows; r++)
            for (int c = 0; c < columns; c++)
            {
                // Pixel row r takes data row rows-1-r, so the last data row is drawn at the top. f
                // = sqrt(|v|/max) lies in 0..1; for example v = 0.25·max gives f = 0.5 and shade =
                // 255 - 128 = 127.
                double v = data[rows - 1 - r, c], f = max > 0 && double.IsFinite(v) ? Math.Sqrt(Math.Abs(v) / max) : 0;
                byte shade = (byte)(255 - Math.Round(f * 255));
                int i = (r * columns + c) * 4;
                // Bgra32 stores blue, green, red, alpha: positive values keep blue at 255 and fade
                // green and red, negative values keep red at 255; zero gives shade 255, which is
                // white.
                pixels[i] = v >= 0 ? (byte)255 : shade; pixels[i + 1] = shade; pixels[i + 2] = v >= 0 ? shade : (byte)255; pixels[i + 3] = 255;
            }
        // The stride is columns * 4 bytes, one row of four-byte pixels.
        var bitmap = BitmapSource.Create(columns, rows, 96, 96, PixelFormats.Bgra32, null, pixels, columns * 4);
        // Freezing makes the bitmap read-only and usable from any thread.
        bitmap.Freeze(); return bitmap;
    }
}
