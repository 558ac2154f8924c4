/*
 * Polls a status page on a timer and keeps a filtered, sorted list of open incidents in Active.
 * Each RefreshAsync first makes sure the config.json lookups for component, status and severity
 * names are loaded and fresh. It then downloads state.json and turns each event into a
 * NorlalorIncident with Parse. IsRelevant keeps only open incidents that list Russia and share a
 * business with Businesses. Subscribers get the list through Updated, and newly seen ids through
 * IncidentAppeared. Start must be called for polling to begin, and Dispose stops the timer and the
 * HttpClient.
 */
using System.Net.Http;

namespace MARS.Services;

/// <summary>
/// Комментарий к инциденту: момент (UTC, как в state.json) и текст.
/// </summary>
public sealed record NorlalorComment(DateTime AtUtc, string Text)
{
    /// <summary>
    /// GetDate yields UTC-kind values, so ToLocalTime shifts them by the machine's current time
    /// zone.
    /// </summary>
    public DateTime AtLocal => AtUtc.ToLocalTime();
}

/// <summary>
/// Инцидент из state.json страницы статусов.
/// </summary>
public sealed class NorlalorIncident
{
    /// <summary>Идентификатор события.</summary>
    public long Id { get; init; }

    /// <summary>Заголовок события.</summary>
    public string Title { get; init; } = "";

    /// <summary>Названия затронутых компонентов.</summary>
    public IReadOnlyList<string> Components { get; init; } = Array.Empty<string>();

    /// <summary>Id бизнесов из businessIds.</summary>
    public IReadOnlyList<int> BusinessIds { get; init; } = Array.Empty<int>();

    /// <summary>
    /// Both come from GetDate, so a missing or unparsable date leaves DateTime.MinValue.
    /// </summary>
    public DateTime StartedAtUtc { get; init; }
    public DateTime UpdatedAtUtc { get; init; }
    public System.DateTime StartedAtLocal => StartedAtUtc.ToLocalTime();

    /// <summary>Вид события (eventType): 1 — инцидент.</summary>
    public int EventType { get; init; }

    /// <summary>Коды state.json: статус события и уровень серьезности
    /// (1 — критическая, 2 — высокая, 3 — средняя, 4 — низкая).</summary>
    public int EventStatus { get; init; }
    /// <summary>
    /// SeverityLevel drives the sort in RefreshAsync and SeverityColor. Parse fills the two texts
    /// from the config.json dictionaries, or falls back to "статус N" or "уровень N" when a code is
    /// unknown.
    /// </summary>
    public int SeverityLevel { get; init; }
    public string StatusText { get; init; } = "";
    public string SeverityText { get; init; } = "";
    public IReadOnlyList<NorlalorComment> Comments { get; init; } = Array.Empty<NorlalorComment>();

    /// <summary>
    /// Both show a dash for an empty list. BusinessesText runs each id through
    /// NorlalorBusiness.Label, so an unknown id 7 appears as "бизнес 7".
    /// </summary>
    public string ComponentsText => Components.Count > 0 ? string.Join(", ", Components) : "—";
    public string BusinessesText => BusinessIds.Count > 0
        ? string.Join(", ", BusinessIds.Select(NorlalorBusiness.Label)) : "—";

    /// <summary>
    /// Цвет бейджа серьезности по коду уровня.
    /// </summary>
    public string SeverityColor => SeverityLevel switch
    {
        1 => "#EF4444", // критическая
        2 => "#F97316", // высокая
        3 => "#F59E0B", // средняя
        4 => "#38BDF8", // низкая
        _ => "#64748B",
    };
}

/// <summary>
/// Опрос страницы статусов: state.json (события) и config.json (справочники)
/// с заданным периодом.
/// </summary>
public sealed class NorlalorStatusService : IDisposable
{
    /// <summary>
    /// The environment variable is read on every access, so changing it affects the next request
    /// without a restart.
    /// </summary>
    public static string StateUrl => Environment.GetEnvironmentVariable("MARS_STATUS_STATE_URL") ?? "https://status.dodois.io/state.json";
    public static string ConfigUrl => Environment.GetEnvironmentVariable("MARS_STATUS_CONFIG_URL") ?? "https://status.dodois.io/config.json";
    public const string PageUrl = "https://status.dodois.io/#/events-history";

    /// <summary>Россия — код страны в countryIds.</summary>
    public const int CountryRussia = 643;

    /// <summary>Вид события «инцидент».</summary>
    public const int EventTypeIncident = 1;

    private readonly HttpClient _http;
    private Timer? _timer;
    private int _running; // замок от параллельных опросов — Interlocked, не lock
    /// <summary>
    /// This is set only after a successful poll. If the first polls fail, IncidentAppeared stays
    /// silent until one succeeds.
    /// </summary>
    private bool _firstPollDone;

    /// <summary>Актуальный список инцидентов, уже отфильтрованный и отсортированный.</summary>
    public IReadOnlyList<NorlalorIncident> Active { get; private set; } = Array.Empty<NorlalorIncident>();
    public DateTime? LastSuccessLocal { get; private set; }
    public string? LastError { get; private set; }
    public event Action<IReadOnlyList<NorlalorIncident>>? Updated;

    /// <summary>
    /// Событие появилось среди отфильтрованных впервые. При самом первом опросе
    /// не срабатывает — события, что уже шли при запуске, не считаются «появившимися».
    /// </summary>
    public event Action<NorlalorIncident>? IncidentAppeared;

    /// <summary>Id событий, уже попавших в фильтр.</summary>
    private readonly HashSet<long> _seen = new();

    /// <summary>Бизнесы для фильтра.</summary>
    public IReadOnlySet<int> Businesses { get; set; } = NorlalorBusiness.Both;

    /// <summary>Справочники обновляются раз в 6 ч.</summary>
    const double DictionaryTtlHours = 6;
    /// <summary>
    /// MinValue forces a load on the first poll. A config with no rootComponents keeps _components
    /// empty, so the dictionaries are fetched again on every poll.
    /// </summary>
    DateTime _dictionariesLoadedUtc = DateTime.MinValue;
    Dictionary<int, string> _components = new();
    Dictionary<int, string> _statuses = new();
    Dictionary<int, string> _severities = new();

    public NorlalorStatusService()
    {
        // The 20-second timeout covers both the config.json and the state.json requests.
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("MARS-NorlalorStatus/1.0");
    }

    /// <summary>
    /// A second Start disposes the old timer, so only one schedule runs. System.Threading.Timer
    /// fires on the thread pool, so timer-driven Updated and IncidentAppeared handlers run off the
    /// UI thread.
    /// </summary>
    public void Start(TimeSpan period)
    {
        _timer?.Dispose();
        // Первый опрос — через 2 секунды после старта.
        _timer = new Timer(async _ => await RefreshAsync(), null, TimeSpan.FromSeconds(2), period);
    }

    /// <summary>Один опрос: справочники при необходимости, затем state.json.</summary>
    public async Task<bool> RefreshAsync()
    {
        // Одновременный вызов пропускается.
        if (Interlocked.Exchange(ref _running, 1) == 1) return false;
        try
        {
            // If the dictionary download throws, state.json is not fetched this round, and the
            // catch keeps the previous Active.
            await EnsureDictionariesAsync();

            using var state = await GetJsonAsync(StateUrl);
            if (!state.RootElement.TryGetProperty("events", out var events)
                || events.ValueKind != System.Text.Json.JsonValueKind.Array)
            {
                // This path leaves Active unchanged and, unlike the exception path, raises no
                // Updated.
                LastError = "В state.json нет списка событий";
                return false;
            }

            var list = new List<NorlalorIncident>();
            foreach (var e in events.EnumerateArray())
            {
                var incident = Parse(e);
                // Parse returns null when there is no numeric id, which drops the event before
                // filtering.
                if (incident is null || !IsRelevant(e, incident)) continue;
                list.Add(incident);
            }
            // Выше — серьезнее; при равной — свежее.
            list.Sort((a, b) => a.SeverityLevel.CompareTo(b.SeverityLevel) is var c && c != 0
                ? c : b.StartedAtUtc.CompareTo(a.StartedAtUtc));

            // Active gets a new list object each time, so a reader holding the previous reference
            // never sees it change mid-iteration.
            Active = list;
            LastError = null;
            LastSuccessLocal = System.DateTime.Now;

            // Новизна — по отфильтрованному множеству.
            foreach (var incident in list)
            {
                // HashSet.Add returns false for an id already present, so an incident fires at
                // most once while it stays in the filter.
                if (_seen.Add(incident.Id) && _firstPollDone)
                    IncidentAppeared?.Invoke(incident);
            }
            // Выбывший инцидент при возвращении снова считается новым.
            var stillActive = list.Select(i => i.Id).ToHashSet();
            _seen.RemoveWhere(id => !stillActive.Contains(id));
            _firstPollDone = true;

            Updated?.Invoke(list);
            return true;
        }
        catch (Exception ex)
        {
            // Предыдущий список остается.
            LastError = ex.Message;
            // Re-sending the old list lets subscribers notice the new LastError.
            Updated?.Invoke(Active);
            return false;
        }
        finally
        {
            // Clearing the flag in finally keeps an exception from blocking every later poll.
            Interlocked.Exchange(ref _running, 0);
        }
    }

    /// <summary>
    /// Инцидент (eventType 1) без completedAt, с Россией в countryIds
    /// и хотя бы одним бизнесом из Businesses.
    /// </summary>
    bool IsRelevant(System.Text.Json.JsonElement e, NorlalorIncident incident)
    {
        if (incident.EventType != EventTypeIncident) return false;

        // HasValue treats null and an empty string as absent, so completedAt: "" still counts as
        // open.
        if (HasValue(e, "completedAt")) return false;
        if (!Contains(e, "countryIds", CountryRussia)) return false;
        // The incident needs at least one id that is also in Businesses. An event with an empty
        // businessIds never passes.
        if (!incident.BusinessIds.Any(Businesses.Contains)) return false;
        return true;
    }

    NorlalorIncident? Parse(System.Text.Json.JsonElement e)
    {
        // The id must be a JSON number that fits in a long, or the whole event is skipped.
        if (!e.TryGetProperty("id", out var idEl) || idEl.ValueKind != System.Text.Json.JsonValueKind.Number
            || !idEl.TryGetInt64(out var id)) return null;

        var components = new List<string>();
        // Component ids missing from _components are dropped, so Components can be shorter than
        // rootComponentIds.
        if (e.TryGetProperty("rootComponentIds", out var cs) && cs.ValueKind == System.Text.Json.JsonValueKind.Array)
            foreach (var c in cs.EnumerateArray())
                if (TryInt(c, out var cid) && _components.TryGetValue(cid, out var cname)) components.Add(cname);

        var businesses = new List<int>();
        if (e.TryGetProperty("businessIds", out var bs) && bs.ValueKind == System.Text.Json.JsonValueKind.Array)
            foreach (var b in bs.EnumerateArray())
                if (TryInt(b, out var bid)) businesses.Add(bid);

        // Commentaries with blank text are skipped. Each kept one is stamped with its updatedAt.
        var comments = new List<NorlalorComment>();
        if (e.TryGetProperty("commentaries", out var cms) && cms.ValueKind == System.Text.Json.JsonValueKind.Array)
            foreach (var cm in cms.EnumerateArray())
            {
                var text = Localized(cm, "text");
                if (string.IsNullOrWhiteSpace(text)) continue;
                comments.Add(new NorlalorComment(GetDate(cm, "updatedAt"), text.Trim()));
            }

        // Missing or non-integer codes become 0, which gives the fallback text "статус 0" or
        // "уровень 0".
        var status = GetInt(e, "eventStatus");
        var severity = GetInt(e, "severityLevel");
        return new NorlalorIncident
        {
            Id = id,
            Title = Localized(e, "title"),
            Components = components,
            BusinessIds = businesses,
            StartedAtUtc = GetDate(e, "startedAt"),
            UpdatedAtUtc = GetDate(e, "updatedAt"),
            EventType = GetInt(e, "eventType"),
            EventStatus = status,
            SeverityLevel = severity,
            StatusText = _statuses.TryGetValue(status, out var sn) ? sn : $"статус {status}",
            SeverityText = _severities.TryGetValue(severity, out var vn) ? vn : $"уровень {severity}",
            Comments = comments,
        };
    }

    async Task EnsureDictionariesAsync()
    {
        // The dictionaries reload when _components is empty or more than six hours old.
        if (_components.Count > 0 && DateTime.UtcNow - _dictionariesLoadedUtc < TimeSpan.FromHours(DictionaryTtlHours))
            return;
        using var cfg = await GetJsonAsync(ConfigUrl);
        // Each map is replaced whole. A missing section yields an empty map, and every code then
        // falls back to its numeric text.
        _components = ReadDictionary(cfg.RootElement, "rootComponents");
        _statuses = ReadDictionary(cfg.RootElement, "eventStatuses");
        _severities = ReadDictionary(cfg.RootElement, "severityLevels");
        _dictionariesLoadedUtc = DateTime.UtcNow;
    }

    static Dictionary<int, string> ReadDictionary(System.Text.Json.JsonElement root, string property)
    {
        var map = new Dictionary<int, string>();
        if (!root.TryGetProperty(property, out var arr) || arr.ValueKind != System.Text.Json.JsonValueKind.Array)
            return map;
        foreach (var item in arr.EnumerateArray())
        {
            // A later entry with the same id overwrites an earlier one, and entries with empty
            // text are left out.
            if (item.TryGetProperty("id", out var idEl) && TryInt(idEl, out var id))
            {
                var text = Localized(item, "text");
                if (!string.IsNullOrEmpty(text)) map[id] = text;
            }
        }
        return map;
    }

    async Task<System.Text.Json.JsonDocument> GetJsonAsync(string url)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        // no-cache asks any intermediate cache for a fresh copy rather than a stored one.
        request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };
        using var response = await _http.SendAsync(request);
        response.EnsureSuccessStatusCode();
        await using var stream = await response.Content.ReadAsStreamAsync();
        // The caller owns the returned JsonDocument and disposes it with using, as RefreshAsync
        // and EnsureDictionariesAsync do.
        return await System.Text.Json.JsonDocument.ParseAsync(stream);
    }

    // ---- разбор JSON --------------------------------------------------------

    /// <summary>Строка как есть; у объекта — ru, запасной — en, если ru пуст.</summary>
    static string Localized(System.Text.Json.JsonElement parent, string property)
    {
        // For example, {"ru": "", "en": "Down"} returns "Down", and a number or array value
        // returns an empty string.
        if (!parent.TryGetProperty(property, out var el)) return "";
        if (el.ValueKind == System.Text.Json.JsonValueKind.String) return el.GetString() ?? "";
        if (el.ValueKind != System.Text.Json.JsonValueKind.Object) return "";
        foreach (var key in new[] { "ru", "en" })
        {
            if (el.TryGetProperty(key, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String)
            {
                var s = v.GetString();
                if (!string.IsNullOrWhiteSpace(s)) return s!;
            }
        }
        return "";
    }

    /// <summary>Только целое число; иначе false, без бросков.</summary>
    static bool TryInt(System.Text.Json.JsonElement node, out int value)
    {
        // TryGetInt32 fails on fractions and out-of-range values, so 2.5 or 3000000000 give false
        // and value 0.
        if (node.ValueKind == System.Text.Json.JsonValueKind.Number && node.TryGetInt32(out value)) return true;
        value = 0;
        return false;
    }

    static int GetInt(System.Text.Json.JsonElement parent, string property)
        => parent.TryGetProperty(property, out var el) && TryInt(el, out var v) ? v : 0;

    /// <summary>Дата без смещения считается UTC.</summary>
    static DateTime GetDate(System.Text.Json.JsonElement parent, string property)
    {
        // A string without an offset is taken as UTC. One with +03:00 is moved back three hours,
        // and the result has Kind Utc. The null provider means the current culture's date formats.
        if (parent.TryGetProperty(property, out var el)
            && el.ValueKind == System.Text.Json.JsonValueKind.String
            && DateTime.TryParse(el.GetString(), null,
                System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
                out var d)) return d;
        return DateTime.MinValue;
    }

    static bool HasValue(System.Text.Json.JsonElement parent, string property)
        => parent.TryGetProperty(property, out var el)
           && el.ValueKind != System.Text.Json.JsonValueKind.Null
           && !(el.ValueKind == System.Text.Json.JsonValueKind.String && string.IsNullOrEmpty(el.GetString()));

    /// <summary>
    /// Elements that are not integers are skipped, so a string "643" inside countryIds does not
    /// match.
    /// </summary>
    static bool Contains(System.Text.Json.JsonElement parent, string property, int value)
    {
        if (!parent.TryGetProperty(property, out var arr) || arr.ValueKind != System.Text.Json.JsonValueKind.Array)
            return false;
        foreach (var item in arr.EnumerateArray())
            if (TryInt(item, out var v) && v == value) return true;
        return false;
    }

    /// <summary>
    /// Disposing the timer first stops new polls from starting. A poll already in flight can still
    /// fail on the disposed HttpClient, and that failure lands in its catch.
    /// </summary>
    public void Dispose()
    {
        _timer?.Dispose();
        _http.Dispose();
    }
}
