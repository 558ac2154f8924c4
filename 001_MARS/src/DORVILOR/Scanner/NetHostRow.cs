namespace DORVILOR.Scanner;

/// <summary>Ячейки строки найденного устройства для TSV/CSV и паспорта объекта.</summary>
public static class NetHostRow
{
    /// <summary>
    /// Значение как одна безопасная ячейка: без табуляций и переводов строк, а начало с
    /// «=», «+», «-» или «@» экранируется апострофом, чтобы таблица не приняла его за формулу.
    /// </summary>
    public static string SafeCell(string? value)
    {
        var cell = (value ?? "").Replace("\t", "").Replace("\r", "").Replace("\n", "");
        return cell.Length > 0 && "=+-@".Contains(cell[0]) ? "'" + cell : cell;
    }
}
