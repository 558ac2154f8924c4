using System.Net;
using System.Net.Sockets;
using DORVILOR.License;
using Dorvilor.Baserow;

namespace MARS.Tests;

/// <summary>The Baserow client's own rules, and the licence check against the stand-in.</summary>
[Collection(StubServer.Name)]
public sealed class BaserowSheetsTests(StubServer stub)
{
    /// <summary>
    /// Field order for MARS_KktHealth as the tests write cells. Column A is the first of these
    /// fields and E the last.
    /// </summary>
    private static readonly string[] Health = ["Время", "Машина", "Уровень", "Проблемы", "Ответ"];

    /// <summary>
    /// Row 1 of a range is the header of field names, and data starts at row 2. "B2:C" yields the b
    /// and c cells of both rows, "C3" the c of the second data row, and "A4:E" nothing, since only
    /// two rows exist. "D2:Z" stops at the fifth field, so each row ends in its empty last cell.
    /// </summary>
    [Theory]
    [InlineData("MARS_KktHealth!A1:B", "Время,Машина|a1,b1|a2,b2")]
    [InlineData("MARS_KktHealth!B2:C", "b1,c1|b2,c2")]
    [InlineData("MARS_KktHealth!D2:Z", "d1,|d2,")]
    [InlineData("MARS_KktHealth!C3", "c2")]
    [InlineData("MARS_KktHealth!A3:B3", "a2,b2")]
    [InlineData("MARS_KktHealth!A4:E", "")]
    public async Task RangesAddressFieldsByPositionAndRowsFromTheHeader(string range, string expected)
    {
        using var db = stub.Sheets();
        Assert.True(await db.SyncRowsAsync("MARS_KktHealth", Health, [["a1", "b1", "c1", "d1", ""], ["a2", "b2", "c2", "d2", ""]]));

        var rows = await db.ReadRangeAsync(range);

        Assert.Equal(expected, string.Join("|", rows.Select(r => string.Join(",", r))));
    }

    [Fact]
    public async Task SyncRowsDeletesRowsNoLongerPresent()
    {
        using var db = stub.Sheets();
        Assert.True(await db.SyncRowsAsync("MARS_KktHealth", Health, [["1", "a", "", "", ""], ["2", "b", "", "", ""], ["3", "c", "", "", ""]]));
        // The second sync names only two fields, in the other order. The one surviving row shows
        // values placed by field name, "9" under Время and "z" under Машина, and the fields left
        // out are empty.
        Assert.True(await db.SyncRowsAsync("MARS_KktHealth", ["Машина", "Время"], [["z", "9"]]));

        Assert.Equal(["9", "z", "", "", ""], Assert.Single(await db.ListAsync("MARS_KktHealth")).Cells);
    }

    [Fact]
    public async Task AppendingMoreValuesThanFieldsFails()
    {
        using var db = stub.Sheets();
        var before = (await db.ListAsync("MARS_KktHealth")).Count;

        // A negative result means failure. Six values against five fields is refused before
        // anything is written, which the unchanged row count confirms.
        Assert.True(await db.AppendRowsAsync("MARS_KktHealth", [["1", "2", "3", "4", "5", "6"]]) < 0);

        Assert.Contains("больше значений", db.LastError);
        Assert.Equal(before, (await db.ListAsync("MARS_KktHealth")).Count);
    }

    [Theory]
    [InlineData("row", 404)]
    [InlineData("token", 401)]
    [InlineData("server", 0)]
    public async Task FailuresThrowWithTheirStatus(string fault, int status)
    {
        // Each case breaks one thing. "row" keeps the working config and asks for row 999 999,
        // giving 404. "token" sends a wrong token, giving 401. "server" points at a port with no
        // listener, so no HTTP status exists and StatusCode is 0.
        var config = stub.Config();
        if (fault == "token") config.Token = "wrong";
        if (fault == "server") config.Url = "http://127.0.0.1:" + ClosedPort();
        using var db = new BaserowSheets(config);

        var ex = await Assert.ThrowsAsync<BaserowException>(() =>
            db.UpdateRowAsync("MARS_SiteInfo", 999_999, new Dictionary<string, string> { ["Кто"] = "x" }));

        Assert.Equal(status, ex.StatusCode);
        // LastError holds the thrown message. Only the unreachable case starts with "Baserow
        // недоступен".
        Assert.Equal(ex.Message, db.LastError);
        Assert.Equal(status == 0, ex.Message.StartsWith("Baserow недоступен"));
    }

    [Fact]
    public async Task LicenceCheckAgainstTheStandInIsRefused()
    {
        using var source = new BaserowKeySource(stub.Url, stub.Token, LicenseConfig.BaserowKeysTableId);

        var result = await new LicenseGuard("MARS", source, new MemoryLicenseCacheStore()).CheckAsync();

        Assert.False(result.Allowed);
        Assert.False(result.Offline);
    }

    private static int ClosedPort()
    {
        // Port 0 lets the system pick a free port. Stopping the listener right away leaves that
        // port with nothing listening, so a connection there fails.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
