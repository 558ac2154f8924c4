using System.Globalization;
using System.Security.Cryptography;

namespace DORVILOR.License.Releases;

/// <summary>
/// Подпись обновления: хэш файла, подписанный тем же сертификатом, что и лицензии. Заключает
/// владелец (он держит закрытый ключ); проверяет эта программа. Это и есть связка «проверенное = выданное»
/// для файлов обновления: ни CRM, ни посредник, ни случайный человек не могут пустить на машину чужой
/// файл — подпись не сойдётся.
/// </summary>
public static class ReleaseSignature
{
    /// <summary>Подпись данных закрытым ключом владельца — строка в base64, в одну ячейку таблицы.</summary>
    public static string Sign(byte[] data, ECDsa privateKey) =>
        Convert.ToBase64String(privateKey.SignData(data, HashAlgorithmName.SHA256));

    /// <summary>
    /// Подходит ли подпись (строкой из <see cref="Sign"/>) к данным, при открытом ключе в PEM.
    /// Любой сбой — плохой ответ: проверка подтверждает обновление, для неё нет пути «не смогли — разрешить».
    /// </summary>
    public static bool Verify(byte[] data, string? signatureText, string publicKeyPem)
    {
        // A blank signature or key gives false before any parsing, so an empty cell never reaches
        // the crypto calls.
        if (string.IsNullOrWhiteSpace(signatureText) || string.IsNullOrWhiteSpace(publicKeyPem))
            return false;

        byte[] signature;
        // Whitespace around the cell text is allowed. Bad base64 counts as "not verified" and
        // throws nothing.
        try { signature = Convert.FromBase64String(signatureText.Trim()); }
        catch (FormatException) { return false; }

        try
        {
            // A PEM with no usable key fails with ArgumentException or CryptographicException, and
            // both give false.
            using var key = ECDsa.Create();
            key.ImportFromPem(publicKeyPem);
            return key.VerifyData(data, signature, HashAlgorithmName.SHA256);
        }
        catch (CryptographicException) { return false; }
        catch (ArgumentException) { return false; }
    }

    /// <summary>SHA-256 файла обновления в нижнем регистре hex.</summary>
    public static string FileSha256(string path)
    {
        using var stream = File.OpenRead(path);
        // A 32-byte hash gives 64 hex characters, lowercased here.
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    /// <summary>Текущие дата и время в формате таблицы посредника.</summary>
    public static string Now() => DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
}
