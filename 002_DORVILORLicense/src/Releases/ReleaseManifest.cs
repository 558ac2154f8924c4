/*
 * Describes one product release as JSON and validates a downloaded copy. Check verifies the
 * detached signature over the exact bytes first, and only then parses them with Parse. It rejects
 * a wrong product, version, SHA-256 text or file name and returns a readable message, or null with
 * the accepted manifest in the out parameter. ToJsonBytes writes the same shape back, and
 * ReleaseProducts lists the known product labels with display titles.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DORVILOR.License.Releases;

/// <summary>
/// Манифест обновления продукта (update-{product}.json); рядом с ним лежит его подпись .sig.
/// </summary>
public sealed class ReleaseManifest
{
    /// <summary>Строчная product-label, например "ktoid" или "kktmodule".</summary>
    [JsonPropertyName("product")] public string Product { get; set; } = "";

    /// <summary>Версия дистрибутива.</summary>
    [JsonPropertyName("version")] public string Version { get; set; } = "";

    /// <summary>
    /// A bare name appended to the folder URL by FileUrl; Check forbids separators and "..".
    /// </summary>
    [JsonPropertyName("file")] public string File { get; set; } = "";
    /// <summary>
    /// Check requires exactly 64 hex characters; upper and lower case both pass.
    /// </summary>
    [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
    /// <summary>
    /// Because of AllowReadingFromString, "12345" in quotes also parses.
    /// </summary>
    [JsonPropertyName("size")] public long Size { get; set; }

    /// <summary>Календарная дата выпуска в формате yyyy-MM-dd.</summary>
    [JsonPropertyName("date")] public string Date { get; set; } = "";

    /// <summary>Текст обновления — показывается человеку.</summary>
    [JsonPropertyName("changelog")] public string Changelog { get; set; } = "";

    /// <summary>
    /// System.Version needs two to four numeric parts, so "1.4.2" parses while "1" and "v1.4" give
    /// null, and Check rejects them.
    /// </summary>
    public Version? ParsedVersion => System.Version.TryParse(Version, out var v) ? v : null;

    /// <summary>Адрес установщика в папке обновлений.</summary>
    public string FileUrl => ReleaseFolder.FileUrl(File);

    public static ReleaseManifest? Parse(byte[] json)
    {
        try
        {
            var m = JsonSerializer.Deserialize<ReleaseManifest>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
                NumberHandling = JsonNumberHandling.AllowReadingFromString
            });

            // A JSON literal null or an empty Version or File yields null.
            return m is { Version.Length: > 0, File.Length: > 0 } ? m : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>JSON манифеста с отступами.</summary>
    public byte[] ToJsonBytes() => JsonSerializer.SerializeToUtf8Bytes(this,
        new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });

    /// <summary>
    /// Сначала подпись, потом поля: продукт, версия, SHA-256 установщика и имя файла без выхода
    /// за каталог. null — манифест принят (он в manifest), иначе текст ошибки для человека.
    /// </summary>
    public static string? Check(byte[] json, string? signatureText, string product, string? expectedVersion, out ReleaseManifest? manifest, string? publicKeyPem = null)
    {
        // Cleared first so that every rejecting path leaves the out value null.
        manifest = null;
        // No field is read from bytes whose signature fails.
        if (!ReleaseSignature.Verify(json, signatureText, publicKeyPem ?? ReleaseKeys.PublicKeyPem))
        {
            return string.IsNullOrWhiteSpace(signatureText)
                ? "у манифеста нет подписи — файл положен не выпуском DORVILOR"
                : "подпись манифеста не сходится — файл изменён или подписан чужим ключом";
        }

        var m = Parse(json);
        if (m is null)
        {
            return "манифест испорчен";
        }

        if (!m.Product.Equals(product, StringComparison.OrdinalIgnoreCase))
        {
            return $"манифест другого продукта ({m.Product}, ждали {product})";
        }

        if (m.ParsedVersion is null)
        {
            return "в манифесте неверная версия «" + m.Version + "»";
        }

        // Compared as Version objects, so "1.2" and "1.2.0" differ; an expected text that does not
        // parse is not compared.
        if (expectedVersion is not null && System.Version.TryParse(expectedVersion, out var ev) && m.ParsedVersion != ev)
        {
            return "в манифесте версия " + m.Version + ", а выпущена " + expectedVersion;
        }

        if (m.Sha256.Length != 64 || !m.Sha256.All(Uri.IsHexDigit))
        {
            return "в манифесте нет SHA-256 установщика";
        }

        // Keeps the installer name inside the release folder when it is joined into a URL or path.
        if (m.File.Contains('/') || m.File.Contains('\\') || m.File.Contains("..", StringComparison.Ordinal))
        {
            return "в манифесте неверное имя файла";
        }

        manifest = m;
        return null;
    }
}

public static class ReleaseProducts
{
    /// <summary>product-label в именах файлов выпуска.</summary>
    public const string DorvilorId = "ktoid";
    public const string KktModule = "kktmodule";
    public const string ScannerModule = "scanner";
    public const string Mars = "mars";

    /// <summary>
    /// An unknown label is returned unchanged as its title.
    /// </summary>
    public static string Title(string product) => product switch
    {
        DorvilorId => "DORVILOR ID",
        KktModule => "модуль ККТ",
        ScannerModule => "модуль DORVILOR Scanner",
        Mars => "MARS",
        _ => product,
    };

    /// <summary>Все известные product-label.</summary>
    public static readonly string[] All =
    [
        DorvilorId,
        KktModule,
        ScannerModule,
        Mars,
    ];
}
