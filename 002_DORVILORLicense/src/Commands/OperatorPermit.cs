using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;

namespace DORVILOR.License.Commands;

/// <summary>
/// Разрешение оператора: «команды этого владельца — вот этот его ключ,
/// до 31.12.2027, и вот его имя».
///
/// Подписывает это ВЛАДЕЛЕЦ своим ключом.
///
/// Формат: KTOP1.base64url(payload-json) . base64url(подпись).
/// KTOP1, не KTOS1: это другой вид документа, и смешивать их нельзя.
/// </summary>
public sealed class OperatorPermit
{
    /// <summary>
    /// The prefix ends with the dot, so after it is removed exactly two parts separated by one more
    /// dot must remain.
    /// </summary>
    public const string Prefix = "KTOP1.";

    /// <summary>Максимум букв имени; длиннее имя обрезается.</summary>
    public const int MaxNameLength = 60;

    /// <summary>«op», версия и четыре поля под короткими ключами. Подпись идёт
    /// по байтам этого JSON.</summary>
    private sealed class Payload
    {
        /// <summary>
        /// The signature covers the serialized bytes, so renaming these JSON keys breaks every
        /// permit already issued.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("t")]
        public string T { get; set; } = "";

        [System.Text.Json.Serialization.JsonPropertyName("v")]
        public int V { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("k")]
        public string K { get; set; } = "";

        [System.Text.Json.Serialization.JsonPropertyName("n")]
        public string? N { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("nb")]
        public string Nb { get; set; } = "";

        [System.Text.Json.Serialization.JsonPropertyName("na")]
        public string Na { get; set; } = "";
    }

    private const string PayloadType = "op";
    /// <summary>
    /// Whole seconds with a literal Z; fractions of a second are dropped when issuing.
    /// </summary>
    private const string TimeFormat = "yyyy-MM-ddTHH:mm:ssZ";

    private OperatorPermit(string keyId, byte[] publicKey, string name, DateTime notBeforeUtc, DateTime notAfterUtc, string raw)
    {
        KeyId = keyId;
        PublicKey = publicKey;
        Name = name;
        NotBeforeUtc = notBeforeUtc;
        NotAfterUtc = notAfterUtc;
        Raw = raw;
    }

    public string KeyId { get; }
    public byte[] PublicKey { get; }
    public string Name { get; }
    public DateTime NotBeforeUtc { get; }
    public DateTime NotAfterUtc { get; }

    /// <summary>Документ как вписан — после обрезки пробелов по краям.</summary>
    public string Raw { get; }

    /// <summary>
    /// The start is included and the end is not; at exactly NotAfterUtc the permit no longer
    /// applies.
    /// </summary>
    public bool IsValidAt(DateTime utc) => utc >= NotBeforeUtc && utc < NotAfterUtc;

    /// <summary>Отпечаток ключа: первые восемь байт SHA-256 его SPKI, hex.</summary>
    public static string KeyIdOf(byte[] publicKey) =>
        Convert.ToHexString(SHA256.HashData(publicKey), 0, 8);

    /// <summary>Показывать отпечаток группами по четыре — его сверяют глазами,
    /// а длинную строку hex из 16 знаков не сверяет никто.</summary>
    public static string FormatKeyId(string keyId) =>
        string.Join("-", Enumerable.Range(0, (keyId.Length + 3) / 4)
            .Select(i => keyId.Substring(i * 4, Math.Min(4, keyId.Length - i * 4))));

    /// <summary>Выписать разрешение. Подписывает владелец своим закрытым ключом.</summary>
    public static string Issue(ECDsa ownerPrivateKey, byte[] operatorPublicKey,
        string name, DateTime notBeforeUtc, DateTime notAfterUtc)
    {
        // Equal bounds are refused too, so a zero-length period is never issued.
        if (notAfterUtc <= notBeforeUtc)
            throw new ArgumentException("срок разрешения кончается раньше, чем начинается");

        // Ключ, который не разбирается здесь, не пройдёт и проверку —
        // отказ сейчас, а не молчаливый нерабочий документ.
        EnsureP256(operatorPublicKey);

        var payload = new Payload
        {
            T = PayloadType,
            V = 1,
            K = B64(operatorPublicKey),
            N = CleanName(name),
            Nb = notBeforeUtc.ToUniversalTime().ToString(TimeFormat, CultureInfo.InvariantCulture),
            Na = notAfterUtc.ToUniversalTime().ToString(TimeFormat, CultureInfo.InvariantCulture),
        };

        // TryParse verifies these same bytes before parsing, so the JSON is never rebuilt for
        // checking.
        var payloadBytes = JsonSerializer.SerializeToUtf8Bytes(payload);
        var signature = ownerPrivateKey.SignData(payloadBytes, HashAlgorithmName.SHA256);
        // Base64url has no dot, so the dot between the parts can't appear inside them.
        return Prefix + B64(payloadBytes) + "." + B64(signature);
    }

    /// <summary>null — не разрешение, испорченный документ или подпись не сходится.
    /// Срок здесь не проверяется: истёкшее разрешение разбирается, а действует ли
    /// оно, говорит IsValidAt.</summary>
    public static OperatorPermit? TryParse(string? text, ECDsa ownerPublicKey)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Raw keeps this trimmed text, not the input as given.
        text = text.Trim();
        if (!text.StartsWith(Prefix, StringComparison.Ordinal)) return null;

        var parts = text.Substring(Prefix.Length).Split('.');
        if (parts.Length != 2) return null;

        try
        {
            var payloadBytes = UnB64(parts[0]);
            var signature = UnB64(parts[1]);
            // The signature is checked first, so JSON from unsigned bytes is never deserialized.
            if (!ownerPublicKey.VerifyData(payloadBytes, signature, HashAlgorithmName.SHA256))
                return null;

            var p = JsonSerializer.Deserialize<Payload>(payloadBytes);
            // Type and version stop another document signed by the same key from passing as a
            // permit.
            if (p == null || p.T != PayloadType || p.V != 1 || string.IsNullOrEmpty(p.K)) return null;

            var publicKey = UnB64(p.K);
            // A non-P-256 key throws CryptographicException, which ends up as null below.
            EnsureP256(publicKey);

            // AssumeUniversal with AdjustToUniversal gives Kind Utc, matching what IsValidAt
            // compares against.
            if (!DateTime.TryParseExact(p.Nb, TimeFormat, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var nb)) return null;
            if (!DateTime.TryParseExact(p.Na, TimeFormat, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var na)) return null;

            // The name is taken as signed and not cleaned again; a missing name becomes empty.
            return new OperatorPermit(KeyIdOf(publicKey), publicKey, p.N ?? "", nb, na, text);
        }
        catch (Exception ex) when (ex is FormatException or JsonException or CryptographicException or ArgumentException)
        {
            // Only these exceptions mean a bad document; any other goes up to the caller.
            return null;
        }
    }

    /// <summary>
    /// Each call creates a new ECDsa, and the caller disposes it.
    /// </summary>
    public ECDsa OpenPublicKey()
    {
        var key = ECDsa.Create();
        key.ImportSubjectPublicKeyInfo(PublicKey, out _);
        return key;
    }

    public static string CleanName(string? name)
    {
        // Control characters are removed before trimming, so "  ab\tc  " becomes "abc".
        var s = new string((name ?? "").Where(c => !char.IsControl(c)).ToArray()).Trim();
        return s.Length <= MaxNameLength ? s : s.Substring(0, MaxNameLength);
    }

    /// <summary>Отказ, если за ключом не P-256.</summary>
    private static void EnsureP256(byte[] publicKey)
    {
        using var key = ECDsa.Create();
        key.ImportSubjectPublicKeyInfo(publicKey, out var bytesRead);
        var p = key.ExportParameters(false);
        // OID кривой приходит не всегда полностью — тогда сверяем по имени.
        var oidOk = p.Curve.Oid?.Value == "1.2.840.10045.3.1.7" ||
                    p.Curve.Oid?.FriendlyName is "nistP256" or "ECDSA_P256" or "ECDH_P256" or "secp256r1";
        // Ключ должен быть прочитан целиком, без лишних байт в конце.
        if (bytesRead != publicKey.Length ||
            key.KeySize != 256 || !oidOk)
            throw new CryptographicException("ключ оператора — не P-256");
    }

    internal static string B64(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    internal static byte[] UnB64(string text)
    {
        text = text.Replace('-', '+').Replace('_', '/');
        // Padding is restored to a multiple of four: 2 characters get "==", 3 get "=". A length of
        // 1 mod 4 throws FormatException.
        return Convert.FromBase64String(text.PadRight(text.Length + (4 - text.Length % 4) % 4, '='));
    }
}
