using System.IO;
using System.Text;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;

namespace PelbeTor.Core;

/// <summary>
/// PDFsharp (6.2.4) needs a font resolver outside Windows. This one serves the Segoe WP faces that
/// the PDFsharp package itself carries (PdfSharp.WPFonts), so a report is written the same way on a
/// machine with no installed fonts at all.
/// </summary>
sealed class ReportFontResolver : IFontResolver
{
    public const string Family = "PelbeTor Report";
    const string Regular = "pelbetor-regular", Bold = "pelbetor-bold";
    static readonly object Gate = new();

    /// <summary>Installs the resolver once; a resolver the program set earlier is kept.</summary>
    public static void Install()
    {
        lock (Gate) GlobalFontSettings.FontResolver ??= new ReportFontResolver();
    }

    public FontResolverInfo? ResolveTypeface(string familyName, bool bold, bool italic) =>
        new(bold ? Bold : Regular, false, italic);

    public byte[]? GetFont(string faceName) =>
        faceName == Bold ? PdfSharp.WPFonts.FontDataHelper.SegoeWPBold : PdfSharp.WPFonts.FontDataHelper.SegoeWP;
}

/// <summary>A top-to-bottom A4 text report: headings, wrapped paragraphs, simple tables and PNG figures.</summary>
sealed class ReportPdf : IDisposable
{
    const double Margin = 50, Width = 595, Height = 842, Line = 13;
    readonly PdfDocument _document = new();
    readonly XFont _body, _small, _tableHead, _heading, _title;
    XGraphics? _page;
    double _y;

    public ReportPdf(string title)
    {
        ReportFontResolver.Install();
        // WinAnsi keeps the text of the file readable (searchable, copyable) as Latin-1; characters
        // beyond it are spelled in ASCII by Text().
        var options = new XPdfFontOptions(PdfFontEncoding.WinAnsi);
        _body = new XFont(ReportFontResolver.Family, 9.5, XFontStyleEx.Regular, options);
        _small = new XFont(ReportFontResolver.Family, 8, XFontStyleEx.Regular, options);
        _tableHead = new XFont(ReportFontResolver.Family, 8, XFontStyleEx.Bold, options);
        _heading = new XFont(ReportFontResolver.Family, 11.5, XFontStyleEx.Bold, options);
        _title = new XFont(ReportFontResolver.Family, 15, XFontStyleEx.Bold, options);
        _document.Info.Title = Text(title);
        _document.Info.Creator = "PelbeTor";
        NewPage();
        Paragraph(title, _title);
    }

    double Usable => Width - 2 * Margin;

    void NewPage()
    {
        _page?.Dispose();
        var page = _document.AddPage();
        page.Width = XUnit.FromPoint(Width); page.Height = XUnit.FromPoint(Height);
        _page = XGraphics.FromPdfPage(page);
        _y = Margin;
    }

    void Room(double height)
    {
        if (_y + height > Height - Margin) NewPage();
    }

    public void Heading(string text) { _y += 6; Paragraph(text, _heading); }

    public void Paragraph(string text, XFont? font = null)
    {
        font ??= _body;
        foreach (var paragraph in Text(text).Split('\n'))
            foreach (var line in Wrap(paragraph, font, Usable))
            {
                Room(font.Size * 1.35);
                _page!.DrawString(line, font, XBrushes.Black, Margin, _y, XStringFormats.TopLeft);
                _y += font.Size * 1.35;
            }
        _y += 3;
    }

    /// <summary>A table with its header; columns share the width by their longest cell, and a cell too long for its column wraps over lines.</summary>
    public void Table(IReadOnlyList<string> headers, IReadOnlyList<IReadOnlyList<string>> rows)
    {
        if (headers.Count == 0) return;
        var cells = rows.Select(r => r.Select(Text).ToArray()).ToArray();
        var head = headers.Select(Text).ToArray();
        var weights = head.Select((h, c) => Math.Clamp(cells.Select(r => c < r.Length ? r[c].Length : 0).Append(h.Length).Max(), 4, 40)).ToArray();
        double total = weights.Sum();
        // Each column is at least as wide as its header's longest word, so a header breaks only between words.
        var least = head.Select(h => h.Split(' ').Max(w => Measure(w, _tableHead)) + 4).ToArray();
        double spare = Math.Max(0, Usable - least.Sum());
        var widths = weights.Select((w, c) => least[c] + spare * w / total).ToArray();
        void Row(string[] values, XFont font)
        {
            var lines = widths.Select((w, c) => c < values.Length ? Wrap(values[c], font, w - 4).ToArray() : [""]).ToArray();
            Room(Line * lines.Max(l => l.Length));
            double x = Margin;
            for (int c = 0; c < widths.Length; c++)
            {
                for (int k = 0; k < lines[c].Length; k++) _page!.DrawString(lines[c][k], font, XBrushes.Black, x, _y + k * Line, XStringFormats.TopLeft);
                x += widths[c];
            }
            _y += Line * lines.Max(l => l.Length);
        }
        Row(head, _tableHead);
        _page!.DrawLine(XPens.Gray, Margin, _y - 1, Width - Margin, _y - 1);
        foreach (var row in cells) Row(row, _small);
        _y += 5;
    }

    /// <summary>A PNG scaled to the text width (and at most half a page high), with its caption below.</summary>
    public void Figure(byte[] png, string caption)
    {
        using var stream = new MemoryStream(png, writable: false);
        using var image = XImage.FromStream(stream);
        double scale = Math.Min(Usable / image.PixelWidth, (Height - 2 * Margin) / 2 / image.PixelHeight);
        double w = image.PixelWidth * scale, h = image.PixelHeight * scale;
        Room(h + 2 * Line);
        _page!.DrawImage(image, Margin, _y, w, h);
        _y += h + 4;
        Paragraph(caption, _small);
    }

    public void Save(string path)
    {
        _page?.Dispose(); _page = null;
        _document.Save(path);
    }

    public void Dispose() { _page?.Dispose(); _document.Dispose(); }

    static readonly XGraphics Measurer = XGraphics.CreateMeasureContext(new XSize(Width, Height), XGraphicsUnit.Point, XPageDirection.Downwards);
    static double Measure(string text, XFont font) { lock (Measurer) return Measurer.MeasureString(text, font).Width; }

    static IEnumerable<string> Wrap(string text, XFont font, double width)
    {
        var line = new StringBuilder();
        foreach (var word in text.Split(' '))
        {
            string candidate = line.Length == 0 ? word : line + " " + word;
            if (line.Length > 0 && Measure(candidate, font) > width) { yield return line.ToString(); line.Clear().Append(word); }
            else { line.Clear().Append(candidate); }
            // A word wider than the whole width (a path or run id in a table column) is broken at the
            // edge, so it neither runs into the next column nor is cut.
            while (line.Length > 1 && Measure(line.ToString(), font) > width)
            {
                int fit = line.Length - 1;
                while (fit > 1 && Measure(line.ToString(0, fit), font) > width) fit--;
                yield return line.ToString(0, fit); line.Remove(0, fit);
            }
        }
        yield return line.ToString();
    }

    /// <summary>
    /// The text in the Latin-1 range the WinAnsi font encodes: the symbols the program's texts use
    /// beyond it get an ASCII spelling ("Đ" → "PDI", "10⁻⁹" → "10^-9"), anything else becomes "?".
    /// </summary>
    internal static string Text(string text)
    {
        var builder = new StringBuilder(text.Length);
        bool superscript = false;
        foreach (char c in text)
        {
            int digit = "⁰¹²³⁴⁵⁶⁷⁸⁹".IndexOf(c);
            bool isSuper = digit >= 0 || c == '⁻';
            if (isSuper && !superscript) builder.Append('^');
            superscript = isSuper;
            if (digit >= 0) { builder.Append((char)('0' + digit)); continue; }
            builder.Append(c switch
            {
                '⁻' or '−' or '–' or '—' => "-",
                'Đ' => "PDI", 'σ' => "sigma", 'δ' => "delta", 'Δ' => "Delta", 'α' => "alpha", 'μ' => "µ",
                '…' => "...", '•' => "*", '≥' => ">=", '≤' => "<=", '≈' => "~", '‘' or '’' => "'", '“' or '”' => "\"", '→' => "->", '\t' => " ",
                _ when c == '\n' => "\n",
                _ when c < ' ' => " ",
                _ when c <= '\u00FF' => c.ToString(),
                _ => "?",
            });
        }
        return builder.ToString();
    }
}
