/*
 * Schedules, queries or cancels an update of the cash-register software on one machine by sending
 * text commands through the injected _run delegate and showing the agent's reply. Ok_Click gathers
 * the steps, checks the URL and date, and builds a '|'-separated command, while the status and
 * cancel buttons send fixed commands. SendAsync is the single path for all three: it uses _busy to
 * refuse overlapping sends, disables the inputs, routes progress text into ResultText and chooses
 * the reply's colour. Closing cancels the token that every send shares.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using MARS.UI;

namespace MARS.Dialogs;

/// <summary>
/// Диалог назначения обновления кассового ПО на машине: шаги (удалить / почистить кеш / поставить),
/// дата-время, повтор и предупреждение. Снять план — appupdate:cancel.
/// </summary>
public partial class AppUpdateDialog : Window
{
    /// <summary>Вариант повтора задачи.</summary>
    public sealed record RepeatItem(string Value, string Title);

    /// <summary>Однократно или с повтором от раза в день до раза в полгода.</summary>
    private static readonly RepeatItem[] RepeatOptions =
    {
        new("once", "Однократно"),
        new("daily", "Раз в день"),
        new("weekly", "Раз в неделю"),
        new("monthly", "Раз в месяц"),
        new("2months", "Раз в 2 месяца"),
        new("3months", "Раз в 3 месяца"),
        new("6months", "Раз в полгода"),
    };

    public sealed record WarnItem(int Minutes, string Title);

    /// <summary>За сколько минут предупреждать на машине.</summary>
    private static readonly WarnItem[] WarnOptions =
    {
        new(0, "Не предупреждать"),
        new(1, "1 минуту"),
        new(2, "2 минуты"),
        new(5, "5 минут"),
        new(10, "10 минут"),
        new(15, "15 минут"),
    };

    /// <summary>
    /// This receives the command, a progress sink and the token, and returns the agent's reply. A
    /// null reply is treated as "the agent did not answer".
    /// </summary>
    private readonly Func<string, IProgress<string>, CancellationToken, Task<string?>> _run;
    /// <summary>
    /// One source serves every send and is cancelled only in OnClosing, so after the window closes
    /// no new send can complete.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();

    private bool _busy;
    private readonly string _appKey;

    public AppUpdateDialog(string deviceName, string appKey, string appTitle,
        Func<string, IProgress<string>, CancellationToken, Task<string?>> run)
    {
        InitializeComponent();
        _run = run;
        _appKey = appKey;
        HeaderText.Text = $"Обновление кассового ПО на «{deviceName}»:";
        AppText.Text = appTitle;
        // По умолчанию — адрес установщика для выбранного приложения.
        UrlBox.Text = DefaultUrl(appKey);
        WarnBox.ItemsSource = WarnOptions;
        WarnBox.SelectedItem = WarnOptions.First(o => o.Minutes == 2);
        RepeatBox.ItemsSource = RepeatOptions;
        RepeatBox.SelectedIndex = 0;
        // The default is tomorrow at 03:00, written in the first format that Ok_Click accepts, so
        // it parses without being edited.
        WhenBox.Text = DateTime.Today.AddDays(1).AddHours(3).ToString("dd.MM.yyyy HH:mm");
        Closing += OnClosing;
    }

    /// <summary>
    /// Адрес установщика по умолчанию: для киоска — свой, для кассового ПО — общий.
    /// </summary>
    private static string DefaultUrl(string appKey) => appKey == "kiosk"
        ? "https://kiosk.pizzaco.example/app/latest"
        : "https://go.pizzaco.example/cashier-app";

    // --- обработчики ---

    private async void Ok_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        var steps = new List<string>();
        if (UninstallBox.IsChecked == true) steps.Add("uninstall");
        if (CleanBox.IsChecked == true) steps.Add("clean");
        if (InstallBox.IsChecked == true) steps.Add("install");
        if (steps.Count == 0) { Say("Не выбрано ни одного действия.", true); return; }

        var url = UrlBox.Text.Trim();
        // The URL is checked only when "install" is one of the steps; otherwise it is sent as
        // typed, even when empty.
        if (steps.Contains("install") && !IsAllowedUrl(url))
        {
            Say("Ссылка на установщик не подходит. Разрешены только адреса Pizzaco: go.pizzaco.example, pizzaco.example, vendor.example (по https).", true);
            UrlBox.Focus();
            return;
        }
        // Parsing uses the invariant culture and exactly these three patterns, so "dd.MM.yyyy
        // HH:mm", the same with seconds, or ISO "yyyy-MM-dd HH:mm" are accepted, and anything else
        // is rejected.
        if (!DateTime.TryParseExact(WhenBox.Text.Trim(),
                new[] { "dd.MM.yyyy HH:mm", "dd.MM.yyyy HH:mm:ss", "yyyy-MM-dd HH:mm" },
                System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var when))
        {
            Say("Не понял дату и время. Введите их в виде 20.09.2026 03:00.", true);
            WhenBox.Focus();
            return;
        }

        // If nothing is selected, this falls back to 2 minutes of warning and to the first repeat
        // option, "once".
        int warn = (WarnBox.SelectedItem as WarnItem)?.Minutes ?? 2;
        var repeat = RepeatBox.SelectedItem as RepeatItem ?? RepeatOptions[0];
        // The fields are separated by '|', which is why IsAllowedUrl rejects any URL containing
        // '|'. The result looks like appupdate:kiosk|<date
        // time>|url=<url>|steps=uninstall,install|warn=2|repeat=once.
        var body = $"appupdate:{_appKey}|{when:yyyy-MM-dd HH:mm}|url={url}|" +
                   $"steps={string.Join(",", steps)}|warn={warn}|repeat={repeat.Value}";
        await SendAsync(body, $"Назначаю на машине: {AppText.Text}, {when:dd.MM.yyyy HH:mm}, {repeat.Title.ToLowerInvariant()} — {StepsText(steps)}…");
    }

    private async void Status_Click(object sender, RoutedEventArgs e)
        => await SendAsync("appupdate:status", "Спрашиваю у машины, что назначено…");

    private async void Drop_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        // Only cancellation asks for confirmation, because it removes a plan that is already
        // stored on the machine.
        if (MarsMessage.Show("Снять назначенное обновление с машины?", "MARS",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        await SendAsync("appupdate:cancel", "Снимаю план на машине…");
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();

    // --- отправка ---

    private async Task SendAsync(string command, string waitingText)
    {
        // The buttons check _busy too, but Status_Click does not, so this guard is what stops its
        // sends from overlapping.
        if (_busy) return;
        SetBusy(true);
        Say(waitingText);
        try
        {
            // Because Progress is created on the UI thread, its callbacks run there and can touch
            // ResultText directly.
            var progress = new Progress<string>(text => Say(text));
            var answer = await _run(command, progress, _cts.Token);
            if (answer == null)
                Say("Агент не ответил. Проверьте, что машина включена и DORVILOR ID на ней запущен.", true);
            else if (answer.StartsWith("Принято", StringComparison.OrdinalIgnoreCase))
                Say("На машине старая версия DORVILOR ID — она не умеет обновлять кассу по расписанию. Обновите агента и повторите.", true);
            else
                Say(answer, answer.StartsWith("План не принят", StringComparison.OrdinalIgnoreCase) ||
                           answer.StartsWith("Ошибка", StringComparison.OrdinalIgnoreCase));
        }
        catch (OperationCanceledException) { }
        finally { SetBusy(false); }
    }

    private void Say(string text, bool warning = false)
    {
        ResultText.Text = text;
        // The non-warning colour is looked up from the "Subtle" resource, which must be reachable
        // from this window.
        ResultText.Foreground = warning ? System.Windows.Media.Brushes.Gold : (System.Windows.Media.Brush)FindResource("Subtle");
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        BusyBar.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        AssignButton.IsEnabled = !busy;
        StatusButton.IsEnabled = !busy;
        DropButton.IsEnabled = !busy;
        UrlBox.IsEnabled = !busy;
        RepeatBox.IsEnabled = !busy;
        WhenBox.IsEnabled = !busy;
        WarnBox.IsEnabled = !busy;
        UninstallBox.IsEnabled = !busy;
        CleanBox.IsEnabled = !busy;
        InstallBox.IsEnabled = !busy;
    }

    /// <summary>Закрыть можно: попытка остаётся в фоне и уже записана в лист команд.</summary>
    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // While a send is running, answering No keeps the window open. Otherwise the shared token
        // is cancelled so the pending _run can stop.
        if (_busy && MarsMessage.Show(
                "Агент ещё не ответил. Закрыть окно?\n\nКоманда на машине не пропадёт — ответ останется в листе команд.",
                "MARS — обновление кассового ПО", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        { e.Cancel = true; return; }
        _cts.Cancel();
    }

    /// <summary>
    /// Any step other than "uninstall" or "clean" is shown as installing the new version.
    /// </summary>
    private static string StepsText(List<string> steps) => string.Join(" → ",
        steps.Select(s => s == "uninstall" ? "удалить старую" : s == "clean" ? "почистить кеш" : "поставить новую"));

    /// <summary>Только https-адреса из разрешённого списка.</summary>
    private static bool IsAllowedUrl(string url)
    {
        // A '|' would split the URL field inside the command body.
        if (url.Contains('|')) return false;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u)) return false;
        if (u.Scheme != Uri.UriSchemeHttps) return false;
        var host = u.Host.ToLowerInvariant();
        // The listed hosts and any of their subdomains pass, and only over https. The leading dot
        // in the EndsWith checks stops look-alike names that merely end with the same text.
        return host == "go.pizzaco.example" || host == "pizzaco.example" || host == "vendor.example"
               || host.EndsWith(".pizzaco.example") || host.EndsWith(".vendor.example");
    }
}
