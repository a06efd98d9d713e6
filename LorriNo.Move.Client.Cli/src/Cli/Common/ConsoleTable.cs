namespace LorriNo.Move.Client.Cli.Common;

/// <summary>
/// Plain ASCII column renderer for CLI list outputs (<c>status</c>, <c>packages list</c>,
/// <c>configs list</c>, <c>errors list</c>). Computes per-column widths from headers and rows,
/// pads each cell with trailing spaces, and joins columns with a two-space gutter. No spectre
/// dependency — pipe-friendly output an operator can grep, awk, or paste into a ticket.
/// </summary>
internal static class ConsoleTable
{
    private const string _gutter = "  ";

    /// <summary>Renders a header row, a dashed-separator row, and one data row per cell set.</summary>
    public static void Write(IReadOnlyList<string> headers, IReadOnlyList<IReadOnlyList<string>> rows)
        => Write(title: null, headers, rows);

    /// <summary>
    /// Renders an optional title line above the table, followed by header / separator / data
    /// rows. Used for the two-table <c>errors list</c> output so an operator sees "Task errors"
    /// and "Error files" headings without losing pipe-friendliness.
    /// </summary>
    public static void Write(string? title, IReadOnlyList<string> headers, IReadOnlyList<IReadOnlyList<string>> rows)
    {
        var widths = new int[headers.Count];
        for (var i = 0; i < headers.Count; i++)
        {
            // Widths start from the header text, so a column is never narrower than its header
            // even with zero rows.
            widths[i] = headers[i]?.Length ?? 0;
        }

        foreach (var row in rows)
        {
            // Iterating to the header count, not the row length, ignores extra cells and treats
            // missing ones as empty, e.g. a two-cell row under three headers leaves column three
            // blank.
            for (var i = 0; i < headers.Count; i++)
            {
                var cell = (i < row.Count) ? row[i] : null;
                var len = cell?.Length ?? 0;
                if (len > widths[i])
                {
                    widths[i] = len;
                }
            }
        }

        // Null or empty titles print nothing, so the single-table overload emits no blank line
        // above the header.
        if (!string.IsNullOrEmpty(title))
        {
            Console.WriteLine(title);
        }

        Console.WriteLine(FormatRow(headers, widths));
        Console.WriteLine(FormatSeparator(headers, widths));
        foreach (var row in rows)
        {
            Console.WriteLine(FormatRow(row, widths));
        }
    }

    private static string FormatRow(IReadOnlyList<string> cells, int[] widths)
    {
        var parts = new string[widths.Length];
        for (var i = 0; i < widths.Length; i++)
        {
            // Short rows render empty strings for absent cells, keeping gutters aligned with the
            // header.
            var value = (i < cells.Count ? cells[i] : null) ?? string.Empty;

            // Last column doesn't pad — avoids trailing whitespace and makes grep | awk friendly.
            parts[i] = i == widths.Length - 1 ? value : value.PadRight(widths[i]);
        }

        return string.Join(_gutter, parts);
    }

    private static string FormatSeparator(IReadOnlyList<string> headers, int[] widths)
    {
        var parts = new string[widths.Length];
        for (var i = 0; i < widths.Length; i++)
        {
            // A minimum of one dash keeps an empty header column visible, e.g. width 0 still
            // prints "-".
            parts[i] = new string('-', Math.Max(widths[i], 1));
        }

        return string.Join(_gutter, parts);
    }
}
