namespace DORVILOR.License;

/// <summary>
/// Откуда берётся доказательство, и чем кончилась попытка.
/// </summary>
public interface IKeySource
{
    /// <summary>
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
