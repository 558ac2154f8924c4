using System.Text.Json;
using BaserowStub;
using Dorvilor.Baserow;
using Microsoft.AspNetCore.Builder;

namespace MARS.Tests;

/// <summary>
/// The stand-in (stubs/BaserowStub), started in-process once for the xunit collection "stub" on
/// 127.0.0.1 and a free port. Use it as <c>[Collection(StubServer.Name)] public class XTests(StubServer stub)</c>.
/// <list type="bullet">
/// <item><c>Url</c>: base address, "http://127.0.0.1:port" (no trailing slash); <c>Token</c>: its database token.</item>
/// <item><c>FilesDir</c>: its file folder, empty at start. A file put at FilesDir/&lt;share&gt;/&lt;path&gt; is served at
/// Url + "/public.php/dav/files/&lt;share&gt;/&lt;path&gt;" (so ShareCatalog's share "d" is FilesDir/d, ReleaseFolder's is
/// FilesDir/SHARE_TOKEN); one at FilesDir/&lt;path&gt; at Url + "/&lt;path&gt;". GET serves files, PROPFIND lists folders.</item>
/// <item><c>Config()</c>: BaserowSheets.Config loaded as MARS loads it (embedded baserow.json plus the override
/// below); <c>Sheets()</c>: a new BaserowSheets on it (dispose it).</item>
/// </list>
/// MARS itself is pointed at the stand-in too: %LOCALAPPDATA% (XDG_DATA_HOME, Linux) becomes a temp folder whose
/// MARS/baserow.json names Url and Token, so new MarsSheetsClient() / MarsSheetsSync() talk to it (MARS's log and
/// operator files land there as well). Rows stay between tests of the collection: use fresh names and ids.
/// </summary>
public sealed class StubServer : IAsyncLifetime
{
    public const string Name = "stub";

    private readonly string _root = Directory.CreateTempSubdirectory("mars-stub-").FullName;
    private WebApplication? _app;

    public string Url { get; private set; } = "";
    public string Token => "test-token";
    public string FilesDir => Path.Combine(_root, "files");
    private string AppData => Path.Combine(_root, "appdata");
    private string OverridePath => Path.Combine(AppData, "MARS", "baserow.json");

    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(FilesDir);
        _app = StubApp.Build(["--urls", "http://127.0.0.1:0", "--token", Token, "--files", FilesDir]);
        await _app.StartAsync();
        Url = _app.Urls.First();
        Directory.CreateDirectory(Path.GetDirectoryName(OverridePath)!);
        File.WriteAllText(OverridePath, JsonSerializer.Serialize(new { url = Url, token = Token }));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", AppData);
    }

    public BaserowSheets.Config Config() => BaserowSheets.Config.Load(
        typeof(StubServer).Assembly.GetManifestResourceStream("MARS.Resources.baserow.json"), OverridePath);

    public BaserowSheets Sheets() => new(Config());

    public async Task DisposeAsync()
    {
        if (_app is not null) await _app.DisposeAsync();
        Directory.Delete(_root, true);
    }
}

[CollectionDefinition(StubServer.Name)]
public sealed class StubCollection : ICollectionFixture<StubServer>;
