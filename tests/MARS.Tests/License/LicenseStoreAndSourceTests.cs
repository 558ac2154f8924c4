using System.Reflection;
using System.Text;
using System.Text.Json;
using DORVILOR.License;

namespace MARS.Tests.License;

public class LicenseStoreAndSourceTests
{
    [Fact]
    public void FileCacheLoadsBackWhatWasSavedAndRefusesATamperedFile()
    {
        var product = "test-" + Guid.NewGuid().ToString("N");
        var store = new FileLicenseCacheStore(product);
        try
        {
            var seen = new DateTime(2026, 5, 10, 12, 0, 0, DateTimeKind.Utc);
            store.Save(new LicenseCacheData { LastOnlineUtc = seen, MaxSeenUtc = seen.AddHours(1), Tokens = ["K1", "K2"] });

            var loaded = store.Load()!;
            Assert.Equal(seen, loaded.LastOnlineUtc);
            Assert.Equal(seen.AddHours(1), loaded.MaxSeenUtc);
            Assert.Equal(["K1", "K2"], loaded.Tokens);

            var path = new[] { Environment.SpecialFolder.CommonApplicationData, Environment.SpecialFolder.LocalApplicationData }
                .Select(f => Path.Combine(Environment.GetFolderPath(f), "DORVILOR", "License", product + ".dat")).First(File.Exists);
            var parts = File.ReadAllText(path).Split('\n');
            var json = Encoding.UTF8.GetString(Convert.FromBase64String(parts[1])).Replace("K2", "K3");
            File.WriteAllText(path, parts[0] + "\n" + Convert.ToBase64String(Encoding.UTF8.GetBytes(json)));
            Assert.Null(store.Load());
        }
        finally
        {
            store.Clear();
        }
    }

    [Fact]
    public void FileCacheDropsACopyStampedInTheFuture()
    {
        var store = new FileLicenseCacheStore("test-" + Guid.NewGuid().ToString("N"));
        try
        {
            store.Save(new LicenseCacheData { LastOnlineUtc = DateTime.UtcNow.AddDays(2) });
            Assert.Null(store.Load());
        }
        finally
        {
            store.Clear();
        }
    }

    // ParsePage is internal; it is reached without a network through reflection.
    static readonly Func<string, List<string>, string?> ParsePage = typeof(BaserowKeySource)
        .GetMethod("ParsePage", BindingFlags.NonPublic | BindingFlags.Static)!
        .CreateDelegate<Func<string, List<string>, string?>>();

    [Fact]
    public void BaserowPageGivesTrimmedKeyCellsAndTheNextPage()
    {
        var cells = new List<string>();

        var next = ParsePage("""
            {"next": "https://keys.example/api/database/rows/table/217/?page=2",
             "results": [{"Ключ": " K1 "}, {"Ключ": " "}, {"Ключ": 5}, {"Ключ": null}, {"Имя": "x"}, "K9", {"Ключ": "K2"}]}
            """, cells);

        Assert.Equal(["K1", "K2"], cells);
        Assert.Equal("https://keys.example/api/database/rows/table/217/?page=2", next);
        Assert.Null(ParsePage("""{"next": null, "results": []}""", cells));
        Assert.Null(ParsePage("""{"results": []}""", cells));
    }

    [Theory]
    [InlineData("""{"next": null}""")]
    [InlineData("""{"results": {}}""")]
    [InlineData("""[]""")]
    public void BaserowPageWithoutAResultsListThrows(string json) =>
        Assert.Throws<JsonException>(() => ParsePage(json, []));
}
