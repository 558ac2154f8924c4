using System.Net;
using System.Net.Http;
using System.Text;

namespace DORVILOR.License.Releases;

/// <summary>
/// Скачать и проверить манифест обновления из публичной папки обновлений. Папка может ответить
/// на любой путь HTML-страницей, поэтому такой ответ считается отсутствием файла.
/// </summary>
public static class ReleaseFolder
{
    /// <summary>
    /// One client is shared by all requests, and the 45-second timeout applies to each request.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(45) };

    /// <summary>Токен публичной папки обновлений.</summary>
    public const string ShareToken = "SHARE_TOKEN";

    public static string Host => Environment.GetEnvironmentVariable("MARS_UPDATES_HOST") ?? "https://updates.example";

    /// <summary>Расширение файла подписи рядом с манифестом: update-ktoid.json.sig.</summary>
    public const string SignatureExtension = ".sig";

    public static string FileUrl(string fileName) =>
        $"{Host}/public.php/dav/files/{ShareToken}/{Uri.EscapeDataString(fileName)}";

    /// <summary>Имя манифеста последнего выпуска продукта.</summary>
    public static string LatestName(string product) => "update-" + product + ".json";

    public static string VersionName(string product, string version) => $"update-{product}-{version}.json";

    /// <summary>
    /// Манифест и его подпись из папки обновлений или текст ошибки для человека.
    /// </summary>
    public static async Task<(byte[]? Json, string? Signature, string? Error)> FetchAsync(string manifestName, CancellationToken ct = default)
    {
        try
        {
            // The limits are 256 KiB for the manifest and 4 KiB for its signature.
            var json = await GetBytesAsync(FileUrl(manifestName), 256 * 1024, ct).ConfigureAwait(false);
            if (json is null)
            {
                return (null, null, "в папке обновлений нет " + manifestName);
            }

            // A missing signature comes back as null, and Check then reports the manifest as
            // unsigned.
            var sig = await GetBytesAsync(FileUrl(manifestName + SignatureExtension), 4096, ct).ConfigureAwait(false);
            return (json, sig is null ? null : Encoding.UTF8.GetString(sig), null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            // TaskCanceledException covers both the timeout and a cancelled ct, so cancellation
            // also returns an error text instead of throwing.
            return (null, null, "папка обновлений недоступна: " + ex.Message);
        }
    }

    /// <summary>
    /// Скачанный и проверенный манифест или текст ошибки.
    /// </summary>
    public static async Task<(ReleaseManifest? Manifest, string? Error)> LoadAsync(string product, string? version = null, CancellationToken ct = default)
    {
        // Without a version the latest manifest is loaded. With one, Check also requires the
        // manifest to carry that same version.
        string name = version is null ? LatestName(product) : VersionName(product, version);
        var (json, sig, fetchError) = await FetchAsync(name, ct).ConfigureAwait(false);
        if (json is null)
        {
            return (null, fetchError);
        }

        var problem = ReleaseManifest.Check(json, sig, product, version, out var manifest);
        return problem is null ? (manifest, null) : (null, name + ": " + problem);
    }

    /// <summary>
    /// null — файла нет (404, или ответ оказался html-страницей вместо файла).
    /// </summary>
    private static async Task<byte[]?> GetBytesAsync(string url, int limit, CancellationToken ct)
    {
        // Only the headers are read first, so an oversized body is refused before it is
        // downloaded.
        using var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }

        // Other failure codes throw HttpRequestException, which FetchAsync turns into an error
        // text.
        response.EnsureSuccessStatusCode();
        // Папка отвечает на любой путь готовой страницей; «ответ 200 html-страницей» и «файла нет»
        // — не отличить.
        if ((response.Content.Headers.ContentType?.MediaType ?? "").Equals("text/html", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // ContentLength can be absent, and a null length passes this test, so the size is checked
        // again after reading.
        if (response.Content.Headers.ContentLength > limit)
        {
            throw new IOException("файл слишком большой");
        }

        var data = await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
        if (data.Length > limit)
        {
            throw new IOException("файл слишком большой");
        }

        return data;
    }
}
