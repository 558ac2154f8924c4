/*
 * Keeps search text per id: Set joins an item's non-blank fields, normalizes them and stores both
 * that text and a copy with only letters and digits, and Matches passes the stored entry to the
 * query.
 */
using System.Text;

namespace MARS.UI;

/// <summary>
/// Плоский нормализованный поиск: объединяет поля, отбрасывает разделители и
/// приводит «е/ё», чтобы «дозатор», «термо дозатор» и «термо-дозатор» совпадали.
/// </summary>
public sealed class SearchIndex
{
    private readonly Dictionary<Guid, Entry> _entries = new();

    public int Count => _entries.Count;

    public void Clear() => _entries.Clear();

    public void Set(Guid id, params string[] fields)
    {
        var raw = new StringBuilder();
        foreach (var field in fields)
        {
            // Blank fields and the "—" placeholder add neither text nor a separator; calling Set
            // again for the same id replaces its entry.
            if (string.IsNullOrWhiteSpace(field) || field == "—") continue;
            if (raw.Length > 0) raw.Append(" │ ");
            raw.Append(field);
        }
        var text = Normalize(raw.ToString());
        _entries[id] = new Entry(text, Compact(text));
    }

    /// <summary>
    /// An empty query matches every id, even one never indexed, while a non-empty query never
    /// matches an id without an entry.
    /// </summary>
    public bool Matches(Guid id, SearchQuery query)
        => query.IsEmpty || (_entries.TryGetValue(id, out var e) && query.MatchesEntry(e));

    public static string Normalize(string? s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        var sb = new StringBuilder(s.Length);
        var space = false;
        foreach (var ch in s)
        {
            // Whitespace runs become one space and edge whitespace is dropped: "  Термо  Ёмкость "
            // gives "термо емкость".
            if (char.IsWhiteSpace(ch)) { space = sb.Length > 0; continue; }
            if (space) { sb.Append(' '); space = false; }
            var c = char.ToLowerInvariant(ch);
            sb.Append(c == 'ё' ? 'е' : c);
        }
        return sb.ToString();
    }

    public static string Compact(string s)
    {
        var sb = new StringBuilder(s.Length);
        foreach (var ch in s)
            if (char.IsLetterOrDigit(ch)) sb.Append(ch);
        return sb.ToString();
    }

    internal readonly record struct Entry(string Text, string Compact);
}
