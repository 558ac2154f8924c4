/*
 * Appends timestamped, level-tagged lines to one log file per local day under the user's local
 * application data, and turns exceptions into short readable reasons. Info, Warn and Error all go
 * through Write, which serializes writers with a shared lock, creates the folder on demand and, on
 * the first write of the process, deletes logs older than fourteen days. Error unwraps aggregate
 * exceptions first, so the logged type and message belong to the inner cause. Any failure while
 * writing is swallowed, so logging never throws to the caller.
 */
using MARS.UI;
using System;
using System.IO;
using System.Threading.Tasks;
using Dorvilor.Baserow;

namespace MARS.Services;

/// <summary>
/// Журнал MARS — единый на всё приложение.
/// </summary>
public static class Log
{
    /// <summary>
    /// Guards both the one-time rotation flag and the append, so lines from different threads of
    /// this process are written one at a time.
    /// </summary>
    private static readonly object Sync = new();
    private static readonly string Dir =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                     "MARS", "logs");

    private static readonly TimeSpan KeepFor = TimeSpan.FromDays(14);

    /// <summary>Чистим старые файлы один раз за запуск процесса (не на каждой записи).</summary>
    private static bool _rotated;

    public static void Info(string message) => Write("INFO", message);
    public static void Warn(string message) => Write("WARN", message);

    /// <summary>Что пошло не так: контекст + слой + кратко.</summary>
    public static void Error(string context, Exception ex)
    {
        Exception root = Unwrap(ex);
        Write("ERROR", $"{context}: {Describe(root)} | {root.GetType().Name}: {root.Message}");
    }

    /// <summary>Суть ошибки человеческим языком — в чём проблема и где смотреть дальше.</summary>
    public static string Describe(Exception ex)
    {
        if (ex is BaserowException be)
        {
            // A status code of zero with this message prefix marks a failure that got no HTTP
            // response, so a connectivity hint is added; any other table-service error is returned
            // as its own message.
            if (be.StatusCode == 0 && be.Message.StartsWith("Baserow недоступен"))
                return be.Message + " — проверьте интернет и что открывается https://tables.example";
            return be.Message;
        }
        // Only AggregateException chains are followed; for example an AggregateException wrapping
        // a SocketException yields the no-network text.
        ex = Unwrap(ex);
        switch (ex)
        {
            case System.Net.Http.HttpRequestException:
            case System.Net.Sockets.SocketException:
            case TaskCanceledException:
                return "нет сети";
            case FileNotFoundException:
                return ex.Message;
            default:
                return ex.GetType().Name + ": " + ex.Message;
        }
    }

    private static Exception Unwrap(Exception ex)
    {
        while (ex is AggregateException && ex.InnerException is not null) ex = ex.InnerException;
        return ex;
    }

    private static void Write(string level, string message)
    {
        try
        {
            // Line breaks are normalized first, so \r\n is not doubled; then every line after the
            // first is indented by four spaces, keeping each entry's timestamp at the start of a
            // line.
            if (message.Contains('\n') || message.Contains('\r'))
                message = message.Replace("\r\n", "\n").Replace('\r', '\n').Replace("\n", Environment.NewLine + "    ");

            lock (Sync)
            {
                Directory.CreateDirectory(Dir);
                if (!_rotated)
                {
                    // The flag is set before Rotate runs, so a failed cleanup is not retried on
                    // later writes.
                    _rotated = true;
                    Rotate();
                }
                File.AppendAllText(Path.Combine(Dir, $"mars-{DateTime.Now:yyyyMMdd}.log"),
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}");
            }
        }
        catch { /* лог никогда не должен ронять программу */ }
    }

    private static void Rotate()
    {
        try
        {
            // Age is judged by last write time, so today's file, rewritten on each entry, is kept.
            foreach (string f in Directory.GetFiles(Dir, "mars-*.log"))
                if (DateTime.Now - File.GetLastWriteTime(f) > KeepFor) File.Delete(f);
        }
        catch { }
    }
}
