namespace MARS.UI;

/// <summary>
/// Разобранная строка поиска: нормализована как <see cref="SearchIndex.Normalize"/> и разбита на слова.
/// Запись подходит, если каждое слово есть в её тексте или слитно — в её слитном тексте.
/// </summary>
public sealed class SearchQuery
{
    public static readonly SearchQuery Empty = new(null);

    private readonly string[] _words;

    public SearchQuery(string? text) =>
        _words = SearchIndex.Normalize(text).Split(' ', StringSplitOptions.RemoveEmptyEntries);

    public bool IsEmpty => _words.Length == 0;

    internal bool MatchesEntry(SearchIndex.Entry entry) =>
        _words.All(w => entry.Text.Contains(w, StringComparison.Ordinal)
                        || entry.Compact.Contains(SearchIndex.Compact(w), StringComparison.Ordinal));
}
