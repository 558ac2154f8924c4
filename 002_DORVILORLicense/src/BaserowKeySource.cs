/*
 * Reads license key strings from a Baserow table over HTTP by walking the paginated rows API and
 * collecting the trimmed values of the "Ключ" column. FetchAsync runs one attempt through
 * FetchOnceAsync and, only when that attempt is Unreachable and not cancelled, waits and tries
 * once more. ParsePage parses each page into the shared list and returns the next-page address,
 * which drives the loop. HTTP and parse failures come back as an Unreachable SourceResult with a
 * message, and only cancellation of the caller's token propagates as an exception. The owned
 * HttpClient is released by Dispose.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;

namespace DORVILOR.License;

/// <summary>
/// Источник строк с ключами в таблице Baserow. Токен даёт только чтение
/// строк. Страницы читаются последовательно.
/// </summary>
public sealed class BaserowKeySource : IKeySource, IDisposable
{
    private readonly HttpClient _http;
    private readonly string _url;
    private readonly string _token;
    private readonly int _tableId;

    public BaserowKeySource(string url = LicenseConfig.BaserowUrl,
                             string token = LicenseConfig.BaserowReadToken,
                             int tableId = LicenseConfig.BaserowKeysTableId)
    {
        // Trailing slashes are removed so that the first page address and the same-server prefix
        // check each put exactly one slash after the base.
        _url = url.TrimEnd('/');
        _token = token;
        _tableId = tableId;
        // This 40-second timeout applies to each request. A timeout surfaces as a cancellation
        // exception while ct is not cancelled, so FetchOnceAsync turns it into Unreachable.
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(40) };
    }

    /// <summary>
    /// Чтение с одной повторной попыткой через 5 с. Повтор не делается, если
    /// сервер ответил (в том числе когда таблицы ключей нет).
    /// </summary>
    public async Task<SourceResult> FetchAsync(CancellationToken ct)
    {
        var first = await FetchOnceAsync(ct).ConfigureAwait(false);
        // An answered result, including "no table", is final. On cancellation the first result is
        // returned without a retry.
        if (first.Outcome == SourceOutcome.Answered || ct.IsCancellationRequested)
        {
            return first;
        }
        // Cancellation during the pause returns the first failure instead of throwing.
        try { await Task.Delay(TimeSpan.FromSeconds(5), ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { return first; }
        // The second result is returned whatever its outcome.
        return await FetchOnceAsync(ct).ConfigureAwait(false);
    }

    private async Task<SourceResult> FetchOnceAsync(CancellationToken ct)
    {
        try
        {
            var cells = new List<string>();
            DateTime? serverUtc = null;
            // The page size is 200, and rows are keyed by column names, which is what ParsePage's
            // lookup of "Ключ" depends on.
            var url = $"{_url}/api/database/rows/table/{_tableId}/?user_field_names=true&size=200";
            // This counts pages read. After ten pages (at most 2000 rows), the loop ends even if a
            // next address remains, and the rows collected so far are returned as Answered.
            var guard = 0;
            // Читается не более 10 страниц.
            while (url is not null && guard++ < 10)
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, url);
                req.Headers.Authorization = new AuthenticationHeaderValue("Token", _token);
                using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
                // ??= keeps the Date header of the first response that carried one.
                serverUtc ??= resp.Headers.Date?.UtcDateTime;
                // The body is read before the status check because the 404 branch inspects its
                // text.
                var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                // 404 с ERROR_TABLE_DOES_NOT_EXIST — штатное состояние: таблицы
                // нет, ключей нет. Любой другой 404 — сбой.
                if (resp.StatusCode == HttpStatusCode.NotFound
                    && body.Contains("ERROR_TABLE_DOES_NOT_EXIST", StringComparison.Ordinal))
                {
                    return new SourceResult(SourceOutcome.Answered,
                                             Array.Empty<string>(), serverUtc,
                                             "на VPS нет таблицы ключей");
                }
                if (!resp.IsSuccessStatusCode)
                {
                    // Cells gathered from earlier pages are discarded, so one failed page makes
                    // the whole attempt Unreachable.
                    return new SourceResult(SourceOutcome.Unreachable, Array.Empty<string>(), serverUtc,
                                             $"VPS ответил {(int)resp.StatusCode}");
                }
                // This appends the page's keys to cells. A malformed body throws JsonException,
                // which the handler below turns into Unreachable.
                url = ParsePage(body, cells);
                // Адрес следующей страницы может прийти по http; при https-адресе
                // сервера схема поднимается до https.
                if (url is not null && url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                    && _url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    url = "https://" + url.Substring("http://".Length);
                }
                // Токен уходит заголовком; чужой хост в next не должен его унести.
                if (url is not null && !url.StartsWith(_url + "/", StringComparison.OrdinalIgnoreCase))
                {
                    return new SourceResult(SourceOutcome.Unreachable, Array.Empty<string>(), serverUtc,
                                             "VPS дал адрес следующей страницы на другом сервере");
                }
            }
            return new SourceResult(SourceOutcome.Answered, cells, serverUtc, null);
        }
        catch (JsonException ex)
        {
            // Server time is dropped here even if a Date header was already seen.
            return new SourceResult(SourceOutcome.Unreachable, Array.Empty<string>(), null,
                                     "непонятный ответ VPS: " + ex.Message);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            // This catches request errors and timeouts. Only cancellation of the caller's ct
            // escapes to the caller.
            return new SourceResult(SourceOutcome.Unreachable, Array.Empty<string>(), null,
                                     ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Разбор страницы Baserow: непустые значения поля «Ключ» (пробелы по краям
    /// обрезаются) добавляются в <paramref name="cells"/>; возвращает адрес
    /// следующей страницы или null.
    /// </summary>
    internal static string? ParsePage(string json, List<string> cells)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty("results", out var results) || results.ValueKind != JsonValueKind.Array)
        {
            // A body without a results array counts as malformed, the same as invalid JSON.
            throw new JsonException("в ответе нет списка строк (results)");
        }
        foreach (var row in results.EnumerateArray())
        {
            // Rows that are not objects, lack the column, or hold a non-string value such as null
            // are skipped silently.
            if (row.ValueKind == JsonValueKind.Object
                && row.TryGetProperty("Ключ", out var cell)
                && cell.ValueKind == JsonValueKind.String)
            {
                var value = cell.GetString();
                if (!string.IsNullOrWhiteSpace(value))
                {
                    // For example, " AB-12 " is stored as "AB-12". Duplicates are kept.
                    cells.Add(value.Trim());
                }
            }
        }
        // A missing or null next value ends the paging.
        return root.TryGetProperty("next", out var next) && next.ValueKind == JsonValueKind.String
            ? next.GetString()! : null;
    }

    public void Dispose() => _http.Dispose();
}
