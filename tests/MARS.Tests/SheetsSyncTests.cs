/*
 * Tests MarsSheetsSync jobs against the stub server's tables. Each test instance has a fresh sync
 * and its own BaserowSheets client, and both are disposed afterwards. Tests seed rows directly
 * with the client, then check what the sync reads back, or how its writes change the rows when
 * read through the client. Machine names, brands and ids are made unique, because all tests share
 * the stub's tables.
 */
using Dorvilor.Baserow;
using MARS.Models;
using MARS.Services;

namespace MARS.Tests;

/// <summary>MarsSheetsSync jobs as MainWindow runs them, against the stand-in's tables.</summary>
[Collection(StubServer.Name)]
public sealed class SheetsSyncTests(StubServer stub) : IDisposable
{
    private readonly MarsSheetsSync _sync = new();
    /// <summary>
    /// This client is used to seed and inspect rows apart from the sync under test.
    /// </summary>
    private readonly BaserowSheets _db = stub.Sheets();

    public void Dispose()
    {
        _sync.Dispose();
        _db.Dispose();
    }

    private static string Unique(string prefix) => prefix + "-" + Guid.NewGuid().ToString("N")[..8];

    /// <summary>
    /// Returns the sheet row number of the first appended row. Row 1 holds headers, so a real row
    /// number is at least 2, and later rows follow on from it, as the command-journal test relies
    /// on.
    /// </summary>
    private async Task<int> Seed(string sheet, params object[][] rows)
    {
        var first = await _db.AppendRowsAsync(sheet, rows);
        Assert.True(first >= 2, _db.LastError);
        return first;
    }

    [Fact]
    public async Task LiveSnapshotHasAgentsTicketsAndTheLatestMetricPerMachine()
    {
        var pc = Unique("PC");
        var ticket = Guid.NewGuid();
        // Two ID rows for the same machine produce one agent, and it carries the second row's
        // version.
        await Seed("ID", ["", "111", "2026-01-01 10:00:00", pc, "u", "Win", "Администратор", "1.0"],
                         ["", "111", "2026-01-02 10:00:00", pc, "u", "Win", "Администратор", "1.1"]);
        // The newer metric is placed first and the older one after it, so the expected 11.5 shows
        // that the latest is picked by time, not by position. "11,5" is read with a comma decimal.
        await Seed("Lanmerex_Metrics", ["2026-01-02 10:00:00", pc, "u", "11,5", "20", "30"],
                                       ["2026-01-01 10:00:00", pc, "u", "99", "99", "99"]);
        await Seed("MARS_Tickets", [ticket.ToString(), "Не печатает чек", "new", "engineer", pc, "", "2026-01-02 10:00:00", ""]);

        var live = await _sync.LoadLiveSnapshotAsync();

        Assert.Equal("1.1", Assert.Single(live.Agents, a => a.MachineName == pc).Version);
        Assert.Equal("Не печатает чек", Assert.Single(live.Tickets!, t => t.Id == ticket).Title);
        Assert.Equal(11.5, Assert.Single(live.Metrics!, m => m.Agent!.MachineName == pc).CpuPercent);
    }

    [Fact]
    public async Task ObjectsSnapshotReadsClientsSitesDevicesSchedulesAndPassports()
    {
        Guid client = Guid.NewGuid(), site = Guid.NewGuid(), device = Guid.NewGuid(), schedule = Guid.NewGuid();
        // The passport is stored as JSON in the fourth column of MARS_SiteInfo and read back into
        // Passports by site id.
        var passport = new SitePassport { Data = { ["object"] = [["Наименование", "Точка 1"]] } };
        await Seed("MARS_Clients", [client.ToString(), "ООО Ромашка", "7700000001", "", "", ""]);
        await Seed("MARS_Sites", [site.ToString(), client.ToString(), "Точка 1", "", "Москва", "ул. Мира, 1", "", "10.0.0.1", "", "Сеть А"]);
        // The last column "да" gives HasKkm true.
        await Seed("MARS_Devices", [device.ToString(), site.ToString(), "kiosk", "Киоск", "K1", "", "", "2026-01-01 00:00:00", "", "да"]);
        // The "0" in the sixth column makes the schedule disabled.
        await Seed("MARS_Schedules", [schedule.ToString(), device.ToString(), "reboot", "daily", "03:00", "0", "2026-01-01 00:00:00"]);
        await Seed("MARS_SiteInfo", [site.ToString(), "", "", passport.ToJson()]);

        var objects = await _sync.LoadPizzaSnapshotAsync();

        Assert.Equal("7700000001", Assert.Single(objects.Clients, c => c.Id == client).Inn);
        var s = Assert.Single(objects.Sites, x => x.Id == site);
        Assert.Equal((client, "Москва", "10.0.0.1", "Сеть А"), (s.ClientId, s.City, s.ExternalIp, s.Network));
        Assert.True(Assert.Single(objects.Devices, d => d.Id == device).HasKkm);
        Assert.False(Assert.Single(objects.Schedules, x => x.Id == schedule).Enabled);
        Assert.Equal("Точка 1", objects.Passports[site].Data["object"][0][1]);
    }

    [Fact]
    public async Task DeviceIsAddedWithDefaultSchedulesUpdatedAndDeletedWithThem()
    {
        // A new kiosk gets two default schedules.
        var id = await _sync.AddDeviceAsync(Guid.NewGuid(), Constants.DeviceTypes.Kiosk, "Киоск");
        Assert.Equal(2, (await _sync.LoadAllSchedulesAsync()).Count(s => s.DeviceId == id));

        var device = (await _sync.LoadDevicesAsync()).Single(d => d.Id == id);
        device.Name = "Киоск у входа";
        Assert.True(await _sync.UpdateDeviceAsync(device));
        Assert.Equal("Киоск у входа", (await _sync.LoadDevicesAsync()).Single(d => d.Id == id).Name);

        // Deleting the device also removes its schedules.
        Assert.True(await _sync.DeleteDeviceAsync(id));
        Assert.DoesNotContain(await _sync.LoadDevicesAsync(), d => d.Id == id);
        Assert.DoesNotContain(await _sync.LoadAllSchedulesAsync(), s => s.DeviceId == id);
    }

    [Fact]
    public async Task SavingADevicesSchedulesReplacesOnlyItsOwn()
    {
        Guid device = Guid.NewGuid(), other = Guid.NewGuid();
        // The other device's schedule is saved first, so the test can check that later saves for
        // the first device leave it alone.
        Assert.True(await _sync.SaveDeviceSchedulesAsync(other, [new DeviceSchedule()]));
        Assert.True(await _sync.SaveDeviceSchedulesAsync(device, [new DeviceSchedule(), new DeviceSchedule { Action = "shutdown" }]));
        // The second save replaces both earlier rows for the device. A DeviceSchedule created
        // without setting Enabled reads back as enabled.
        Assert.True(await _sync.SaveDeviceSchedulesAsync(device, [new DeviceSchedule { Action = "poweron", Days = "mon", Time = "09:00" }]));

        var all = await _sync.LoadAllSchedulesAsync();
        var own = Assert.Single(all, s => s.DeviceId == device);
        Assert.Equal(("poweron", "mon", "09:00", true), (own.Action, own.Days, own.Time, own.Enabled));
        Assert.Single(all, s => s.DeviceId == other);
    }

    [Fact]
    public async Task AppSetIsSavedOverItsOldRowAndLoaded()
    {
        var brand = Unique("brand");
        Assert.True(await _sync.SaveAppSetAsync(new(brand, "kiosk", [new("Chrome", "https://example.test/chrome.exe")])));
        // Saving the same brand and kind again overwrites the row instead of adding one.
        Assert.True(await _sync.SaveAppSetAsync(new(brand, "kiosk", [new("Firefox", "https://example.test/ff.exe")])));

        var set = Assert.Single(await _sync.LoadAppSetsAsync(), s => s.Brand == brand);
        Assert.Equal("Firefox", Assert.Single(set.Items).Title);

        // An unreadable manager row is seeded for the same brand. The next save for that brand
        // then returns false, and the unreadable row stays as it was.
        await Seed("MARS_AppSets", [brand + ":manager", brand, "manager", "", "[{\"Title\":", ""]);
        Assert.False(await _sync.SaveAppSetAsync(new(brand, "kiosk", [])));
        Assert.Contains(await _db.ReadRangeAsync("MARS_AppSets!A2:F"), r => r[4]?.ToString() == "[{\"Title\":");
    }

    [Fact]
    public async Task KktPayloadIsWrittenOverItsRowAndPrunesDuplicatesAndOldRows()
    {
        string pc = Unique("KKT"), gone = Unique("OLD"), now = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");
        // Seeds one row eight days old for another machine and two rows for this machine under the
        // same kind.
        await Seed("MARS_KktData", [DateTime.UtcNow.AddDays(-8).ToString("yyyy-MM-dd HH:mm:ss"), gone, "export", "{}"],
                                   [now, pc, "export", "{\"v\":1}"], [now, pc, "export", "{\"v\":2}"]);

        // Writing keeps a single row for the machine with the new payload, and the eight-day-old
        // row disappears as well.
        Assert.True(await _sync.WriteKktPayloadAsync(pc, "export", "{\"v\":3}"));

        Assert.Equal("{\"v\":3}", await _sync.ReadKktPayloadAsync(pc, "export"));
        var rows = await _db.ReadRangeAsync("MARS_KktData!B2:B");
        Assert.Single(rows, r => (string?)r[0] == pc);
        Assert.DoesNotContain(rows, r => (string?)r[0] == gone);
    }

    [Fact]
    public async Task SitePassportIsSavedAndLoadedAndSavedAgainAfterItsRowWasDeleted()
    {
        var site = Guid.NewGuid();
        Assert.True(await _sync.SaveSitePassportAsync(site, new SitePassport { Data = { ["object"] = [["Наименование", "A"]] } }));
        Assert.Equal("A", (await _sync.LoadSitePassportAsync(site)).Data["object"][0][1]);

        var ids = await _db.ReadRangeAsync("MARS_SiteInfo!A2:A");
        // FindIndex is zero-based over the data rows, and data starts on sheet row 2, hence the +
        // 2.
        Assert.True(await _db.DeleteRowsAsync("MARS_SiteInfo", [ids.ToList().FindIndex(r => (string?)r[0] == site.ToString()) + 2]));
        // Saving after the row was deleted creates a new row, and exactly one.
        Assert.True(await _sync.SaveSitePassportAsync(site, new SitePassport { Data = { ["object"] = [["Наименование", "B"]] } }));

        Assert.Single(await _db.FindRowsAsync("MARS_SiteInfo", "SiteId", site.ToString()));
        Assert.Equal("B", (await _sync.LoadSitePassportAsync(site)).Data["object"][0][1]);
    }

    [Fact]
    public async Task CommandJournalOfOneMachineIsNewestFirstWithItsRowNumbers()
    {
        var pc = Unique("PC");
        // The seeded rows land on first, first + 1 and first + 2. The middle one belongs to
        // another machine.
        var first = await Seed("MARS_Commands", ["2026-01-01 10:00:00", pc, "listapps", "seen", "ok", ""],
                                                ["2026-01-01 10:00:01", Unique("PC"), "live", "pending", "", ""],
                                                ["2026-01-01 10:00:02", pc, "live", "pending", "", ""]);

        var journal = await _sync.ReadCommandsForMachineAsync(pc);

        // The journal holds only this machine's rows, newest first, each with its sheet row
        // number.
        Assert.Equal([(first + 2, "live"), (first, "listapps")], journal.Select(e => (e.Row, e.Command)));
        // Responses come back keyed by row number; the response column of row first holds "ok".
        Assert.Equal("ok", (await _sync.ReadCommandResponsesAsync([first, first + 2]))[first]);
    }

    [Fact]
    public async Task TicketIsCreatedAndDeleted()
    {
        var title = Unique("Заявка");
        Assert.True(await _sync.CreateTicketAsync(title, "K1"));
        var ticket = Assert.Single((await _sync.LoadLiveSnapshotAsync()).Tickets!, t => t.Title == title);

        Assert.True(await _sync.DeleteTicketAsync(ticket.Id));
        Assert.DoesNotContain((await _sync.LoadLiveSnapshotAsync()).Tickets!, t => t.Title == title);
    }

    [Fact]
    public async Task CommandWithoutOperatorPermitIsNotSent()
    {
        var blocked = new List<string>();
        // The sync raises CommandBlocked with a string for each send it blocks.
        _sync.CommandBlocked += blocked.Add;
        var before = (await _db.ReadRangeAsync("MARS_Commands!A2:A")).Count;

        // Without an operator permit, a single send returns −1 and the batch send returns nothing.
        Assert.Equal(-1, await _sync.SendCommandRowAsync("PC1", "live"));
        Assert.Empty(await _sync.SendCommandsAsync(["PC1", "PC2"], "live"));

        // The two calls raise two events in all, and the row count is unchanged, so nothing was
        // written.
        Assert.Equal(2, blocked.Count);
        Assert.Equal(before, (await _db.ReadRangeAsync("MARS_Commands!A2:A")).Count);
    }
}
