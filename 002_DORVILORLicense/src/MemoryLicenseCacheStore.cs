/*
 * Persists license cache data either in a file signed with HMAC-SHA256 (FileLicenseCacheStore) or
 * in memory (MemoryLicenseCacheStore), both behind ILicenseCacheStore. The file store keeps two
 * candidate paths, machine-wide first and then per-user. Save writes to the first path it can.
 * Load reads both paths, drops any copy whose MAC fails or whose LastOnlineUtc is more than a day
 * ahead, and returns the newer survivor. The MAC key is derived from the machine identifier and
 * the product, so a file written under a different identifier fails verification. Clear deletes
 * both paths.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace DORVILOR.License;

/// <summary>Файловое хранилище кеша.</summary>
public sealed class FileLicenseCacheStore : ILicenseCacheStore
{
    private readonly string[] _paths;
    private readonly byte[] _macKey;

    public FileLicenseCacheStore(string product)
    {
        // Characters other than letters, digits, '-' and '_' become '_'; for example, "My App/2"
        // becomes "My_App_2.dat".
        var fileName = $"{Sanitize(product)}.dat";

        // Сначала общесистемный каталог, затем каталог пользователя.
        _paths = new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                         "DORVILOR", "License", fileName),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                         "DORVILOR", "License", fileName),
        };
        // The version tag, machine identifier and raw product name all feed the key, so changing
        // any of them makes existing files fail verification, and Load then returns null.
        _macKey = SHA256.HashData(Encoding.UTF8.GetBytes("DORVILOR.License.cache.v1|" + MachineId() + "|" + product));
    }

    /// <returns>Самая свежая из читаемых копий; копия «из будущего» отбрасывается целиком.</returns>
    public LicenseCacheData? Load()
    {
        // Copies stamped more than a day past the local clock are ignored.
        var futureLimit = DateTime.UtcNow.AddDays(1);
        LicenseCacheData? best = null;
        foreach (var path in _paths)
        {
            var data = TryRead(path);
            if (data is null || data.LastOnlineUtc > futureLimit)
            {
                continue;
            }
            // The strict comparison means a tie keeps the first path, the machine-wide copy.
            if (best is null || data.LastOnlineUtc > best.LastOnlineUtc)
            {
                best = data;
            }
        }
        return best;
    }

    public void Save(LicenseCacheData data)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(data);
        var mac = HMACSHA256.HashData(_macKey, json);
        // Base64 never contains a newline, so TryRead's split of a well-formed envelope yields
        // exactly two parts.
        var envelope = Convert.ToBase64String(mac) + "\n" + Convert.ToBase64String(json);
        foreach (var path in _paths)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                var tmp = path + ".tmp";
                // The data is written to a temporary file and then moved, so the target path never
                // holds a half-written envelope.
                File.WriteAllText(tmp, envelope);
                File.Move(tmp, path, overwrite: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Нет доступа к общему каталогу — пишем в личный.
                continue;
            }
            // Only the first writable path is updated. An older copy may remain at the other path,
            // and Load's newest-wins rule then prefers the fresh one.
            break;
        }
    }

    public void Clear()
    {
        foreach (var path in _paths)
        {
            try
            {
                // Failures are ignored per path, so the second path is still attempted.
                if (File.Exists(path)) File.Delete(path);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                continue;
            }
        }
    }

    private LicenseCacheData? TryRead(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return null;
            }
            var parts = File.ReadAllText(path).Split('\n');
            if (parts.Length != 2)
            {
                return null;
            }
            var storedMac = Convert.FromBase64String(parts[0].Trim());
            var json = Convert.FromBase64String(parts[1].Trim());
            var actualMac = HMACSHA256.HashData(_macKey, json);
            // The MAC is recomputed over the decoded JSON bytes and compared in constant time. A
            // mismatch is treated like a missing file.
            if (!CryptographicOperations.FixedTimeEquals(storedMac, actualMac))
            {
                return null;
            }
            return JsonSerializer.Deserialize<LicenseCacheData>(json);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                         or FormatException or JsonException)
        {
            return null;
        }
    }

    private static string MachineId()
    {
        if (OperatingSystem.IsWindows())
        {
            try
            {
                // The 64-bit registry view reads the same MachineGuid even from a 32-bit process.
                using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                    .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                if (key?.GetValue("MachineGuid") is string guid && guid.Length > 0)
                {
                    return guid;
                }
            }
            catch (Exception)
            {
            }
        }
        // This fallback is used off Windows, or when the GUID is absent, empty or unreadable.
        return Environment.MachineName;
    }

    private static string Sanitize(string s) => new(s.Select(c =>
        char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_').ToArray());
}

/// <summary>Хранилище кеша в памяти; хранит копию переданных данных.</summary>
public sealed class MemoryLicenseCacheStore : ILicenseCacheStore
{
    private LicenseCacheData? _data;

    /// <summary>
    /// The stored instance itself is returned, so callers share it until the next Save.
    /// </summary>
    public LicenseCacheData? Load() => _data;

    public void Save(LicenseCacheData data) =>
        _data = JsonSerializer.Deserialize<LicenseCacheData>(JsonSerializer.Serialize(data));

    public void Clear() => _data = null;
}
