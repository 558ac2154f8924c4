/*
 * Tests release bookkeeping against the stub server: the DORVILOR_Releases table through
 * ReleaseCatalog, and the update folder through ReleaseFolder. The constructor points
 * MARS_UPDATES_HOST at the stub and creates the share folder under its files directory. Tests then
 * write manifests there and read them back over HTTP. Product names are unique per test, so rows
 * and files do not collide. ShouldInstall is tested on its own, as a decision over the current
 * version, the released version and the rollback flag.
 */
using System.Security.Cryptography;
using DORVILOR.License.Releases;
using Dorvilor.Releases;

namespace MARS.Tests;

/// <summary>
/// Releases: the DORVILOR_Releases table and the update folder, both served by the stand-in.
/// Manifests are signed with a throwaway key: the release key stays the product's, so none is accepted.
/// </summary>
[Collection(StubServer.Name)]
public sealed class ReleaseTests
{
    private readonly StubServer _stub;
    private readonly string _folder;

    public ReleaseTests(StubServer stub)
    {
        _stub = stub;
        // The environment variable applies to the whole process. The unreachable-folder test
        // changes it and restores it in finally.
        Environment.SetEnvironmentVariable("MARS_UPDATES_HOST", stub.Url);
        // Files go under the ShareToken folder because that is where the release code looks for
        // them on the stub.
        _folder = Directory.CreateDirectory(Path.Combine(stub.FilesDir, ReleaseFolder.ShareToken)).FullName;
    }

    private static string Unique() => "p" + Guid.NewGuid().ToString("N")[..8];

    /// <summary>
    /// Writes the manifest JSON under its versioned name. A signature file is written beside it
    /// only when a signer is given, so a null signer produces the unsigned case.
    /// </summary>
    private void PutManifest(string product, string version, ECDsa? signer)
    {
        var json = new ReleaseManifest
        {
            Product = product, Version = version, File = $"setup-{version}.exe", Sha256 = new string('a', 64), Size = 10
        }.ToJsonBytes();
        var path = Path.Combine(_folder, ReleaseFolder.VersionName(product, version));
        File.WriteAllBytes(path, json);
        if (signer is not null) File.WriteAllText(path + ReleaseFolder.SignatureExtension, ReleaseSignature.Sign(json, signer));
    }

    [Fact]
    public async Task PublishedReleaseAndThenItsRollbackReadBackAsTheProductsOneRow()
    {
        using var db = _stub.Sheets();
        var product = Unique();

        await ReleaseCatalog.WriteAsync(db, product, "1.2.3", false, "tester", "выпуск из MARS");
        var row = await ReleaseCatalog.ReadAsync(db, product);
        Assert.NotNull(row);
        Assert.Equal(("1.2.3", new Version(1, 2, 3), false, "tester", "выпуск из MARS"),
            (row.Version, row.Parsed, row.Rollback, row.Who, row.Note));
        // The When column is written by the catalog as date and time to the minute.
        Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d$", row.When);

        await ReleaseCatalog.WriteAsync(db, product, "1.2.0", true, "tester", "откат из MARS");
        var all = await ReleaseCatalog.ReadAllAsync(db);
        Assert.Equal(("1.2.0", true), (all[product].Version, all[product].Rollback));
        Assert.Single(await db.FindRowsAsync("DORVILOR_Releases", "Продукт", product));
        // A product that was never written reads back as null.
        Assert.Null(await ReleaseCatalog.ReadAsync(db, Unique()));
    }

    [Theory]
    [InlineData("1.2", "1.2.0.1", false, true)]   // newer
    [InlineData("1.2", "1.2.0.0", false, false)]  // the same once normalised
    [InlineData("1.2.1", "1.2", false, false)]    // older, no rollback
    [InlineData("1.2.1", "1.2", true, true)]      // rollback installs an older one
    [InlineData("1.2", "1.2.0", true, false)]     // rollback to the version already there
    [InlineData("1.2", null, true, false)]        // nothing released
    public void UpdateDecision(string current, string? released, bool rollback, bool install) =>
        Assert.Equal(install, ReleaseCatalog.ShouldInstall(new Version(current), ReleaseCatalog.TryVersion(released), rollback));

    [Fact]
    public async Task FolderVersionsComeNewestFirstAndEachIsCheckedAgainstTheReleaseKey()
    {
        var product = Unique();
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The versions 1.9.0, 1.10.0 and 1.2 only sort as expected when compared numerically. As
        // text, 1.10.0 would fall between 1.2 and 1.9.0.
        PutManifest(product, "1.9.0", signer: null);
        PutManifest(product, "1.10.0", other);
        PutManifest(product, "1.2", other);
        // A latest file for the product sits in the same folder and must not show up as a version.
        File.WriteAllText(Path.Combine(_folder, ReleaseFolder.LatestName(product)), "{}");

        var versions = await ReleaseCatalog.LoadFolderVersionsAsync(product, 30);

        Assert.Equal(["1.10.0", "1.9.0", "1.2"], versions.Select(v => v.Version));
        Assert.All(versions, v => Assert.False(v.Ok));
        // A manifest whose signature fails is not returned; only its error text is.
        Assert.Null(versions[0].Manifest);
        Assert.Contains("подписан чужим ключом", versions[0].Error);
        Assert.Contains("нет подписи", versions[1].Error);
    }

    [Fact]
    public async Task FolderVersionsThrowWhenTheFolderIsUnreachable()
    {
        // Nothing listens on port 1 of the loopback address, so listing the folder must throw, not
        // return an empty list.
        Environment.SetEnvironmentVariable("MARS_UPDATES_HOST", "http://127.0.0.1:1");
        try { await Assert.ThrowsAsync<HttpRequestException>(() => ReleaseCatalog.LoadFolderVersionsAsync("ktoid", 30)); }
        finally { Environment.SetEnvironmentVariable("MARS_UPDATES_HOST", _stub.Url); }
    }

    [Theory]
    [InlineData(null, "в папке обновлений нет")]
    [InlineData("<!DOCTYPE html><html><body>Nextcloud</body></html>", "в папке обновлений нет")]
    [InlineData("big", "файл слишком большой")]
    public async Task ManifestFromTheFolderIsRefusedWhenMissingHtmlOrOversized(string? content, string error)
    {
        var product = Unique();
        var path = Path.Combine(_folder, ReleaseFolder.VersionName(product, "1.0"));
        // One byte past 256 KiB is refused as too large.
        if (content == "big") File.WriteAllBytes(path, new byte[256 * 1024 + 1]);
        else if (content is not null) File.WriteAllText(path, content);

        var (manifest, why) = await ReleaseFolder.LoadAsync(product, "1.0");

        Assert.Null(manifest);
        Assert.Contains(error, why);
    }
}
