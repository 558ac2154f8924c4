namespace DORVILOR.License;

/// <summary>
/// Источник строк с серийниками.
/// Откуда берётся доказательство, и чем кончилась попытка.
/// </summary>
public interface IKeySource
{
    /// <summary>
    /// Answered with no cells means the server replied but holds no keys.
    /// One call is one attempt against one source; ct cancels it.
    /// </summary>
    Task<SourceResult> FetchAsync(CancellationToken ct);
}

/// <summary>Чем кончилась попытка взять доказательство от одного источника.</summary>
public enum SourceOutcome
{
    /// <summary>Источник ответил.</summary>
    Answered,
    /// <summary>Источник не ответил.</summary>
    Unreachable,
}
