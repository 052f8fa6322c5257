/*
 * Csv reads a whole UTF-8 file, strips a leading byte-order mark, and splits the text into records
 * with a quote-aware character scanner. The first record names the columns, and each later record
 * becomes a dictionary keyed by those names. Format does the reverse: it quotes only the cells
 * that need it and ends every line with CRLF.
 */
using System.IO;
using System.Text;

namespace PelbeTor.Core;

/// <summary>RFC 4180 CSV for result tables: comma-separated, quoted when needed, UTF-8.</summary>
internal static class Csv
{
    public static CsvTable Read(string path)
    {
        var records = Parse(File.ReadAllText(path, Encoding.UTF8).TrimStart('\uFEFF'));
        if (records.Count == 0) return new CsvTable([], []);
        var columns = records[0];
        var rows = new List<IReadOnlyDictionary<string, string>>();
        foreach (var record in records.Skip(1))
        {
            // A lone empty cell is a blank line, such as the gap between two newlines, so it is
            // skipped rather than rejected as a short row.
            if (record.Count == 1 && record[0].Length == 0) continue;
            if (record.Count != columns.Count)
                throw new InvalidDataException($"{Path.GetFileName(path)}: a row has {record.Count} cells for {columns.Count} columns.");
            var row = new Dictionary<string, string>(columns.Count, StringComparer.Ordinal);
            for (int i = 0; i < columns.Count; i++) row[columns[i]] = record[i];
            rows.Add(row);
        }
        return new CsvTable(columns, rows);
    }

    public static string Format(CsvTable table)
    {
        var text = new StringBuilder();
        text.AppendJoin(',', table.Columns.Select(Quote)).Append("\r\n");
        foreach (var row in table.Rows)
            text.AppendJoin(',', table.Columns.Select(c => Quote(row.TryGetValue(c, out var v) ? v : ""))).Append("\r\n");
        return text.ToString();
    }

    static string Quote(string value)
        => value.IndexOfAny([',', '"', '\n', '\r']) >= 0 ? "\"" + value.Replace("\"", "\"\"") + "\"" : value;

    static List<List<string>> Parse(string text)
    {
        var records = new List<List<string>>();
        var record = new List<string>();
        var cell = new StringBuilder();
        bool quoted = false;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (quoted)
            {
                // Inside quotes, a doubled quote is a literal quote and a single one closes the
                // quoting, so "a""b" reads as a"b.
                if (c == '"' && i + 1 < text.Length && text[i + 1] == '"') { cell.Append('"'); i++; }
                else if (c == '"') quoted = false;
                else cell.Append(c);
            }
            else if (c == '"') quoted = true;
            else if (c == ',') { record.Add(cell.ToString()); cell.Clear(); }
            else if (c == '\n' || c == '\r')
            {
                // CRLF counts as one line break, so Windows line endings add no empty records.
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                record.Add(cell.ToString()); cell.Clear();
                records.Add(record); record = new List<string>();
            }
            else cell.Append(c);
        }
        if (quoted) throw new InvalidDataException("Unterminated quoted CSV cell.");
        // Flushes a last record that has no trailing newline; after a trailing newline nothing is
        // pending, so no empty record is added.
        if (cell.Length > 0 || record.Count > 0) { record.Add(cell.ToString()); records.Add(record); }
        return records;
    }
}
