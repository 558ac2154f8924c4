/*
 * Shows the command log for one machine and never changes it. A caller-supplied loader returns the
 * log entries, and each entry becomes a grid row with local time, a readable command, a state, a
 * colour and the cleaned reply. ReloadAsync replaces the full list _all. Apply then works out the
 * visible rows and the counters from _all, using the state filter and the search text. Reloads
 * happen when the window is shown and on each Refresh click.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MARS.UI;
using CommandLogEntry = MARS.Services.MarsSheetsSync.CommandLogEntry;

namespace MARS.Dialogs;

/// <summary>
/// Журнал команд, отправленных на одну машину, с тем что ей ответили — можно увидеть,
/// что агент получил и что с этим сделал.
/// Окно журнал не трогает — только показывает; строки берутся готовым списком.
/// </summary>
public partial class CommandJournalDialog : Window
{
    /// <summary>
    /// The loader is awaited on every reload, so each refresh reads the log again instead of
    /// reusing earlier rows.
    /// </summary>
    private readonly Func<Task<List<CommandLogEntry>>> _load;
    /// <summary>
    /// Holds every converted row. Filtering never changes it, so the counters always describe the
    /// whole log, not just the visible rows.
    /// </summary>
    private List<Item> _all = [];

    public CommandJournalDialog(string deviceName, string machine, Func<Task<List<CommandLogEntry>>> load)
    {
        InitializeComponent();
        _load = load;
        Title = "Журнал команд — " + deviceName;
        HeaderText.Text = $"Команды, которые MARS отправлял на «{deviceName}» (машина {machine}), новые сверху. " +
                          "Окно только показывает журнал, ничего не отправляет.";
        // The first read starts once the window has loaded. ReloadAsync catches the loader's
        // exceptions itself, so this async lambda never throws into the dispatcher.
        Loaded += async (_, _) => await ReloadAsync();
    }

    private async Task ReloadAsync()
    {
        // Refresh stays disabled until the finally block, so a second click cannot start an
        // overlapping reload that would overwrite _all.
        RefreshButton.IsEnabled = false;
        CountText.Text = "Читаю журнал…";
        try
        {
            var entries = await _load();
            _all = entries.Select(ToItem).ToList();
            Apply();
        }
        catch (Exception ex)
        {
            // Apply runs before the error text is set. Otherwise Apply would overwrite CountText
            // with the "Всего: 0" counters and the error message would be lost.
            _all = [];
            Apply();
            CountText.Text = "Журнал не прочитался: " + ex.Message;
        }
        finally
        {
            RefreshButton.IsEnabled = true;
        }
    }

    // 0 — все, 1 — идут, 2 — выполнены, 3 — ошибка.
    private void Apply()
    {
        // SelectedIndex -1 (nothing selected) counts as "all", just like 0. Values 1–3 are
        // compared directly with Item.Kind.
        var filter = FilterBox.SelectedIndex;
        var text = SearchBox.Text.Trim();
        var rows = _all
            .Where(i => filter <= 0 || i.Kind == filter)
            .Where(i => text.Length == 0
                        || i.What.Contains(text, StringComparison.OrdinalIgnoreCase)
                        || i.Response.Contains(text, StringComparison.OrdinalIgnoreCase))
            .ToList();
        JournalGrid.ItemsSource = rows;
        // The message depends on whether the unfiltered list is empty. An empty log reads
        // differently from a search that matched nothing.
        EmptyText.Text = _all.Count == 0 ? "Команд для этой машины нет" : "Ничего не найдено";
        EmptyText.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        int Count(int k) => _all.Count(i => i.Kind == k);
        CountText.Text = $"Всего: {_all.Count} · ждут/идут: {Count(1)} · выполнены: {Count(2)} · с ошибкой: {Count(3)}";
    }

    internal static Item ToItem(CommandLogEntry e)
    {
        // Kind 1 means waiting or running, 2 means done and 3 means error. Any kind other than 2
        // or 3 gets the goldenrod colour.
        var (state, kind) = Classify(e.Status, e.Response);
        return new Item
        {
            LocalTime = LocalTime(e.Time),
            What = Describe(e.Command),
            State = state,
            StateBrush = kind switch
            {
                2 => Brushes.LightGreen,
                3 => Brushes.IndianRed,
                _ => Brushes.Goldenrod,
            },
            Response = StripUtcSuffix(e.Response),
            Kind = kind,
        };
    }

    /// <summary>Состояние и вид строки — по статусу и ответу, которые агент пишет в журнал.</summary>
    internal static (string State, int Kind) Classify(string status, string response)
    {
        var seen = status.StartsWith("seen", StringComparison.OrdinalIgnoreCase);
        // The status matters only while there is no reply. For example, status "seen…" with an
        // empty reply gives "Агент забрал, выполняет", kind 1.
        if (string.IsNullOrWhiteSpace(response))
            return seen ? ("Агент забрал, выполняет", 1) : ("Ждёт агента", 1);

        // Прогресс установки агент дописывает в ту же ячейку по ходу дела — это не итог,
        // строка остаётся «идёт», пока не придёт настоящий ответ (готово / ошибка).
        if (IsProgress(response))
            return ("Выполняется", 1);
        // Failure is detected only by keywords. A reply containing "отменена" gives kind 3, and
        // any other non-progress reply counts as done. The progress check runs first, so a reply
        // starting with "Скачивание" stays kind 1.
        bool failed = response.StartsWith("Ошибка", StringComparison.OrdinalIgnoreCase)
                      || response.Contains("Не удалось", StringComparison.OrdinalIgnoreCase)
                      || response.Contains("отменена", StringComparison.OrdinalIgnoreCase)
                      || response.Contains("отклонен", StringComparison.OrdinalIgnoreCase)
                      || response.Contains("не выполнен", StringComparison.OrdinalIgnoreCase);
        return failed ? ("Ошибка", 3) : ("Выполнено", 2);
    }

    private static bool IsProgress(string r) =>
        r.StartsWith("Ожидает очереди", StringComparison.OrdinalIgnoreCase)
        || r.StartsWith("Скачивание", StringComparison.OrdinalIgnoreCase)
        || r.StartsWith("Скачано", StringComparison.OrdinalIgnoreCase)
        || r.Contains("Устанавливаю", StringComparison.OrdinalIgnoreCase)
        || r.Contains("подбираю тихий режим", StringComparison.OrdinalIgnoreCase)
        || r.Contains("попытка", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Внутренняя команда — по человеку: installurl:{ссылка|имя|…} → «Установка: {имя}».
    /// Неизвестное — показываем как есть, в колонке «Что сделал» ничего не прячем.
    /// </summary>
    internal static string Describe(string command)
    {
        // When there is no colon, or the colon is the first character, the whole command becomes
        // the verb and the argument is empty.
        var colon = command.IndexOf(':');
        var verb = colon > 0 ? command[..colon] : command;
        var arg = colon > 0 ? command[(colon + 1)..] : "";

        string Label()
        {
            // Example: the argument "u|mode=1|Касса" skips "u", rejects "mode=1" because it
            // contains '=', and yields "Касса". If no field qualifies, the first field is shown.
            var parts = arg.Split('|');
            // Имя — первое непустое поле после первого, в котором нет «=».
            var name = parts.Skip(1).FirstOrDefault(p => !p.Contains('=') && p.Length > 0);
            return name ?? (parts.Length > 0 ? parts[0] : arg);
        }

        // Verbs are matched case-insensitively. Unknown commands longer than 160 characters are
        // cut to 160 characters plus an ellipsis.
        return verb.ToLowerInvariant() switch
        {
            "installurl" => "Установка: " + Label(),
            "uninstallname" => "Удаление: " + arg,
            "listapps" => "Список установленных программ",
            "removeentry" => "Убрать запись из списка программ: " + arg,
            "appupdate" => "Плановое обновление кассы: " + arg,
            "live" => "Живой режим",
            _ => command.Length > 160 ? command[..160] + "…" : command,
        };
    }

    /// <summary>Время в журнале — UTC; показываем по местным часам этого компьютера.</summary>
    private static string LocalTime(string utc) =>
        DateTime.TryParse(utc, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var t)
            ? t.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss")
            : utc;

    /// <summary>
    /// Removes only a trailing "(yyyy-MM-dd time UTC)" stamp at the end of the reply. Text before
    /// it is kept as is.
    /// </summary>
    private static string StripUtcSuffix(string resp) =>
        Regex.Replace(resp.Trim(), @"\s*\(\d{4}-\d{2}-\d{2} [\d:]+ UTC\)$", "");

    private void FilterBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The IsLoaded guard keeps Apply from running while the XAML is still setting the
        // controls' initial values, which can already raise this event.
        if (IsLoaded) Apply();
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (IsLoaded) Apply();
    }

    /// <summary>
    /// Clicking Refresh while a reload is running is blocked by the disabled button, not by this
    /// handler.
    /// </summary>
    private async void Refresh_Click(object sender, RoutedEventArgs e) => await ReloadAsync();

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// One grid row. Kind is the numeric state that the filter and the counters use, and State and
    /// StateBrush are the text and colour shown for it.
    /// </summary>
    public sealed class Item
    {
        public required string LocalTime { get; init; }
        public required string What { get; init; }
        public required string State { get; init; }
        public required Brush StateBrush { get; init; }
        public required string Response { get; init; }
        public required int Kind { get; init; }
    }
}
