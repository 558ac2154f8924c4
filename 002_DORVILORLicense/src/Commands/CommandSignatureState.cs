namespace DORVILOR.License.Commands;

/// <summary>
/// Чем кончилась проверка подписи команды.
/// Чем кончился разбор подписи. Станция по этому разными словами говорит о причине отказа.
/// </summary>
public enum CommandSignatureState
{
    /// <summary>
    /// Unsigned is zero, so the default value of this enum is Unsigned.
    /// Знака нет: приказ пришёл в старом формате или не подписан.
    /// </summary>
    Unsigned = 0,

    /// <summary>Сошлось всё: команда, машина, время, владелец и разрешение.</summary>
    Valid = 1,

    /// <summary>Сама подпись не разбирается: ячейка повреждена или написана в чужом формате.</summary>
    Malformed = 2,

    /// <summary>Разрешение не подписано владельцем или не разбирается.</summary>
    BadPermit = 3,

    /// <summary>Разрешение кончилось к моменту отправки.</summary>
    PermitExpired = 4,

    /// <summary>Время отправки раньше начала действия разрешения.</summary>
    PermitNotYetValid = 5,

    /// <summary>Сама подпись не сошлась: подделка, ручная правка или битый перенос.</summary>
    BadSignature = 6,
}
