using System.Security.Cryptography;

namespace DORVILOR.License.Commands;

/// <summary>
/// Как запросить и выдать разрешение оператора через таблицу посредника.
/// </summary>
public static class OperatorExchange
{
    private const string PermitLoginMark = "#оператор";

    /// <summary>Окно, в которое приходит запрос оператора.</summary>
    public const string RequestWindow = "#оператор MARS";

    /// <summary>Вход строки разрешения: имя «#оператор &lt;ид&gt;».</summary>
    public static string PermitLogin(string keyId) => PermitLoginMark + ' ' + keyId;

    /// <summary>
    /// The mark is matched with case ignored and only as a prefix of the trimmed login.
    /// </summary>
    public static bool IsPermitLogin(string? login) =>
        (login ?? "").TrimStart().StartsWith(PermitLoginMark, StringComparison.OrdinalIgnoreCase);

    /// <summary>Ид ключа из входа <see cref="PermitLogin"/>; <c>null</c>, если это не наша строка.</summary>
    public static string? KeyIdFromLogin(string? login)
    {
        if (!IsPermitLogin(login))
            return null;

        // "#оператор ab12" gives "AB12". A mark with nothing after it gives null, not an empty id.
        string id = login!.Trim()[PermitLoginMark.Length..].Trim().ToUpperInvariant();
        return id.Length > 0 ? id : null;
    }

    /// <summary>
    /// Строка запроса оператора: <c>время&lt;таб&gt;#оператор MARS&lt;таб&gt;ид&lt;пробел&gt;открытый ключ</c>.
    /// </summary>
    public static string RequestLine(DateTime localNow, byte[] publicKey) =>
        $"{localNow:HH:mm:ss}\t{RequestWindow}\t{OperatorPermit.KeyIdOf(publicKey)} {OperatorPermit.B64(publicKey)}";

    /// <summary>Разбирает кнопку запроса; <c>null</c> — не наш запрос. Ключ с чужим ид — тоже <c>null</c>.</summary>
    public static Request? TryParseRequest(string? window, string? button)
    {
        // Unlike the login mark, the window name must match exactly, case included.
        if (!string.Equals((window ?? "").Trim(), RequestWindow, StringComparison.Ordinal))
            return null;

        // The button must hold exactly two tokens, id and key. Any extra token means it is not a
        // request.
        string[] parts = (button ?? "").Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 2)
            return null;

        try
        {
            byte[] publicKey = OperatorPermit.UnB64(parts[1]);
            string keyId = OperatorPermit.KeyIdOf(publicKey);
            // The id is computed again from the key and must match the claimed one. The returned
            // id is the computed, normalized one.
            return string.Equals(keyId, parts[0], StringComparison.OrdinalIgnoreCase)
                ? new Request(keyId, publicKey)
                : null;
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            // Only format and key errors mean "not our request"; any other exception propagates.
            return null;
        }
    }

    /// <param name="KeyId">Отпечаток из <see cref="OperatorPermit.KeyIdOf"/> — проверенный в <see cref="TryParseRequest"/>.</param>
    /// <param name="PublicKey">Исходный открытый ключ оператора.</param>
    public sealed record Request(string KeyId, byte[] PublicKey);
}
