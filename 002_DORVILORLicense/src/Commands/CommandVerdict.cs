namespace DORVILOR.License.Commands;

/// <summary>
/// Результат <see cref="CommandSignature.Verify"/>. Поля про оператора и разрешение заполняются
/// только там, где удалось прочитать разрешение: программа, которой на эту команду верить не нужно,
/// тоже должна уметь показать, чья она и под какое разрешение.
/// </summary>
public sealed record CommandVerdict(
    CommandSignatureState State,
    string Detail,
    string OperatorName = "",
    string OperatorKeyId = "",
    DateTime? PermitNotAfterUtc = null,
    DateTime? SignedAtUtc = null,
    string SignatureId = "")
{
    /// <summary>
    /// Valid says nothing about age or repeats; CommandPolicy checks those separately.
    /// </summary>
    public bool IsValid => State is CommandSignatureState.Valid;

    /// <summary>
    /// This is true for every state except Unsigned, including Malformed and BadPermit. It means an
    /// envelope was found, not that it checked out.
    /// </summary>
    public bool IsSigned => State is not CommandSignatureState.Unsigned;
}
