/*
 * Prints rows of values to the console in fixed-width columns that are registered beforehand.
 */
using Spectre.Console;

namespace Garrato.BlobStore.Cli.Commands.Utilities;

public record TableColumn(string Header, int Width);

public class TableWriter
{
    private List<TableColumn> _columns = new();

    public void AddColumn(TableColumn column)
    {
        _columns.Add(column);
    }

    public void WriteRow(params object[] values)
    {
        if (values.Length != _columns.Count)
            throw new ArgumentException("Number of values must match number of columns");

        for (var i = 0; i < values.Length; i++)
        {
            var value = values[i];

            var column = _columns[i];
            // Each value gets a space on both sides and is padded to the column width but never
            // cut, so longer text pushes later columns right.
            AnsiConsole.Write($" {value} ".PadRight(column.Width));

        }
        Console.WriteLine();
    }
}
