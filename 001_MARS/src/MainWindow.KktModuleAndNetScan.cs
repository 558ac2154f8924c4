/*
 * Installs the cash-register (KKT) module through DORVILOR agents, on one scheduled device or on
 * many checked devices, and runs the agent's network scan. An install first picks an installer: a
 * release from the releases folder, or a fallback from LoadKktModuleSetupsAsync. It then asks for
 * a follow-up action and confirms, builds a "kktmodule:" command carrying a hash and an optional
 * then= part, and waits for a final agent reply that decides success or failure. The bulk path
 * writes one command per machine to the sync sheet and polls the rows every 15 seconds for up to
 * 20 minutes. KktRawAsync and NetScanAsync store their CancellationTokenSource in _kktWait or
 * _netScanWait while waiting, so a dialog can cancel only the wait.
 */
using DORVILOR.Scanner;
using MARS.Dialogs;
using MARS.Models;
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;

namespace MARS
{
    public partial class MainWindow : Window
    {
        // ---------------------------------------------------------------- Модуль ККТ

        /// <summary>Спросить, что сделать на устройстве сразу после установки модуля ККТ.
        /// Для shift-close требуется отдельное подтверждение.
        /// many=true — для массовой установки: действия со сменой в этом случае не предлагаются.</summary>
        private string? PickKktFollowUp(string target, bool many = false)
        {
            // Builds the dialog in code: one radio button per KktFollowUps entry, then Next and
            // Cancel buttons, and it returns the chosen entry's Then tag.
            var dlg = new Window
            {
                Title = "MARS — модуль ККТ",
                Owner = this,
                SizeToContent = SizeToContent.WidthAndHeight,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Background = new SolidColorBrush(Color.FromRgb(30, 30, 46)),
                Foreground = Brushes.WhiteSmoke,
            };
            var panel = new StackPanel { Margin = new Thickness(20), MinWidth = 380 };
            panel.Children.Add(new TextBlock
            {
                Text = $"Что сделать на «{target}» сразу после установки модуля ККТ?",
                TextWrapping = TextWrapping.Wrap, MaxWidth = 420, Margin = new Thickness(0, 0, 0, 12),
                Foreground = Brushes.WhiteSmoke,
            });
            var options = new List<RadioButton>();
            foreach (var f in KktFollowUps)
            {
                // With many=true, every entry whose Then starts with "shift-" is skipped, so the
                // bulk dialog never offers shift actions.
                if (many && f.Then.StartsWith("shift-", StringComparison.Ordinal))
                    continue; // массово действия со сменой не предлагаются
                // The entry with an empty Then is preselected, so pressing Next without touching
                // anything sends no follow-up action.
                var rb = new RadioButton
                {
                    Content = f.Title, Tag = f.Then, IsChecked = f.Then.Length == 0,
                    Margin = new Thickness(0, 3, 0, 3), Foreground = Brushes.WhiteSmoke,
                };
                options.Add(rb);
                panel.Children.Add(rb);
            }
            panel.Children.Add(new TextBlock
            {
                Text = "Если модуль этой версии уже стоит, агент сразу выполнит действие.",
                TextWrapping = TextWrapping.Wrap, MaxWidth = 420, Margin = new Thickness(0, 10, 0, 0),
                Foreground = Brushes.Gray, FontSize = 11,
            });

            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new Thickness(0, 16, 0, 0),
            };
            var ok = new Button { Content = "Далее", IsDefault = true, MinWidth = 90, Margin = new Thickness(0, 0, 8, 0) };
            var cancel = new Button { Content = "Отмена", IsCancel = true, MinWidth = 90 };
            // Only Next sets DialogResult; Cancel relies on IsCancel, which closes the dialog with
            // a non-true result and makes the method return null.
            ok.Click += (_, _) => dlg.DialogResult = true;
            buttons.Children.Add(ok);
            buttons.Children.Add(cancel);
            panel.Children.Add(buttons);
            dlg.Content = panel;

            if (dlg.ShowDialog() != true)
                return null;
            // If no radio button is checked, the choice becomes an empty string, the same as the
            // no-action entry.
            var chosen = ((options.FirstOrDefault(r => r.IsChecked == true))?.Tag as string) ?? "";

            // shift-close closes the shift with a Z-report and cannot be undone, so it needs a
            // second Yes; answering No returns null, the same as Cancel.
            if (chosen == "shift-close" && UI.MarsMessage.Show(
                    $"После установки модуля касса «{target}» напечатает Z-отчёт и закроет смену.\n\n" +
                    "Отменить это нельзя. Если на кассе открыт чек, агент откажется. Продолжить?",
                    "MARS — модуль ККТ", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return null;
            return chosen;
        }

        /// <summary>Аргумент then= для команды агента: действия со сменой идут с |confirm.</summary>
        private static string KktThenArg(string then) =>
            then.StartsWith("shift-", StringComparison.Ordinal) ? then + "|confirm" : then;

        /// <summary>
        /// Maps a Then value back to its menu title for confirmation texts; if the matched entry
        /// has a null Title, the raw Then value is shown instead.
        /// </summary>
        private static string KktFollowUpTitle(string then) =>
            KktFollowUps.FirstOrDefault(f => f.Then == then).Title ?? then;

        /// <summary>Команда установки модуля. sha256 из выпуска, если он известен; иначе суффикс с хешем
        /// получается по url.</summary>
        private static async Task<string?> KktModuleCommandAsync(string url, string then, Action<string>? status = null,
            string? sha256 = null)
        {
            // A 64-character value is the hex form of a SHA-256 digest and is sent lowercased; any
            // other sha256, null included, makes InstallerHash.SuffixAsync produce the hash suffix
            // from the URL.
            var hashPart = sha256 is { Length: 64 }
                ? "|sha256=" + sha256.ToLowerInvariant()
                : await Services.InstallerHash.SuffixAsync(url, status);
            // Example: url U, a 64-character hash H and then "shift-close" give
            // "kktmodule:U|sha256=H|then=shift-close|confirm"; with an empty then, the then= part
            // is left out.
            return then.Length == 0
                ? $"kktmodule:{url}{hashPart}"
                : $"kktmodule:{url}{hashPart}|then={KktThenArg(then)}";
        }

        /// <summary>
        /// A reply is final when it contains "UTC)" or starts with "Принято" or "Занято"; any other
        /// text is treated as intermediate progress, and waiting goes on.
        /// </summary>
        private static bool IsKktModuleFinal(string resp) =>
            resp.Contains("UTC)", StringComparison.OrdinalIgnoreCase)
                || resp.TrimStart().StartsWith("Принято", StringComparison.OrdinalIgnoreCase)
                || resp.TrimStart().StartsWith("Занято", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// "Принято" and "Занято" count as final and as failures, so the wait stops on them and the
        /// result is reported as not installed.
        /// </summary>
        private static bool IsKktModuleFailure(string resp) =>
            resp.TrimStart().StartsWith("Ошибка", StringComparison.OrdinalIgnoreCase)
                || resp.Contains("KKTERR:", StringComparison.OrdinalIgnoreCase)
                || resp.Contains("не выполнено", StringComparison.OrdinalIgnoreCase)
                || resp.TrimStart().StartsWith("Занято", StringComparison.OrdinalIgnoreCase)
                || resp.TrimStart().StartsWith("Принято", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// A reply starting with "Принято" is turned into advice to update the agent first; every
        /// other reply is shown unchanged.
        /// </summary>
        private static string DescribeKktModuleResult(string resp) =>
            resp.TrimStart().StartsWith("Принято", StringComparison.OrdinalIgnoreCase)
                ? "на машине старый агент DORVILOR ID — сначала обновите агента («Обновить агента»)"
                : resp;

        private async void SchedKktModule_Click(object sender, RoutedEventArgs e) =>
            await RunBusyAsync("Установка модуля ККТ", SchedKktModuleAsync);

        /// <summary>
        /// Single-device install for the device selected in the schedule; every cancel or refusal
        /// along the way resets the status line to gray and empty.
        /// </summary>
        private async Task SchedKktModuleAsync()
        {
            var device = _schedDevice;
            if (device is null) return;
            var machine = NullIfEmpty(device.MachineName);
            if (machine is null)
            {
                UI.MarsMessage.Show("У устройства не заполнен MachineName — команда никуда не уйдёт.", "MARS",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // No release and no pickFallback means the user cancelled the release choice;
            // pickFallback asks for the older installer list instead.
            var (release, pickFallback) = await PickFromReleasesAsync(
                "kktmodule", device.Name, null, t => SetSchedStatus(Brushes.Goldenrod, t));
            if (release is null && !pickFallback) { SetSchedStatus(Brushes.Gray, ""); return; }
            Services.AppCatalog.Entry? app;
            if (release is not null)
                app = new Services.AppCatalog.Entry("Модуль ККТ " + release.Version, release.FileUrl);
            else
            {
                // The fallback list is offered in SelectAppDialog with its first entry
                // preselected; an empty list stops the install.
                var fallback = await LoadKktModuleSetupsAsync(t => SetSchedStatus(Brushes.Goldenrod, t));
                if (fallback.Count == 0) { SetSchedStatus(Brushes.IndianRed, "Установщика модуля ККТ нет."); return; }
                var pick = new SelectAppDialog(device.Name, fallback[0], fallback) { Owner = this };
                if (pick.ShowDialog() != true || pick.Selected is null) { SetSchedStatus(Brushes.Gray, ""); return; }
                app = pick.Selected;
            }

            // Devices not marked as having a cash register still get the module only after an
            // extra Yes.
            if (!device.NeedsKktModule)
            {
                if (UI.MarsMessage.Show(
                        $"У устройства «{device.Name}» ({Constants.DeviceTypes.Label(device.Type)}) не отмечена ККМ.\n\n" +
                        "Модуль ККТ нужен только там, где есть касса. Всё равно поставить?",
                        "MARS — модуль ККТ", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                { SetSchedStatus(Brushes.Gray, ""); return; }
            }

            var thenChoice = PickKktFollowUp(device.Name);
            if (thenChoice is null) { SetSchedStatus(Brushes.Gray, ""); return; }

            if (UI.MarsMessage.Show(
                    $"Поставить модуль ККТ на устройство «{device.Name}»?\n\n" +
                    $"Установщик: {app.Title}\n" +
                    $"После установки: {KktFollowUpTitle(thenChoice)}\n\n" +
                    "Агент скачает модуль, поставит его в свою папку modules\\kkt и перезапустится — на минуту-две машина " +
                    "пропадёт из MARS. Кассовая программа и подключение RustDesk не закрываются; старая программа " +
                    "«КТО: Z-отчеты и выручка», если она есть, не затрагивается.\n\n" +
                    "Если на машине идёт работа с ККМ или другая установка, агент откажется — повторите позже.",
                    "MARS — модуль ККТ", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            { SetSchedStatus(Brushes.Gray, ""); return; }

            // Stops without a status change if the agent looks offline and the user declines to go
            // on.
            if (!ConfirmIfAgentOffline(machine, "Установка модуля ККТ")) return;
            SetSchedStatus(Brushes.Goldenrod, "Отправляю команду на установку модуля ККТ (" + app.Title + ")…");
            // release?.Sha256 is null on the fallback path, so the hash then comes from the URL.
            var command = await KktModuleCommandAsync(app.Url, thenChoice,
                t => SetSchedStatus(Brushes.Goldenrod, t), release?.Sha256);

            // 20 минут: установка и действие после неё укладываются с запасом.
            var answer = await SendAndWaitAsync(machine, command, TimeSpan.FromMinutes(20), waitForFinal: true,
                isFinal: IsKktModuleFinal);

            // null means no final reply arrived within the 20 minutes, for example because the
            // agent restarted during the install and never reported back.
            if (answer is null)
            {
                SetSchedStatus(Brushes.IndianRed, "Агент не сообщил итог установки модуля ККТ.");
                UI.MarsMessage.Show(
                    "Агент не сообщил итог установки модуля ККТ.\n\n" +
                    "Через пару минут откройте «🖨 ККМ» — если окно ККМ отвечает, модуль на месте. " +
                    "Если машина так и не вышла на связь — проверьте её по RustDesk.",
                    "MARS — модуль ККТ", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Failure is judged from the reply text, and the same text, reworded for old agents,
            // goes to both the status line and the message box.
            var failed = IsKktModuleFailure(answer);
            var display = DescribeKktModuleResult(answer);
            SetSchedStatus(failed ? Brushes.IndianRed : Brushes.LightGreen, display);
            UI.MarsMessage.Show(
                "Устройство «" + device.Name + "»:\n\n" + display,
                failed ? "MARS — модуль ККТ не установлен" : "MARS — модуль ККТ установлен",
                MessageBoxButton.OK, failed ? MessageBoxImage.Warning : MessageBoxImage.Information);
        }

        private async void ObjKktModule_Click(object sender, RoutedEventArgs e)
        {
            // Bulk install over the devices checked in the site's device list.
            var checkedRows = _objDevicesView.Where(r => r.IsChecked);
            var chosenDevices = checkedRows.Select(r => r.Source).ToList();
            if (chosenDevices.Count == 0) return;

            // Splits the selection into three groups: no cash register, a cash register but no
            // MachineName, and targets that have both; only targets get the command.
            var noKkm = chosenDevices.Where(d => !d.NeedsKktModule).ToList();
            var noMachine = chosenDevices.Where(d => d.NeedsKktModule && string.IsNullOrWhiteSpace(d.MachineName)).ToList();
            var targets = chosenDevices
                .Where(d => d.NeedsKktModule && !string.IsNullOrWhiteSpace(d.MachineName))
                .ToList();

            if (targets.Count == 0)
            {
                UI.MarsMessage.Show(
                    "Среди отобранных нет устройств, которым нужен модуль ККТ и к которым привязан агент.\n\n" +
                    $"Без ККМ: {noKkm.Count}, без MachineName: {noMachine.Count}.\n\n" +
                    "ККМ по умолчанию есть у касс ресторана и доставки; у киоска и менеджерского устройства " +
                    "отметьте «На устройстве есть ККМ» в карточке.",
                    "MARS — модуль ККТ", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            SetObjStatus(Brushes.Goldenrod, "Читаю модуль ККТ из папки выпусков…");
            var (release, modReason) = await DefaultReleaseAsync("kktmodule");
            Services.AppCatalog.Entry? app;
            if (release is not null)
                app = new Services.AppCatalog.Entry("Модуль ККТ " + release.Version, release.FileUrl);
            else
            {
                Services.Log.Warn("Модуль ККТ массово: папка выпусков — " + modReason);
                var fallback = await LoadKktModuleSetupsAsync(t => SetObjStatus(Brushes.Goldenrod, t));
                if (fallback.Count == 0)
                { SetObjStatus(Brushes.IndianRed, "Установщика модуля ККТ нет."); return; }
                app = fallback[0];
            }

            // Lists at most eight targets; with 11 targets it shows eight names followed by "… и
            // ещё 3".
            var names = string.Join("\n", targets.Take(8).Select(d => "• " + d.Name + " — " + Constants.DeviceTypes.Label(d.Type)));
            if (targets.Count > 8) names += $"\n… и ещё {targets.Count - 8}";
            var skippedNote = noKkm.Count + noMachine.Count == 0
                ? ""
                : $"\n\nПропускаю: без ККМ — {noKkm.Count}, без привязанного агента — {noMachine.Count}.";

            // Массово действия со сменой не предлагаются.
            var thenChoice = PickKktFollowUp($"{targets.Count} устр.", many: true);
            if (thenChoice is null) return;

            if (UI.MarsMessage.Show(
                    $"Поставить модуль ККТ на {targets.Count} устр.?\n\n{names}{skippedNote}\n\n" +
                    $"Установщик: {app.Title}\n" +
                    $"После установки: {KktFollowUpTitle(thenChoice)}\n\n" +
                    "Каждый агент скачает модуль и перезапустится. Где модуль этой версии уже стоит — агент ответит " +
                    "«уже установлен» и перезапускаться не будет. Где идёт работа с ККМ — откажется.",
                    "MARS — модуль ККТ", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            // Disabling the button keeps a second bulk run from starting while this one polls for
            // up to 20 minutes.
            ObjKktModuleButton.IsEnabled = false;
            try
            {
                SetObjStatus(Brushes.Goldenrod, $"Отправляю команду на {targets.Count} машин…");
                var sync = GetOrCreateSync();
                var command = await KktModuleCommandAsync(app.Url, thenChoice,
                    t => SetObjStatus(Brushes.Goldenrod, t), release?.Sha256);
                // rows maps each machine name to the sheet row of its command; a value of 0 or
                // less means that machine's command was not written.
                var rows = await sync.SendCommandsAsync(targets.Select(d => d.MachineName), command);
                if (rows.Count == 0)
                {
                    SetObjStatus(Brushes.IndianRed, "Команду в лист записать не удалось.");
                    return;
                }

                // Опрашиваем по номеру строки команды; дедлайн 20 минут.
                var results = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // One deadline covers every machine together, so a slow machine does not extend
                // the wait for the others.
                var deadline = DateTime.UtcNow + TimeSpan.FromMinutes(20);
                while (DateTime.UtcNow < deadline)
                {
                    // Asks only for rows that were written and have no final reply yet; when none
                    // are left, the loop ends early.
                    var known = rows.Where(r => r.Value > 0 && !results.ContainsKey(r.Key)).ToList();
                    if (known.Count == 0) break;
                    var responses = await sync.ReadCommandResponsesAsync(known.Select(r => r.Value));
                    // Only final replies are kept; progress texts are read again on the next pass.
                    foreach (var (machine, row) in known)
                        if (responses.TryGetValue(row, out var text) && IsKktModuleFinal(text))
                            results[machine] = text;

                    var done = results.Count;
                    var failed = results.Values.Count(IsKktModuleFailure);
                    SetObjStatus(Brushes.Goldenrod, $"Модуль ККТ: готово {done} из {rows.Count}"
                        + (failed > 0 ? $", с ошибкой {failed}" : "") + "…");
                    // Ends once every written row has a final reply, checked before the 15-second
                    // sleep so a finished batch does not wait.
                    if (results.Count == rows.Count(r => r.Value > 0)) break;
                    await Task.Delay(TimeSpan.FromSeconds(15));
                }

                // Each target gets its reply, or "no answer in 20 min" if its command was written
                // but no final reply came, or "command not written" otherwise.
                var lines = targets.Select(d =>
                {
                    var name = d.MachineName;
                    string status;
                    if (results.TryGetValue(name, out var text))
                        status = DescribeKktModuleResult(text);
                    else if (rows.GetValueOrDefault(name) > 0)
                        status = "нет ответа за 20 мин (машина не на связи или ставит долго)";
                    else
                        status = "команда не записалась";
                    return "• " + d.Name + ": " + status;
                }).ToList();

                // bad is counted from the targets, so failed replies, missing replies and
                // unwritten commands all count against success; for example, 5 targets with 3
                // successes, 1 failure and 1 silent machine give bad = 2.
                var ok = results.Values.Count(r => !IsKktModuleFailure(r));
                var bad = targets.Count - ok;
                SetObjStatus(bad == 0 ? Brushes.LightGreen : Brushes.IndianRed,
                    $"Модуль ККТ: установлено или уже стоит — {ok}, не вышло — {bad}.");
                // The report shows at most 30 lines and then a count of the rest, followed by the
                // note about skipped devices.
                UI.MarsMessage.Show(
                    "Модуль ККТ (" + app.Title + "):\n\n" +
                    string.Join("\n", lines.Take(30)) + (lines.Count > 30 ? $"\n… и ещё {lines.Count - 30}" : "") + skippedNote,
                    bad == 0 ? "MARS — модуль ККТ установлен" : "MARS — модуль ККТ: есть проблемы",
                    MessageBoxButton.OK, bad == 0 ? MessageBoxImage.Information : MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                // Any exception during sending or polling ends the run with its message on the
                // status line instead of a report.
                SetObjStatus(Brushes.IndianRed, "Установка модуля ККТ прервана: " + ex.Message);
            }
            finally
            {
                // Refreshes selection-dependent state on every exit, including the early return
                // when no command row was written.
                UpdateObjSelection();
            }
        }

        /// <summary>Ответ агента «неизвестная команда» / «unknown command» — без учёта регистра.</summary>
        internal static bool IsUnknownKktCommand(string text) =>
            text.Contains("неизвестная команда", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("unknown command", StringComparison.OrdinalIgnoreCase);

        /// <summary>Одна KKT-команда как есть, ответ без разбора (только без штампа времени).
        /// null — не дождались или ожидание отменено.</summary>
        private async Task<string?> KktRawAsync(string machine, string command, TimeSpan timeout)
        {
            // The token source is published in _kktWait only for the duration of the wait, so
            // outside code can cancel it; the inner finally clears the field before the outer
            // finally disposes it.
            var cts = new CancellationTokenSource();
            try
            {
                _kktWait = cts;
                string? raw;
                try
                {
                    // wake is false, and every progress text is forwarded to the open KKT dialog,
                    // if there is one.
                    raw = await SendAndWaitAsync(machine, command, timeout, waitForFinal: true,
                        isFinal: IsKktFinal,
                        progress: text => { _kktDialog?.ReportProgress(text); },
                        ct: cts.Token, wake: false);
                }
                finally { _kktWait = null; }
                // A cancelled wait returns null even if a reply had arrived, so callers treat
                // cancel and timeout the same; otherwise the UTC stamp is removed.
                return raw is null || cts.IsCancellationRequested ? null : StripUtcStamp(raw);
            }
            finally { cts.Dispose(); }
        }

        // --------------------------------------------------------------- Сетевой сканер DORVILOR Scanner

        /// <summary>Открывает окно сетевого сканера. Закрытие окна прерывает только ожидание ответа;
        /// последний результат читается из таблицы.</summary>
        private void SchedNetScan_Click(object sender, RoutedEventArgs e)
        {
            // A second click while the scanner window is open does nothing, because _netScanDialog
            // is set for as long as the modal window is shown.
            if (_schedDevice is null || _netScanDialog is not null) return;
            var device = _schedDevice;
            var machine = NullIfEmpty(device.MachineName);
            if (machine is null)
            {
                UI.MarsMessage.Show("У устройства не заполнен MachineName (привяжите агента в «Пиццерии»).", "MARS",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (!ConfirmIfAgentOffline(machine, "DORVILOR Scanner")) return;

            // The dialog works only through these delegates; SaveToPassport is null when the
            // device has no SiteId, so there is nowhere to save the report.
            var api = new NetScanDialog.Api
            {
                Scan = (range, shares) => NetScanAsync(machine, range, shares),
                LoadLast = async () => NetScanReport.Decode(await GetOrCreateSync().ReadKktPayloadAsync(machine, NetScanPayload)),
                SaveToPassport = device.SiteId != Guid.Empty
                    ? report => SaveNetScanToPassportAsync(device.SiteId, report)
                    : null,
                CancelWait = () => _netScanWait?.Cancel(),
                InstallScannerModule = () => SchedScannerModuleAsync(device),
            };
            // ShowDialog blocks until the window closes; the finally then clears the field and
            // cancels any wait still running, while the scan itself goes on on the machine.
            var dlg = new NetScanDialog(device.Name, machine, api) { Owner = this };
            _netScanDialog = dlg;
            try { dlg.ShowDialog(); }
            finally { _netScanDialog = null; _netScanWait?.Cancel(); }
        }

        /// <summary>Один цикл: команда → ожидание ответа под прогресс → если скан выполнен — чтение
        /// отчёта из таблицы. Отмена прерывает только ожидание.</summary>
        private async Task<NetScanDialog.ScanAnswer> NetScanAsync(string machine, string range, bool shares)
        {
            // Формат команды: netscan[:<диапазон>|shares=1]|id=HHmmss (без опций — netscan:id=HHmmss).
            var payload = NetScanPayload;
            var opts = new List<string>();
            if (range.Length > 0) opts.Add(range);
            if (shares) opts.Add("shares=1");
            if (opts.Count > 0) payload += ":" + string.Join("|", opts);
            payload += (opts.Count > 0 ? "|" : ":") + $"id={DateTime.UtcNow:HHmmss}";

            // Uses the same publish, clear and dispose pattern as KktRawAsync, with _netScanWait,
            // so CancelWait from the dialog can stop only this wait.
            var cts = new CancellationTokenSource();
            try
            {
                _netScanWait = cts;
                string? answer;
                try
                {
                    // Only a reply that starts with "NETSCAN" after the stamp is removed ends the
                    // wait; anything else goes to the dialog as progress.
                    answer = await SendAndWaitAsync(machine, payload, NetScanTimeout, waitForFinal: true,
                        isFinal: r => StripUtcStamp(r).StartsWith("NETSCAN", StringComparison.OrdinalIgnoreCase),
                        progress: text => { _netScanDialog?.ReportProgress(text); },
                        ct: cts.Token, wake: false);
                }
                finally { _netScanWait = null; }

                // Cancellation is checked before the reply, because a cancelled wait may leave any
                // value in answer.
                if (cts.IsCancellationRequested)
                    return new NetScanDialog.ScanAnswer(false,
                        "Ожидание прервано. Скан на машине доиграет сам — результат появится при следующем открытии окна.");
                if (string.IsNullOrWhiteSpace(answer))
                    return new NetScanDialog.ScanAnswer(false,
                        "Агент не ответил. Проверьте, что машина включена, а DORVILOR ID запущен и обновлён до версии со сканером сети.");
                var text = StripUtcStamp(answer);
                // An agent error keeps only the text after "NETSCAN:ERR:" for the dialog.
                if (text.StartsWith("NETSCAN:ERR:", StringComparison.OrdinalIgnoreCase))
                    return new NetScanDialog.ScanAnswer(false, "Ошибка: " + text.Substring("NETSCAN:ERR:".Length));
                if (!text.StartsWith("NETSCAN:OK", StringComparison.OrdinalIgnoreCase))
                    return new NetScanDialog.ScanAnswer(false, "Непонятный ответ агента: " + text);

                // The OK reply carries only a summary; the full report is read from the sheet
                // under the NetScanPayload key, and a report that cannot be decoded counts as a
                // failure.
                var report = NetScanReport.Decode(await GetOrCreateSync().ReadKktPayloadAsync(machine, NetScanPayload));
                if (report is null)
                    return new NetScanDialog.ScanAnswer(false,
                        "Скан выполнен, но результат не прочитался из таблицы — повторите.");
                // The host count comes from "count=N" in the reply when present, otherwise from
                // the decoded report's host list.
                var count = Regex.Match(text, @"count=(\d+)").Groups[1].Value;
                return new NetScanDialog.ScanAnswer(true, "Готово: найдено устройств — " +
                    (count.Length > 0 ? count : report.Hosts.Count.ToString()) + ".", report);
            }
            finally { cts.Dispose(); }
        }
    }
}
