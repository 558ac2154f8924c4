/*
 * Routes MARS sheet operations to one Baserow client, and rejects any sheet or range that client
 * does not own before calling it. Each public method clears LastError, calls the client, then
 * copies the client's LastError, so LastError describes only the latest operation. Write methods
 * report failure as false (or -1 for appends), while read methods throw. An unowned name sets
 * LastError and is logged either way.
 */
using System.IO;
using System.Reflection;
using Dorvilor.Baserow;
using Path = System.IO.Path;

namespace MARS.Services;

/// Обёртка над Baserow для одной системы MARS.
/// Контракт ошибок: false/исключение + LastError.
public sealed class MarsSheetsClient : IDisposable
{
    /// <summary>
    /// Settings come from the embedded resource plus a per-user file under local application data.
    /// Because of the null-forgiving operator, a missing resource reaches Config.Load as null
    /// instead of failing here.
    /// </summary>
    private readonly BaserowSheets _base = new(BaserowSheets.Config.Load(
        typeof(MarsSheetsClient).Assembly.GetManifestResourceStream("MARS.Resources.baserow.json")!,
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MARS", "baserow.json")));

    static MarsSheetsClient()
    {
        // Runs once before first use and sends library errors to Log.Error. When the library
        // passes no exception, one is built from the message.
        BaserowSheets.LogError = (what, ex) => Log.Error(what, ex ?? new Exception(what));
    }

    /// Клиент Baserow для листа. null для чужого/неизвестного имени.
    public BaserowSheets? BaserowFor(string sheet) => _base.Owns(sheet) ? _base : null;

    /// Текст последней ошибки (для сообщения в команде).
    public string? LastError { get; internal set; }

    public async Task<bool> SyncRowsAsync(string sheetName, string[] headers, IList<object[]> rows)
    {
        LastError = null;
        if (!_base.Owns(sheetName)) return Unknown(sheetName);
        return Base(await _base.SyncRowsAsync(sheetName, headers, rows));
    }

    /// <summary>
    /// Any count of zero or more counts as success; only the -1 for an unowned sheet maps to false.
    /// </summary>
    public async Task<bool> AppendRowAsync(string sheetName, object[] row) =>
        await AppendRowsAsync(sheetName, new[] { row }) >= 0;

    public async Task<int> AppendRowsAsync(string sheetName, IList<object[]> rows)
    {
        LastError = null;
        // An empty list returns 0 before the ownership check, so it succeeds even for an unknown
        // sheet.
        if (rows.Count == 0) return 0;
        if (!_base.Owns(sheetName)) { Unknown(sheetName); return -1; }
        var appended = await _base.AppendRowsAsync(sheetName, rows);
        LastError = _base.LastError;
        return appended;
    }

    public async Task<bool> UpdateRangeAsync(string range, IList<object[]> rows)
    {
        LastError = null;
        if (!_base.Owns(range)) return Unknown(range);
        return Base(await _base.UpdateRangeAsync(range, rows));
    }

    public Task<bool> EnsureSheetWithHeaderAsync(string sheetName, string[] headers)
    {
        LastError = null;
        // The client call is synchronous, so it is wrapped in an already completed task.
        return Task.FromResult(_base.Owns(sheetName) ? Base(_base.EnsureSheetWithHeader(sheetName, headers)) : Unknown(sheetName));
    }

    public async Task<bool> DeleteRowsAsync(string sheetName, IEnumerable<int> rowNumbers)
    {
        LastError = null;
        if (!_base.Owns(sheetName)) return Unknown(sheetName);
        return Base(await _base.DeleteRowsAsync(sheetName, rowNumbers));
    }

    public async Task<bool> ClearRangeAsync(string range)
    {
        LastError = null;
        if (!_base.Owns(range)) return Unknown(range);
        return Base(await _base.ClearRangeAsync(range));
    }

    /// Batch-чтение диапазонов (= batch-get листов). Любой сбой → исключение.
    public async Task<Dictionary<string, IList<IList<object?>>>> ReadRangesBatchAsync(params string[] ranges)
    {
        LastError = null;
        var result = new Dictionary<string, IList<IList<object?>>>();
        if (ranges.Length == 0) return result;
        // Every name is checked before any read starts, so one unknown range throws and no reads
        // are made.
        foreach (var r in ranges) if (!_base.Owns(r)) throw UnknownError(r);
        // Duplicates are read once. For ranges A, A, B there are two reads, and the loop below
        // fills keys A and B.
        var tasks = ranges.Distinct().ToDictionary(r => r, r => _base.ReadRangeAsync(r));
        // If any read fails, WhenAll rethrows after finally has copied the error, so no partial
        // result is returned.
        try { await Task.WhenAll(tasks.Values); }
        finally { LastError ??= _base.LastError; }
        foreach (var r in ranges) result[r] = tasks[r].Result;
        return result;
    }

    /// Как ReadRangesBatchAsync, но ошибка — только по тем диапазонам, что не дочитались:
    /// успешные кладутся в результат (частичный результат); LastError и исключение — по первому провалу.
    public async Task<Dictionary<string, IList<IList<object?>>>> ReadRangesPartialAsync(params string[] ranges)
    {
        LastError = null;
        var result = new Dictionary<string, IList<IList<object?>>>();
        if (ranges.Length == 0) return result;
        foreach (var r in ranges) if (!_base.Owns(r)) throw UnknownError(r);
        var tasks = ranges.Distinct().ToDictionary(r => r, r => _base.ReadRangeAsync(r));
        // Failures are ignored here so that completed reads can still be collected task by task.
        try { await Task.WhenAll(tasks.Values); } catch { }
        Exception? failure = null;
        foreach (var (r, t) in tasks)
            if (t.IsCompletedSuccessfully) result[r] = t.Result;
            else failure ??= t.Exception?.GetBaseException() ?? new TaskCanceledException();
        if (failure is not null)
        {
            LastError ??= _base.LastError ?? failure.Message;
            // Throws only when nothing was read; otherwise the partial result is returned with
            // LastError set.
            if (result.Count == 0) throw failure;
        }
        return result;
    }

    /// Чтение диапазона (= get листа): rows[0] — шапка, остальное — данные.
    public async Task<IList<IList<object?>>> ReadRangeAsync(string range)
    {
        LastError = null;
        if (!_base.Owns(range)) throw UnknownError(range);
        // finally copies the client's error even when the read throws.
        try { return await _base.ReadRangeAsync(range); }
        finally { LastError = _base.LastError; }
    }

    private bool Base(bool ok) { LastError = _base.LastError; return ok; }

    private bool Unknown(string sheetOrRange)
    {
        // The exception is built only for its side effects (setting LastError and logging) and is
        // discarded.
        UnknownError(sheetOrRange);
        return false;
    }

    private InvalidOperationException UnknownError(string sheetOrRange)
    {
        var error = new InvalidOperationException($"листа «{BaserowSheets.SheetOf(sheetOrRange)}» нет в настройках Baserow (baserow.json, раздел tables)");
        LastError = error.Message;
        Log.Error("Таблицы MARS", error);
        return error;
    }

    public void Dispose() => _base.Dispose();
}
