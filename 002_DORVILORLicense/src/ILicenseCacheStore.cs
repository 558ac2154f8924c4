using System.Text.Json;

namespace DORVILOR.License;

/// <summary>Кеш последней удачной сверки.</summary>
public sealed class LicenseCacheData
{
    public DateTime LastOnlineUtc { get; set; }

    /// <summary>Наибольшее «сейчас», увиденное по серверному времени.</summary>
    public DateTime MaxSeenUtc { get; set; }

    public List<string> Tokens { get; set; } = new();
}

/// <summary>
/// Хранилище кеша. Файловое хранилище защищено HMAC, ключ которого выведен из
/// идентификатора машины: файл, перенесённый на другой компьютер, проверку не проходит.
/// Где живёт кэш доказательства.
/// </summary>
public interface ILicenseCacheStore
{
    /// <summary>
    /// Load yields null rather than throwing when nothing stored passes its checks. The file
    /// store's Save may store nothing if no location is writable.
    /// Load and Save are synchronous, unlike IKeySource.FetchAsync.
    /// </summary>
    LicenseCacheData? Load();
    void Save(LicenseCacheData data);

    /// <summary>Забыть сохранённое доказательство.</summary>
    void Clear();
}
