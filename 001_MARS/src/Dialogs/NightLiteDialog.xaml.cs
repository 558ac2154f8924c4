/*
 * Shows, for one device, its night-run settings, the result of the last run, the cash-register
 * service state and the state of the legacy Z-report program, and runs actions on it through the
 * injected send delegate. ReloadAsync sends three query commands at once, parses the prefixed
 * key=value replies with ParseKv and adds label/value rows to the two panels. Each action handler
 * asks for confirmation, then calls RunActionAsync, which reports the reply and reloads. _busy and
 * the button states keep a reload from starting while another load or an action runs. _closing is
 * cancelled when the window closes, so pending sends are told to stop and no control is updated
 * after that.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MARS.UI;

namespace MARS.Dialogs
{
    /// <summary>
    /// Карточка машины по ночному прогону и Lite. Показывает ночные настройки кассы и итог прошлого прогона.
    /// Запускает прогон «прямо сейчас» после двух подтверждений, потому что смена будет закрыта.
    /// Возвращает Lite или переводит её работу на DORVILOR ID.
    /// </summary>
    public partial class NightLiteDialog : Window
    {
        /// <summary>
        /// Sends a command with a timeout, a flag for waiting for the final result, a progress
        /// callback and a cancellation token; a null result is shown as no reply.
        /// </summary>
        public delegate Task<string> SendCommand(string command, TimeSpan timeout, bool waitForFinal, Action<string> progress, CancellationToken ct);

        private readonly string _device;
        private readonly SendCommand _send;
        /// <summary>
        /// Cancelled in the Closed handler; every send gets its token, and each await is followed
        /// by a check of it before any control is touched.
        /// </summary>
        private readonly CancellationTokenSource _closing = new CancellationTokenSource();
        /// <summary>
        /// Set by ShowLite; it decides which of the restore and takeover buttons is visible.
        /// </summary>
        private string _liteState;
        /// <summary>
        /// ReloadAsync returns at once while this is set; RunActionAsync does not check it and
        /// relies on its button being disabled.
        /// </summary>
        private bool _busy;

        public NightLiteDialog(string deviceName, SendCommand send)
        {
            InitializeComponent();
            _device = deviceName;
            _send = send;
            Title = "Ночь и Lite — " + deviceName;
            HeaderText.Text = "Устройство «" + deviceName + "»";
            Loaded += async (_, _) => await ReloadAsync();
            Closed += (_, _) => _closing.Cancel();
        }

        /// <summary>
        /// Ответ кассы вида «NIGHT:name=value|name=value» разбирается в словарь.
        /// Значение само может содержать «|», например «update=failed|offline: агент не на связи».
        /// Кусок без «name=» дописывается к предыдущему значению.
        /// </summary>
        public static Dictionary<string, string> ParseKv(string resp, string prefix)
        {
            if (resp == null) return null;
            // Strips a trailing timestamp suffix of the form " (YYYY-MM-DD hh:mm:ss UTC)" so that
            // it does not end up inside the last value.
            resp = Regex.Replace(resp.Trim(), @"\s*\(\d{4}-\d{2}-\d{2} [\d:]+ UTC\)$", "");
            // A reply with another prefix gives null, which callers show as a command the device
            // does not understand.
            if (!resp.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return null;
            var kv = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string current = null;
            foreach (var part in resp.Substring(prefix.Length).Split('|'))
            {
                int eq = part.IndexOf('=');
                // A key must be non-empty letters or underscores only. Example:
                // "NIGHT:enabled=1|update=failed|offline: down|time=03:00" gives enabled=1,
                // update="failed|offline: down" and time=03:00. Continuation pieces are not
                // trimmed, pieces before the first key are dropped, and a repeated key keeps its
                // last value.
                if (eq > 0 && Regex.IsMatch(part.Substring(0, eq), @"^[A-Za-z_]+$"))
                {
                    current = part.Substring(0, eq).Trim();
                    kv[current] = part.Substring(eq + 1).Trim();
                }
                // Продолжение значения: «|» внутри него возвращается на место.
                else if (current != null) kv[current] += "|" + part;
            }
            return kv;
        }

        /// <summary>
        /// A missing key gives an empty string, so callers test Length rather than null.
        /// </summary>
        private static string Get(Dictionary<string, string> kv, string key) => kv.TryGetValue(key, out var v) ? v : "";
        /// <summary>
        /// Only the exact lowercase strings "1", "true" and "yes" count as on; "TRUE" or "on" count
        /// as off.
        /// </summary>
        private static bool On(string v) => v == "1" || v == "true" || v == "yes";

        /// <summary>
        /// A state the switch does not know is shown as the raw string.
        /// </summary>
        private static string LiteText(string state) => state.ToLowerInvariant() switch
        {
            "no" => "Lite на этой машине нет",
            "found" => "Lite найдена и работает — DORVILOR ID её ещё не заменил",
            "migrated" => "DORVILOR ID перенял работу Lite",
            "disabled" => "Lite отключена DORVILOR ID (можно вернуть)",
            "removed" => "Lite удалена",
            "restored" => "Lite возвращена и работает",
            "" => "неизвестно",
            _ => state,
        };

        /// <summary>
        /// A blank value adds no row at all, so absent fields leave no empty line. FindResource
        /// throws if colorKey names a missing brush.
        /// </summary>
        private void Line(Panel panel, string label, string value, string colorKey = "Text")
        {
            if (string.IsNullOrWhiteSpace(value)) return;
            var grid = new Grid { Margin = new Thickness(0, 2, 0, 2) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(170) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.Children.Add(new TextBlock { Text = label, Foreground = (Brush)FindResource("Subtle") });
            var valueText = new TextBlock { Text = value, TextWrapping = TextWrapping.Wrap, Foreground = (Brush)FindResource(colorKey) };
            Grid.SetColumn(valueText, 1);
            grid.Children.Add(valueText);
            panel.Children.Add(grid);
        }

        private void Status(string text, string colorKey = "Subtle")
        {
            StatusText.Text = text;
            StatusText.Foreground = (Brush)FindResource(colorKey);
        }

        private void SetBusy(bool busy)
        {
            _busy = busy;
            RefreshButton.IsEnabled = !busy;
            RunButton.IsEnabled = !busy;
            RestoreButton.IsEnabled = !busy;
            TakeoverButton.IsEnabled = !busy;
        }

        private async Task ReloadAsync()
        {
            // A click on Refresh during a load or an action is ignored here.
            if (_busy) return;
            SetBusy(true);
            NightPanel.Children.Clear();
            LitePanel.Children.Clear();
            Status("Спрашиваю у кассы ночные настройки и состояние Lite…");
            try
            {
                // All three commands start before the first await, so they run at the same time
                // and the wait lasts as long as the slowest. Only the night query reports progress
                // to the status line.
                var nightTask = _send("night:get", TimeSpan.FromMinutes(2), false, t => Status(t), _closing.Token);
                var liteTask = _send("lite:status", TimeSpan.FromMinutes(2), false, _ => { }, _closing.Token);
                var kkmTask = _send("kkt:kkm-status", TimeSpan.FromMinutes(2), false, _ => { }, _closing.Token);
                var nightResp = await nightTask;
                var liteResp = await liteTask;
                var kkmResp = await kkmTask;
                // The window was closed while waiting, so the panels are left untouched.
                if (_closing.IsCancellationRequested) return;
                ShowNight(nightResp);
                // The service reply gets the same timestamp suffix stripped before it is
                // summarised; null is passed on as is.
                Line(NightPanel, "Сервис ККМ:", KktDialog.KkmSummary(
                    kkmResp == null ? null : Regex.Replace(kkmResp.Trim(), @"\s*\(\d{4}-\d{2}-\d{2} [\d:]+ UTC\)$", "")),
                    "Text");
                // The parsed night reply is passed on so that the state of the legacy program can
                // fall back to its "lite" key.
                ShowLite(liteResp, ParseKv(nightResp, "NIGHT:"));
                // The device counts as unreachable only when both the night and the lite queries
                // gave null; the service reply is not considered.
                bool unreachable = nightResp == null && liteResp == null;
                Status(unreachable
                    ? "Касса не ответила за 2 минуты: машина выключена или DORVILOR ID не на связи."
                    : "Готово.",
                    unreachable ? "Warning" : "Subtle");
            }
            catch (Exception ex)
            {
                Status("Не получилось: " + ex.Message, "Danger");
            }
            finally
            {
                SetBusy(false);
            }
        }

        private void ShowNight(string resp)
        {
            var kv = ParseKv(resp, "NIGHT:");
            // Null comes either from no reply or from a reply without the prefix; the row tells
            // the two apart.
            if (kv == null)
            {
                Line(NightPanel, "Ответ:", resp == null
                    ? "нет ответа"
                    : "касса не понимает «night:get» — обновите DORVILOR ID. Ответ: " + resp, "Warning");
                return;
            }
            bool enabled = On(Get(kv, "enabled"));
            Line(NightPanel, "Ночной прогон:", enabled
                ? "включён, начало в " + Get(kv, "time")
                : "выключен", enabled ? "Success" : "Subtle");
            // The shutdown row is always added, even when the reply has no shutdown keys.
            Line(NightPanel, "Выключение ПК:", On(Get(kv, "shutdown")) ? "да, не раньше " + Get(kv, "shutdownat") : "нет");
            // Строка об обновлениях появляется только тогда, когда касса отдаёт это поле.
            // У старой кассы ключа update нет.
            var update = Get(kv, "update");
            if (update.Length > 0)
                Line(NightPanel, "Обновления ночью:", On(update)
                    ? "ставит выпущенные версии DORVILOR ID и модулей" +
                      (Get(kv, "budget").Length > 0 ? " (до " + Get(kv, "budget") + " мин)" : "")
                    : "выключены");
            Line(NightPanel, "Откуда настройки:", Get(kv, "source"));
            var running = Get(kv, "running");
            // "0" and "no" mean nothing is running; any other non-empty value is shown as it is,
            // in warning colour.
            if (running.Length > 0 && running != "0" && running != "no")
                Line(NightPanel, "Сейчас идёт:", running, "Warning");
            var last = Get(kv, "last");
            if (last.Length > 0)
            {
                var result = Get(kv, "lastok");
                // Without lastok the date is shown in neutral colour; otherwise On(lastok) picks
                // success or danger.
                Line(NightPanel, "Прошлая ночь:", last + (result.Length == 0 ? "" : On(result) ? " — успешно" : " — с ошибками"),
                    result.Length == 0 ? "Text" : On(result) ? "Success" : "Danger");
            }
            else Line(NightPanel, "Прошлая ночь:", "прогона ещё не было", "Subtle");
            Line(NightPanel, "Итог прогона:", Get(kv, "result"));
            Line(NightPanel, "Итог обновления:", Get(kv, "updres"));
        }

        private void ShowLite(string resp, Dictionary<string, string> night)
        {
            var kv = ParseKv(resp, "LITE:");
            // The lite:status reply wins; otherwise the night reply's "lite" key is used; null
            // when neither parsed.
            _liteState = kv != null ? Get(kv, "state") : night != null ? Get(night, "lite") : null;
            // The warning appears only when neither reply parsed. If only the night reply parsed,
            // just the state row is shown, without the detail rows.
            if (kv == null && night == null)
            {
                Line(LitePanel, "Ответ:", resp == null
                    ? "нет ответа"
                    : "касса не понимает «lite:status» — обновите DORVILOR ID. Ответ: " + resp, "Warning");
            }
            else
            {
                Line(LitePanel, "Состояние:", LiteText(_liteState ?? ""));
                if (kv != null)
                {
                    Line(LitePanel, "Версия Lite:", Get(kv, "version"));
                    Line(LitePanel, "Отключена:", Get(kv, "disabled"));
                    Line(LitePanel, "Удалена:", Get(kv, "removed"));
                    Line(LitePanel, "Примечание:", Get(kv, "note"), "Subtle");
                }
            }
            var st = (_liteState ?? "").ToLowerInvariant();
            // Restore is offered only for "disabled" and takeover only for "found"; any other
            // state hides both.
            RestoreButton.Visibility = st == "disabled" ? Visibility.Visible : Visibility.Collapsed;
            TakeoverButton.Visibility = st == "found" ? Visibility.Visible : Visibility.Collapsed;
        }

        private async Task RunActionAsync(string command, string title, TimeSpan timeout, bool waitForFinal)
        {
            SetBusy(true);
            Status(title + ": отправляю команду…");
            try
            {
                var resp = await _send(command, timeout, waitForFinal, t => Status(t), _closing.Token);
                // After closing, neither the status nor the message box is shown; finally still
                // clears the busy flag.
                if (_closing.IsCancellationRequested) return;
                // Any reply containing "error" in any case, or starting with "Ошибка", is shown as
                // a problem with a warning icon.
                bool problem = resp == null
                    || resp.Contains("error", StringComparison.OrdinalIgnoreCase)
                    || resp.StartsWith("Ошибка", StringComparison.OrdinalIgnoreCase);
                Status(resp == null
                    ? title + ": касса не сообщила итог."
                    : title + ": " + resp, problem ? "Warning" : "Success");
                MarsMessage.Show(this,
                    resp == null
                        ? title + ": касса не сообщила итог. Посмотрите «Журнал команд» устройства позже."
                        : "Устройство «" + _device + "»:\n\n" + resp,
                    "MARS — " + title,
                    MessageBoxButton.OK, problem ? MessageBoxImage.Warning : MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                Status(title + ": " + ex.Message, "Danger");
            }
            finally
            {
                SetBusy(false);
            }
            // The reload sits after finally because ReloadAsync returns at once while _busy is
            // still set.
            if (!_closing.IsCancellationRequested)
                await ReloadAsync();
        }

        private async void Run_Click(object sender, RoutedEventArgs e)
        {
            // Two separate Yes answers are needed, because the run closes the shift with a
            // Z-report.
            if (MarsMessage.Show(this,
                "Запустить ночной прогон на «" + _device + "» ПРЯМО СЕЙЧАС?\n\n" +
                "• касса закроет смену Z-отчётом — отменить это нельзя;\n" +
                "• кассовые программы будут закрыты на время прогона;\n" +
                "• если включено — поставятся выпущенные версии и компьютер может выключиться.\n\n" +
                "Делайте это только когда точка не работает. Если открыт чек, касса откажется.",
                "MARS — прогон сейчас",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            if (MarsMessage.Show(this,
                "Точно? Смена на «" + _device + "» будет закрыта.",
                "MARS — прогон сейчас",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            // The night run may last long, so it waits up to 60 minutes for the final result;
            // restore and takeover wait 5 minutes for the first reply.
            await RunActionAsync("night:run", "Прогон сейчас", TimeSpan.FromMinutes(60), true);
        }

        private async void Restore_Click(object sender, RoutedEventArgs e)
        {
            if (MarsMessage.Show(this,
                "Вернуть Lite на «" + _device + "»?\n\n" +
                "DORVILOR ID включит старую программу Z-отчётов обратно и перестанет делать её работу.",
                "MARS — вернуть Lite",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            await RunActionAsync("lite:restore", "Вернуть Lite", TimeSpan.FromMinutes(5), false);
        }

        private async void Takeover_Click(object sender, RoutedEventArgs e)
        {
            if (MarsMessage.Show(this,
                "Перейти с Lite на DORVILOR ID на «" + _device + "» сейчас?\n\n" +
                "DORVILOR ID отключит Lite и возьмёт её работу на себя. Вернуть можно кнопкой «Вернуть Lite».",
                "MARS — переход с Lite",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            await RunActionAsync("lite:takeover", "Переход с Lite", TimeSpan.FromMinutes(5), false);
        }

        private async void Refresh_Click(object sender, RoutedEventArgs e) => await ReloadAsync();

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
