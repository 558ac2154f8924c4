using System.Net.Http;
using System.Security.Cryptography;

namespace MARS.Services;

/// <summary>
/// SHA256 файла по URL: файл скачивается целиком, результат кэшируется
/// на время работы процесса.
/// </summary>
public static class InstallerHash
{
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };
    static readonly Dictionary<string, string> Cache = new(StringComparer.Ordinal);

    /// <summary>SHA256 по URL или null: связи нет, файл недоступен.</summary>
    public static async Task<string?> TryGetAsync(string url, Action<string>? status = null)
    {
        lock (Cache) { if (Cache.TryGetValue(url, out var cached)) return cached; }
        try
        {
            status?.Invoke("Считаю отпечаток установщика (SHA256)…");
            using var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();
            await using var stream = await response.Content.ReadAsStreamAsync();
            using var sha = SHA256.Create();
            var hex = Convert.ToHexString(await sha.ComputeHashAsync(stream)).ToLowerInvariant();
            lock (Cache) Cache[url] = hex;
            return hex;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Суффикс «|sha256=…», или пусто, если отпечаток не получен.
    /// </summary>
    public static async Task<string> SuffixAsync(string url, Action<string>? status = null)
    {
        var hash = await TryGetAsync(url, status);
        return hash is null ? "" : "|sha256=" + hash;
    }
}
