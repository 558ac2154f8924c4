/*
 * Tests search: a query matches an index entry for a site only when every word is found, ignoring
 * case and treating Ё as Е. A natural comparer orders names with the digits compared by value.
 */
using MARS.UI;

public class SearchTests
{
    private static readonly Guid Site = Guid.NewGuid();

    [Theory]
    [InlineData("КАССА  Ёлкин", true)]
    [InlineData("касса петров", false)]
    [InlineData("термо-дозатор", true)]
    [InlineData("", true)]
    public void Query_matches_when_every_word_is_found(string text, bool expected)
    {
        var index = new SearchIndex();
        index.Set(Site, "Касса 2", "Термо дозатор", "Елкин");
        Assert.Equal(expected, index.Matches(Site, new SearchQuery(text)));
    }

    [Fact]
    public void Empty_query_matches_anything_and_words_need_an_entry()
    {
        Assert.True(new SearchQuery(" \t ").IsEmpty);
        Assert.True(new SearchIndex().Matches(Guid.NewGuid(), SearchQuery.Empty));
        // A non-empty query against an id with no entry does not match.
        Assert.False(new SearchIndex().Matches(Guid.NewGuid(), new SearchQuery("касса")));
    }

    [Fact]
    public void Natural_order_compares_numbers_as_numbers()
    {
        string?[] names = ["Касса 10", "касса 2", null, "Б", "Касса 1", "Касса 2а"];
        // Null sorts first, case is ignored, "2" comes before "2а", and 10 comes after 2.
        Assert.Equal(new string?[] { null, "Б", "Касса 1", "касса 2", "Касса 2а", "Касса 10" },
            names.OrderBy(n => n, NaturalComparer.Instance));
    }
}
