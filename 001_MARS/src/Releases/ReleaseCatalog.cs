using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Xml.Linq;
using Dorvilor.Baserow;
using DORVILOR.License.Releases;

namespace Dorvilor.Releases;

/// <summary>
/// Выпуски продуктов: таблица DORVILOR_Releases (одна текущая строка на продукт — что кассы
/// ставят ночью) и версии, лежащие в папке обновлений (update-{product}-{version}.json).
/// </summary>
public static class ReleaseCatalog
{
    const string Sheet = "DORVILOR_Releases";

    // Поля таблицы в её порядке: продукт, версия, откат ("1"/"0"), кто, когда, заметка.
    static readonly string[] Fields = { "Продукт", "Версия", "Откат", "Кто", "Когда", "Заметка" };

    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    static readonly NumberFormatInfo Comma = new() { NumberDecimalSeparator = "," };

    /// <summary>Текущая строка выпуска продукта.</summary>
    public sealed record ReleaseRow(string Version, bool Rollback, string Who, string When, string Note)
    {
        public Version? Parsed => TryVersion(Version);

        /// <summary>Для человека: «1.2.3 (откат), 2026-01-05 10:00, ivanov».</summary>
        public string Describe() => string.Join(", ", new[] { Version + (Rollback ? " (откат)" : ""), When, Who }.Where(s => s.Length > 0));
    }

    /// <summary>Версия из папки обновлений: манифест, если он прошёл проверку, иначе причина.</summary>
    public sealed record FolderVersion(string Version, bool Ok, string? Error, ReleaseManifest? Manifest);

    public static Version? TryVersion(string? text) => Version.TryParse(text?.Trim(), out var v) ? v : null;

    /// <summary>Недостающие Build/Revision — нули: 1.2 == 1.2.0.0.</summary>
    public static Version Normalize(Version? v) => v is null ? new Version(0, 0, 0, 0)
        : new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));

    /// <summary>Размер для человека: «12,3 МБ»; 0 и меньше — пусто.</summary>
    public static string SizeText(long bytes)
    {
        if (bytes <= 0) return "";
        string[] units = { "Б", "КБ", "МБ", "ГБ" };
        double value = bytes;
        int i = 0;
        while (value >= 1024 && i < units.Length - 1) { value /= 1024; i++; }
        return value.ToString(i == 0 ? "0" : "0.#", Comma) + " " + units[i];
    }

    /// <summary>Таблица выпусков есть в настройках (BaserowFor даёт null, если нет).</summary>
    public static bool IsConfigured([NotNullWhen(true)] BaserowSheets? sheets) => sheets is not null;

    public static async Task<ReleaseRow?> ReadAsync(BaserowSheets sheets, string product)
    {
        var row = await sheets.FindRowAsync(Sheet, Fields[0], product);
        return row is null ? null : ToRelease(row);
    }

    public static async Task<Dictionary<string, ReleaseRow>> ReadAllAsync(BaserowSheets sheets)
    {
        var result = new Dictionary<string, ReleaseRow>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in await sheets.ListAsync(Sheet))
            if (row.Cells.Length > 0 && row.Cells[0].Trim().Length > 0) result[row.Cells[0].Trim()] = ToRelease(row);
        return result;
    }

    /// <summary>Записать текущий выпуск продукта (строка продукта меняется или заводится). Сбой — исключение.</summary>
    public static async Task WriteAsync(BaserowSheets sheets, string product, string version, bool rollback, string who, string note)
    {
        var values = new Dictionary<string, string>
        {
            [Fields[0]] = product,
            [Fields[1]] = version,
            [Fields[2]] = rollback ? "1" : "0",
            [Fields[3]] = who,
            [Fields[4]] = ReleaseSignature.Now(),
            [Fields[5]] = note,
        };
        var row = await sheets.FindRowAsync(Sheet, Fields[0], product);
        if (row is null) await sheets.CreateRowAsync(Sheet, values);
        else await sheets.UpdateRowAsync(Sheet, row.Id, values);
    }

    /// <summary>
    /// Ставить ли выпущенную версию: с откатом — любую другую, без него — только более новую.
    /// </summary>
    public static bool ShouldInstall(Version current, Version? released, bool rollback)
    {
        if (released is null) return false;
        int order = Normalize(released).CompareTo(Normalize(current));
        return rollback ? order != 0 : order > 0;
    }

    /// <summary>
    /// Версии продукта в папке обновлений (PROPFIND), новые первыми, не больше max; каждая
    /// скачана и проверена ReleaseFolder.LoadAsync. Папка недоступна — исключение.
    /// </summary>
    public static async Task<List<FolderVersion>> LoadFolderVersionsAsync(string product, int max)
    {
        string prefix = "update-" + product + "-", suffix = ".json";
        using var request = new HttpRequestMessage(new HttpMethod("PROPFIND"), ReleaseFolder.FileUrl(""));
        request.Headers.Add("Depth", "1");
        request.Content = new StringContent(
            "<?xml version=\"1.0\"?><d:propfind xmlns:d=\"DAV:\"><d:prop><d:displayname/></d:prop></d:propfind>",
            Encoding.UTF8, "application/xml");
        using var response = await Http.SendAsync(request);
        response.EnsureSuccessStatusCode();
        var doc = XDocument.Parse(await response.Content.ReadAsStringAsync());

        var versions = doc.Descendants((XNamespace)"DAV:" + "displayname")
            .Select(n => n.Value)
            .Where(n => n.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && n.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
            .Select(n => n[prefix.Length..^suffix.Length])
            .Where(v => TryVersion(v) is not null)
            .OrderByDescending(v => Normalize(TryVersion(v)))
            .Take(max)
            .ToList();

        var loaded = await Task.WhenAll(versions.Select(v => ReleaseFolder.LoadAsync(product, v)));
        return versions.Select((v, i) => new FolderVersion(v, loaded[i].Manifest is not null, loaded[i].Error, loaded[i].Manifest)).ToList();
    }

    static ReleaseRow ToRelease(BaserowSheets.Row row)
    {
        string Cell(int i) => i < row.Cells.Length ? row.Cells[i].Trim() : "";
        return new ReleaseRow(Cell(1), Cell(2) == "1", Cell(3), Cell(4), Cell(5));
    }
}
