namespace DORVILOR.License;

/// <summary>
/// Параметры проверки лицензии.
/// </summary>
public static class LicenseConfig
{
    /// <summary>
    /// Google-таблица с серийниками.
    /// </summary>
    public const string SpreadsheetId = "YOUR_SPREADSHEET_ID";
    /// <summary>
    /// BaserowKeySource takes its defaults from the Baserow settings below, not from this sheet.
    /// </summary>
    public const string SheetName = "Ключи";

    // ---- Основной источник серийников: таблица Baserow ---------------

    public const string BaserowUrl = "https://keys.example";

    /// <summary>Таблица ключей.</summary>
    public const int BaserowKeysTableId = 217;

    /// <summary>
    /// Таблица реестра точек.
    /// </summary>
    public const int BaserowStateTableId = 218;

    /// <summary>
    /// Токен Baserow только для чтения строк.
    /// </summary>
    public const string BaserowReadToken = "YOUR_BASEROW_READ_TOKEN";

    /// <summary>
    /// Публичный ключ проверки подписи ключей (PEM).
    /// </summary>
    public const string PublicKeyPem = "-----BEGIN PUBLIC KEY-----\n"
        + "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEYoZdAXiWh2cLKBKUIgi7qmZQjhMx\n"
        + "ERtMue+nUX8r9WyMOdSi7wDELphqGO5rGFZDdbKY/i8mIJaw5WslMoXvkA==\n"
        + "-----END PUBLIC KEY-----";

    /// <summary>Допуск на расхождение часов между компьютером и сервером.</summary>
    public static readonly TimeSpan ClockRollbackTolerance = TimeSpan.FromHours(1);

    /// <summary>
    /// Срок работы по кешу без связи: неделя.
    /// </summary>
    public static readonly TimeSpan OfflineGrace = TimeSpan.FromDays(7);

    /// <summary>Период фоновой перепроверки: раз в час.</summary>
    public static readonly TimeSpan RecheckInterval = TimeSpan.FromHours(1);

    /// <summary>Разброс перепроверки, чтобы кассы не обращались к серверу разом.</summary>
    public static readonly TimeSpan RecheckJitter = TimeSpan.FromMinutes(20);

    public static readonly TimeSpan MonthOverlap = TimeSpan.FromDays(2);
}
