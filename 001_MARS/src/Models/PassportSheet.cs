/*
 * Converts between a SitePassport and a sheet given as rows of cells: Parse reads a sheet and
 * Render builds one. Parse walks the rows in order and keeps a list of column blocks. A row whose
 * filled cells are all section titles replaces that list; every other row is cut into block
 * slices, and each slice goes to the object, access or table parser chosen by the block key. Table
 * blocks collect header rows until their first data row, which fixes a column map for the rest of
 * the block. Render writes the marker in A1, then each section as a title row, a column-name row
 * and data rows, using the same titles and column names Parse looks up.
 */
namespace MARS.Models;

/// <summary>Лист «Паспорт объекта» в книге объекта: разбор местных правок и сборка листа по модели.</summary>
public static class PassportSheet
{
    /// <summary>Маркер MARS в ячейке A1 листа.</summary>
    public const string Marker = "MARS · Паспорт объекта";

    /// <summary>
    /// Column range of one section within a row, plus header state that Parse keeps across rows
    /// until the next section-title row replaces the blocks. Start is inclusive and End is
    /// exclusive; int.MaxValue lets the last block run to the end of every row. Headers maps a
    /// slice-relative column to its header text. Map is built on the first data row and maps each
    /// slice column to a section column, or to -1.
    /// </summary>
    private sealed class Block
    {
        public string Key = "";
        public int Start;
        public int End = int.MaxValue;
        public readonly Dictionary<int, string> Headers = new();
        public int[]? Map;
    }

    /// <summary>
    /// Render writes this third in the first row, after the marker and the site name.
    /// </summary>
    private const string MarkerHint =
        "Правьте значения здесь или в MARS. " +
        "Заголовки разделов и колонок не переименовывайте — по ним MARS читает лист.";

    private static readonly Dictionary<string, string> BlockTitles = BuildBlockTitles();
    /// <summary>
    /// Maps each normalized section title to its section key, so a title cell names a block; the
    /// extra entries accept other spellings for the cash, pc, wifi and isp sections.
    /// </summary>
    private static Dictionary<string, string> BuildBlockTitles()
    {
        var titles = new Dictionary<string, string>();
        foreach (var def in SitePassport.Sections)
            titles[SitePassport.Norm(def.Title)] = def.Key;
        titles["кассовый моноблок"] = "cash";
        titles["пк, ноутбук"] = "pc";
        titles["пк/ноутбук"] = "pc";
        titles["wifi точки доступа"] = "wifi";
        titles["провайдеры интернет"] = "isp";
        return titles;
    }

    /// <summary>
    /// Maps normalized captions in the object block to stored field keys, letting several spellings
    /// share one key: 'юр. лицо' and 'юрлицо' both give 'Юрлицо'. A caption missing here can still
    /// match a fixed row of the first section in ParseObjectRow.
    /// </summary>
    private static readonly Dictionary<string, string> ObjectLabels = new()
    {
        ["наименование"] = "Наименование", ["юрлицо"] = "Юрлицо", ["юр. лицо"] = "Юрлицо",
        ["адрес"] = "Адрес", ["номер телефон локальный"] = "Телефон локальный",
        ["номер телефона локальный"] = "Телефон локальный", ["телефон локальный"] = "Телефон локальный",
        ["номер менеджера"] = "Телефон менеджера", ["телефон менеджера"] = "Телефон менеджера",
        ["номер управляющего"] = "Телефон управляющего", ["телефон управляющего"] = "Телефон управляющего",
        ["инн"] = "ИНН",
    };

    /// <summary>Групповые заголовки из бумажных таблиц (объединённые ячейки) — это не данные,
    /// а надписи над группой столбцов; разбор их пропускает.</summary>
    private static readonly HashSet<string> GroupWords = new()
    {
        "подключение", "wifi сеть 1", "wifi сеть 2", "идентификация", "подключение и настройка",
        "ос и по", "сервера dns", "доступ в личный кабинет",
        "поле", "значение", "сервис", "название", "логин", "пароль", "адрес и порт",
    };

    /// <summary>Псевдонимы колонок: слева — имя колонки раздела, справа — нормализованные имена,
    /// которые пишут в бумажных таблицах.</summary>
    private static readonly Dictionary<string, string[]> ColumnAliases = new()
    {
        ["ОС"] = ["операционная система"],
        ["AnyDesk ID"] = ["anydesk"], ["AnyDesk"] = ["anydesk id"],
        ["AnyDesk пароль"] = ["anydesk pass", "anydesk пароль", "пароль anydesk"],
        ["IP"] = ["ip адрес", "ip-адрес"], ["IP-адрес"] = ["ip адрес", "ip"],
        ["Внутренний IP"] = ["ip внутренний"], ["Внешний IP"] = ["ip внешний"],
        ["MAC"] = ["mac адрес", "mac-адрес"],
        ["Инв. № / имя ПК"] = ["инвен. №/имя пк", "инвен. номер/имя пк", "инв. №/имя пк", "имя пк", "инвентарный номер"],
        ["Домен"] = ["domain"], ["Серийный номер"] = ["серийный №", "s/n"],
        ["ЗН ККМ"] = ["заводской номер ккм"], ["S/N ФН"] = ["sn фн", "серийный номер фн"],
        ["ФИО пользователя"] = ["пользователь", "фио"], ["Пароль AD/TV"] = ["пароль ad/tv", "пароль anydesk/teamviewer"],
        ["Код продукта ОС"] = ["код-продукта", "код продукта"], ["Код продукта Office"] = ["код-продукта", "код продукта"],
        ["Код продукта КП"] = ["код-продукта", "код продукта"],
        ["Wi-Fi 1"] = ["название", "wifi сеть 1", "ssid"], ["Пароль Wi-Fi 1"] = ["пароль"], ["Частота 1"] = ["частота"],
        ["Wi-Fi 2"] = ["название", "wifi сеть 2", "ssid"], ["Пароль Wi-Fi 2"] = ["пароль"], ["Частота 2"] = ["частота"],
        ["Wi-Fi"] = ["название", "wifi сеть 1", "ssid"], ["Пароль Wi-Fi"] = ["пароль"],
        ["Назначение / порт"] = ["назначение/порт", "назначение"],
        ["DNS 1"] = ["dns1", "сервера dns", "dns"], ["DNS 2"] = ["dns2"],
        ["ЛК: ссылка"] = ["ссылка", "лк ссылка"], ["ЛК: логин"] = ["логин", "лк логин"], ["ЛК: пароль"] = ["пароль", "лк пароль"],
        ["RTSP / примечание"] = ["rtsp", "примечание", "rtsp/примечание"],
        ["Адрес и порт"] = ["адрес", "адрес:порт"],
        ["RustDesk ID"] = ["rustdesk", "rust desk", "rustdesk id", "ктоid", "кто id"],
    };

    /// <summary>
    /// True only when A1, trimmed, equals Marker exactly and case-sensitively. An empty sheet or an
    /// empty first row gives false without reading any cell.
    /// </summary>
    public static bool HasMarker(IList<IList<object>> rows) =>
        rows.Count > 0 && rows[0].Count > 0 && string.Equals(Cell(rows[0], 0), Marker, StringComparison.Ordinal);

    /// <summary>
    /// Before any title row, columns 0–5 are read as the object block and column 6 onward as the
    /// access block. Cells are stringified and trimmed first, so whitespace-only cells count as
    /// empty. A section is written to passport.Data only when something was read for it.
    /// </summary>
    public static SitePassport Parse(IList<IList<object>> rows)
    {
        var passport = new SitePassport();
        var objectFields = new Dictionary<string, string>();
        var access = new Dictionary<string, string[]>();
        var tables = new Dictionary<string, List<string[]>>();
        var blocks = new List<Block>{new() {Key = "object", Start = 0, End = 6}, new() {Key = "access", Start = 6}};
        foreach (var cells in rows.Select(r => r.Select(c => c?.ToString()?.Trim() ?? "").ToArray()))
        {
            var filled = Enumerable.Range(0, cells.Length).Where(i => cells[i].Length > 0).ToList();
            if (filled.Count == 0)
                continue;
            // Строка-шапка раздела: все заполненные ячейки — названия разделов
            if (filled.All(i => BlockTitles.ContainsKey(SitePassport.Norm(cells[i]))))
            {
                // Each title starts a block at its own column. Titles in columns 0 and 4 give
                // blocks [0,4) and [4, end of row). The new Block objects drop any headers and
                // maps learned before.
                blocks = filled.Select(i => new Block{Key = BlockTitles[SitePassport.Norm(cells[i])], Start = i})
                    .ToList();
                for (var i = 0; i + 1 < blocks.Count; i++)
                    blocks[i].End = blocks[i + 1].Start;
                continue;
            }
            foreach (var block in blocks)
            {
                // A block that starts past the end of a short row is skipped, and a slice with
                // only empty cells never reaches the parsers.
                var end = Math.Min(block.End, cells.Length);
                if (block.Start >= end)
                    continue;
                var slice = cells[block.Start..end];
                if (slice.All(c => c.Length == 0))
                    continue;
                switch (block.Key)
                {
                    case "object": ParseObjectRow(slice, objectFields); break;
                    case "access": ParseAccessRow(slice, access); break;
                    default: ParseTableRow(block, slice, tables); break; // прочие разделы — таблицы по шапке
                }
            }
        }
        // Object fields become [key, value] pairs, and access entries keep dictionary order. A
        // later row with the same field or service overwrites the earlier value.
        if (objectFields.Count > 0)
            passport.Data["object"] = objectFields.Select(p => new[] {p.Key, p.Value}).ToList();
        if (access.Count > 0)
            passport.Data["access"] = access.Values.ToList();
        foreach (var (key, data) in tables)
            passport.Data[key] = data;
        return passport;
    }

    /// <summary>Строка основной информации: подпись поля → ключ (по ObjectLabels или по строкам каркаса раздела).
    /// Значение — первая непустая из пяти ячеек справа от подписи.</summary>
    private static void ParseObjectRow(string[] slice, Dictionary<string, string> target)
    {
        var field = slice[0];
        var norm = SitePassport.Norm(field);
        // An explicit caption wins. Otherwise the caption must equal, after Norm, one of the first
        // section's fixed rows, and that fixed-row text becomes the key.
        var key = ObjectLabels.TryGetValue(norm, out var mapped)
            ? mapped
            : SitePassport.Sections[0].FixedRows!.FirstOrDefault(l => SitePassport.Norm(l) == norm);
        if (key is null)
            return;
        // For a known caption with slice [caption, "", "", "v"], the value is "v". Cells more than
        // five past the caption are ignored, and a caption with no value leaves any earlier value
        // in place.
        var value = slice.Skip(1).Take(5).FirstOrDefault(c => c.Length > 0);
        if (value is not null)
            target[key] = value;
    }

    /// <summary>Доступ в личный кабинет: строка «сервис + ссылка + логин + пароль». Привязка по первой
    /// ячейке — подписи сервиса из строк каркаса раздела; строка с неизвестным сервисом пропускается.</summary>
    private static void ParseAccessRow(string[] slice, Dictionary<string, string[]> target)
    {
        // Only services listed as fixed rows of the second section are accepted, compared with
        // SitePassport.Same. The fixed-row text, not the sheet text, becomes the key.
        var label = SitePassport.Sections[1].FixedRows!.FirstOrDefault(s => SitePassport.Same(s, slice[0]));
        if (label is null)
            return;
        // At turns missing link, login or password cells into empty strings, so every stored entry
        // has four cells.
        target[label] = [label, At(slice, 1), At(slice, 2), At(slice, 3)];
    }

    /// <summary>Таблицы по колонкам: строка из одних заголовков до первой строки данных — шапка;
    /// строка с данными раскладывается по колонкам раздела по карте шапки; строка без значений пропускается.</summary>
    private static void ParseTableRow(Block block, string[] slice, Dictionary<string, List<string[]>> tables)
    {
        // The section definition is looked up by block key on each call; First throws if no
        // section has that key.
        var def = SitePassport.Sections.First(s => s.Key == block.Key);
        var filled = Enumerable.Range(0, slice.Length).Where(i => slice[i].Length > 0).ToList();
        // Header rows are recognized only while no map exists. Several header rows, such as a
        // group row above a column row, merge into Headers, and later text at the same index
        // replaces earlier text. After a data row builds the map, header-like rows are read as
        // data.
        if (block.Map is null && filled.All(i => IsHeaderWord(def, SitePassport.Norm(slice[i]))))
        {
            foreach (var i in filled)
                block.Headers[i] = slice[i];
            return;
        }
        // The map is sized from the first data row and kept for every later row of the block;
        // cells beyond its length are dropped.
        block.Map ??= BuildMap(def, block.Headers, slice.Length);
        // The row is sized to the section's columns, and positions that receive nothing stay null
        // rather than empty.
        var row = new string[def.Columns.Length];
        var any = false;
        for (var i = 0; i < slice.Length && i < block.Map.Length; i++)
        {
            var k = block.Map[i];
            if (k >= 0 && slice[i].Length > 0)
            {
                row[k] = slice[i];
                any = true;
            }
        }
        // A row whose filled cells all fall in unmapped columns adds nothing.
        if (!any)
            return;
        if (!tables.TryGetValue(def.Key, out var list))
            tables[def.Key] = list = [];
        list.Add(row);
    }

    /// <summary>Колонка исходной шапки → колонка раздела: с шапкой — по её заголовкам и псевдонимам,
    /// без шапки — позиционно.</summary>
    private static int[] BuildMap(SitePassport.SectionDef def, Dictionary<int, string> headers, int width)
    {
        // The map covers both the data row and the furthest header column.
        var map = new int[Math.Max(width, headers.Count == 0 ? 0 : headers.Keys.Max() + 1)];
        // Without headers, columns map by position: three section columns and a five-cell row give
        // [0,1,2,-1,-1].
        if (headers.Count == 0)
        {
            for (var i = 0; i < map.Length; i++)
                map[i] = i < def.Columns.Length ? i : -1;
            return map;
        }
        Array.Fill(map, -1);
        var used = new bool[def.Columns.Length];
        // Headers are matched left to right, each taking the first unused section column whose
        // name or alias equals it. A repeated header such as 'пароль' therefore fills successive
        // columns that share that alias. A header with no free match stays -1.
        foreach (var (index, name) in headers.OrderBy(h => h.Key))
        {
            var norm = SitePassport.Norm(name);
            for (var k = 0; k < def.Columns.Length; k++)
            {
                if (used[k] || !IsAlias(def, k, norm))
                    continue;
                used[k] = true;
                if (index < map.Length)
                    map[index] = k;
                break;
            }
        }
        return map;
    }

    /// <summary>
    /// Compares the normalized column name or one of its aliases. Aliases are keyed by the exact
    /// column name, so the lookup uses the column text without Norm.
    /// </summary>
    private static bool IsAlias(SitePassport.SectionDef def, int column, string norm) =>
        SitePassport.Norm(def.Columns[column]) == norm
        || (ColumnAliases.TryGetValue(def.Columns[column], out var aliases) && aliases.Contains(norm));

    /// <summary>Слово — шапка колонки (свои заголовки + заголовки бумажных таблиц + групповые),
    /// а не данные.</summary>
    private static bool IsHeaderWord(SitePassport.SectionDef def, string norm) =>
        GroupWords.Contains(norm)
        || Enumerable.Range(0, def.Columns.Length).Any(i => IsAlias(def, i, norm));

    /// <summary>Сборка листа из паспорта: в первой строке маркер MARS, имя объекта и подсказка;
    /// далее разделы блоками (заголовок + шапка + данные), между блоками пустые строки.
    /// Ширина листа — max(4, колонок в разделах).</summary>
    public static IList<IList<object>> Render(SitePassport passport, string siteName)
    {
        // Every row gets the same width, never fewer than four cells.
        var width = Math.Max(4, SitePassport.Sections.Max(s => s.Columns.Length));
        // The marker row comes first so HasMarker finds it in A1, followed by one blank row.
        var output = new List<IList<object>>
        {
            Row(width, Marker, siteName, MarkerHint),
            Row(width),
        };
        foreach (var def in SitePassport.Sections)
        {
            // Each section is written as its title alone in a row, then a row of its column names,
            // its data rows and a trailing blank row. A lone title is what Parse treats as a
            // section-title row.
            output.Add(Row(width, def.Title));
            output.Add(Row(width, def.Columns));
            foreach (var cells in passport.Rows(def))
            {
                // Пустая строка таблицы на лист не пишется; у разделов с фиксированными строками
                // пустые строки остаются.
                if (def.FixedRows is null && cells.All(string.IsNullOrWhiteSpace))
                    continue;
                output.Add(Row(width, cells));
            }
            output.Add(Row(width));
        }
        return output;
    }

    /// <summary>
    /// Pads with empty strings or truncates to the width; null cells become empty strings, and
    /// cells past the width are lost.
    /// </summary>
    private static IList<object> Row(int width, params string[] cells) =>
        Enumerable.Range(0, width).Select(i => (object)(i < cells.Length ? cells[i] ?? "" : "")).ToList();

    /// <summary>
    /// An out-of-range index or a null cell gives an empty string; other values are trimmed.
    /// </summary>
    private static string Cell(IList<object> row, int i) =>
        i >= row.Count ? "" : row[i]?.ToString()?.Trim() ?? "";

    /// <summary>
    /// Gives an empty string for positions past the slice end.
    /// </summary>
    private static string At(string[] cells, int i) => i >= cells.Length ? "" : cells[i];
}
