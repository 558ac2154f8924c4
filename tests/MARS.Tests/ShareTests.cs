/*
 * Tests three services that read files from the stub server's folder. ShareCatalog lists the
 * installers on the share, InstallerHash turns a served file into a sha256 suffix, and
 * NorlalorStatusService builds the list of open incidents from a state JSON and a config JSON. The
 * constructor points the three environment variables at the stub. xUnit makes a new instance for
 * each test, so a host broken by one test is reset for the next.
 */
using System.Security.Cryptography;
using MARS.Services;

namespace MARS.Tests;

/// <summary>The installer share, the installer hash and the delivery-status page, served by the stand-in's folder.</summary>
[Collection(StubServer.Name)]
public sealed class ShareTests
{
    private readonly StubServer _stub;

    public ShareTests(StubServer stub)
    {
        _stub = stub;
        Environment.SetEnvironmentVariable("MARS_FILES_HOST", stub.Url);
        Environment.SetEnvironmentVariable("MARS_STATUS_STATE_URL", stub.Url + "/status/state.json");
        Environment.SetEnvironmentVariable("MARS_STATUS_CONFIG_URL", stub.Url + "/status/config.json");
    }

    /// <summary>
    /// Writes the bytes under the stub's files folder, creating any missing subfolders, and returns
    /// the full path.
    /// </summary>
    private string Put(string relative, byte[] data)
    {
        var path = Path.Combine(_stub.FilesDir, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, data);
        return path;
    }

    [Fact]
    public async Task ShareCatalogFindsInstallersAcrossSubfolders()
    {
        Put("d/AnyDesk.exe", new byte[3]);
        Put("d/Кассы/Драйвер ККТ.MSI", new byte[5]);
        Put("d/Кассы/readme.txt", new byte[7]);
        // Only .exe and .msi files are listed, whatever their case; the readme is not. Folder
        // gives the path below d joined with " / ", and is empty at the top level.
        Put("d/Кассы/old/setup.exe", new byte[9]);

        var files = await ShareCatalog.LoadAsync();

        Assert.Equal(
            [("", "AnyDesk.exe", 3L), ("Кассы", "Драйвер ККТ.MSI", 5L), ("Кассы / old", "setup.exe", 9L)],
            files.Select(f => (f.Folder, f.Name, f.Size)));
        using var http = new HttpClient();
        // Each entry's Url downloads the actual file: the second entry gives its 5 bytes.
        Assert.Equal(5, (await http.GetByteArrayAsync(files[1].Url)).Length);

        // An already cancelled token ends in cancellation. After that, an unreachable host throws
        // HttpRequestException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => ShareCatalog.LoadAsync(new CancellationToken(true)));
        Environment.SetEnvironmentVariable("MARS_FILES_HOST", "http://127.0.0.1:1");
        await Assert.ThrowsAsync<HttpRequestException>(() => ShareCatalog.LoadAsync());
    }

    [Fact]
    public async Task InstallerHashIsTheServedFilesSha256OrEmpty()
    {
        var data = RandomNumberGenerator.GetBytes(1000);
        var name = "hash/" + Guid.NewGuid().ToString("N") + ".exe";
        Put(name, data);

        Assert.Equal("|sha256=" + Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant(),
            await InstallerHash.SuffixAsync(_stub.Url + "/" + name));
        // A missing file gives an empty suffix, not an exception.
        Assert.Equal("", await InstallerHash.SuffixAsync(_stub.Url + "/hash/missing.exe"));
    }

    [Fact]
    public async Task StatusIncidentsKeepOpenRussianIncidentsOfTheChosenBusinesses()
    {
        Put("status/config.json", """
            {"rootComponents":[{"id":10,"text":{"ru":"Касса","en":"Cashier"}}],
             "eventStatuses":[{"id":1,"text":{"ru":"Расследуем"}}],
             "severityLevels":[{"id":2,"text":"Высокая"}]}
            """u8.ToArray());
        // Builds one incident. Its defaults are the values that keep an incident in the list; each
        // case below changes one of them.
        static string Event(int id, int severity = 2, string country = "643", string business = "0", string extra = "") =>
            $$"""{"id":{{id}},"eventType":1,"eventStatus":1,"severityLevel":{{severity}},"title":{"ru":"Сбой {{id}}"},"rootComponentIds":[10],"countryIds":[{{country}}],"businessIds":[{{business}}],"startedAt":"2026-01-0{{id}}T10:00:00"{{extra}}}""";
        // Event 2 has ended, event 3 has another country, and event 4 has only business 2, so all
        // three drop out. Event 5 also lists business 1 and stays.
        Put("status/state.json", System.Text.Encoding.UTF8.GetBytes("{\"events\":[" + string.Join(",",
            Event(1), Event(2, extra: ",\"completedAt\":\"2026-01-02T12:00:00\""), Event(3, country: "112"),
            Event(4, business: "2"), Event(5, severity: 1, business: "2,1")) + "]}"));
        using var service = new NorlalorStatusService();

        Assert.True(await service.RefreshAsync());
        Assert.Equal([5L, 1L], service.Active.Select(i => i.Id));
        var first = service.Active[1];
        // Title, component, status and severity texts are resolved from the Russian text in the
        // config. Severity text there is a plain string, not a per-language object.
        Assert.Equal(("Сбой 1", "Касса", "Расследуем", "Высокая"), (first.Title, first.ComponentsText, first.StatusText, first.SeverityText));

        Put("status/state.json", "<html>не JSON</html>"u8.ToArray());
        // A failed refresh returns false, sets LastError and keeps the previous two incidents.
        Assert.False(await service.RefreshAsync());
        Assert.NotNull(service.LastError);
        Assert.Equal(2, service.Active.Count);
    }
}
