/*
 * Keeps a site's passport as named sections of string-cell rows, with a fixed catalog of section
 * layouts in Sections. Data maps a section key to its stored rows. Rows lays those rows over a
 * section's layout, lining up fixed-label sections by label, and ObjectField reads single values
 * through it. FromJson and ToJson move the whole passport to and from JSON, while ParseTsv and
 * ToTsv convert tab-separated text, and ParseTemplate hands parsed rows to PassportSheet.Parse.
 * Label matching goes through Norm, so case, extra spacing, double quotes and trailing colons do
 * not matter.
 */
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace MARS.Models;

/// <summary>
/// Паспорт объекта — секции таблицы (объект, доступы, устройства, сеть),
/// каждая хранится как набор строк ячеек. Сериализуется в JSON и TSV.
/// </summary>
public sealed class SitePassport
{
    /// <summary>Ключ секции скана сети.</summary>
    public const string NetworkSectionKey = "network";

    /// <summary>
    /// Shared last column of both the cash and pc layouts.
    /// </summary>
    public const string RustDeskColumn = "RustDesk ID";

    /// <summary>Привязка паспорта к таблице; null — таблица не привязана.</summary>
    [JsonProperty("sheet", NullValueHandling = NullValueHandling.Ignore)]
    public SheetLink? Sheet { get; set; }

    /// <summary>Данные паспорта: ключ секции → строки ячеек.</summary>
    [JsonProperty("sections")]
    public Dictionary<string, List<string[]>> Data { get; set; } = new Dictionary<string, List<string[]>>();

    /// <summary>
    /// Serialized as "id" and "title"; both default to empty strings rather than null.
    /// </summary>
    public sealed class SheetLink
    {
        [JsonProperty("id")] public string SpreadsheetId { get; set; } = "";
        [JsonProperty("title")] public string SheetTitle { get; set; } = "";
    }

    /// <summary>
    /// The first entry of Columns is the label column; when FixedRows is set, Rows returns exactly
    /// those labels in that order, one per row.
    /// </summary>
    public sealed record SectionDef(
        string Key,
        string Title,
        string[] Columns,
        string[]? FixedRows = null);

    /// <summary>
    /// Секции паспорта в порядке их вывода.
    /// </summary>
    public static readonly SectionDef[] Sections =
    [
        new("object", "Объект", ["Поле", "Значение"],
            ["ID объекта", "Тип объекта", "Наименование", "Юрлицо", "ИНН", "Адрес", "Тип обслуживания",
                "Телефон локальный", "Телефон менеджера", "Телефон управляющего"]),
        new("access", "Админские доступы", ["Сервис", "Логин", "Пароль", "Адрес и порт"],
            ["Домен", "Почта", "Ivideon", "Frontol", "ОФД", "Онлайн 1С"]),
        new("cash", "Кассовые моноблоки",
            ["Название", "Модель", "ОС", "Лицензия FDU", "AnyDesk ID", "AnyDesk пароль", "VPN",
                "Пароль админа", "IP", "MAC", "ЗН ККМ", "РНМ ККМ", "Серийный номер",
                "Инв. № / имя ПК", "Ключ активации", "Домен", "Срок ФН", "S/N ФН", RustDeskColumn]),
        new("pc", "ПК и ноутбуки",
            ["ФИО пользователя", "Телефон", "Модель", "Серийный номер", "Инв. № / имя ПК",
                "AnyDesk", "TeamViewer", "Пароль AD/TV", "VPN", "MAC", "Пароль админа", "Домен",
                "ОС", "Код продукта ОС", "Office", "Код продукта Office",
                "Криптопровайдер", "Код продукта КП", RustDeskColumn]),
        new("router", "Роутер",
            ["Пароль", "Логин", "VPN", "IP", "MAC", "Wi-Fi 1", "Пароль Wi-Fi 1", "Частота 1",
                "Wi-Fi 2", "Пароль Wi-Fi 2", "Частота 2"]),
        new("gateway", "Маршрутизатор", ["Пароль", "Логин", "VPN", "IP"]),
        new("wifi", "Wi-Fi точки доступа",
            ["Назначение", "Пароль", "Логин", "VPN", "IP", "MAC", "Wi-Fi", "Пароль Wi-Fi", "Частота"]),
        new("isp", "Провайдеры интернета",
            ["Назначение / порт", "Провайдер", "Контактный номер", "Номер договора",
                "IP-адрес", "Основной шлюз", "Маска сети", "DNS 1", "DNS 2",
                "Тип подключения", "ЛК: ссылка", "ЛК: логин", "ЛК: пароль"]),
        new("nvr", "Видеорегистраторы",
            ["Модель", "Серийный номер", "Камер подключено", "Внутренний IP", "Внешний IP",
                "Логин", "Пароль", "Порт", "HDD1", "MAC"]),
        new("cameras", "Видеокамеры",
            ["Номер", "Внутренний IP", "Логин", "Пароль", "Серийный номер", "MAC", "Название",
                "RTSP / примечание"]),
        new("network", "Сеть (DORVILOR Scanner)",
            ["IP", "Имя", "MAC", "Производитель", "Тип", "Открытые порты", "Общие папки", "Найдено"]),
    ];

    /// <summary>
    /// A cell containing any of these characters is quoted by ToTsv.
    /// </summary>
    private static readonly char[] TsvSpecial = ['\t', '\n', '\r', '"'];

    /// <summary>Строки секции: для секции с фиксированными полями — по строке на каждое
    /// поле, значения берутся из сохранённой строки с тем же полем; иначе — все
    /// сохранённые строки.</summary>
    public List<string[]> Rows(SectionDef def)
    {
        // A missing section key yields a new empty list that is not added to Data; for a section
        // without FixedRows the stored list itself is returned, so edits to it change Data.
        Data.TryGetValue(def.Key, out var existing);
        existing ??= new List<string[]>();
        if (def.FixedRows == null) return existing;
        // Example: a stored row ["инн:", "7700"] matches the label "ИНН" because both normalize to
        // "инн", giving ["ИНН", "7700"]; only the first match per label is used, and stored rows
        // whose label is not in FixedRows are left out.
        return def.FixedRows.Select(label =>
        {
            var row = new string[def.Columns.Length];
            row[0] = label;
            var found = existing.FirstOrDefault(r => r.Length > 0 && Same(r[0], label));
            // Cells past the end of the stored row stay null, and the stored label text is
            // replaced by the canonical one from FixedRows.
            if (found != null)
                for (var c = 1; c < row.Length && c < found.Length; c++) row[c] = found[c];
            return row;
        }).ToList();
    }

    public static class Fields
    {
        public const string RegistryId = "ID объекта";
        public const string ObjectType = "Тип объекта";
        public const string Name = "Наименование";
        public const string LegalName = "Юрлицо";
        public const string Inn = "ИНН";
        public const string Address = "Адрес";
        public const string ServiceType = "Тип обслуживания";
    }

    /// <summary>
    /// Значение поля вкладки «Объект»; null — поле не задано или ячейка пуста.
    /// </summary>
    public string? ObjectField(string label)
    {
        // Reads the second column of the matching object row; a label absent from the object
        // section's fixed rows also gives null.
        var first = Rows(Sections[0]).FirstOrDefault(r => Same(r[0], label))?[1];
        return string.IsNullOrWhiteSpace(first) ? null : first.Trim();
    }

    /// <summary>Сериализация в JSON.</summary>
    public string ToJson() => JsonConvert.SerializeObject(this);

    /// <summary>
    /// null/пустое/битое → пустой паспорт. После десериализации пустые строки
    /// отбрасываются, а пустые ячейки заменяются на "".
    /// </summary>
    public static SitePassport FromJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return new SitePassport();
        SitePassport? p;
        // Only JsonException and its subclasses are caught, so malformed text yields an empty
        // passport.
        try { p = JsonConvert.DeserializeObject<SitePassport>(json); }
        catch (JsonException) { return new SitePassport(); }
        // The JSON literal null deserializes to null and is treated as empty too.
        if (p == null) return new SitePassport();
        // A "sections": null property leaves Data null, so it is reset here.
        p.Data ??= new Dictionary<string, List<string[]>>();
        // Keys are copied first because the loop writes back into the same dictionary; a null
        // section list becomes empty, null rows are dropped and null cells become empty strings,
        // so callers see no null rows or cells.
        foreach (var key in p.Data.Keys.ToList())
            p.Data[key] = (p.Data[key] ?? new List<string[]>())
                .Where(row => row != null)
                .Select(row => row.Select(cell => cell ?? "").ToArray())
                .ToList();
        return p;
    }

    /// <summary>Загрузка паспорта из текста вкладки (TSV из таблицы) через PassportSheet.Parse.</summary>
    public static SitePassport ParseTemplate(string text)
        => PassportSheet.Parse(ParseTsv(text).Select(r => (IList<object>)r.Cast<object>().ToList()).ToList());

    /// <summary>Минимальный парсер TSV: кавычки, экранирование кавычек, \r.</summary>
    internal static List<string[]> ParseTsv(string text)
    {
        var rows = new List<string[]>();
        var cells = new List<string>();
        var cell = new StringBuilder();
        // inQuotes marks being inside a quoted cell; atCellStart lets a quote open quoting only as
        // a cell's first character, so a quote later in a cell is kept literally.
        var inQuotes = false;
        var atCellStart = true;
        // EndCell and EndRow share the builder and lists above; EndRow closes the current cell
        // first, so every row has at least one cell.
        void EndCell() { cells.Add(cell.ToString()); cell.Clear(); atCellStart = true; }
        void EndRow() { EndCell(); rows.Add(cells.ToArray()); cells.Clear(); }
        for (var i = 0; i < text.Length; i++)
        {
            var ch = text[i];
            if (inQuotes)
            {
                if (ch == '"')
                {
                    // A doubled quote inside quotes is one literal quote; any other quote closes
                    // quoting, and characters after it are appended as plain text.
                    if (i + 1 < text.Length && text[i + 1] == '"') { cell.Append('"'); i++; }
                    else inQuotes = false;
                }
                else cell.Append(ch);
            }
            else
                switch (ch)
                {
                    // Carriage returns outside quotes are dropped so CRLF and LF line ends parse
                    // alike; inside quotes they are kept.
                    case '\r': break;
                    case '"' when atCellStart: inQuotes = true; atCellStart = false; break;
                    case '\t': EndCell(); break;
                    // An empty line in the middle of the text becomes a row with one empty cell.
                    case '\n': EndRow(); break;
                    default: cell.Append(ch); atCellStart = false; break;
                }
        }
        // A last line without a newline still becomes a row, while a trailing newline adds no
        // empty row. Example: a, tab, "b""c", newline gives one row with cells a and b"c.
        if (cell.Length > 0 || cells.Count > 0) EndRow();
        return rows;
    }

    /// <summary>Обратная TSV-сериализация: ячейки со спецсимволами берутся в кавычки,
    /// кавычки в значениях удваиваются.</summary>
    internal static string ToTsv(IEnumerable<string[]> rows)
    {
        var sb = new StringBuilder();
        foreach (var row in rows)
        {
            for (var i = 0; i < row.Length; i++)
            {
                if (i > 0) sb.Append('\t');
                var cell = row[i] ?? "";
                // Example: the cell say "hi" is written as "say ""hi""", which ParseTsv reads back
                // unchanged; null cells are written as empty.
                if (cell.IndexOfAny(TsvSpecial) >= 0)
                    sb.Append('"').Append(cell.Replace("\"", "\"\"")).Append('"');
                else sb.Append(cell);
            }
            // Rows end with CRLF; ParseTsv drops the CR outside quotes.
            sb.Append("\r\n");
        }
        return sb.ToString();
    }

    /// <summary>
    /// Removes double quotes, collapses whitespace runs to one space, trims, strips trailing
    /// colons, trims again and lowercases; example: '  "Wi-Fi  1":' becomes 'wi-fi 1'.
    /// </summary>
    internal static string Norm(string s) =>
        Regex.Replace(s.Replace("\"", ""), @"\s+", " ").Trim().TrimEnd(':').Trim().ToLowerInvariant();

    internal static bool Same(string a, string b) => Norm(a) == Norm(b);
}
