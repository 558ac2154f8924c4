namespace DORVILOR.License.Commands;

/// <summary>
/// Решение станции: чему верить из команды. Отдельно от разбора подписи — чтобы само это
/// решение можно было проверять без подписанных данных.
/// </summary>
public static class CommandPolicy
{
    /// <summary>Сколько отправка может стоять в таблице, пока она ещё считается командой.</summary>
    public static readonly TimeSpan MaxAge = TimeSpan.FromDays(7);

    /// <summary>Насколько время отправки впереди часов этой машины ещё считается расхождением часов, а не подделкой.</summary>
    public static readonly TimeSpan MaxClockSkew = TimeSpan.FromHours(24);

    /// <param name="alreadyUsed">Такую команду станция уже исполняла на этой машине.</param>
    public static CommandDecision Decide(
        CommandVerdict verdict,
        bool requireSigned,
        DateTime nowUtc,
        bool alreadyUsed)
    {
        // Only a valid signature goes on to the freshness checks. Every other signed state reports
        // the verifier's own Detail.
        var problem = verdict.State switch
        {
            CommandSignatureState.Unsigned => "команда не подписана",
            CommandSignatureState.Valid => FreshnessProblem(verdict, nowUtc, alreadyUsed),
            _ => verdict.Detail
        };

        if (problem is null)
            return new(true, "подпись верна, оператор " + Operator(verdict), false);

        // Any signed command that was rejected is flagged, even when it still runs because signing
        // is not required.
        bool suspicious = verdict.State is not CommandSignatureState.Unsigned;
        // Without the requirement, a problem does not block the command; it only becomes the
        // reason.
        if (!requireSigned)
            return new(true, problem, suspicious);

        string who = verdict.OperatorName.Length > 0
            ? " (оператор " + Operator(verdict) + ")"
            : "";
        return new(false, problem + who + " — на этой машине выполняются только команды MARS с верной подписью", suspicious);
    }

    private static string? FreshnessProblem(CommandVerdict verdict, DateTime nowUtc, bool alreadyUsed)
    {
        // The repeat check comes first, so a reused signature is refused even inside the age
        // window.
        if (alreadyUsed)
            return "команда с этой подписью уже выполнялась (повтор старой строки)";

        if (verdict.SignedAtUtc is not { } signed)
            return "время отправки команды не распознано";

        // Age is negative when the send time is ahead of this clock. With 30 h ahead the age is
        // −30 h, past the 24 h skew, so it is refused. With 10 h ahead it passes.
        TimeSpan age = nowUtc - signed;
        if (age > MaxAge)
            return $"команда отправлена {Days(age)} назад и устарела (срок — {MaxAge.TotalDays:0} дн.): отправьте её заново";
        if (age < -MaxClockSkew)
            return "время отправки команды впереди часов этой машины на " + Days(-age) + " — проверьте дату и время на машине";

        return null;
    }

    private static string Operator(CommandVerdict verdict) =>
        verdict.OperatorName.Length > 0
            ? verdict.OperatorName
            : OperatorPermit.FormatKeyId(verdict.OperatorKeyId);

    /// <summary>
    /// For example, 8.25 days prints "8.3 дн.", and 20 minutes prints "1 ч" because hours never go
    /// below 1.
    /// </summary>
    private static string Days(TimeSpan span) =>
        span.TotalDays >= 1 ? $"{span.TotalDays:0.#} дн." : $"{Math.Max(1, (int)span.TotalHours)} ч";
}
