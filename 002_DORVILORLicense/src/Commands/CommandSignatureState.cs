namespace DORVILOR.License.Commands;

/// <summary>Чем кончилась проверка подписи команды.</summary>
public enum CommandSignatureState
{
    /// <summary>
    /// Unsigned is zero, so the default value of this enum is Unsigned.
    /// </summary>
    Unsigned = 0,
    Valid = 1,
    Malformed = 2,
    BadPermit = 3,
    PermitExpired = 4,
    PermitNotYetValid = 5,
    BadSignature = 6,
}
