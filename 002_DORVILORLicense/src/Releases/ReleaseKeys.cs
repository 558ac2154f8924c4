using System.Security.Cryptography;

namespace DORVILOR.License.Releases;

/// <summary>
/// Открытый ключ подписи выпусков. Секретная часть — у владельца и в сборку
/// не входит.
/// </summary>
public static class ReleaseKeys
{
    /// <summary>
    /// PEM text of the SubjectPublicKeyInfo with CRLF breaks; ECDsa.ImportFromPem reads it.
    /// </summary>
    public const string PublicKeyPem = "-----BEGIN PUBLIC KEY-----\r\n" +
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEnDRxtQOFjVYqk2V9BOEcOdBq9ZK2\r\n" +
        "nMYXKQjSW3nYGIO+e7bfVSsMB9s5CrNnl3vB0SKy0PpoM6ApydzxOcvQDQ==\r\n" +
        "-----END PUBLIC KEY-----";
}
