namespace DORVILOR.License.Commands;

/// <summary>Итог <see cref="CommandPolicy.Decide"/>: выполнять ли команду, почему и есть ли повод насторожиться.</summary>
public sealed record CommandDecision(bool Allow, string Reason, bool Suspicious);
