namespace DORVILOR.License;

/// <summary>
/// Где живёт кэш доказательства.
/// </summary>
public interface ILicenseCacheStore
{
    /// <summary>
    /// Load and Save are synchronous, unlike IKeySource.FetchAsync.
    /// </summary>
    LicenseCacheData Load();
    void Save(LicenseCacheData data);

    /// <summary>Забыть сохранённое доказательство.</summary>
    void Clear();
}
