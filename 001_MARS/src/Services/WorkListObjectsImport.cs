namespace MARS.Services;

using System.Text.RegularExpressions;
using MARS.Models;

/// <summary>
/// Загрузка перечня объектов обслуживания из листа «MARS» гугл-таблицы и его
/// сопоставление с базой МАРС.
/// </summary>
/// <remarks>
/// ID объекта — ключ связки; юрлицо, ИНН, адрес и наименование паспорта
/// заполняются только в пустую ячейку и не перезаписываются; строка без юрлица
/// и ИНН пропускается, а строке без ИНН он берётся у других строк с тем же
/// юрлицом; записи, которых нет в перечне, не трогаются.
/// </remarks>
public static class WorkListObjectsImport
{
    public const string SpreadsheetId = "YOUR_SPREADSHEET_ID";
    public const string ListSheetTitle = "MARS";

    /// <summary>
    /// Строки перечня. Шапка ищется в первых пяти строках, колонки — по её
    /// заголовкам; без шапки берутся стандартные колонки A–I.
    /// </summary>
    public static List<ListRow> ParseList(IList<IList<object>> rows)
    {
        var cols = new Columns();
        var dataStart = 0;
        for (var i = 0; i < Math.Min(rows.Count, 5); i++)
        {
            if (!TryReadHeader(rows[i], out var header)) continue;
            cols = header;
            dataStart = i + 1;
            break;
        }

        var result = new List<ListRow>();
        for (var i = dataStart; i < rows.Count; i++)
        {
            var raw = rows[i];
            string Cell(int index) => index >= 0 && index < raw.Count ? raw[index]?.ToString() ?? "" : "";

            var name = CleanName(Cell(cols.Name));
            if (name.Length == 0) continue;
            result.Add(new ListRow(Cell(cols.Id).Trim(), Cell(cols.Type).Trim(), name,
                CleanLegal(Cell(cols.Legal)), Digits(Cell(cols.Inn)),
                CleanAddress(Cell(cols.Address)), Collapse(Cell(cols.Service))));
        }
        return result;
    }

    private static bool TryReadHeader(IList<object> row, out Columns cols)
    {
        cols = new Columns { Id = -1, Type = -1, Name = -1, Legal = -1, Inn = -1, Address = -1, Service = -1 };
        for (var i = 0; i < row.Count; i++)
        {
            var h = Collapse(row[i]?.ToString() ?? "").ToLowerInvariant().Replace('ё', 'е');
            if (h.Length == 0) continue;
            if (cols.Id < 0 && h.StartsWith("id")) cols.Id = i;
            else if (cols.Type < 0 && h.Contains("тип объекта")) cols.Type = i;
            else if (cols.Name < 0 && h.Contains("название")) cols.Name = i;
            else if (cols.Legal < 0 && Regex.IsMatch(h, @"юр\.?\s*лиц")) cols.Legal = i;
            else if (cols.Inn < 0 && h.StartsWith("инн")) cols.Inn = i;
            else if (cols.Address < 0 && h.StartsWith("адрес")) cols.Address = i;
            else if (cols.Service < 0 && h.Contains("обслуживан")) cols.Service = i;
        }
        return cols.Name >= 0 && (cols.Legal >= 0 || cols.Inn >= 0 || cols.Id >= 0);
    }

    /// <summary>Строка перечня после очистки (внутренности ячеек).</summary>
    public sealed record ListRow(string ExternalId, string Type, string Name,
        string LegalName, string Inn, string Address, string ServiceType)
    {
        /// <summary>Тип «DR» — объект сети Дринкит.</summary>
        public bool IsSolrilor => Type.Equals("DR", StringComparison.OrdinalIgnoreCase);
        public bool IsNorlalor => Type.Equals("DDP", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Имя объекта: для типа «DR» — название как есть, если оно уже с
        /// префиксом сети (<see cref="IsSolrilorName"/>), иначе «DR Название»;
        /// для типа «DDP» — «DDP Название», если префикса ещё нет; прочее — как есть.
        /// </summary>
        public string SiteName
        {
            get
            {
                if (IsSolrilor)
                    return IsSolrilorName(Name) ? Name : "DR " + Name;
                if (IsNorlalor && !Regex.IsMatch(Name, @"^\s*(ddp|ддп)\s", RegexOptions.IgnoreCase))
                    return "DDP " + Name;
                return Name;
            }
        }
    }

    /// <summary>Один объект перечня с решениями по связке, клиенту и имени.</summary>
    public sealed class SitePlan
    {
        public ListRow Row { get; init; } = null!;
        /// <summary>Идентификатор объекта в базе: найденный или новый.</summary>
        public Guid SiteId { get; init; }
        public Guid ClientId { get; init; }
        /// <summary>Имя клиента — для отчёта.</summary>
        public string ClientName { get; init; } = "";
        public bool CreateSite { get; init; }
        /// <summary>Объект найден, но в перечне у него другой клиент или название.</summary>
        public bool UpdateSite { get; init; }
        public string? OldName { get; init; }
        /// <summary>Лист объекта или null, если он не найден.</summary>
        public string? SheetTitle { get; init; }
        public bool LinkSheet { get; init; }
        /// <summary>Паспорт к записи или null, если менять нечего.</summary>
        public SitePassport? Passport { get; init; }
    }

    /// <summary>
    /// План загрузки. <see cref="IsEmpty"/> — записывать нечего.
    /// </summary>
    public sealed class Plan
    {
        public List<NewClient> NewClients { get; } = [];
        public List<SitePlan> Sites { get; } = [];
        /// <summary>Пропущенные строки перечня с причинами.</summary>
        public List<string> Skipped { get; } = [];

        public int NewSites => Sites.Count(s => s.CreateSite);
        public int UpdatedSites => Sites.Count(s => s.UpdateSite);
        public int Linked => Sites.Count(s => s.LinkSheet);
        public int PassportWrites => Sites.Count(s => s.Passport != null);
        public bool IsEmpty => NewClients.Count == 0 && NewSites == 0 && UpdatedSites == 0 && PassportWrites == 0;
    }

    public sealed record NewClient(Guid Id, string Name, string Inn);

    /// <summary>
    /// План загрузки: строки перечня сопоставляются с клиентами и объектами
    /// базы, для каждой строится паспорт к записи.
    /// </summary>
    public static Plan BuildPlan(IReadOnlyList<ListRow> list,
        IReadOnlyList<Client> clients, IReadOnlyList<Site> sites,
        IReadOnlyCollection<string> sheetTitles, IReadOnlyDictionary<Guid, SitePassport> passports)
    {
        var plan = new Plan();
        var taken = sheetTitles.GroupBy(SiteKey).ToDictionary(g => g.Key, g => g.First());
        var rows = new List<ListRow>();
        var seen = new HashSet<string>();
        var seenId = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var r in list)
        {
            var head = r.ExternalId.Length > 0 ? r.ExternalId : r.Name;
            if (r.LegalName.Length == 0 && r.Inn.Length == 0)
                plan.Skipped.Add(head + ": не указано юр. лицо");
            else if (!seen.Add(SiteKey(r.SiteName)) || (r.ExternalId.Length > 0 && !seenId.Add(r.ExternalId)))
                plan.Skipped.Add(head + ": «" + r.SiteName + "» повторяется в реестре");
            else
                rows.Add(r);
        }

        // Строка без ИНН получает ИНН другой строки с тем же юрлицом.
        var innByLegal = new Dictionary<string, string>();
        foreach (var r in rows)
            if (ValidInn(r.Inn) && r.LegalName.Length > 0) innByLegal.TryAdd(Key(r.LegalName), r.Inn);
        string Inn(ListRow r) => ValidInn(r.Inn) ? r.Inn : innByLegal.GetValueOrDefault(Key(r.LegalName), "");
        string GroupKey(ListRow r)
        {
            var inn = Inn(r);
            return inn is { Length: > 0 } ? "inn:" + inn : "name:" + Key(r.LegalName);
        }

        // Тип обслуживания — из строки перечня, если задан; иначе единственный
        // тип, указанный у других строк того же клиента.
        var serviceByClient = rows.GroupBy(GroupKey)
            .ToDictionary(g => g.Key, g =>
            {
                var values = g.Select(r => r.ServiceType).Where(s => s.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                return values.Count == 1 ? values[0] : "";
            });

        var clientsByInn = clients.Where(c => ValidInn(Digits(c.Inn ?? ""))).GroupBy(c => Digits(c.Inn))
            .ToDictionary(g => g.Key, g => g.First());
        var clientsByName = clients.GroupBy(c => Key(c.Name))
            .ToDictionary(g => g.Key, g => g.First());
        var newClients = new Dictionary<string, NewClient>();
        (Guid Id, string Name) Resolve(ListRow r)
        {
            if (Inn(r) is { Length: > 0 } inn && clientsByInn.TryGetValue(inn, out var c))
                return (c.Id, c.Name);
            var name = r.LegalName.Length > 0 ? r.LegalName : "ИНН " + Inn(r);
            if (clientsByName.TryGetValue(Key(name), out c)) return (c.Id, c.Name);
            var key = GroupKey(r);
            if (!newClients.TryGetValue(key, out var fresh))
            {
                fresh = new NewClient(Guid.NewGuid(), name, Inn(r));
                newClients[key] = fresh;
                plan.NewClients.Add(fresh);
            }
            return (fresh.Id, fresh.Name);
        }

        // Кому строка перечня принадлежит: по «ID объекта» паспорта — однозначно;
        // иначе по имени, но только если в базе одна одноимённая запись.
        var matched = new Site?[rows.Count];
        var claimed = new HashSet<Guid>();
        var sitesById = sites.ToDictionary(s => s.Id);
        var idToSite = new Dictionary<string, Site>(StringComparer.OrdinalIgnoreCase);
        foreach (var (id, p) in passports)
        {
            var externalId = p.ObjectField("ID объекта");
            if (externalId != null && sitesById.TryGetValue(id, out var s)) idToSite.TryAdd(externalId, s);
        }
        for (var i = 0; i < rows.Count; i++)
        {
            if (rows[i].ExternalId.Length > 0 && idToSite.TryGetValue(rows[i].ExternalId, out var hit) && claimed.Add(hit.Id))
                matched[i] = hit;
        }
        var byName = sites.GroupBy(s => SiteKey(s.Name)).Where(g => g.Count() == 1)
            .ToDictionary(g => g.Key, g => g.First());
        for (var i = 0; i < rows.Count; i++)
        {
            if (matched[i] != null) continue;
            if (byName.TryGetValue(SiteKey(rows[i].SiteName), out var s) && claimed.Add(s.Id))
                matched[i] = s;
        }

        // Остальные — по имени без префиксов сети и города, если совпадение однозначно.
        var byNoCityKey = sites.Where(s => !claimed.Contains(s.Id))
            .GroupBy(s => (IsSolrilorName(s.Name), NoCityKey(s.Name)))
            .ToDictionary(g => g.Key, g => g.ToList());
        foreach (var g in Enumerable.Range(0, rows.Count).Where(i => matched[i] == null)
                     .GroupBy(i => (rows[i].IsSolrilor, NoCityKey(rows[i].SiteName))))
        {
            var (key, idx) = (g.Key, g.ToList());
            if (idx.Count != 1 || key.Item2.Length == 0 || !byNoCityKey.TryGetValue(key, out var one) || one.Count != 1) continue;
            matched[idx[0]] = one[0];
            claimed.Add(one[0].Id);
        }

        foreach (var (r, i) in rows.Select((x, i) => (x, i)))
        {
            var (clientId, clientName) = Resolve(r);
            var site = matched[i];
            var siteId = site?.Id ?? Guid.NewGuid();
            var sheet = FindSheet(r, taken);
            passports.TryGetValue(siteId, out var current);

            var service = r.ServiceType.Length > 0 ? r.ServiceType : serviceByClient[GroupKey(r)];
            var (passport, linkSheet) = PlanPassport(current, r, Inn(r), service, sheet);
            plan.Sites.Add(new SitePlan
            {
                Row = r, SiteId = siteId, ClientId = clientId, ClientName = clientName,
                CreateSite = site == null,
                UpdateSite = site != null && (site.ClientId != clientId || site.Name != r.SiteName),
                OldName = site != null && site.Name != r.SiteName ? site.Name : null,
                SheetTitle = sheet, LinkSheet = linkSheet,
                Passport = passport,
            });
        }
        return plan;
    }

    /// <summary>
    /// Паспорт объекта по строке перечня: ID объекта, тип объекта и тип
    /// обслуживания перезаписываются; наименование, юрлицо, ИНН и адрес
    /// ставятся только в пустую ячейку; лист привязывается, если привязки ещё
    /// нет. Null — если менять нечего.
    /// </summary>
    private static (SitePassport?, bool) PlanPassport(SitePassport? current, ListRow row, string inn, string service, string? sheet)
    {
        var p = current != null ? SitePassport.FromJson(current.ToJson()) : new SitePassport();
        var changed = false;
        var linkSheet = false;
        if (p.Sheet == null && sheet != null)
        {
            p.Sheet = new SitePassport.SheetLink { SpreadsheetId = SpreadsheetId, SheetTitle = sheet };
            changed = linkSheet = true;
        }

        var section = SitePassport.Sections[0];
        var fields = p.Rows(section);

        void Set(string label, string value, bool overwrite)
        {
            if (value.Length == 0) return;
            var cells = fields.First(f => f[0] == label);
            var existing = cells[1] ?? "";
            if (existing == value || (!overwrite && existing.Trim().Length > 0)) return;
            cells[1] = value;
            changed = true;
        }

        Set("ID объекта", row.ExternalId, overwrite: true);
        Set("Тип объекта", row.Type, overwrite: true);
        Set("Тип обслуживания", service, overwrite: true);
        Set("Наименование", row.SiteName, overwrite: false);
        Set("Юрлицо", row.LegalName, overwrite: false);
        Set("ИНН", inn, overwrite: false);
        Set("Адрес", row.Address, overwrite: false);

        if (!changed) return (null, false);
        p.Data[section.Key] = fields;
        return (p, linkSheet);
    }

    /// <summary>
    /// Лист объекта по имени из перечня: перебираются варианты имени с
    /// префиксами сети и сокращениями городов.
    /// </summary>
    public static string? FindSheet(ListRow row, IReadOnlyDictionary<string, string> tabsBySiteKey)
    {
        var name = row.Name;
        var variants = new List<string>();
        if (row.IsSolrilor)
        {
            var stripped = Regex.Replace(name, @"^(дринкит|solrilor|dr)\s*", "", RegexOptions.IgnoreCase);
            var noCity = Regex.Replace(stripped, @"^(мск|msk)\s*", "", RegexOptions.IgnoreCase);
            variants.AddRange([name, "Дринкит " + stripped, "Дринкит " + noCity,
                "Solrilor " + stripped, "DR " + stripped, "DR " + Translit(stripped), "Дринкит " + Translit(stripped)]);
        }
        else
        {
            variants.AddRange([name, "DDP " + name, "Додо " + name, "DDP " + Translit(name)]);
            if (name.Contains("сыктывкар", StringComparison.OrdinalIgnoreCase))
                variants.Add(Regex.Replace(name, "сыктывкар", "Сык", RegexOptions.IgnoreCase));
        }
        foreach (var v in variants)
            if (tabsBySiteKey.TryGetValue(SiteKey(v), out var tab)) return tab;
        return null;
    }

    private static bool IsSolrilorName(string s) =>
        s.Contains("дринкит", StringComparison.OrdinalIgnoreCase)
        || s.Contains("solrilor", StringComparison.OrdinalIgnoreCase)
        || Regex.IsMatch(s, @"^\s*dr\s", RegexOptions.IgnoreCase);

    /// <summary>Ключ имени для сравнения: нижний регистр, «ё» → «е», разделители — одиночные пробелы.</summary>
    public static string SiteKey(string s) => Regex.Replace(
        s.ToLowerInvariant().Replace('ё', 'е'), @"[^\p{L}\p{Nd}]+", " ").Trim();

    private static string NoCityKey(string s) => Regex.Replace(SiteKey(s),
        @"^((ddp|ддп|додо|dr|дринкит|solrilor)\s+)?((мск|msk|москва|спб|spb)\s+)?", "");

    /// <summary>Ключ юрлица: нижний регистр, «ё» → «е», только буквы и цифры.</summary>
    public static string Key(string s) => Regex.Replace(s.ToLowerInvariant().Replace('ё', 'е'),
        @"[^\p{L}\p{Nd}]", "");

    private static bool ValidInn(string inn) => inn.Length is 10 or 12;

    private static string Digits(string s) => new(s.Where(char.IsDigit).ToArray());

    /// <summary>Колонки листа; индексы со стартовыми значениями — файл без шапки: A–I.</summary>
    private sealed class Columns
    {
        public int Id, Service = 8;
        public int Type = 1, Name = 2, Legal = 4, Inn = 5, Address = 6;
    }

    private static string Collapse(string s) => Regex.Replace(s, @"\s+", " ").Trim();

    /// <summary>Название объекта — пробелы вокруг дефиса убираются.</summary>
    private static string CleanName(string s) => Regex.Replace(Collapse(s), @"\s*-\s*", "-");

    /// <summary>
    /// Юрлицо — с пробелом между формой организации и кавычкой («ООО "Сити-С"»);
    /// непарная кавычка в конце убирается.
    /// </summary>
    private static string CleanLegal(string s)
    {
        s = Regex.Replace(Collapse(s), @"^(ООО|ОАО|ЗАО|ПАО|АО|ИП)(?=[«""])", "$1 ");
        if (s.Count(c => c == '"') % 2 == 1 && s.EndsWith('"')) s = s[..^1].TrimEnd();
        return s;
    }

    /// <summary>Адрес — повторные запятые сливаются, после запятой ставится пробел, крайние запятые убираются.</summary>
    private static string CleanAddress(string s) =>
        Regex.Replace(Regex.Replace(Collapse(s), @"(\s*,)+", ","), @",(?=\S)", ", ").Trim(' ', ',');

    /// <summary>Сокращения городов латиницей: «мск» → «MSK», «спб» → «SPB».</summary>
    private static string Translit(string s) => Regex.Replace(Regex.Replace(s, "мск", "MSK", RegexOptions.IgnoreCase), "спб", "SPB", RegexOptions.IgnoreCase);
}
