namespace Dorvilor.Baserow;

/// <summary>
/// Сбой обращения к Baserow. StatusCode — HTTP-код ответа; 0 — ответа не было
/// (тогда текст начинается с «Baserow недоступен»). Текст показывается оператору как есть.
/// </summary>
public sealed class BaserowException(int statusCode, string message, Exception? inner = null)
    : Exception(message, inner)
{
    public int StatusCode { get; } = statusCode;
}
