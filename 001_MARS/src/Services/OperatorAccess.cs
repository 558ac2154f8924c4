/*
 * Manages this workstation's right to sign operator commands. A persisted, non-exportable P-256
 * key in the Windows key store identifies the workstation, and a signed permit bound to that key's
 * id allows signing until the permit expires. RefreshAsync opens the key and restores a cached
 * permit from local app data. It then rereads the users sheet and, if no valid permit remains,
 * files a request row in the history sheet at most once a day. While no permit is held,
 * EnsureFreshAsync repeats the sheet check at most every 20 seconds, and StatusFor and CanSign
 * read the key and permit under a shared lock.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using DORVILOR.License;
using DORVILOR.License.Commands;

namespace MARS.Services;
public static class OperatorAccess
{
    /// <summary>
    /// The key is stored under this name, so every run opens the same key and KeyId stays the same
    /// across restarts.
    /// </summary>
    private const string KeyName = "DORVILOR.MARS.Operator.v1";
    private const string UsersSheet = "MARS_Users";         // колонки: login | code (разрешение)
    private const string HistorySheet = "MARS_History";
    /// <summary>
    /// Describe compares this with the whole days left, rounded up: 15 or more days stays quiet,
    /// and 14 or fewer asks for attention.
    /// </summary>
    private const int RemindDays = 14; // за сколько дней до конца разрешения начинать напоминать

    private static readonly string Folder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MARS");
    /// <summary>
    /// Holds the raw text of the last accepted permit so it survives restarts; each successful
    /// server check rewrites or deletes it.
    /// </summary>
    private static readonly string PermitFile = Path.Combine(Folder, "operator-permit.txt");
    /// <summary>
    /// Holds the local date and key id of the last filed request, which SendRequestAsync compares
    /// against today's mark.
    /// </summary>
    private static readonly string RequestFile = Path.Combine(Folder, "operator-request.txt");
    /// <summary>
    /// Holds the local date of the last reminder, so ShouldRemindToday can answer true once a day.
    /// </summary>
    private static readonly string RemindFile = Path.Combine(Folder, "operator-remind.txt");
    private static readonly object Sync = new();

    private static ECDsa? _key;
    /// <summary>
    /// The last accepted permit, which may have expired; CurrentPermit filters out expired ones,
    /// while Describe still reads an expired one's end date.
    /// </summary>
    private static DORVILOR.License.Commands.OperatorPermit? _permit;
    private static byte[] _publicKey = Array.Empty<byte>();
    /// <summary>
    /// Set at the start of every server check, whether or not it succeeds, so EnsureFreshAsync also
    /// throttles failed checks.
    /// </summary>
    private static DateTime _lastServerCheckUtc = DateTime.MinValue;

    /// <summary>Ключ этого MARS (открытая часть) — чтобы показать владельцу неизменный отпечаток.</summary>
    public static string KeyId { get; private set; } = "";

    /// <summary>
    /// Returns the cached key, or opens the named key and creates it on first use as a
    /// non-exportable, signing-only P-256 key. It then derives the public key bytes and KeyId from
    /// it. A failure is logged and returns null without caching anything, so the next call tries
    /// again.
    /// </summary>
    private static ECDsa? EnsureKey()
    {
        lock (Sync)
        {
            if (_key is not null) return _key;
            try
            {
                var cng = new ECDsaCng(CngKey.Exists(KeyName)
                    ? CngKey.Open(KeyName)
                    : CngKey.Create(CngAlgorithm.ECDsaP256, KeyName, new CngKeyCreationParameters
                    {
                        ExportPolicy = CngExportPolicies.None,
                        KeyUsage = CngKeyUsages.Signing,
                    }));
                _publicKey = cng.ExportSubjectPublicKeyInfo();
                // KeyId must be set before any permit is accepted, because Accept compares each
                // permit's key id with it.
                KeyId = OperatorPermit.KeyIdOf(_publicKey);
                _key = cng;
                return _key;
            }
            catch (Exception ex)
            {
                Log.Error("Ключ оператора MARS", ex);
                return null;
            }
        }
    }

    /// <summary>Обновляет разрешение из таблицы и возвращает, в каком оно сейчас состоянии.</summary>
    public static async Task<Status> RefreshAsync(MarsSheetsClient client)
    {
        // Without a key nothing can be signed and Accept cannot match any permit, so the refresh
        // stops here.
        if (EnsureKey() is null)
            return new Status(false, true,
                "Не удалось открыть ключ этого MARS в хранилище Windows — команды на машины отправлять нельзя.");

        // The cached file only fills an empty permit; the server check that follows replaces it
        // whenever the sheet is read.
        LoadCachedPermit();
        await CheckServerAsync(client);

        // Ещё не разрешено — отправим запрос: владелец увидит ключ в окне «Операторы MARS».
        if (CurrentPermit() is null)
            await SendRequestAsync(client);

        return Describe();
    }

    /// <summary>Спрашивает таблицу по сети, если локально разрешения нет — чтобы подтверждение владельца
    /// срабатывало сразу, а не через 15 минут. Не чаще раза в 20 секунд, чтобы не долбить сеть.</summary>
    public static async Task EnsureFreshAsync(MarsSheetsClient client)
    {
        // Returns at once while a valid permit is held; otherwise the time of the last check,
        // failed or not, limits network reads.
        if (CurrentPermit() is not null) return;
        if (DateTime.UtcNow - _lastServerCheckUtc < TimeSpan.FromSeconds(20)) return;
        if (EnsureKey() is null) return;
        await CheckServerAsync(client);
    }

    /// <summary>Подпись для одной строки журнала — или признак, что подписывать нечем.</summary>
    public static string StatusFor(string machine, string time, string command)
    {
        lock (Sync)
        {
            // "pending" marks a log row that has no signature, because there is no key, no valid
            // permit or signing failed.
            if (_key is null || CurrentPermit() is not { } permit) return "pending";
            try
            {
                return CommandSignature.StatusCell(CommandSignature.Sign(_key, permit, machine, time, command));
            }
            catch (Exception ex)
            {
                Log.Error("Подпись команды", ex);
                return "pending";
            }
        }
    }

    /// <summary>Разрешено ли прямо сейчас подписывать команды.</summary>
    public static bool CanSign { get { lock (Sync) return _key is not null && CurrentPermit() is not null; } }

    public static string BlockedText =>
        "Команда не отправлена: у этого MARS нет разрешения на команды.\n\n" +
        "Владелец должен подтвердить его в Sun, вкладка «Операторы MARS». Перезапускать MARS после этого не нужно.\n\n" +
        $"Ключ этого MARS: {OperatorPermit.FormatKeyId(KeyId)}\n" +
        $"Компьютер: {Environment.MachineName}, пользователь: {Environment.UserName}";

    // ---- внутреннее ----

    /// <summary>Действующее сейчас разрешение — или null, если его нет или срок вышел.</summary>
    private static OperatorPermit? CurrentPermit()
    {
        var p = _permit;
        // Checked against the current clock on every call, so a permit lapses on its own without a
        // refresh.
        return p is not null && p.IsValidAt(DateTime.UtcNow) ? p : null;
    }

    /// <summary>Разбирает строку разрешения и проверяет подпись. Подделка → null.</summary>
    private static OperatorPermit? Accept(string? text)
    {
        // Parses the text and verifies it with the embedded public key; bad signatures, unparsable
        // text and valid permits issued for another key all give null.
        try
        {
            using var pub = LicenseToken.LoadPublicKey(
                "-----BEGIN PUBLIC KEY-----\n" +
                "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEYoZdAXiWh2cLKBKUIgi7qmZQjhMx\n" +
                "ERtMue+nUX8r9WyMOdSi7wDELphqGO5rGFZDdbKY/i8mIJaw5WslMoXvkA==\n" +
                "-----END PUBLIC KEY-----");
            var p = OperatorPermit.TryParse(text, pub);
            return p is not null && p.KeyId == KeyId ? p : null;
        }
        catch (CryptographicException) { return null; }
    }

    private static void LoadCachedPermit()
    {
        try
        {
            // Read and parse errors are swallowed and leave the permit empty.
            if (_permit is null && File.Exists(PermitFile))
                _permit = Accept(File.ReadAllText(PermitFile));
        }
        catch { }
    }

    private static async Task CheckServerAsync(MarsSheetsClient client)
    {
        _lastServerCheckUtc = DateTime.UtcNow;
        try
        {
            // Reads from the second row on: column A holds a login that yields a key id, and
            // column B holds the permit text.
            var values = await client.ReadRangeAsync($"{UsersSheet}!A2:B");
            OperatorPermit? mine = null;
            foreach (var v in values)
            {
                var loginKey = OperatorExchange.KeyIdFromLogin(v.Count > 0 ? v[0]?.ToString() : null);
                if (loginKey != KeyId) continue;                          // разрешение — не этого ключа
                var p = Accept(v.Count > 1 ? v[1]?.ToString() : null);    // кривую подпись не принимаем
                if (p is null) continue;
                // When several rows hold valid permits for this key, the one that expires latest
                // wins.
                if (mine is null || p.NotAfterUtc > mine.NotAfterUtc) mine = p;
            }

            // A successful read with no matching row clears both the permit and the cache file, so
            // a permit removed from the sheet stops signing; a failed read keeps the current
            // permit.
            _permit = mine;
            Directory.CreateDirectory(Folder);
            if (mine is not null) File.WriteAllText(PermitFile, mine.Raw);
            else if (File.Exists(PermitFile)) File.Delete(PermitFile);
        }
        catch (Exception ex)
        {
            Log.Warn("Разрешение оператора из базы не прочиталось: " + Log.Describe(ex));
        }
    }

    private static async Task SendRequestAsync(MarsSheetsClient client)
    {
        try
        {
            // Одна строка в день на один ключ.
            var mark = $"{DateTime.Now:yyyy-MM-dd}|{KeyId}";
            // Filing is limited to once per key per local day; the mark is written only after the
            // row is created, so a failed attempt is retried on the next refresh.
            if (File.Exists(RequestFile) && File.ReadAllText(RequestFile).Trim() == mark) return;

            // Запрос пишем в рабочую базу журнала.
            var sheets = client.BaserowFor(HistorySheet);
            // If there is no client for the history sheet, it returns without writing the mark, so
            // a later refresh tries again.
            if (sheets is null) return;

            var now = DateTime.Now;
            // The request text built from the public key goes in the last cell; the time cell uses
            // the same moment as both the start and the end of the range.
            await sheets.CreateRowAsync(HistorySheet, new Dictionary<string, string>
            {
                ["День"] = now.ToString("yyyy-MM-dd"),
                ["Время"] = $"{now:HH:mm:ss}–{now:HH:mm:ss}",
                ["Кто"] = Environment.UserName,
                ["Компьютер"] = Environment.MachineName,
                ["Нажатий"] = "1",
                ["Нажатия"] = OperatorExchange.RequestLine(now, _publicKey),
            });

            Directory.CreateDirectory(Folder);
            File.WriteAllText(RequestFile, mark);
            Log.Info($"Запрос на право отправлять команды отправлен (ключ {OperatorPermit.FormatKeyId(KeyId)})");
        }
        catch (Exception ex)
        {
            Log.Warn("Запрос на право отправлять команды не отправился: " + Log.Describe(ex));
        }
    }

    private static Status Describe()
    {
        var id = OperatorPermit.FormatKeyId(KeyId);
        if (CurrentPermit() is { } p)
        {
            // Days left are rounded up: 14.2 days gives 15 and a quiet status, while 13.5 days
            // gives 14 and a warning with the end date.
            var leftDays = (int)Math.Ceiling((p.NotAfterUtc - DateTime.UtcNow).TotalDays);
            var until = p.NotAfterUtc.ToLocalTime().ToString("dd.MM.yyyy");
            if (leftDays > RemindDays)
                return new Status(true, false, $"Команды подписываются, разрешение до {until} (ключ {id}).");

            return new Status(true, true,
                $"Разрешение этого MARS на отправку команд кончается {until} (осталось {leftDays} дн.).\n\n" +
                $"Попросите владельца продлить его в Sun: вкладка «Операторы MARS».\n" +
                $"Ключ этого MARS: {id}");
        }

        // _permit can be non-null here only if it has expired, so this tells a workstation that
        // never had a permit apart from one whose permit lapsed.
        var why = _permit is null
            ? "У этого MARS ещё нет разрешения на отправку команд."
            : $"Разрешение этого MARS на отправку команд кончилось {_permit.NotAfterUtc.ToLocalTime():dd.MM.yyyy}.";
        return new Status(false, true,
            why +
            "\n\nЗапрос владельцу отправлен: он подтвердит его в Sun, вкладка «Операторы MARS». " +
            "После этого перезапускать MARS не нужно.\n\nПока разрешения нет, команды на машины не отправляются.\n\n" +
            $"Ключ этого MARS: {id}\nКомпьютер: {Environment.MachineName}, пользователь: {Environment.UserName}");
    }

    /// <summary>Напомнить об истечении не чаще раза в сутки.</summary>
    public static bool ShouldRemindToday()
    {
        try
        {
            // Writes today's date before answering true, so later calls that day return false; if
            // the marker file cannot be read or written, every call returns true.
            var mark = DateTime.Now.ToString("yyyy-MM-dd");
            if (File.Exists(RemindFile) && File.ReadAllText(RemindFile).Trim() == mark) return false;
            Directory.CreateDirectory(Folder);
            File.WriteAllText(RemindFile, mark);
            return true;
        }
        catch { return true; }
    }

    /// <summary>
    /// NeedsAttention is set for the no-key, no-permit and near-expiry cases, and Text explains
    /// what to do in each.
    /// </summary>
    public sealed record Status(bool CanSign, bool NeedsAttention, string Text);
}
