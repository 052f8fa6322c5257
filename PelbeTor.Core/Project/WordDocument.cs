/*
 * Builds a Word file in one pass. Write creates the package, adds a bold title, then walks the
 * blocks: each CsvTable becomes a bordered table followed by an empty paragraph, and any other
 * block becomes a paragraph of its ToString text, with null written as empty. Paragraph, Table and
 * Row are the helpers that build these elements.
 */
using System.IO;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace PelbeTor.Core;

/// <summary>
/// The one .docx writer that the batch export and the flow revision share: a title, then each block in
/// order — a <see cref="string"/> is a paragraph, a <see cref="CsvTable"/> a table with its header row.
/// </summary>
public static class WordDocument
{
    public static void Write(string path, string title, IEnumerable<object> blocks)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        using var document = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document);
        var body = new Body();
        // FontSize is in half-points, so "32" gives a 16 pt title.
        body.Append(Paragraph(title, bold: true, size: "32"));
        foreach (var block in blocks)
        {
            // The empty paragraph separates the table from the next block.
            if (block is CsvTable table) body.Append(Table(table), Paragraph(""));
            else body.Append(Paragraph(block?.ToString() ?? ""));
        }
        document.AddMainDocumentPart().Document = new Document(body);
        document.MainDocumentPart!.Document.Save();
    }

    static Paragraph Paragraph(string text, bool bold = false, string? size = null)
    {
        var properties = new RunProperties();
        if (bold) properties.Append(new Bold());
        if (size is not null) properties.Append(new FontSize { Val = size });
        // Preserve keeps leading and trailing spaces, which Word would otherwise drop.
        return new Paragraph(new Run(properties, new Text(text) { Space = SpaceProcessingModeValues.Preserve }));
    }

    static Table Table(CsvTable table)
    {
        // Border size is in eighths of a point, so 4 draws half-point lines.
        var border = new TableBorders(
            new TopBorder { Val = BorderValues.Single, Size = 4 }, new BottomBorder { Val = BorderValues.Single, Size = 4 },
            new LeftBorder { Val = BorderValues.Single, Size = 4 }, new RightBorder { Val = BorderValues.Single, Size = 4 },
            new InsideHorizontalBorder { Val = BorderValues.Single, Size = 4 }, new InsideVerticalBorder { Val = BorderValues.Single, Size = 4 });
        var result = new Table(new TableProperties(border));
        result.Append(Row(table.Columns, bold: true));
        foreach (var row in table.Rows)
            result.Append(Row(table.Columns.Select(c => row.TryGetValue(c, out var v) ? v : ""), bold: false));
        return result;
    }

    static TableRow Row(IEnumerable<string> cells, bool bold)
        => new(cells.Select(c => new TableCell(Paragraph(c, bold))));
}
