using System.Text.Json;
using System.Text.Json.Serialization;

namespace DORVILOR.License;

/// <summary>Ответ источника ключей: исход, строки, время сервера и текст ошибки.</summary>
public sealed record SourceResult(
    SourceOutcome Outcome,
    IReadOnlyList<string> Cells,
    DateTime? ServerUtc,
    string? Error);
