/*
 * Orders strings for display: a run of ASCII digits in one string meets a run in the other as a
 * whole number, other characters compare one by one after lower-casing, and a null sorts ahead of
 * any string.
 */
namespace MARS.UI;

/// <summary>
/// Сравнение «как читает человек»: числа внутри строк сравниваются как числа
/// («Касса 2» раньше «Касса 10»), регистр не важен, null — первым.
/// </summary>
public sealed class NaturalComparer : IComparer<string?>
{
    public static readonly NaturalComparer Instance = new();

    public int Compare(string? x, string? y)
    {
        if (x == null || y == null) return x == null ? (y == null ? 0 : -1) : 1;
        int i = 0, j = 0;
        while (i < x.Length && j < y.Length)
        {
            int c;
            if (char.IsAsciiDigit(x[i]) && char.IsAsciiDigit(y[j]))
            {
                int si = i, sj = j;
                while (i < x.Length && char.IsAsciiDigit(x[i])) i++;
                while (j < y.Length && char.IsAsciiDigit(y[j])) j++;
                // Leading zeros are dropped and runs are never parsed, so runs of any length
                // cannot overflow. A shorter significant run is the smaller number, and equal
                // lengths compare digit by digit. For "Касса 2" and "Касса 10", lengths 1 and 2
                // give -1.
                var a = x[si..i].TrimStart('0');
                var b = y[sj..j].TrimStart('0');
                c = a.Length != b.Length ? a.Length.CompareTo(b.Length) : string.CompareOrdinal(a, b);
            }
            else
            {
                c = char.ToLowerInvariant(x[i]).CompareTo(char.ToLowerInvariant(y[j]));
                i++; j++;
            }
            if (c != 0) return c;
        }
        // When every compared part ties, the string with fewer characters left comes first. "a01"
        // and "A1" both end with nothing left and return 0.
        return (x.Length - i).CompareTo(y.Length - j);
    }
}
