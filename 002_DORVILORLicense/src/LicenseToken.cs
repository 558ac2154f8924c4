using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DORVILOR.License;

/// <summary>
/// Подписанный электронной подписью (ECDSA P-256, SHA-256) ключ продления на один календарный месяц.
/// Формат: DORVILOR1.{payload}.{signature}, где обе части — base64url (JSON и подпись). Подпись
/// проверяется открытым ключом; выпустить и подписать ключ может только владелец закрытого ключа.
/// </summary>
public sealed record LicenseToken(
    string Month,            // "yyyy-MM" — календарный месяц, на который открыт доступ
    DateTime NotBeforeUtc,   // с этого момента ключ действует (начало месяца минус заход)
    DateTime NotAfterUtc,    // до этого момента (конец месяца плюс заход)
    string Products,         // какие продукты открыты: "*" — все, либо "ktoid,marks"
    string Raw)              // исходная строка ключа — её и хранят в кэше
{
    /// <summary>
    /// The closing dot belongs to the prefix, so the rest splits into exactly two base64url parts.
    /// </summary>
    public const string Prefix = "DORVILOR1.";

    /// <summary>
    /// The range is half-open, so NotAfterUtc itself is already outside it. A next key starting at
    /// that instant follows with no gap and no double cover.
    /// </summary>
    public bool IsValidAt(DateTime utc) => utc >= NotBeforeUtc && utc < NotAfterUtc;

    /// <summary>
    /// "*" opens every product. Otherwise the value is a comma list, trimmed and compared ignoring
    /// case.
    /// </summary>
    public bool IsFor(string product) =>
        Products == "*" || Products.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Contains(product, StringComparer.OrdinalIgnoreCase);

    /// <summary>Для выпускающего: подписывает ключ на месяц закрытым ключом ECDSA.</summary>
    public static string Create(ECDsa privateKey, string month, string products = "*", TimeSpan? overlap = null)
    {
        var start = ParseMonth(month);
        // With a one-day overlap, a month's key runs from 00:00 on the last day of the previous
        // month up to 00:00 on the 2nd of the following month.
        var ov = overlap ?? LicenseConfig.MonthOverlap;
        // N is 12 random hex digits, so two keys for the same month and products still differ.
        var payload = new Payload
        {
            V = 1,
            M = month,
            Nb = (start - ov).ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
            Na = (start.AddMonths(1) + ov).ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
            P = products,
            N = Convert.ToHexString(RandomNumberGenerator.GetBytes(6)).ToLowerInvariant(),
        };
        var bytes = JsonSerializer.SerializeToUtf8Bytes(payload);
        var sig = privateKey.SignData(bytes, HashAlgorithmName.SHA256);
        return Prefix + B64(bytes) + "." + B64(sig);
    }

    /// <summary>null, если ключ не разбирается, подпись не сходится или вид неверный.</summary>
    public static LicenseToken? TryParse(string? text, ECDsa publicKey)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        text = text.Trim();
        if (!text.StartsWith(Prefix, StringComparison.Ordinal)) return null;

        var parts = text[Prefix.Length..].Split('.');
        if (parts.Length != 2) return null;
        try
        {
            var payloadBytes = UnB64(parts[0]);
            var sigBytes = UnB64(parts[1]);
            // The signature is checked over the payload bytes exactly as received, before any JSON
            // is read, so no field is used until it passes.
            if (!publicKey.VerifyData(payloadBytes, sigBytes, HashAlgorithmName.SHA256)) return null;
            var p = JsonSerializer.Deserialize<Payload>(payloadBytes);
            if (p is null || p.V != 1 || string.IsNullOrEmpty(p.M)) return null;
            if (!DateTime.TryParse(p.Nb, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var nb)) return null;
            if (!DateTime.TryParse(p.Na, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var na)) return null;
            // A signed payload with an empty product list opens all products.
            return new LicenseToken(p.M, nb, na, string.IsNullOrEmpty(p.P) ? "*" : p.P, text);
        }
        catch (Exception ex) when (ex is FormatException or JsonException or CryptographicException) { return null; }
    }

    /// <summary>Начало календарного месяца ("2026-05" → 2026-05-01 00:00 UTC).</summary>
    public static DateTime ParseMonth(string month) =>
        DateTime.SpecifyKind(DateTime.ParseExact(month, "yyyy-MM", CultureInfo.InvariantCulture), DateTimeKind.Utc);

    /// <summary>Открытый ключ ECDSA из PEM.</summary>
    public static ECDsa LoadPublicKey(string pem)
    {
        var ecdsa = ECDsa.Create();
        ecdsa.ImportFromPem(pem);
        return ecdsa;
    }

    private static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static byte[] UnB64(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        // This restores the padding that B64 removed: a 22-character part gets two "=", a
        // 24-character part gets none.
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }

    private sealed class Payload
    {
        [JsonPropertyName("v")] public int V { get; set; }
        [JsonPropertyName("m")] public string M { get; set; } = "";
        [JsonPropertyName("nb")] public string Nb { get; set; } = "";
        [JsonPropertyName("na")] public string Na { get; set; } = "";
        [JsonPropertyName("p")] public string P { get; set; } = "*";
        [JsonPropertyName("n")] public string N { get; set; } = "";
    }
}
