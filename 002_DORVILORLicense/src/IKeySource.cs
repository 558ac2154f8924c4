namespace DORVILOR.License;

/// <summary>
/// Источник строк с серийниками.
/// </summary>
public interface IKeySource
{
    /// <summary>
    /// Answered with no cells means the server replied but holds no keys.
    /// </summary>
    Task<SourceResult> FetchAsync(CancellationToken ct);
}
