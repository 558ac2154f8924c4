/*
 * A window that lets the user pick cleanup targets and an age threshold, turns them into a single
 * text command and sends it through the injected run delegate. Scan sends a "cleanscan:" command
 * to estimate; Clean first asks for confirmation and then sends "clean:". The _busy flag, set by
 * SetBusy, ignores overlapping clicks and locks the inputs while a reply is awaited. Progress text
 * and the final reply both end up in ResultText through Say. Closing the window while busy asks
 * first, and any close that goes through cancels the shared token.
 */
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using MARS.UI;

namespace MARS.Dialogs;

/// <summary>
/// Очистка места на машине: список целей и порог давности. «Посчитать» только оценивает, сколько
/// можно освободить, «Очистить» удаляет после подтверждения. <c>run</c> отправляет команду агенту
/// и возвращает его ответ; <c>null</c> — агент не ответил.
/// </summary>
public partial class CleanupDialog : Window
{
    /// <summary>
    /// Takes the command text, a progress sink and a token; a null result is treated as the agent
    /// not replying.
    /// </summary>
    private readonly System.Func<string, System.IProgress<string>, System.Threading.CancellationToken, System.Threading.Tasks.Task<string?>> _run;
    /// <summary>
    /// One source for the window's whole lifetime, handed to every run; it is cancelled on close
    /// and never recreated.
    /// </summary>
    private readonly System.Threading.CancellationTokenSource _cts = new();
    /// <summary>
    /// Set only by SetBusy; RunAsync returns early while it is true, and OnClosing asks before
    /// closing.
    /// </summary>
    private bool _busy;

    /// <summary>
    /// Bound directly to TargetList. Checked rows' Ids go into the command in this array order,
    /// joined by ';'. Only the last row starts unchecked, and its Id triggers an extra warning in
    /// RunAsync.
    /// </summary>
    private readonly TargetRow[] _targets =
    {
        new("google", "Временные файлы Google",
            "Кеш Chrome по всем профилям, установочные пакеты расширений и компонентов, скачанные модели, отчёты о сбоях. Пароли, закладки, вкладки и сами расширения не трогаются. Chrome перед очисткой закрывается.",
            true),
        new("edge", "Кеш Microsoft Edge",
            "Кеш Edge по всем профилям, кеш шейдеров и отчёты о сбоях. Пароли, закладки и история не трогаются. Edge перед очисткой закрывается.",
            true),
        new("firefox", "Кеш Mozilla Firefox",
            "Кеш страниц, эскизы, кеш запуска и шейдеров, отчёты о сбоях. История, закладки, пароли и cookies не трогаются. Firefox перед очисткой закрывается.",
            true),
        new("norlalor", "Кеш и журналы кассы Norlalor",
            "Cashier App и Kiosk App: кеш, blob-хранилище, отчёты о сбоях и журналы. Настройки кассы и её база не трогаются. Касса перед очисткой закрывается.",
            true),
        new("wintemp", "Временные файлы Windows",
            "TEMP, кеш Интернета, отчёты и дампы сбоев (WER, Minidump, MEMORY.DMP), журналы CBS, кеш шейдеров, кеш скачанных обновлений (службы обновления на время останавливаются) и кеш оптимизации доставки.",
            true),
        new("recycle", "Корзина",
            "Корзина на всех локальных дисках, у всех пользователей. Удалённые файлы восстановить будет нельзя.",
            true),
        new("installers", "Скачанные установщики DORVILOR ID",
            "Папка, в которую агент складывает установщики перед запуском.",
            true),
        new("downloads", "Папка «Загрузки»",
            "Всё, что скачали в браузере. Это файлы человека — включайте только вместе с отбором по дате.",
            false),
    };

    /// <summary>
    /// Value is sent as-is after '|' and Title is lowercased into status text; the custom entry
    /// sends the typed date text instead of its Value.
    /// </summary>
    private static readonly AgeOption[] AgeOptions =
    {
        new("all", "Всё подряд"),
        new("1h", "Старше 1 часа"),
        new("12h", "Старше 12 часов"),
        new("1d", "Старше 1 дня"),
        new("7d", "Старше 7 дней"),
        new("30d", "Старше 30 дней"),
        new("90d", "Старше 90 дней"),
        new("180d", "Старше полугода"),
        new(AgeOption.CustomValue, "Указать дату и время…"),
    };

    public CleanupDialog(string deviceName, Func<string, IProgress<string>, System.Threading.CancellationToken, System.Threading.Tasks.Task<string?>> run)
    {
        InitializeComponent();
        _run = run;
        HeaderText.Text = $"Что удалить на «{deviceName}»:";
        TargetList.ItemsSource = _targets;
        AgeBox.ItemsSource = AgeOptions;
        // First throws if no "7d" entry exists in AgeOptions.
        AgeBox.SelectedItem = AgeOptions.First(o => o.Value == "7d");
        // Prefilled 30 days back, in a format IsValidDate accepts.
        CustomDateBox.Text = DateTime.Now.AddDays(-30).ToString("dd.MM.yyyy HH:mm");

        Closing += OnClosing;
    }

    private void Age_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The selection event can fire while the XAML is still loading, before the named panel is
        // connected.
        if (CustomDatePanel == null)
            return;
        CustomDatePanel.Visibility = (AgeBox.SelectedItem as AgeOption)?.Custom ?? false
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    /// <summary>
    /// Both buttons share RunAsync; true means estimate only, with no confirmation dialog.
    /// </summary>
    private async void Scan_Click(object sender, RoutedEventArgs e) => await RunAsync(true);

    private async void Clean_Click(object sender, RoutedEventArgs e) => await RunAsync(false);

    private async System.Threading.Tasks.Task RunAsync(bool dryRun)
    {
        // A second click during a run is ignored, on top of SetBusy disabling the buttons.
        if (_busy)
            return;

        var selected = _targets.Where(t => t.IsOn).ToList();
        if (selected.Count == 0)
        {
            Say("Не выбрано ни одной цели очистки.", true);
            return;
        }

        // With nothing selected, this falls back to the first option, "all".
        var age = AgeBox.SelectedItem as AgeOption ?? AgeOptions[0];
        // The trimmed text is sent verbatim and is not normalized, so the agent gets whichever
        // accepted format the user typed.
        string ageValue = age.Custom ? CustomDateBox.Text.Trim() : age.Value;
        if (age.Custom && !IsValidDate(ageValue))
        {
            Say("Не понял дату. Введите её в виде 01.09.2026 12:30 или 2026-09-01 12:30.", true);
            CustomDateBox.Focus();
            return;
        }

        // For example, "Старше 7 дней" becomes "старше 7 дней"; a custom date gives "старше " plus
        // the typed text.
        string ageText = age.Custom ? "старше " + ageValue : age.Title.ToLowerInvariant();

        if (!dryRun)
        {
            // Collects the titles of personal-file targets so the question can name them
            // separately from caches.
            var personal = selected.Where(t => t.Id == "downloads").Select(t => t.Title).ToList();
            string question =
                $"Удалить на машине: {string.Join(", ", selected.Select(t => LowerFirst(t.Title)))}?\n\n" +
                $"Отбор: {ageText}.\n" +
                "Файлы удаляются мимо корзины — вернуть их будет нельзя.";
            if (personal.Count > 0)
                question += "\n\nВнимание: " + string.Join(", ", personal) + " — это файлы человека, а не кеш программы.";

            // Any answer but Yes, including dismissing the box, aborts before anything is sent.
            if (MarsMessage.Show(question, "MARS — очистка места", MessageBoxButton.YesNo, MessageBoxImage.Warning,
                    MessageBoxResult.None) != MessageBoxResult.Yes)
                return;
        }

        // For example, a scan of wintemp and recycle at 7d gives "cleanscan:wintemp;recycle|7d".
        string command = (dryRun ? "cleanscan:" : "clean:") + string.Join(";", selected.Select(t => t.Id)) + "|" + ageValue;

        // Set before the await, so the finally block always releases it, even on the early returns
        // below.
        SetBusy(true);
        Say(dryRun
            ? "Считаю на машине (" + ageText + ")… Обход папок занимает от нескольких секунд до нескольких минут."
            : "Чищу на машине (" + ageText + ")…");
        try
        {
            // A Progress created on the UI thread posts its callbacks back to that thread, so Say
            // can update controls.
            string? reply = await _run(command, new Progress<string>(text => Say(text)), _cts.Token);
            if (reply == null)
            {
                Say("Агент не ответил. Проверьте, что машина включена и DORVILOR ID на ней запущен.", true);
                return;
            }

            // A reply that starts with this word is treated as an agent that only acknowledged the
            // command without doing the work.
            if (reply.StartsWith("Принято", StringComparison.OrdinalIgnoreCase))
            {
                Say("На машине старая версия DORVILOR ID — она не умеет считать и чистить мусор. Обновите агента и повторите.", true);
                return;
            }

            // The reply is coloured as a warning when it starts with the failure prefix or
            // mentions administrator rights.
            Say(reply, reply.StartsWith("Очистка не", StringComparison.OrdinalIgnoreCase)
                       || reply.Contains("права администратора", StringComparison.OrdinalIgnoreCase));
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // Also runs after a cancellation is swallowed, so the controls re-enable.
            SetBusy(false);
        }
    }

    private void Say(string text, bool warning = false)
    {
        ResultText.Text = text;
        // FindResource throws if no "Subtle" resource is reachable from this window.
        ResultText.Foreground = warning
            ? System.Windows.Media.Brushes.Gold
            : (System.Windows.Media.Brush)FindResource("Subtle");
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        BusyBar.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        ScanButton.IsEnabled = !busy;
        CleanButton.IsEnabled = !busy;
        TargetList.IsEnabled = !busy;
        AgeBox.IsEnabled = !busy;
        CustomDateBox.IsEnabled = !busy;
    }

    /// <summary>
    /// The empty check avoids indexing s[0]; for example, "Корзина" becomes "корзина".
    /// </summary>
    private static string LowerFirst(string s) =>
        s.Length == 0 ? s : char.ToLowerInvariant(s[0]) + s.Substring(1);

    private static bool IsValidDate(string text)
    {
        // These formats only validate; the parsed value is discarded and the original text is what
        // gets sent.
        string[] formats =
        {
            "yyyy-MM-dd HH:mm", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-ddTHH:mm", "yyyy-MM-dd",
            "dd.MM.yyyy HH:mm", "dd.MM.yyyy HH:mm:ss", "dd.MM.yyyy",
        };
        // Invariant culture with exact matching, so "2026-09-01T12:30" passes but an unlisted
        // layout fails.
        return DateTime.TryParseExact(text, formats, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out _);
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        // The question appears only while a run is pending; otherwise the window closes without
        // asking.
        if (_busy && MarsMessage.Show(
                "Агент ещё не ответил. Закрыть окно?\n\nРабота на машине не прервётся — итог останется в листе команд.",
                "MARS — очистка места", MessageBoxButton.YesNo, MessageBoxImage.Question,
                MessageBoxResult.None) != MessageBoxResult.Yes)
        {
            e.Cancel = true;
            return;
        }

        // Cancels the token held by any pending run; RunAsync swallows the resulting
        // OperationCanceledException.
        _cts.Cancel();
    }

    /// <summary>
    /// Raising PropertyChanged lets a bound checkbox reflect changes made in code; the setter
    /// raises it even when the value is unchanged.
    /// </summary>
    public sealed class TargetRow : INotifyPropertyChanged
    {
        private bool _isOn;

        public TargetRow(string id, string title, string hint, bool defaultOn)
        {
            Id = id;
            Title = title;
            Hint = hint;
            _isOn = defaultOn;
        }

        public string Id { get; }
        public string Title { get; }
        public string Hint { get; }

        public bool IsOn
        {
            get => _isOn;
            set
            {
                _isOn = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsOn)));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }

    /// <summary>
    /// ToString returns Title so the combo box shows it without a template; record equality
    /// compares both Value and Title.
    /// </summary>
    public sealed record AgeOption(string Value, string Title)
    {
        public const string CustomValue = "custom";

        public bool Custom => Value == CustomValue;

        public override string ToString() => Title;
    }
}
