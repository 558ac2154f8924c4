using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace DORVILOR.License.Commands;

/// <summary>
/// Подпись под приказами в самой таблице. Заключает оператор, проверяет станция — и больше никто:
/// ни CRM, что её пишет, ни посредник, что перекладывает. Закрытого ключа у станции нет,
/// так что подделать приказ ей нечем.
/// </summary>
public static class CommandSignature
{
    /// <summary>С этого начинается знак в ячейке. Формат — <c>KS1.разрешение.подпись</c>, где разрешение —
    /// тело разрешения оператора без его префикса (две части через точку).</summary>
    public const string Prefix = "KS1.";

    /// <summary>Пометка в ячейке до выполнения: «команда есть, но ещё не исполнялась».</summary>
    public const string PendingMark = "pending";

    /// <summary>
    /// TryParseTime reads only this exact format. A time in any other form still signs, but
    /// verifies as Malformed.
    /// </summary>
    public const string TimeFormat = "yyyy-MM-dd HH:mm:ss";

    /// <summary>Как команда лежит в ячейке статуса: помета и подпись — одна строка.</summary>
    public static string StatusCell(string envelope) => PendingMark + " " + envelope;

    /// <summary>
    /// Что подписывают: машину, время и само действие, через перенос строки. Время в подписи — чтобы
    /// старую отправку нельзя было выдать за новую; машина — чтобы команду для другой машины не приняли.
    /// </summary>
    /// <remarks>
    /// Формат представления: <c>DORVILOR-CMD-1 \n 0267 \n 2026-07-14 10:00:00 \n a.b.c</c> — в UTF-8.
    /// </remarks>
    internal static byte[] Canonical(string machine, string time, string command) =>
        Encoding.UTF8.GetBytes("DORVILOR-CMD-1\n"
            + (machine ?? "").Trim().ToUpperInvariant() + '\n'
            + (time ?? "").Trim() + '\n'
            + (command ?? "").Trim());

    /// <summary>Приказ оператора. Станция верит ему, только когда сошлись: подпись, разрешение от владельца, время, машина.</summary>
    public static string Sign(ECDsa operatorPrivateKey, OperatorPermit permit, string machine, string time, string command)
    {
        // Разрешение переносится в знак как есть, без своего префикса.
        byte[] signature = operatorPrivateKey.SignData(
            Canonical(machine, time, command), HashAlgorithmName.SHA256);

        // Raw minus "KTOP1." leaves two dot-separated parts. With the signature that makes exactly
        // the three parts Verify splits on.
        return Prefix + permit.Raw[OperatorPermit.Prefix.Length..] + '.' + OperatorPermit.B64(signature);
    }

    /// <summary>
    /// Достаёт и проверяет приказ из ячейки статуса. Никогда не бросает: станция читает чужую таблицу,
    /// и подпись там может оказаться любой — булевый ответ здесь был бы слишком грубым, и программа
    /// показывала бы оператору причину, а не догадку.
    /// </summary>
    public static CommandVerdict Verify(
        string? statusCell, string machine, string time, string command, ECDsa ownerPublicKey)
    {
        // Only the first whitespace-separated token with the prefix is read. The pending mark and
        // any later envelope in the cell are ignored.
        string? envelope = (statusCell ?? "").Split(' ', '\t', '\r', '\n')
            .FirstOrDefault(part => part.StartsWith(Prefix, StringComparison.Ordinal));

        if (envelope is null)
            return new CommandVerdict(CommandSignatureState.Unsigned, "команда не подписана");

        // Any extra or missing dot gives a count other than three and the cell is Malformed.
        var parts = envelope[Prefix.Length..].Split('.');
        if (parts.Length != 3)
            return new CommandVerdict(CommandSignatureState.Malformed, "подпись повреждена");

        // Сначала разрешение: без него и чужое (не владелец выдал) не признаётся приказом.
        OperatorPermit? permit = OperatorPermit.TryParse("KTOP1." + parts[0] + '.' + parts[1], ownerPublicKey);
        if (permit is null)
            return new CommandVerdict(CommandSignatureState.BadPermit,
                "разрешение оператора не подписано владельцем");

        byte[] signature;
        try { signature = OperatorPermit.UnB64(parts[2]); }
        catch (FormatException)
        {
            // From here on the permit was read, so every verdict carries the operator name, key id
            // and permit end.
            return new CommandVerdict(CommandSignatureState.Malformed, "подпись повреждена", permit.Name,
                permit.KeyId, permit.NotAfterUtc);
        }

        bool genuine;
        try
        {
            using var key = permit.OpenPublicKey();
            // The operator's key from the permit does the check, not the owner key. Canonical
            // trims and uppercases the machine, so "0267 " and "0267" sign the same.
            genuine = key.VerifyData(Canonical(machine, time, command), signature, HashAlgorithmName.SHA256);
        }
        catch (CryptographicException) { genuine = false; }

        if (!genuine)
            return new CommandVerdict(CommandSignatureState.BadSignature,
                "подпись не подходит к этой команде, времени отправки или машине", permit.Name,
                permit.KeyId, permit.NotAfterUtc);

        // The time is parsed only after the signature holds. A changed time is BadSignature; a
        // signed but unreadable time is Malformed.
        if (!TryParseTime(time, out DateTime signedAtUtc))
            return new CommandVerdict(CommandSignatureState.Malformed, "время отправки команды не распознано", permit.Name,
                permit.KeyId, permit.NotAfterUtc);

        // The first 16 bytes of the hash of r (the signature's first half) give 32 uppercase hex
        // characters. s is left out: (r, n − s) verifies as well, and must not count as a new command.
        string signatureId = Convert.ToHexString(SHA256.HashData(signature.AsSpan(0, signature.Length / 2)), 0, 16);

        // The permit window is checked against the signed send time, not the current time;
        // CommandPolicy judges age against now.
        if (signedAtUtc < permit.NotBeforeUtc)
            return new CommandVerdict(CommandSignatureState.PermitNotYetValid,
                $"разрешение оператора действует только с {permit.NotBeforeUtc:dd.MM.yyyy}", permit.Name,
                permit.KeyId, permit.NotAfterUtc, signedAtUtc, signatureId);

        // The end is exclusive: a command signed exactly at NotAfterUtc is already expired.
        if (signedAtUtc >= permit.NotAfterUtc)
            return new CommandVerdict(CommandSignatureState.PermitExpired,
                $"разрешение оператора кончилось {permit.NotAfterUtc:dd.MM.yyyy}", permit.Name,
                permit.KeyId, permit.NotAfterUtc, signedAtUtc, signatureId);

        return new CommandVerdict(CommandSignatureState.Valid, "подпись верна", permit.Name,
            permit.KeyId, permit.NotAfterUtc, signedAtUtc, signatureId);
    }

    /// <summary>Время отправки команды в UTC; неверный формат означает, что приказ поломан.</summary>
    public static bool TryParseTime(string time, out DateTime utc) => DateTime.TryParseExact(
        (time ?? "").Trim(), TimeFormat,
        CultureInfo.InvariantCulture,
        DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
        out utc);
}
