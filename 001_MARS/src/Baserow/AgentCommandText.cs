namespace Dorvilor.Baserow;

/// <summary>
/// Текст в командах агенту: поля команды разделяются «|», параметры пишутся как «ключ=значение».
/// </summary>
public static class AgentCommandText
{
    /// <summary>
    /// Название как одно поле команды: «|», «=», перевод строки и табуляция заменяются пробелом,
    /// чтобы журнал (installurl:{url}|{название}|sha256=…) не разобрал его на части.
    /// </summary>
    public static string Field(string title) =>
        new string(title.Select(c => c is '|' or '=' or '\r' or '\n' or '\t' ? ' ' : c).ToArray()).Trim();

    /// <summary>
    /// Команда удаления программы по имени; null — имя пустое или со служебными символами
    /// (; | &&), которыми агент мог бы задеть другую программу.
    /// </summary>
    public static string? UninstallNameCommand(string name) =>
        string.IsNullOrWhiteSpace(name) || name.Contains(';') || name.Contains('|') || name.Contains("&&")
            ? null
            : "uninstallname:" + name;

    /// <summary>Номер лицензии ККТ: пусто или только цифры.</summary>
    public static bool IsLicenseNumber(string s) => s.All(char.IsAsciiDigit);
}
