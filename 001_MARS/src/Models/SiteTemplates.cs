/*
 * Builds a starting passport for a new site: object fields come from ObjectInfo and the brand, and
 * a fixed list of typical device rows is placed into their sections. The helpers Cash, Pc, Isp and
 * Wifi each describe one row by section key and a single named cell. Common lists these rows, and
 * Create turns each into a full-width row by looking up column positions in SitePassport.Sections.
 */
using MARS.Models;

namespace MARS.Models;

/// <summary>
/// Шаблон паспорта объекта: поля объекта и типовые строки устройств для бренда.
/// </summary>
public static class SiteTemplates
{
    private static Line Cash(string name) => new("cash", ("Название", name));
    private static Line Pc(string user) => new("pc", ("ФИО пользователя", user));
    private static Line Isp(string purpose) => new("isp", ("Назначение / порт", purpose));
    private static Line Wifi(string purpose) => new("wifi", ("Назначение", purpose));

    /// <summary>Создание паспорта: заполненные поля объекта и типовые устройства —
    /// Ресторан 1–2, Доставка, Киоск 1–3, Менеджер-ПК, основной и резервный провайдеры,
    /// Wi-Fi ресторана.</summary>
    public static SitePassport Create(string brand, ObjectInfo info)
    {
        var data = new SitePassport();
        var obj = new List<string[]>();
        // Blank values are skipped and the rest trimmed, so the object section holds only filled
        // labels; object ID and service type are not set here, and Rows later spreads these rows
        // over the fixed labels.
        void Add(string label, string? value) { if (!string.IsNullOrWhiteSpace(value)) obj.Add([label, value.Trim()]); }
        Add(SitePassport.Fields.ObjectType, Constants.Brands.Prefix(brand));
        Add(SitePassport.Fields.Name, info.Name);
        Add(SitePassport.Fields.LegalName, info.LegalName);
        Add(SitePassport.Fields.Inn, info.Inn);
        Add("Адрес", info.Address);
        Add("Телефон локальный", info.PhoneLocal);
        Add("Телефон менеджера", info.PhoneManager);
        Add("Телефон управляющего", info.PhoneDirector);
        data.Data["object"] = obj;
        foreach (var line in Common)
        {
            // First throws InvalidOperationException if a line's section key is not in Sections.
            var def = SitePassport.Sections.First(s => s.Key == line.Section);
            var row = new string[def.Columns.Length];
            foreach (var (col, val) in line.Cells)
            {
                // Column names not found in the layout are skipped and unnamed cells stay null;
                // example: Cash("Киоск 1") gives a 19-cell cash row with only index 0 set.
                var idx = Array.IndexOf(def.Columns, col);
                if (idx >= 0) row[idx] = val;
            }
            // Rows are appended in Common order, so the cash section gets six rows from Ресторан 1
            // to Киоск 3.
            if (!data.Data.TryGetValue(def.Key, out var block))
                data.Data[def.Key] = block = new List<string[]>();
            block.Add(row);
        }
        return data;
    }

    /// <summary>Типовые устройства: Ресторан 1–2, Доставка, Киоск 1–3, Менеджер-ПК,
    /// основной и резервный провайдеры, Wi-Fi ресторана.</summary>
    private static readonly Line[] Common =
    [
        Cash("Ресторан 1"), Cash("Ресторан 2"), Cash("Доставка"),
        Cash("Киоск 1"), Cash("Киоск 2"), Cash("Киоск 3"),
        Pc("Менеджер"),
        Isp("Основной"), Isp("Резервный"),
        Wifi("Ресторан")
    ];

    private sealed record Line(string Section, params (string Col, string Val)[] Cells);

    public sealed record ObjectInfo(
        string? Name,
        string? LegalName,
        string? Inn,
        string? Address,
        string? PhoneLocal,
        string? PhoneManager,
        string? PhoneDirector);
}
