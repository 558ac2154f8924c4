using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace Dorvilor.Baserow;

/// <summary>
/// Таблицы Baserow как листы: адреса A1 (буква — номер поля в порядке полей таблицы, строка 1 —
/// шапка из имён полей, строка n ≥ 2 — (n−1)-я строка таблицы) и записи по id.
/// REST API Baserow: токен базы в заголовке Authorization: Token …, user_field_names=true.
/// Операции «как с листом» (bool/int) сообщают о сбое false или отрицательным числом и LastError;
/// операции с записями и чтение диапазона бросают BaserowException (и тоже ставят LastError).
/// Один экземпляр принимает одновременные вызовы.
/// </summary>
public sealed class BaserowSheets : IDisposable
{
    /// <summary>Куда писать сбои операций без исключения и испорченные настройки.</summary>
    public static Action<string, Exception?>? LogError;

    /// <summary>Baserow принимает не больше 200 строк за один пакетный запрос.</summary>
    private const int Batch = 200;

    private readonly Config _config;
    private readonly string _url;
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(40) };

    public BaserowSheets(Config config)
    {
        _config = config;
        _url = config.Url.TrimEnd('/');
    }

    /// <summary>Текст ошибки последней операции; null — операция прошла.</summary>
    public string? LastError { get; private set; }

    /// <summary>Лист есть в разделе tables настроек.</summary>
    public bool Owns(string sheetOrRange) => _config.Tables.ContainsKey(SheetOf(sheetOrRange));

    /// <summary>Имя листа из диапазона: текст до «!» без кавычек, или вся строка.</summary>
    public static string SheetOf(string range)
    {
        var bang = range.IndexOf('!');
        return (bang < 0 ? range : range[..bang]).Trim('\'');
    }

    // ---- как с листом ----

    /// <summary>
    /// Дописать строки в конец таблицы, значения по порядку полей. Номер строки листа первой
    /// дописанной строки; 0 — дописано, номер не найден; отрицательное — не дописано.
    /// </summary>
    public Task<int> AppendRowsAsync(string sheet, IList<object[]> rows) => Trying("Baserow: дозапись в " + sheet, -1, async () =>
    {
        var table = Table(sheet);
        var fields = await FieldsAsync(table).ConfigureAwait(false);
        if (rows.Any(r => r.Length > fields.Count))
            throw new InvalidOperationException($"в строке больше значений, чем полей в таблице «{sheet}» ({fields.Count})");
        var ids = await CreateAsync(table, rows.Select(r => Named(fields, r)).ToList()).ConfigureAwait(false);
        var all = await RowIdsAsync(table).ConfigureAwait(false);
        var at = all.IndexOf(ids[0]);
        return at < 0 ? 0 : at + 2;
    });

    /// <summary>Записать значения в строки диапазона (S!A5:D5), по порядку полей от его первой колонки.</summary>
    public Task<bool> UpdateRangeAsync(string range, IList<object[]> rows) => Trying("Baserow: запись " + range, false, async () =>
    {
        var table = Table(range);
        var fields = await FieldsAsync(table).ConfigureAwait(false);
        var ids = await RowIdsAsync(table).ConfigureAwait(false);
        var (col, row, _, _) = Cells(range);
        var items = rows.Select((values, k) =>
        {
            if (row - 2 + k < 0 || row - 2 + k >= ids.Count)
                throw new InvalidOperationException($"строки {row + k} в таблице «{SheetOf(range)}» нет");
            var item = Named(fields.Skip(col).ToList(), values);
            item["id"] = ids[row - 2 + k];
            return item;
        }).ToList();
        await UpdateAsync(table, items).ConfigureAwait(false);
        return true;
    });

    /// <summary>
    /// Таблица держит ровно эти строки: значения раскладываются по полям с именами из headers,
    /// существующие строки перезаписываются по порядку, лишние удаляются, недостающие дописываются.
    /// </summary>
    public Task<bool> SyncRowsAsync(string sheet, string[] headers, IList<object[]> rows) => Trying("Baserow: перезапись " + sheet, false, async () =>
    {
        var table = Table(sheet);
        var ids = await RowIdsAsync(table).ConfigureAwait(false);
        var items = rows.Select(r => Named(headers, r)).ToList();
        var kept = Math.Min(ids.Count, items.Count);
        for (var i = 0; i < kept; i++) items[i]["id"] = ids[i];
        await UpdateAsync(table, items.Take(kept).ToList()).ConfigureAwait(false);
        await CreateAsync(table, items.Skip(kept).ToList()).ConfigureAwait(false);
        await DeleteAsync(table, ids.Skip(kept).ToList()).ConfigureAwait(false);
        return true;
    });

    /// <summary>
    /// Заведена ли таблица с этими полями. Токен базы таблиц не создаёт, поэтому только проверка.
    /// </summary>
    public bool EnsureSheetWithHeader(string sheet, string[] headers) =>
        Task.Run(() => Trying("Baserow: таблица " + sheet, false, async () =>
        {
            var fields = await FieldsAsync(Table(sheet)).ConfigureAwait(false);
            var missing = headers.Except(fields).ToList();
            if (missing.Count > 0) LastError = $"в таблице «{sheet}» нет полей: {string.Join(", ", missing)}";
            return missing.Count == 0;
        })).GetAwaiter().GetResult();

    /// <summary>Удалить строки листа по номерам (2 — первая строка данных).</summary>
    public Task<bool> DeleteRowsAsync(string sheet, IEnumerable<int> rowNumbers) => Trying("Baserow: удаление из " + sheet, false, async () =>
    {
        var table = Table(sheet);
        var ids = await RowIdsAsync(table).ConfigureAwait(false);
        await DeleteAsync(table, rowNumbers.Where(n => n >= 2 && n - 2 < ids.Count).Distinct().Select(n => ids[n - 2]).ToList())
            .ConfigureAwait(false);
        return true;
    });

    /// <summary>Очистить диапазон (S!A2:Z): строки таблицы, которые он захватывает, удаляются.</summary>
    public Task<bool> ClearRangeAsync(string range) => Trying("Baserow: очистка " + range, false, async () =>
    {
        var table = Table(range);
        var ids = await RowIdsAsync(table).ConfigureAwait(false);
        var (_, row, _, last) = Cells(range);
        var from = Math.Max(row, 2) - 2;
        await DeleteAsync(table, ids.Skip(from).Take((last ?? int.MaxValue) - 1 - from).ToList()).ConfigureAwait(false);
        return true;
    });

    /// <summary>
    /// Значения диапазона (S!A2:H, S!A1:J, S!E12, S!D12:E12): строки листа, ячейки — строки,
    /// пустая ячейка — "". Диапазон за последней строкой — пустой список.
    /// </summary>
    public Task<IList<IList<object?>>> ReadRangeAsync(string range) => Throwing(async () =>
    {
        var table = Table(range);
        var fields = await FieldsAsync(table).ConfigureAwait(false);
        var sheet = new List<string[]> { fields.ToArray() };
        sheet.AddRange((await RowsAsync(table, "").ConfigureAwait(false)).Select(r => ToRow(fields, r).Cells));
        var (col, row, lastCol, lastRow) = Cells(range);
        IList<IList<object?>> result = new List<IList<object?>>();
        for (var r = row; r <= Math.Min(lastRow ?? int.MaxValue, sheet.Count); r++)
            result.Add(sheet[r - 1].Skip(col).Take(lastCol - col + 1).ToList<object?>());
        return result;
    });

    // ---- записи ----

    /// <summary>Строки, где поле равно значению, в порядке таблицы.</summary>
    public Task<List<Row>> FindRowsAsync(string sheet, string field, string value) => Throwing(async () =>
    {
        var table = Table(sheet);
        var fields = await FieldsAsync(table).ConfigureAwait(false);
        var rows = await RowsAsync(table, $"&filter__{Uri.EscapeDataString(field)}__equal={Uri.EscapeDataString(value)}")
            .ConfigureAwait(false);
        return rows.Select(r => ToRow(fields, r)).ToList();
    });

    /// <summary>Первая строка, где поле равно значению, или null.</summary>
    public async Task<Row?> FindRowAsync(string sheet, string field, string value) =>
        (await FindRowsAsync(sheet, field, value).ConfigureAwait(false)).FirstOrDefault();

    /// <summary>Все строки таблицы.</summary>
    public Task<List<Row>> ListAsync(string sheet) => Throwing(async () =>
    {
        var table = Table(sheet);
        var fields = await FieldsAsync(table).ConfigureAwait(false);
        return (await RowsAsync(table, "").ConfigureAwait(false)).Select(r => ToRow(fields, r)).ToList();
    });

    /// <summary>Новая строка; возвращает её id.</summary>
    public Task<long> CreateRowAsync(string sheet, IReadOnlyDictionary<string, string> values) => Throwing(async () =>
    {
        var row = await SendAsync(HttpMethod.Post, $"{RowsUrl(Table(sheet))}?user_field_names=true", values).ConfigureAwait(false);
        return row.GetProperty("id").GetInt64();
    });

    /// <summary>Изменить поля строки; строки нет — BaserowException с StatusCode 404.</summary>
    public Task UpdateRowAsync(string sheet, long rowId, IReadOnlyDictionary<string, string> values) => Throwing(async () =>
        await SendAsync(HttpMethod.Patch, $"{RowsUrl(Table(sheet))}{rowId}/?user_field_names=true", values).ConfigureAwait(false));

    public void Dispose() => _http.Dispose();

    // ---- внутреннее ----

    private async Task<T> Trying<T>(string what, T failed, Func<Task<T>> operation)
    {
        LastError = null;
        try { return await operation().ConfigureAwait(false); }
        catch (Exception ex)
        {
            LastError = ex.Message;
            LogError?.Invoke(what, ex);
            return failed;
        }
    }

    private async Task<T> Throwing<T>(Func<Task<T>> operation)
    {
        LastError = null;
        try { return await operation().ConfigureAwait(false); }
        catch (Exception ex)
        {
            LastError = ex.Message;
            throw;
        }
    }

    private int Table(string sheetOrRange) =>
        _config.Tables.TryGetValue(SheetOf(sheetOrRange), out var id)
            ? id
            : throw new BaserowException(0, $"листа «{SheetOf(sheetOrRange)}» нет в настройках Baserow (baserow.json, раздел tables)");

    private string RowsUrl(int table) => $"{_url}/api/database/rows/table/{table}/";

    /// <summary>Имена полей в порядке таблицы.</summary>
    private async Task<List<string>> FieldsAsync(int table)
    {
        var fields = await SendAsync(HttpMethod.Get, $"{_url}/api/database/fields/table/{table}/", null).ConfigureAwait(false);
        return fields.EnumerateArray().Select(f => f.GetProperty("name").GetString() ?? "").ToList();
    }

    /// <summary>Все строки (с фильтром) постранично, по ссылке next.</summary>
    private async Task<List<JsonElement>> RowsAsync(int table, string filter)
    {
        var rows = new List<JsonElement>();
        string? url = $"{RowsUrl(table)}?user_field_names=true&size={Batch}{filter}";
        while (url is not null)
        {
            var page = await SendAsync(HttpMethod.Get, url, null).ConfigureAwait(false);
            rows.AddRange(page.GetProperty("results").EnumerateArray());
            url = page.TryGetProperty("next", out var next) && next.ValueKind == JsonValueKind.String ? next.GetString() : null;
            // Как в BaserowKeySource: next по http при https-сервере поднимается до https,
            // а на чужой хост токен не уходит.
            if (url is not null && url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                && _url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                url = "https://" + url["http://".Length..];
            if (url is not null && !url.StartsWith(_url + "/", StringComparison.OrdinalIgnoreCase))
                throw new BaserowException(200, "Baserow дал адрес следующей страницы на другом сервере");
        }
        return rows;
    }

    private async Task<List<long>> RowIdsAsync(int table) =>
        (await RowsAsync(table, "").ConfigureAwait(false)).Select(r => r.GetProperty("id").GetInt64()).ToList();

    private async Task<List<long>> CreateAsync(int table, List<Dictionary<string, object?>> items)
    {
        var ids = new List<long>();
        foreach (var chunk in items.Chunk(Batch))
        {
            var answer = await SendAsync(HttpMethod.Post, $"{RowsUrl(table)}batch/?user_field_names=true", new { items = chunk })
                .ConfigureAwait(false);
            ids.AddRange(answer.GetProperty("items").EnumerateArray().Select(r => r.GetProperty("id").GetInt64()));
        }
        return ids;
    }

    private async Task UpdateAsync(int table, List<Dictionary<string, object?>> items)
    {
        foreach (var chunk in items.Chunk(Batch))
            await SendAsync(HttpMethod.Patch, $"{RowsUrl(table)}batch/?user_field_names=true", new { items = chunk }).ConfigureAwait(false);
    }

    private async Task DeleteAsync(int table, List<long> ids)
    {
        foreach (var chunk in ids.Chunk(Batch))
            await SendAsync(HttpMethod.Post, $"{RowsUrl(table)}batch-delete/", new { items = chunk }).ConfigureAwait(false);
    }

    /// <summary>Запрос к API; тело ответа как JSON (пустое — default).</summary>
    private async Task<JsonElement> SendAsync(HttpMethod method, string url, object? body)
    {
        using var request = new HttpRequestMessage(method, url);
        request.Headers.Authorization = new AuthenticationHeaderValue("Token", _config.Token);
        if (body is not null) request.Content = JsonContent.Create(body);
        string text;
        int status;
        try
        {
            using var response = await _http.SendAsync(request).ConfigureAwait(false);
            status = (int)response.StatusCode;
            text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            throw new BaserowException(0, "Baserow недоступен: " + ex.Message, ex);
        }
        try
        {
            using var doc = JsonDocument.Parse(text.Length == 0 ? "null" : text);
            var json = doc.RootElement.Clone();
            if (status is >= 200 and < 300) return json;
            var error = json.ValueKind == JsonValueKind.Object && json.TryGetProperty("error", out var e) ? e.ToString() : "";
            var detail = json.ValueKind == JsonValueKind.Object && json.TryGetProperty("detail", out var d) ? d.ToString() : "";
            throw new BaserowException(status, $"Baserow ответил {status} {error}: {detail}".TrimEnd(' ', ':'));
        }
        catch (JsonException ex)
        {
            throw new BaserowException(status, $"непонятный ответ Baserow ({status}): {ex.Message}", ex);
        }
    }

    private static Dictionary<string, object?> Named(IList<string> names, object[] values)
    {
        var item = new Dictionary<string, object?>();
        for (var i = 0; i < values.Length && i < names.Count; i++)
            item[names[i]] = Convert.ToString(values[i], CultureInfo.InvariantCulture) ?? "";
        return item;
    }

    private static Row ToRow(List<string> fields, JsonElement row) => new(
        row.GetProperty("id").GetInt64(),
        fields.Select(f => row.TryGetProperty(f, out var v)
            ? v.ValueKind switch
            {
                JsonValueKind.String => v.GetString()!,
                JsonValueKind.Null => "",
                _ => v.GetRawText(),
            }
            : "").ToArray());

    /// <summary>
    /// Разбор A1 после «!»: первая колонка (с 0), первая строка (без номера — 1), последняя колонка,
    /// последняя строка (null — до конца).
    /// </summary>
    private static (int Col, int Row, int LastCol, int? LastRow) Cells(string range)
    {
        var parts = range[(range.IndexOf('!') + 1)..].Split(':');
        var (col, row) = Cell(parts[0]);
        var (lastCol, lastRow) = parts.Length > 1 ? Cell(parts[1]) : (col, row);
        return (col, row ?? 1, lastCol, lastRow);
    }

    private static (int Col, int? Row) Cell(string a1)
    {
        int col = 0, i = 0;
        while (i < a1.Length && char.IsAsciiLetter(a1[i])) col = col * 26 + char.ToUpperInvariant(a1[i++]) - 'A' + 1;
        return (col - 1, i < a1.Length ? int.Parse(a1[i..], CultureInfo.InvariantCulture) : null);
    }

    /// <summary>Строка таблицы: id и значения в порядке полей.</summary>
    public sealed record Row(long Id, string[] Cells);

    /// <summary>
    /// Настройки: адрес сервера, токен базы и таблицы (имя листа → id таблицы).
    /// </summary>
    public sealed class Config
    {
        public string Url { get; set; } = "";
        public string Token { get; set; } = "";
        public Dictionary<string, int> Tables { get; set; } = new();

        private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

        /// <summary>
        /// Встроенные настройки, поверх них — файл overridePath (%LOCALAPPDATA%\MARS\baserow.json), где
        /// он есть: его адрес, токен и таблицы берутся вместо встроенных. Испорченный файл уходит в
        /// LogError, встроенные остаются.
        /// </summary>
        public static Config Load(Stream? embedded, string? overridePath)
        {
            var config = new Config();
            if (embedded is not null)
                using (embedded) config = JsonSerializer.Deserialize<Config>(embedded, Json) ?? config;
            if (overridePath is null || !File.Exists(overridePath)) return config;
            try
            {
                var own = JsonSerializer.Deserialize<Config>(File.ReadAllText(overridePath), Json)
                          ?? throw new JsonException("файл пуст");
                if (own.Url.Length > 0) config.Url = own.Url;
                if (own.Token.Length > 0) config.Token = own.Token;
                foreach (var (sheet, table) in own.Tables) config.Tables[sheet] = table;
            }
            catch (Exception ex)
            {
                LogError?.Invoke($"Настройки Baserow: {overridePath} не прочитался, остаются встроенные", ex);
            }
            return config;
        }
    }
}
