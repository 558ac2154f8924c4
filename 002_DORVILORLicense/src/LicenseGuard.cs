/*
 * Decides whether a product may run now from signed monthly keys. CheckAsync lets only one check
 * run at a time and calls CheckCoreAsync. When the key source answers, CheckCoreAsync verifies the
 * fetched strings with LicenseToken and keeps those for this product. It then rewrites the cache
 * with the last online time, the latest time seen and the still-valid raw keys. When the source
 * does not answer, that cache record is the only evidence: the clock must not have gone back and
 * the offline gap must fit the grace period before a cached key is accepted. RunAsync repeats the
 * check on a jittered interval, and Coverage measures how far keys reach without a gap.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace DORVILOR.License;

/// <summary>
/// Проверка месячного ключа: ключи берутся из источника, а без связи — из сохранённой проверки.
/// </summary>
public sealed class LicenseGuard
{
    private const string PublicKeyPem =
        "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEYoZdAXiWh2cLKBKUIgi7qmZQjhMx\nERtMue+nUX8r9WyMOdSi7wDELphqGO5rGFZDdbKY/i8mIJaw5WslMoXvkA==\n-----END PUBLIC KEY-----";

    private readonly IKeySource _source;
    private readonly ILicenseCacheStore _cache;
    /// <summary>
    /// Built once from the PEM in the constructor; every TryParse call verifies signatures against
    /// it.
    /// </summary>
    private readonly ECDsa _publicKey;
    private readonly string _product;
    /// <summary>
    /// Injected clock returning UTC; the default reads DateTime.UtcNow, and it is only trusted when
    /// the source gives no server time or is unreachable.
    /// </summary>
    private readonly Func<DateTime> _localUtc;
    /// <summary>
    /// A count of one makes CheckAsync exclusive, so two checks never interleave their cache Load
    /// and Save.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);

    /// <summary>
    /// Set only after CheckCoreAsync returns; if it throws, the previous result stays.
    /// </summary>
    public LicenseResult? Last { get; private set; }

    public LicenseGuard(
        string product,
        IKeySource source,
        ILicenseCacheStore cache,
        string publicKeyPem = PublicKeyPem,
        Func<DateTime>? localUtc = null)
    {
        _product = product;
        _source = source;
        _cache = cache;
        _publicKey = LicenseToken.LoadPublicKey(publicKeyPem);
        _localUtc = localUtc ?? (() => DateTime.UtcNow);
    }

    public static LicenseGuard ForProduct(string product) => new(
        product,
        new BaserowKeySource(LicenseConfig.BaserowUrl, LicenseConfig.BaserowReadToken, LicenseConfig.BaserowKeysTableId),
        new FileLicenseCacheStore(product),
        PublicKeyPem);

    /// <summary>
    /// Одна проверка; одновременно выполняется не больше одной. Результат запоминается в Last.
    /// </summary>
    public async Task<LicenseResult> CheckAsync(CancellationToken ct = default)
    {
        // The wait sits outside the try because cancellation during the wait throws before the
        // semaphore is held, so Release must not run.
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var result = await CheckCoreAsync(ct).ConfigureAwait(false);
            Last = result;
            return result;
        }
        finally
        {
            _lock.Release();
        }
    }

    private async Task<LicenseResult> CheckCoreAsync(CancellationToken ct)
    {
        var fetched = await _source.FetchAsync(ct).ConfigureAwait(false);
        var localNow = _localUtc();
        var cache = _cache.Load();

        if (fetched.Outcome == SourceOutcome.Answered)
        {
            // Server time wins over the local clock, so a wrong machine clock has no effect while
            // online.
            var now = fetched.ServerUtc ?? localNow;
            var all = fetched.Cells.Select(c => LicenseToken.TryParse(c, _publicKey)).OfType<LicenseToken>().Where(t => t.IsFor(_product)).ToList();
            // Includes keys for later months as well as the current one, so they are cached and
            // counted in coverage for offline use.
            var valid = all.Where(t => t.NotAfterUtc > now).ToList();
            // When months overlap, the key ending last is chosen.
            var active = valid.Where(t => t.IsValidAt(now)).OrderByDescending(t => t.NotAfterUtc).FirstOrDefault();

            // The stored maximum only moves forward, which later lets an offline check notice a
            // clock set back below it.
            var maxSeen = Max(now, cache?.MaxSeenUtc ?? DateTime.MinValue);
            var coverage = Coverage(valid, now);
            // With no active key the cached list is emptied, even if a future key exists, so the
            // offline path then finds no key.
            _cache.Save(new LicenseCacheData
            {
                Tokens = active is null ? [] : valid.Select(t => t.Raw).ToList(),
                LastOnlineUtc = now,
                MaxSeenUtc = maxSeen,
            });
            return active is null
                ? new LicenseResult(false,
                    $"Ключа нет: {fetched.Error ?? (all.Count == 0 ? "в таблице нет ни одного действующего ключа" : "в таблице нет ключа на текущий месяц")}",
                    false, null, now, null)
                : new LicenseResult(true,
                    $"Ключ {active.Month} действует до {active.NotAfterUtc:yyyy-MM-dd HH:mm} UTC",
                    false, active, now, coverage);
        }

        // ─── без сети: свидетельства о времени и кэшированный ключ ─────────────────────────────
        if (cache is null)
            return new LicenseResult(false,
                $"Нет связи с сервером ключей и нет сохранённой проверки ({fetched.Error})", true, null, localNow, null);

        // Свидетельство 1: часы машины не вернулись назад, уже показав какой-то момент.
        if (cache.MaxSeenUtc - localNow > LicenseConfig.ClockRollbackTolerance)
            return new LicenseResult(false,
                $"Часы компьютера ({localNow:yyyy-MM-dd HH:mm}) раньше уже виденного времени ({cache.MaxSeenUtc:yyyy-MM-dd HH:mm} UTC)",
                true, null, localNow, null);
        // A clock behind MaxSeenUtc but within the tolerance is lifted to it. For example, with
        // MaxSeen 10:00 and a local 09:40, the effective time is 10:00.
        var effective = Max(localNow, cache.MaxSeenUtc);
        // Свидетельство 2: последняя связь не может быть позже текущего времени, а без связи можно
        // работать не дольше допустимого срока.
        if (cache.LastOnlineUtc > effective)
            return new LicenseResult(false,
                $"Сохранённая проверка недостоверна: последняя связь ({cache.LastOnlineUtc:yyyy-MM-dd HH:mm} UTC) позже текущего времени", true, null, effective, null);
        // Example: last online on the 1st and effective on the 10th is a 9-day gap, which fails if
        // OfflineGrace is 7 days.
        if (effective - cache.LastOnlineUtc > LicenseConfig.OfflineGrace)
            return new LicenseResult(false,
                $"Нет связи с сервером ключей с {cache.LastOnlineUtc:yyyy-MM-dd HH:mm} UTC — дольше {LicenseConfig.OfflineGrace.TotalDays:N0} дн.",
                true, null, effective, null);

        // Raw strings are re-verified, so a cache entry without a valid signature is dropped.
        var cached = cache.Tokens.Select(c => LicenseToken.TryParse(c, _publicKey)).OfType<LicenseToken>().Where(t => t.IsFor(_product)).ToList();
        var act = cached.Where(t => t.IsValidAt(effective)).OrderByDescending(t => t.NotAfterUtc).FirstOrDefault();
        // Persisting the effective moment makes the next offline check reject a clock moved back
        // further than the tolerance.
        cache.MaxSeenUtc = effective;
        _cache.Save(cache); // сохраняет зафиксированный момент, даже когда действующего ключа уже нет
        return act is null
            ? new LicenseResult(false,
                $"Нет связи с сервером ключей, а сохранённый ключ на {effective:yyyy-MM} кончился",
                true, null, effective, null)
            : new LicenseResult(true,
                $"Без связи с сервером ключей ({fetched.Error}); по сохранённому ключу {act.Month}, последняя связь {cache.LastOnlineUtc:yyyy-MM-dd HH:mm} UTC",
                true, act, effective, Coverage(cached, effective));
    }

    /// <summary>
    /// Фоновая проверка для работающей программы: при каждом результате вызывается onResult, при
    /// исключениях продолжает циклы. Останавливается через ct.
    /// </summary>
    public async Task RunAsync(Action<LicenseResult> onResult, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Exceptions from the check or from onResult fall to the general catch below, and
                // the loop goes on.
                onResult(await CheckAsync(ct).ConfigureAwait(false));
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception)
            {
                // обязательная проверка не может «уронить» программу; состояние обновится при следующем цикле
            }

            // Adds a random 0 to RecheckJitter seconds on top of RecheckInterval.
            var jitter = TimeSpan.FromSeconds(Random.Shared.NextDouble() * LicenseConfig.RecheckJitter.TotalSeconds);
            try
            {
                await Task.Delay(LicenseConfig.RecheckInterval + jitter, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>
    /// До какого момента эти ключи покрывают время без разрывов, начиная с now.
    /// null, если now уже не покрыт.
    /// </summary>
    internal static DateTime? Coverage(IEnumerable<LicenseToken> tokens, DateTime now)
    {
        // Sorting by start lets one pass chain keys whose ranges follow each other.
        var ordered = tokens.OrderBy(t => t.NotBeforeUtc).ToList();
        DateTime? covered = null;
        var cursor = now;
        bool extended;
        do
        {
            extended = false;
            foreach (var t in ordered)
            {
                // A key extends coverage only if it contains the cursor. A key starting exactly at
                // the previous key's end still counts, because NotBefore is inclusive.
                if (!t.IsValidAt(cursor) || t.NotAfterUtc <= cursor) continue;
                cursor = t.NotAfterUtc;
                covered = cursor;
                extended = true;
            }
        }
        while (extended);

        // Null when no key contains now.
        return covered;
    }

    private static DateTime Max(DateTime a, DateTime b) => a > b ? a : b;
}
