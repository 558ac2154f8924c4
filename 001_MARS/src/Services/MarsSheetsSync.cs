/*
 * Reads and writes the MARS spreadsheet sheets through one MarsSheetsClient, and turns their rows
 * into model objects by fixed column positions. Loaders read a range and hand the raw rows to the
 * static Parse* helpers, which skip rows that have no key and fill defaults for empty cells.
 * Devices, schedules and app sets are saved by loading the whole current list, changing it in
 * memory and passing the complete list to SyncRowsAsync. Commands are appended to MARS_Commands
 * and then tracked by their sheet row number, so callers poll the status and response cells of
 * that row. Site passports live in a Baserow table, and a cached Baserow row id per site lets
 * saves update the same row. Most write methods catch exceptions, record them through Fail and
 * return false, Guid.Empty or an empty result, while several loaders let exceptions reach the
 * caller.
 */
using System.Globalization;
using MARS.Models;

namespace MARS.Services;

/// <summary>
/// Синхронизация MARS с таблицами: агенты, заявки, метрики, устройства, расписания,
/// команды для ПК, наборы программ, данные ККТ и паспорта точек.
/// </summary>
public sealed class MarsSheetsSync : IDisposable
{
    /// <summary>
    /// The only client instance; every method reads and writes through it, its LastError backs the
    /// public LastError, and Dispose releases it.
    /// </summary>
    private readonly MarsSheetsClient _client;

    public MarsSheetsSync()
    {
        _client = new MarsSheetsClient();
    }

    /// <summary>Что случилось в последней операции — показывается пользователю целиком, а не как «ошибка записи».</summary>
    public string? LastError => _client.LastError;

    /// <summary>
    /// Отметить неудачу: описание ошибки уходит в <see cref="LastError"/>, а операция с исключением — в журнал.
    /// </summary>
    private bool Fail(string what, Exception ex)
    {
        // Returns false so a catch block can end with "return Fail(...)"; callers that return
        // other types call it and then return their own failure value.
        _client.LastError = Log.Describe(ex);
        Log.Error(what, ex);
        return false;
    }

    // === agents (ID) ===

    public async Task<List<Agent>> LoadAgentsAsync()
    {
        // The range starts at row 2, so the header row is never parsed as an agent.
        var rows = await _client.ReadRangeAsync("ID!A2:H");
        return ParseAgents(rows);
    }

    /// <summary>Агенты, а при необходимости заявки и метрики — одним пакетным чтением; разбор идёт на пуле потоков.</summary>
    public async Task<LiveSnapshot> LoadLiveSnapshotAsync(bool withTicketsAndMetrics = true)
    {
        // The range strings double as keys into the batch result below, so each one must match
        // exactly in both places.
        var ranges = withTicketsAndMetrics
            ? new[] { "ID!A2:H", "MARS_Tickets!A2:H", "Lanmerex_Metrics!A2:F" }
            : new[] { "ID!A2:H" };

        var batch = await _client.ReadRangesBatchAsync(ranges);

        // Parsing runs on the thread pool so large sheets do not block the caller's thread;
        // Tickets and Metrics stay null when they were not requested, not empty.
        return await Task.Run(() => new LiveSnapshot(
            ParseAgents(batch["ID!A2:H"]),
            withTicketsAndMetrics ? ParseTickets(batch["MARS_Tickets!A2:H"]) : null,
            withTicketsAndMetrics ? ParseMetrics(batch["Lanmerex_Metrics!A2:F"]) : null));
    }

    /// <summary>
    /// Tickets and Metrics are null when LoadLiveSnapshotAsync was called with
    /// withTicketsAndMetrics set to false.
    /// </summary>
    public sealed record LiveSnapshot(List<Agent> Agents, List<Ticket>? Tickets, List<Metric>? Metrics);

    /// <summary>Номера строк листа, в которых столбец <paramref name="col"/> равен <paramref name="value"/>.</summary>
    private static List<int> RowsWhere(IList<IList<object>> rows, int col, string value)
    {
        // Matching is case-insensitive, so a Guid stored in upper case still matches the
        // lower-case form produced by Guid.ToString.
        var result = new List<int>();
        for (int i = 0; i < rows.Count; i++)
            if (string.Equals(Get(rows[i], col), value, StringComparison.OrdinalIgnoreCase))
                result.Add(i + 2); // строка 1 — заголовок, данные с 2-й
        return result;
    }

    /// <summary>
    /// Removes every ID row whose column D (index 3) holds the machine name, so duplicate rows for
    /// one PC all go; finding none counts as success.
    /// </summary>
    public async Task<bool> DeleteAgentAsync(string machineName)
    {
        try
        {
            var rows = await _client.ReadRangeAsync("ID!A2:H");
            var rowNums = RowsWhere(rows, 3, machineName);
            if (rowNums.Count == 0) return true;
            return await _client.DeleteRowsAsync("ID", rowNums);
        }
        catch (Exception ex) { return Fail($"DeleteAgent {machineName}", ex); }
    }

    /// <summary>
    /// Matches on column A, where CreateTicketAsync writes the ticket Guid.
    /// </summary>
    public async Task<bool> DeleteTicketAsync(Guid ticketId)
    {
        try
        {
            var rows = await _client.ReadRangeAsync("MARS_Tickets!A2:H");
            var rowNums = RowsWhere(rows, 0, ticketId.ToString());
            if (rowNums.Count == 0) return true;
            return await _client.DeleteRowsAsync("MARS_Tickets", rowNums);
        }
        catch (Exception ex) { return Fail($"DeleteTicket {ticketId}", ex); }
    }

    /// <summary>
    /// Metrics rows hold the machine name in column B (index 1), unlike the ID sheet, which holds
    /// it in column D.
    /// </summary>
    public async Task<bool> DeleteMetricAsync(string machineName)
    {
        try
        {
            var rows = await _client.ReadRangeAsync("Lanmerex_Metrics!A2:F");
            var rowNums = RowsWhere(rows, 1, machineName);
            if (rowNums.Count == 0) return true;
            return await _client.DeleteRowsAsync("Lanmerex_Metrics", rowNums);
        }
        catch (Exception ex) { return Fail($"DeleteMetric {machineName}", ex); }
    }

    // === MARS-заявки ===

    /// <summary>
    /// Создать заявку с консоли MARS: строка сразу дописывается в лист заявок (лист создаётся с заголовком, если его нет).
    /// </summary>
    public async Task<bool> CreateTicketAsync(string title, string deviceKey)
    {
        try
        {
            await _client.EnsureSheetWithHeaderAsync("MARS_Tickets",
                new[] { "ID", "Заголовок", "Статус", "Источник", "Объект", "Инженер", "Создана", "Решена" });
            // Column order follows the header above: new Guid, title, status "new", source
            // "engineer", the device key in the object column, an empty engineer, the UTC creation
            // time and an empty resolved time.
            var row = new object[]
            {
                Guid.NewGuid().ToString(), title, "new", "engineer", deviceKey, "",
                DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"), "",
            };
            return await _client.AppendRowAsync("MARS_Tickets", row);
        }
        catch (Exception ex) { return Fail("CreateTicket", ex); }
    }

    /// <summary>
    /// Clearing from A2 keeps the header row while dropping every metrics row in columns A to Z.
    /// </summary>
    public async Task<bool> ClearMetricsAsync()
    {
        try
        {
            return await _client.ClearRangeAsync("Lanmerex_Metrics!A2:Z");
        }
        catch (Exception ex) { return Fail("ClearMetrics", ex); }
    }

    // === devices (через SyncRowsAsync — разрешает удаление строк) ===

    static readonly string[] DevicesHeaders = { "ID", "SiteId", "Тип", "Название", "MachineName", "RustDeskId", "Заметки", "Создан", "РНМ", "ККМ" };

    /// <summary>
    /// An unreadable Id in a device row gets a fresh Guid on each load, so such a row's Id changes
    /// between loads until a save writes the new Guid back.
    /// </summary>
    public async Task<List<Device>> LoadDevicesAsync()
    {
        var rows = await _client.ReadRangeAsync(DevicesRange);
        return ParseDevices(rows);
    }

    /// <summary>
    /// Data starts at row 2, so the header is never parsed as a device.
    /// </summary>
    const string DevicesRange = "MARS_Devices!A2:J";

    /// <summary>
    /// Unlike the other ranges this one starts at row 1, because ParseSites reads the header row to
    /// find the external IP column.
    /// </summary>
    const string SitesRange = "MARS_Sites!A1:J";

    const string KktDataSheet = "MARS_KktData";

    const string SiteInfoSheet = "MARS_SiteInfo";

    /// <summary>
    /// Column A holds the site Guid and column D the passport JSON, which is what ParsePassports
    /// reads.
    /// </summary>
    const string SiteInfoRange = "MARS_SiteInfo!A2:D";

    /// <summary>
    /// Предельная длина JSON, который пишется в одну ячейку таблицы.
    /// </summary>
    public const int KktPayloadLimit = 45000;

    /// <summary>
    /// Callers always pass the complete device list, so removing a device means passing the list
    /// without it. Column order must match DevicesHeaders and the indexes read by ParseDevices;
    /// HasKkm is written as "да", "нет", or an empty cell when unknown.
    /// </summary>
    private async Task<bool> SaveDevicesAsync(IEnumerable<Device> devices)
    {
        var rows = devices.Select(d => new object[]
        {
            d.Id.ToString(), d.SiteId.ToString(), d.Type, d.Name,
            d.MachineName ?? "", d.RustDeskId ?? "", d.Notes ?? "",
            d.CreatedAt.ToString("yyyy-MM-dd HH:mm:ss"), d.Rnm ?? "",
            d.HasKkm switch { true => "да", false => "нет", _ => "" },
        }).ToList();
        return await _client.SyncRowsAsync("MARS_Devices", DevicesHeaders, rows);
    }

    /// <summary>
    /// Returns the new device's Id, or Guid.Empty when the device list could not be saved or an
    /// exception occurred (then LastError is set).
    /// </summary>
    public async Task<Guid> AddDeviceAsync(Guid siteId, string type, string name, string? machineName = null, string? rustDeskId = null, string? notes = null)
    {
        try
        {
            var current = await LoadDevicesAsync();
            var device = new Device
            {
                Id = Guid.NewGuid(),
                SiteId = siteId,
                Type = type,
                Name = name,
                MachineName = machineName,
                RustDeskId = rustDeskId,
                Notes = notes,
                CreatedAt = DateTime.UtcNow,
            };
            // Inserting at index 0 puts the new device in the first data row on the next save.
            current.Insert(0, device);
            if (!await SaveDevicesAsync(current)) return Guid.Empty;

            // Новое устройство сразу получает расписание по умолчанию для своего типа.
            var defaults = Constants.DefaultSchedules.For(type);
            // Each default is a tuple of action, days and time. The result of saving the schedules
            // is not checked, so the device Id is returned even if that save fails.
            if (defaults.Length > 0)
            {
                var cmds = defaults.Select(d => new DeviceSchedule
                {
                    Id = Guid.NewGuid(), DeviceId = device.Id,
                    Action = d.Item1, Days = d.Item2, Time = d.Item3,
                    Enabled = true, UpdatedAt = DateTime.UtcNow,
                }).ToList();
                await SaveDeviceSchedulesAsync(device.Id, cmds);
            }

            return device.Id;
        }
        catch (Exception ex)
        {
            Fail($"AddDevice {name}", ex);
            return Guid.Empty;
        }
    }

    /// <summary>
    /// Удалить устройство и его расписания. Обе перезаписи выполняются последовательно:
    /// сначала список устройств, затем лист расписаний без строк этого устройства.
    /// </summary>
    public async Task<bool> DeleteDeviceAsync(Guid deviceId)
    {
        // Both lists are read before anything is written; if saving the devices fails, the
        // schedules sheet is left unchanged.
        try
        {
            var current = await LoadDevicesAsync();
            var allScheds = await LoadAllSchedulesAsync();
            var devOk = await SaveDevicesAsync(current.Where(d => d.Id != deviceId));
            if (!devOk) return false;
            return await SaveAllSchedulesAsync(allScheds.Where(s => s.DeviceId != deviceId));
        }
        catch (Exception ex) { return Fail($"DeleteDevice {deviceId}", ex); }
    }

    /// <summary>
    /// Replaces the whole device record with the one passed in; an Id not found returns false
    /// without setting LastError.
    /// </summary>
    public async Task<bool> UpdateDeviceAsync(Device updated)
    {
        try
        {
            var current = await LoadDevicesAsync();
            var idx = current.FindIndex(d => d.Id == updated.Id);
            if (idx < 0) return false;
            current[idx] = updated;
            return await SaveDevicesAsync(current);
        }
        catch (Exception ex) { return Fail("UpdateDevice " + updated.Name, ex); }
    }

    // === device_schedules (через SyncRowsAsync) ===

    static readonly string[] SchedulesHeaders = { "ID", "DeviceId", "Действие", "Дни", "Время", "Включено", "Обновлено" };

    /// <summary>
    /// Each call reads the whole schedules sheet, so the methods below rewrite all devices'
    /// schedules from one snapshot.
    /// </summary>
    public async Task<List<DeviceSchedule>> LoadAllSchedulesAsync()
    {
        var rows = await _client.ReadRangeAsync("MARS_Schedules!A2:G");
        return ParseSchedules(rows);
    }

    /// <summary>
    /// Replaces every schedule of this device: its existing rows are dropped and the given ones are
    /// added. The given objects are changed in place, getting this DeviceId, a fresh UpdatedAt and
    /// a new Id if theirs was empty.
    /// </summary>
    public async Task<bool> SaveDeviceSchedulesAsync(Guid deviceId, IEnumerable<DeviceSchedule> schedules)
    {
        try
        {
            var all = (await LoadAllSchedulesAsync()).Where(s => s.DeviceId != deviceId).ToList();
            all.AddRange(schedules.Select(s => { s.DeviceId = deviceId; s.UpdatedAt = DateTime.UtcNow; if (s.Id == Guid.Empty) s.Id = Guid.NewGuid(); return s; }));
            return await SaveAllSchedulesAsync(all);
        }
        catch (Exception ex) { return Fail($"SaveDeviceSchedules {deviceId}", ex); }
    }

    private async Task<bool> SaveAllSchedulesAsync(IEnumerable<DeviceSchedule> schedules)
    {
        // Enabled is written as "1" or "0", which ParseSchedules reads back; any other text,
        // including an empty cell, reads as enabled.
        var rows = schedules.Select(s => new object[]
        {
            s.Id.ToString(), s.DeviceId.ToString(), s.Action, s.Days, s.Time,
            s.Enabled ? "1" : "0", s.UpdatedAt.ToString("yyyy-MM-dd HH:mm:ss"),
        }).ToList();

        return await _client.SyncRowsAsync(
            "MARS_Schedules", SchedulesHeaders, rows);
    }

    // === команды (MARS_Commands) ===

    static readonly string[] CommandsHeaders = { "Время", "Машина", "Команда", "Статус", "Ответ", "ID" };

    /// <summary>
    /// RustDesk ID ПК по его имени компьютера — кладётся в строку команды шестой колонкой.
    /// </summary>
    public Func<string /* machine */, string? /* ID RustDesk */>? RustDeskIdFor { get; set; }

    /// <summary>
    /// Предупреждения об отправленных командах — один текст на всю отправку, а не по сообщению на каждую машину.
    /// </summary>
    public event Action<string>? SendWarning;

    /// <summary>Команда не отправлена: нет разрешения на команды. Текст объясняет, что делать.</summary>
    public event Action<string>? CommandBlocked;

    /// <summary>
    /// Нет разрешения на команды — отправка не выполняется, в журнал пишется предупреждение,
    /// подписчики получают пояснение.
    /// </summary>
    private bool BlockedWithoutPermit()
    {
        // The log message is written and CommandBlocked is raised only when the operator cannot
        // sign; an exception from a subscriber is swallowed so the caller still gets the "blocked"
        // result.
        if (OperatorAccess.CanSign) return false;
        Log.Warn("Команда не отправлена: нет разрешения на команды (подтвердить в Sun → «Операторы MARS»)");
        try { CommandBlocked?.Invoke(OperatorAccess.BlockedText); } catch { }
        return true;
    }

    /// <summary>
    /// Turns the row number into a bool; exceptions from the steps inside SendCommandRowAsync are
    /// not caught and reach the caller.
    /// </summary>
    public async Task<bool> SendCommandAsync(string machineName, string command)
        => await SendCommandRowAsync(machineName, command) >= 0;

    /// <summary>
    /// Строка MARS_Commands на одну машину — общая для одиночной и пакетной отправки. Статус с подписью
    /// ставится в момент составления строки. RustDesk ID добавляется колонкой, если он известен.
    /// </summary>
    private object[] CommandRow(string machineName, string command, List<string>? warnings = null)
    {
        // One UTC timestamp is used both in the row and when computing the signed status, so the
        // status matches the time stored beside it.
        var ts = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");
        var status = OperatorAccess.StatusFor(machineName, ts, command);
        string? rustdeskId;
        // An exception or blank result from the lookup delegate counts as no RustDesk ID; the row
        // is then five columns long and a warning is added.
        try { rustdeskId = RustDeskIdFor?.Invoke(machineName)?.Trim(); }
        catch { rustdeskId = null; }
        if (string.IsNullOrEmpty(rustdeskId))
            warnings?.Add($"«{machineName}»: нет RustDesk ID — команда уйдёт по имени ПК");
        // The "pending" warning text is the same for every machine, so RaiseWarnings shows it once
        // after Distinct.
        if (status == "pending")
            warnings?.Add("команда уйдёт без подписи и в строгом режиме будет отклонена");
        return string.IsNullOrEmpty(rustdeskId)
            ? new object[] { ts, machineName, command, status, "" }
            : new object[] { ts, machineName, command, status, "", rustdeskId };
    }

    /// <summary>
    /// Дозапись строк команд. Если таблица не приняла строки с колонкой «ID», запись повторяется
    /// по старой разметке из пяти колонок. Возвращает номер первой записанной строки или отрицательное число.
    /// </summary>
    private async Task<int> AppendCommandRowsAsync(IList<object[]> rows)
    {
        // AppendRowsAsync returns the first written row number or a negative value on failure.
        var rowNum = await _client.AppendRowsAsync("MARS_Commands", rows);
        // The retry happens only if some row actually has the sixth column; five-column rows that
        // failed are not sent again.
        if (rowNum < 0 && rows.Any(r => r.Length > 5))
        {
            Log.Info("MARS_Commands: запись с колонкой «ID» не прошла — повторяю без неё (старая таблица?)");
            rowNum = await _client.AppendRowsAsync(
                "MARS_Commands", rows.Select(r => r.Take(5).ToArray()).ToList());
        }
        return rowNum;
    }

    /// <summary>
    /// Example: three machines, two without RustDesk ID and all pending, give one text with two
    /// machine warnings and a single unsigned warning joined by "; ". An exception from a handler
    /// is swallowed.
    /// </summary>
    private void RaiseWarnings(List<string> warnings)
    {
        if (warnings.Count == 0) return;
        var text = "Внимание: " + string.Join("; ", warnings.Distinct()) + ".";
        try { SendWarning?.Invoke(text); }
        catch { }
    }

    /// <summary>
    /// Отправить команду и вернуть номер её строки в MARS_Commands — ответ ждётся по этому номеру.
    /// -1, если команда не отправлена.
    /// </summary>
    public async Task<int> SendCommandRowAsync(string machineName, string command)
    {
        // Order matters: the operator permit is refreshed before it is checked, and the sheet with
        // its header is ensured before the row is appended so the append lands under the header.
        if (string.IsNullOrWhiteSpace(machineName)) return -1;
        await OperatorAccess.EnsureFreshAsync(_client);
        if (BlockedWithoutPermit()) return -1;
        await _client.EnsureSheetWithHeaderAsync("MARS_Commands", CommandsHeaders);
        var warnings = new List<string>();
            var row = CommandRow(machineName, command, warnings);
        var rowNum = await AppendCommandRowsAsync(new[] { row });
        // Warnings are raised only after a successful append, so a failed send produces no warning
        // text.
        if (rowNum >= 0) RaiseWarnings(warnings);
        return rowNum;
    }

    /// <summary>
    /// Та же команда сразу на список машин — одной дозаписью. Возвращает карту «имя ПК → номер строки»;
    /// пустую, если отправки не было.
    /// </summary>
    public async Task<Dictionary<string, int>> SendCommandsAsync(IEnumerable<string> machines, string command)
    {
        // The result is case-insensitive, matching the way machine names are deduplicated in the
        // next line; the first spelling in the input becomes the key.
        var result = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var list = machines.Where(m => !string.IsNullOrWhiteSpace(m)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (list.Count == 0) return result;
        await OperatorAccess.EnsureFreshAsync(_client);
        if (BlockedWithoutPermit()) return result;
        await _client.EnsureSheetWithHeaderAsync("MARS_Commands", CommandsHeaders);
        var warnings = new List<string>();
        var rows = list.Select(m => CommandRow(m, command, warnings)).ToList();
        var first = await AppendCommandRowsAsync(rows);
        if (first < 0) return result;
        RaiseWarnings(warnings);
        // Строки записаны одной дозаписью подряд, поэтому номера идут по порядку от первой.
        for (int i = 0; i < list.Count; i++)
            result[list[i]] = first > 0 ? first + i : 0;
        return result;
    }

    /// <summary>
    /// Номер последней строки с этой командой для этой машины; -1, если такой нет.
    /// </summary>
    public async Task<int> FindLastCommandRowAsync(string machineName, string command)
    {
        // Only columns A to C are read; the machine is in B and the command in C.
        IList<IList<object>> rows;
        try
        {
            rows = await _client.ReadRangeAsync("MARS_Commands!A2:C");
        }
        catch (Exception ex) { Fail("FindLastCommandRow", ex); return -1; }
        // The scan runs from the bottom up, so the newest matching row wins. The machine name is
        // compared case-insensitively and the command text exactly.
        for (int i = rows.Count - 1; i >= 0; i--)
        {
            var machine = rows[i].Count > 1 ? rows[i][1]?.ToString() : null;
            var cmd = rows[i].Count > 2 ? rows[i][2]?.ToString() : null;
            if (string.Equals(machine, machineName, StringComparison.OrdinalIgnoreCase) && cmd == command)
                return i + 2;
        }
        return -1;
    }

    /// <summary>
    /// Последние команды по одному ПК: свежие сверху, не больше <paramref name="max"/> строк.
    /// </summary>
    public async Task<List<CommandLogEntry>> ReadCommandsForMachineAsync(string machineName, int max = 300)
    {
        // Read errors are not caught here. Each entry keeps its sheet row number, which the
        // response readers below expect.
        var rows = await _client.ReadRangeAsync("MARS_Commands!A2:E");
        var result = new List<CommandLogEntry>();
        // The loop runs from the last row upward and stops once max entries are collected, so the
        // result is newest first.
        for (int i = rows.Count - 1; i >= 0 && result.Count < max; i--)
        {
            var r = rows[i];
            if (!string.Equals(Get(r, 1), machineName, StringComparison.OrdinalIgnoreCase)) continue;
            result.Add(new CommandLogEntry(i + 2, Get(r, 0), Get(r, 1), Get(r, 2), Get(r, 3), Get(r, 4)));
        }
        return result;
    }

    // ===== Наборы программ (MARS_AppSets — одна строка на «Сеть/тип») =====

    static readonly string[] AppSetsHeaders = { "ID", "Сеть", "Тип", "Название", "Программы", "Обновлено" };

    public async Task<List<AppSet>> LoadAppSetsAsync()
    {
        var rows = await _client.ReadRangeAsync("MARS_AppSets!A2:F");
        var result = new List<AppSet>();
        foreach (var r in rows)
        {
            var brand = Get(r, 1).Trim();
            var type = Get(r, 2).Trim();
            // Rows without a brand or a type are skipped, because the pair identifies the set.
            if (brand.Length == 0 || type.Length == 0) continue;
            List<AppSetItem> items;
            // The filter catches a JSON error only when the cell is blank; for non-empty bad JSON
            // the exception leaves this method, and SaveAppSetAsync then fails instead of
            // overwriting it. A literal "null" in the cell also gives an empty list.
            try { items = System.Text.Json.JsonSerializer.Deserialize<List<AppSetItem>>(Get(r, 4)) ?? new(); }
            // Пустая ячейка — пустой набор; испорченный JSON — ошибка, иначе сохранение затрёт его пустым.
            catch (System.Text.Json.JsonException) when (Get(r, 4).Trim().Length == 0) { items = new(); }
            // Items with a blank Url are dropped, so they vanish on the next save.
            result.Add(new AppSet(brand, type, items.Where(i => !string.IsNullOrWhiteSpace(i.Url)).ToList()));
        }
        return result;
    }

    /// <summary>Человеческое название набора — его видит оператор в списке.</summary>
    public static string AppSetTitle(string brand, string deviceType)
        => Constants.Brands.Label(brand) + " · " + Constants.DeviceTypes.Label(deviceType);

    /// <summary>Сохранить набор: остальные строки списка остаются прежними, строку этого набора заменяют или дописывают.</summary>
    public async Task<bool> SaveAppSetAsync(AppSet set)
    {
        try
        {
            // Matching on brand and type uses exact, case-sensitive comparison; the saved set is
            // moved to the end of the list.
            var sets = await LoadAppSetsAsync();
            sets.RemoveAll(s => s.Brand == set.Brand && s.DeviceType == set.DeviceType);
            sets.Add(set);
            // Every row is rewritten with the current time in "Обновлено", not only the changed
            // set. Column A is "brand:type".
            var rows = sets.Select(s => new object[]
            {
                s.Brand + ":" + s.DeviceType, s.Brand, s.DeviceType,
                AppSetTitle(s.Brand, s.DeviceType),
                System.Text.Json.JsonSerializer.Serialize(s.Items),
                DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"),
            }).ToList();
            return await _client.SyncRowsAsync("MARS_AppSets", AppSetsHeaders, rows);
        }
        catch (Exception ex) { return Fail("SaveAppSet", ex); }
    }

    /// <summary>
    /// Ответы ПК по номерам строк команд — сверка идёт по номеру строки, так что ответ на такую же
    /// команду в другой строке не подмешается. Возвращает {номер строки → ответ}; строки без ответа
    /// (команда ещё выполняется) в результат не попадают.
    /// </summary>
    public async Task<Dictionary<int, string>> ReadCommandResponsesAsync(IEnumerable<int> rowNumbers)
    {
        var result = new Dictionary<int, string>();
        // Values below 2 are dropped because row 1 is the header; duplicates are read once.
        var wanted = rowNumbers.Where(r => r >= 2).Distinct().ToList();
        if (wanted.Count == 0) return result;
        IDictionary<string, IList<IList<object>>> batch;
        try
        {
            // One single-cell range per row. A partial read may leave out some ranges, and those
            // rows are skipped below.
            batch = await _client.ReadRangesPartialAsync(wanted.Select(r => $"MARS_Commands!E{r}").ToArray());
        }
        catch (Exception ex) { Fail("ReadCommandResponses", ex); return result; }
        foreach (var r in wanted)
        {
            if (!batch.TryGetValue($"MARS_Commands!E{r}", out var vals)) continue;
            var resp = vals.Count > 0 && vals[0].Count > 0 ? vals[0][0]?.ToString() ?? "" : "";
            // An empty cell means the PC has not answered yet, so that row is left out of the
            // result.
            if (resp.Length > 0) result[r] = resp;
        }
        return result;
    }

    /// <summary>Одна ячейка строки команды — без чтения всей строки.</summary>
    private async Task<string?> ReadCommandCellAsync(string col, int rowNum)
    {
        try
        {
            // A one-cell range such as "E12:E12"; an empty cell and a read error both return null,
            // but only an error sets LastError.
            var rows = await _client.ReadRangeAsync($"MARS_Commands!{col}{rowNum}:{col}{rowNum}");
            return rows is { Count: > 0 } && rows[0].Count > 0 ? rows[0][0]?.ToString() : null;
        }
        catch (Exception ex) { Fail($"ReadCommandCell {col}{rowNum}", ex); return null; }
    }

    /// <summary>Ответ в строке команды (столбец E).</summary>
    public Task<string?> ReadCommandResponseAsync(int rowNum) => ReadCommandCellAsync("E", rowNum);

    /// <summary>Статус строки команды — отдельно от ответа: по нему понятно, что команда выполнена.</summary>
    public Task<string?> ReadCommandStatusAsync(int rowNum) => ReadCommandCellAsync("D", rowNum);

    /// <summary>Статус и ответ строки разом — для окна, которое ждёт оба.</summary>
    public async Task<(string? Status, string? Response)?> ReadCommandRowAsync(int rowNum)
    {
        // Null means no valid row or a read error; (null, null) means the row was read but is
        // empty, so callers can tell the two apart.
        if (rowNum < 2) return null;
        try
        {
            var rows = await _client.ReadRangeAsync($"MARS_Commands!D{rowNum}:E{rowNum}");
            if (rows.Count == 0) return (null, null);
            var r = rows[0];
            return (r.Count > 0 ? r[0]?.ToString() : null, r.Count > 1 ? r[1]?.ToString() : null);
        }
        catch (Exception ex) { Fail($"ReadCommandRow {rowNum}", ex); return null; }
    }

    // Полная конфигурация ККТ — отдельная таблица MARS_KktData, одна строка на машину и тип с последним снимком.

    static readonly string[] KktDataHeaders = { "Время", "Машина", "Тип", "Данные" };
    /// <summary>
    /// Any row in the KKT sheet older than this is deleted on the next write by any machine.
    /// </summary>
    static readonly TimeSpan KktPayloadMaxAge = TimeSpan.FromDays(7);

    /// <summary>
    /// Записать снимок данных ККТ: строка этой машины и типа обновляется или дописывается,
    /// прочие её строки и записи старше недели удаляются.
    /// </summary>
    public async Task<bool> WriteKktPayloadAsync(string machineName, string type, string json)
    {
        // The rows and their sheet numbers are read first; later updates and deletions use these
        // numbers, and an append does not move existing rows.
        if (string.IsNullOrWhiteSpace(machineName)) return false;
        try
        {
            var all = await ReadKktPayloadRowsAsync();
            var now = DateTime.UtcNow;
            await _client.EnsureSheetWithHeaderAsync(KktDataSheet, KktDataHeaders);
            var row = new object[]
            {
                now.ToString("yyyy-MM-dd HH:mm:ss"),
                machineName, type, json
            };
            // Last line of the current payload for this machine/type — or append a new line.
            var own = all.LastOrDefault(r => string.Equals(r.Machine, machineName, StringComparison.OrdinalIgnoreCase)
                                          && string.Equals(r.Type, type, StringComparison.OrdinalIgnoreCase));
            // own is a reference to a record from the list, so it is compared with null here and
            // by reference below.
            bool ok = own != default
                ? await _client.UpdateRangeAsync($"{KktDataSheet}!A{own.RowNum}:D{own.RowNum}", new List<object[]> { row })
                : await _client.AppendRowAsync(KktDataSheet, row);
            // If the write fails, no old rows are deleted.
            if (!ok) return false;
            // Прочие строки этой машины и типа, а также устаревшие записи удаляются.
            var stale = all
                .Where(r => r != own
                    && (string.Equals(r.Machine, machineName, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(r.Type, type, StringComparison.OrdinalIgnoreCase)
                        || now - r.TimeUtc > KktPayloadMaxAge))
                .Select(r => r.RowNum)
                .ToList();
            if (stale.Count > 0)
                await _client.DeleteRowsAsync(KktDataSheet, stale);
            return true;
        }
        catch (Exception ex) { return Fail($"WriteKktPayload {machineName}", ex); }
    }

    /// <summary>
    /// Returns the data of the last matching row, or null when none is found, the data is blank, or
    /// an error occurs (then LastError is set).
    /// </summary>
    public async Task<string?> ReadKktPayloadAsync(string machineName, string type)
    {
        try
        {
            var all = await ReadKktPayloadRowsAsync();
            var mine = all.LastOrDefault(r => string.Equals(r.Machine, machineName, StringComparison.OrdinalIgnoreCase)
                                           && string.Equals(r.Type, type, StringComparison.OrdinalIgnoreCase));
            return string.IsNullOrWhiteSpace(mine?.Data) ? null : mine!.Data;
        }
        catch (Exception ex) { Fail($"ReadKktPayload {machineName}", ex); return null; }
    }

    /// <summary>Строки MARS_KktData вместе с номерами строк листа (для обновления и удаления).</summary>
    private async Task<List<KktPayloadRow>> ReadKktPayloadRowsAsync()
    {
        var result = new List<KktPayloadRow>();
        var rows = await _client.ReadRangeAsync("MARS_KktData!A2:D");
        for (int i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            // Row 2 of the sheet is index 0 of the range, so the offset is 2.
            int rowNum = i + 2;
            string Cell(int c) => row.Count > c ? row[c]?.ToString() ?? "" : "";
            string machine = Cell(1);
            if (machine.Length == 0) continue;
            // A time that cannot be read is treated as now, so such a row is never old enough to
            // be removed by age.
            if (!DateTime.TryParse(Cell(0), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var t))
                t = DateTime.UtcNow;
            result.Add(new KktPayloadRow(t, machine, Cell(2), Cell(3), rowNum));
        }
        return result;
    }

    // ===== ПАСПОРТ ТТ ===== один JSON на точку в таблице MARS_SiteInfo (Baserow).

    /// <summary>Паспорт точки сохранён.</summary>
    public event Action<Guid, SitePassport>? PassportSaved;

    /// <summary>
    /// Maps a site Guid to its Baserow row id. It is locked around each access because the load and
    /// save calls can run concurrently; the lock is never held across an await.
    /// </summary>
    private readonly Dictionary<Guid, long> _passportRowIds = new();

    public async Task<SitePassport> LoadSitePassportAsync(Guid siteId)
    {
        // LastError is cleared first so a stale message from an earlier call is not shown after a
        // successful load.
        _client.LastError = null;
        List<Dorvilor.Baserow.BaserowSheets.Row> matches;
        try
        {
            matches = await PassportTable().FindRowsAsync(
                SiteInfoSheet, "SiteId", siteId.ToString());
        }
        catch (Exception ex)
        {
            _client.LastError = Log.Describe(ex);
            Log.Error($"LoadSitePassport {siteId}", ex);
            // Unlike most methods here, a failure is rethrown after being logged, so callers must
            // handle the exception.
            throw;
        }
        // When several Baserow rows carry the same SiteId, the last one is used, matching
        // SaveSitePassportAsync.
        var ourRow = matches.LastOrDefault();
        // id строки запоминается, чтобы сохранение писало в ту же строку.
        lock (_passportRowIds)
            if (ourRow == null) _passportRowIds.Remove(siteId);
            else _passportRowIds[siteId] = ourRow.Id;
        // A site without a row gets an empty passport, and its cached row id is removed so the
        // next save looks it up again.
        if (ourRow == null) return new SitePassport();
        // Разбор JSON — на пуле потоков.
        var json = ourRow.Cells.Length > 3 ? ourRow.Cells[3] : "";
        return await Task.Run(() => SitePassport.FromJson(json));
    }

    /// <summary>
    /// Таблица Baserow с паспортами точек.
    /// </summary>
    private Dorvilor.Baserow.BaserowSheets PassportTable()
        => _client.BaserowFor(SiteInfoSheet)
           ?? throw new InvalidOperationException(
               "листа «MARS_SiteInfo» нет в настройках Baserow (baserow.json, раздел tables)");

    /// <summary>
    /// The save follows this order: size check, cached row id, lookup by SiteId, update, then
    /// create if no row is found.
    /// </summary>
    public async Task<bool> SaveSitePassportAsync(Guid siteId, SitePassport passport)
    {
        try
        {
            var json = passport.ToJson();
            // The ItemLimit constant is reused for the passport JSON; the failure only sets
            // LastError and is not logged.
            if (json.Length > KktPayloadLimit)
            {
                _client.LastError = "паспорт слишком большой для ячейки таблицы";
                return false;
            }
            var table = PassportTable();
            _client.LastError = null;
            var fields = new Dictionary<string, string>
            {
                ["SiteId"]     = siteId.ToString(),
                ["Обновлено"]  = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"),
                ["Кто"]        = Environment.UserName,
                ["Данные"]     = json,
            };
            // Запомненный id строки; если его нет — последняя строка этой точки по SiteId.
            long? rowId;
            // The lookup falls back to Baserow only when there is no cached id for this site.
            lock (_passportRowIds)
                rowId = _passportRowIds.TryGetValue(siteId, out var cached) ? cached : null;
            if (rowId == null)
            {
                var existing = await table.FindRowsAsync(
                    SiteInfoSheet, "SiteId", siteId.ToString());
                rowId = existing.LastOrDefault()?.Id;
            }
            if (rowId is long id)
            {
                try
                {
                    // Only a 404 is handled here; any other Baserow error goes to the outer catch
                    // and Fail.
                    await table.UpdateRowAsync(SiteInfoSheet, id, fields);
                }
                catch (Dorvilor.Baserow.BaserowException ex) when (ex.StatusCode == 404)
                {
                    // Строку с запомненным id удалили — ищем заново по SiteId, а если строки нет, создаём новую.
                    var existing = await table.FindRowsAsync(
                        SiteInfoSheet, "SiteId", siteId.ToString());
                    rowId = existing.LastOrDefault()?.Id;
                    if (rowId is long found) await table.UpdateRowAsync(SiteInfoSheet, found, fields);
                }
            }
            // rowId is still null only when no row for this site exists, so a new row is created.
            rowId ??= await table.CreateRowAsync(SiteInfoSheet, fields);
            lock (_passportRowIds) _passportRowIds[siteId] = rowId.Value;
            // The event is raised inside the try, so an exception from a handler goes through Fail
            // and makes the method return false even though the row was saved.
            PassportSaved?.Invoke(siteId, passport);
            return true;
        }
        catch (Exception ex) { return Fail($"SaveSitePassport {siteId}", ex); }
    }

    /// <summary>
    /// RowNum is the sheet row number used to update or delete the row.
    /// </summary>
    private sealed record KktPayloadRow(DateTime TimeUtc, string Machine, string Type, string Data, int RowNum);
    public sealed record KktHealthRow(DateTime TimeUtc, string Machine, string Level, string Issues, IReadOnlyDictionary<string, string> Fields);
    public sealed record PizzaSnapshot(
        List<Client> Clients,
        List<Site> Sites,
        List<Device> Devices,
        List<DeviceSchedule> Schedules,
        List<Agent> Agents,
        Dictionary<Guid, SitePassport> Passports);

    /// <summary>Состояние ККТ по машинам из листа MARS_KktHealth.</summary>
    public async Task<List<KktHealthRow>> LoadKktHealthAsync()
    {
        // Columns are time, machine, level, issues and a field answer parsed by ParseKktFields.
        var rows = await _client.ReadRangeAsync("MARS_KktHealth!A2:E");
        var result = new List<KktHealthRow>();
        foreach (var r in rows)
        {
            string Cell(int i) => r.Count > i ? r[i]?.ToString() ?? "" : "";
            var machine = Cell(1);
            if (machine.Length == 0) continue;
            // An unreadable time becomes DateTime.MinValue, so such rows sort as oldest.
            if (!DateTime.TryParse(Cell(0), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var t))
                t = DateTime.MinValue;
            result.Add(new KktHealthRow(t, machine, Cell(2), Cell(3), ParseKktFields(Cell(4))));
        }
        return result;
    }

    /// <summary>
    /// Only text after the first colon is split on "|" into key=value pairs. Example: "ok: a=1|b =
    /// 2|x|=5" gives a→1 and b→2; "x" has no "=", and "=5" has an empty key, so both are skipped. A
    /// repeated key keeps its last value.
    /// </summary>
    private static Dictionary<string, string> ParseKktFields(string answer)
    {
        var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        int colon = answer.IndexOf(':');
        foreach (var part in (colon >= 0 ? answer[(colon + 1)..] : answer).Split('|'))
        {
            int eq = part.IndexOf('=');
            if (eq > 0) fields[part[..eq].Trim()] = part[(eq + 1)..].Trim();
        }
        return fields;
    }

    public async Task<bool> ApplyScheduleAsync(string machineName, IEnumerable<DeviceSchedule> schedules)
    {
        // Сначала расписание на ПК очищается, затем отправляется по команде на каждую включённую запись.
        bool ok = await SendCommandAsync(machineName, "schedule:clear");
        // If the clear command is not sent, no set commands are sent either.
        if (!ok) return false;
        // Disabled schedules are skipped. A failed set does not stop the loop, but the result is
        // true only if every send succeeded.
        foreach (var s in schedules.Where(s => s.Enabled))
        {
            var cmd = $"schedule:set action={s.Action} days={s.Days} time={s.Time}";
            bool r = await SendCommandAsync(machineName, cmd);
            ok = ok && r;
        }
        return ok;
    }

    /// <summary>Клиенты, объекты, устройства, расписания, агенты и паспорта — одним пакетным чтением.</summary>
    public async Task<PizzaSnapshot> LoadPizzaSnapshotAsync()
    {
        // Six ranges in one request; each string is reused as the key into the batch result.
        var batch = await _client.ReadRangesBatchAsync(new[]
        {
            "MARS_Clients!A2:F", SitesRange, DevicesRange, "MARS_Schedules!A2:G", "ID!A2:H", SiteInfoRange,
        });
        return await Task.Run(() => new PizzaSnapshot(
            ParseClients(batch["MARS_Clients!A2:F"]),
            ParseSites(batch[SitesRange]),
            ParseDevices(batch[DevicesRange]),
            ParseSchedules(batch["MARS_Schedules!A2:G"]),
            ParseAgents(batch["ID!A2:H"]),
            ParsePassports(batch[SiteInfoRange])));
    }

    /// <summary>
    /// Later rows for the same site replace earlier ones, so the last row wins, as in
    /// LoadSitePassportAsync. Rows with an unreadable Guid in column A are skipped.
    /// </summary>
    private static Dictionary<Guid, SitePassport> ParsePassports(IList<IList<object>>? rows)
    {
        var result = new Dictionary<Guid, SitePassport>();
        if (rows == null) return result;
        foreach (var r in rows)
        {
            if (!Guid.TryParse(Get(r, 0), out var id)) continue;
            result[id] = SitePassport.FromJson(Get(r, 3));
        }
        return result;
    }

    /// <summary>
    /// An index past the end of a short row, or a null cell, gives an empty string, so parsers
    /// never need their own bounds checks.
    /// </summary>
    private static string Get(IList<object> row, int idx) => idx < row.Count ? row[idx]?.ToString() ?? "" : "";

    /// <summary>
    /// A comma decimal separator is accepted: "12,5" becomes "12.5" and parses as 12.5. Blank or
    /// unreadable text gives null.
    /// </summary>
    private static double? TryParsePercent(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        return double.TryParse(s.Replace(',', '.').Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;
    }

    /// <summary>
    /// The exact "yyyy-MM-dd HH:mm:ss" format written by this class is tried first, then any
    /// invariant-culture form; both treat a time without zone as UTC.
    /// </summary>
    private static DateTime? TryParseTime(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        if (DateTime.TryParseExact(s, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var dt))
            return dt.ToUniversalTime();
        if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out dt))
            return dt.ToUniversalTime();
        return null;
    }

    /// <summary>
    /// A row needs an Id; one that is not a Guid gets a new Guid on each load. An empty INN becomes
    /// null.
    /// </summary>
    private static List<Client> ParseClients(IList<IList<object>>? rows)
    {
        var result = new List<Client>();
        if (rows == null) return result;
        foreach (var r in rows)
        {
            var idStr = Get(r, 0);
            if (string.IsNullOrWhiteSpace(idStr)) continue;
            result.Add(new Client
            {
                Id = Guid.TryParse(idStr, out var g) ? g : Guid.NewGuid(),
                Name = Get(r, 1),
                Inn = Blank(Get(r, 2)),
            });
        }
        return result;
    }

    /// <summary>
    /// The external IP column is the first header cell whose text contains "ip" in any case; if
    /// there is none, ExternalIp stays null.
    /// </summary>
    private static List<Site> ParseSites(IList<IList<object>>? rows)
    {
        var result = new List<Site>();
        if (rows == null || rows.Count == 0) return result;
        var header = rows[0];
        int extIp = -1;
        for (int i = 0; i < header.Count; i++)
            if (header[i]?.ToString()?.Contains("ip", StringComparison.OrdinalIgnoreCase) == true) { extIp = i; break; }

        // Skip(1) drops the header row, which is part of SitesRange. Column D (index 3) is not
        // read.
        foreach (var r in rows.Skip(1))
        {
            if (string.IsNullOrWhiteSpace(Get(r, 0))) continue;
            result.Add(new Site
            {
                Id = Guid.TryParse(Get(r, 0), out var g) ? g : Guid.NewGuid(),
                ClientId = Guid.TryParse(Get(r, 1), out var cg) ? cg : Guid.Empty,
                Name = Get(r, 2),
                City = Get(r, 4),
                Address = Blank(Get(r, 5)),
                Network = Blank(Get(r, 9)),
                ExternalIp = extIp >= 0 ? Blank(Get(r, extIp)) : null,
            });
        }
        return result;
    }

    /// <summary>
    /// Whitespace-only text becomes null and other text is trimmed, so optional fields are either
    /// null or trimmed.
    /// </summary>
    private static string? Blank(string s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>
    /// Defaults: an empty type becomes "restaurant_cash", an unreadable SiteId becomes Guid.Empty
    /// and an unreadable time becomes now. KKM accepts Russian and English yes/no words plus 1/0,
    /// and anything else is unknown.
    /// </summary>
    private static List<Device> ParseDevices(IList<IList<object>>? rows)
    {
        var result = new List<Device>();
        if (rows == null) return result;
        foreach (var r in rows)
        {
            var idStr = Get(r, 0);
            if (string.IsNullOrWhiteSpace(idStr)) continue;
            result.Add(new Device
            {
                Id = Guid.TryParse(idStr, out var id) ? id : Guid.NewGuid(),
                SiteId = Guid.TryParse(Get(r, 1), out var sid) ? sid : Guid.Empty,
                Type = string.IsNullOrWhiteSpace(Get(r, 2)) ? "restaurant_cash" : Get(r, 2),
                Name = Get(r, 3),
                MachineName = Get(r, 4),
                RustDeskId = Get(r, 5),
                Notes = Get(r, 6),
                CreatedAt = TryParseTime(Get(r, 7)) ?? DateTime.UtcNow,
                Rnm = Blank(Get(r, 8)),
                HasKkm = Get(r, 9).Trim().ToLowerInvariant() switch
                {
                    "да" or "yes" or "true" or "1" => true,
                    "нет" or "no" or "false" or "0" => false,
                    _ => null,
                },
            });
        }
        return result;
    }

    /// <summary>
    /// An empty cell gets a default action "reboot", days "daily" and time "03:00". Only "0" or
    /// "false" (any case) disables a schedule.
    /// </summary>
    private static List<DeviceSchedule> ParseSchedules(IList<IList<object>>? rows)
    {
        var result = new List<DeviceSchedule>();
        if (rows == null) return result;
        foreach (var r in rows)
        {
            var idStr = Get(r, 0);
            if (string.IsNullOrWhiteSpace(idStr)) continue;
            result.Add(new DeviceSchedule
            {
                Id = Guid.TryParse(idStr, out var id) ? id : Guid.NewGuid(),
                DeviceId = Guid.TryParse(Get(r, 1), out var did) ? did : Guid.Empty,
                Action = string.IsNullOrWhiteSpace(Get(r, 2)) ? "reboot" : Get(r, 2),
                Days = string.IsNullOrWhiteSpace(Get(r, 3)) ? "daily" : Get(r, 3),
                Time = string.IsNullOrWhiteSpace(Get(r, 4)) ? "03:00" : Get(r, 4),
                Enabled = Get(r, 5) != "0" && !string.Equals(Get(r, 5), "false", StringComparison.OrdinalIgnoreCase),
                UpdatedAt = TryParseTime(Get(r, 6)) ?? DateTime.UtcNow,
            });
        }
        return result;
    }

    /// <summary>
    /// Column A is not read; the machine name is in D and rows without one are skipped.
    /// </summary>
    private static List<Agent> ParseAgents(IList<IList<object>>? rows)
    {
        var result = new List<Agent>();
        if (rows == null) return result;
        foreach (var r in rows)
        {
            var machine = Get(r, 3);
            if (string.IsNullOrWhiteSpace(machine)) continue;
            result.Add(new Agent
            {
                MachineName = machine,
                UserName = Get(r, 4),
                RustDeskId = Get(r, 1),
                LastHeartbeatAt = TryParseTime(Get(r, 2)),
                Os = Get(r, 5),
                Rights = Get(r, 6),
                Version = Get(r, 7),
            });
        }
        // Дубликаты одного компьютера схлопываются: остаётся запись с последним сердцебиением.
        return
        [
            .. result
            .GroupBy(a => a.MachineName ?? "", StringComparer.OrdinalIgnoreCase)
            .Select(g => g.OrderByDescending(a => a.LastHeartbeatAt ?? DateTime.MinValue).First()),
        ];
    }

    /// <summary>
    /// Column D (source) is not read into the ticket. An unreadable time becomes now.
    /// </summary>
    private static List<Ticket> ParseTickets(IList<IList<object>>? rows)
    {
        var result = new List<Ticket>();
        if (rows == null) return result;
        foreach (var r in rows)
        {
            var idStr = Get(r, 0);
            if (string.IsNullOrWhiteSpace(idStr)) continue;
            result.Add(new Ticket
            {
                Id = Guid.TryParse(idStr, out var id) ? id : Guid.NewGuid(),
                Title = Get(r, 1),
                Status = Get(r, 2),
                SiteName = Get(r, 4),
                AssignedEngineer = Get(r, 5),
                CreatedAt = TryParseTime(Get(r, 6)) ?? DateTime.UtcNow,
            });
        }
        return result;
    }

    /// <summary>
    /// A row whose time cannot be read gets the current time, so in the grouping below it counts as
    /// the newest report for that PC.
    /// </summary>
    private static List<Metric> ParseMetrics(IList<IList<object>>? rows)
    {
        var result = new List<Metric>();
        if (rows == null) return result;
        foreach (var r in rows)
        {
            var machine = Get(r, 1);
            if (string.IsNullOrWhiteSpace(machine)) continue;
            result.Add(new Metric
            {
                Agent = new Agent { MachineName = machine, UserName = Get(r, 2) },
                CollectedAt = TryParseTime(Get(r, 0)) ?? DateTime.UtcNow,
                CpuPercent = TryParsePercent(Get(r, 3)),
                RamPercent = TryParsePercent(Get(r, 4)),
                DiskPercent = TryParsePercent(Get(r, 5)),
            });
        }
        // Только последний отчёт по каждому ПК.
        return
        [
            .. result
            .GroupBy(m => m.Agent?.MachineName ?? "", StringComparer.OrdinalIgnoreCase)
            .Select(g => g.OrderByDescending(m => m.CollectedAt).First()),
        ];
    }

    /// <summary>
    /// Disposing this object also disposes the client, after which no method here can be used.
    /// </summary>
    public void Dispose() => _client.Dispose();

    /// <summary>Строка журнала команд MARS_Commands.</summary>
    public sealed record CommandLogEntry(int Row, string Time, string Machine, string Command, string Status, string Response);

    /// <summary>Одна программа набора: название и адрес.</summary>
    public sealed record AppSetItem(string Title, string Url);

    /// <summary>
    /// Набор программ для устройства данного типа в данной сети — строка листа MARS_AppSets.
    /// </summary>
    public sealed record AppSet(string Brand, string DeviceType, List<AppSetItem> Items);
}
