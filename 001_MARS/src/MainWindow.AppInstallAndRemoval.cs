/*
 * Installs and removes programs on devices by sending text commands to each device's agent through
 * SendAndWaitAsync and reading its reply, where null means no reply arrived. OnInstallApp builds a
 * plan that maps each device with a bound agent to a list of catalog entries. The list comes
 * either from the app sets, by brand and type, or from one shared selection. It then runs up to
 * three machines at a time, with each machine's programs in sequence, and shows a sorted report.
 * SchedUninstallAppAsync lists the schedule device's installed programs, sends one uninstall
 * command per picked name in turn, and checks each result against a fresh list.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Newtonsoft.Json.Linq;
using Dorvilor.Baserow;
using WindowsProcess = System.Diagnostics.Process;
using MARS.Dialogs;
using MARS.Models;
using MARS.Services;
using MARS.UI;

namespace MARS;

public partial class MainWindow : Window
{
    private async void OnInstallApp(object sender, RoutedEventArgs e)
    {
        var picked = PickedObjDevices();
        if (picked.Count == 0) return;

        // Без агента поставить некуда — ставим только на те, где агент привязан.
        var noAgent = picked.Where(d => string.IsNullOrWhiteSpace(d.MachineName)).ToList();
        // Devices with an empty or whitespace MachineName never enter the plan; they only appear
        // as skipped in the confirmation summary.
        var withAgent = picked.Except(noAgent).ToList();
        if (withAgent.Count == 0)
        {
            MarsMessage.Show("У отобранных устройств не привязан агент (MachineName пуст) — ставить некуда.",
                "MARS — установка ПО", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        SetObjStatus(Brushes.Goldenrod, "Читаю каталог программ и наборы…");
        var entries = await LoadInstallCatalogAsync();
        var sets = await LoadAppSetsSafeAsync();
        // Keeps the first catalog entry per URL, compared case-insensitively, so a set item can be
        // matched back to its full catalog entry.
        var byUrl = entries.GroupBy(c => c.Url, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        // The per-device question is asked only if at least one device has a brand or a type;
        // otherwise the shared-list dialog opens directly.
        var plan = new Dictionary<Device, List<AppCatalog.Entry>>();
        // Спросим: наборы по устройствам или один общий список на всех.
        if (withAgent.Any(d => !string.IsNullOrEmpty(DeviceBrand(d)) || !string.IsNullOrEmpty(d.Type))
            && MarsMessage.Show(
                "Поставить каждому устройству его набор программ (по сети и типу устройства)?\n\n"
                + "«Да» — наборы из таблицы наборов.\n«Нет» — выбрать один список программ для всех.",
                "MARS — установка ПО", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
            foreach (var d in withAgent)
            {
                var set = FindSet(sets, DeviceBrand(d), d.Type);
                // A set item whose URL is not in the catalog still becomes an entry built from its
                // own title and URL. A device with no matching set, or an empty set, gets no plan
                // entry and is dropped without a message.
                var list = set?.Items.Select(a => byUrl.GetValueOrDefault(a.Url) ?? new AppCatalog.Entry(a.Title, a.Url, null))
                    .ToList() ?? new List<AppCatalog.Entry>();
                if (list.Count > 0) plan[d] = list;
            }
        }
        else
        {
            // Every device gets the same selection; cancelling or choosing nothing clears the
            // status line and stops.
            var dlg = new SelectAppDialog($"{withAgent.Count} устр.", null, entries, true) { Owner = this };
            if (dlg.ShowDialog() != true || dlg.SelectedMany.Count == 0)
            { SetObjStatus(Brushes.Gray, ""); return; }
            foreach (var d in withAgent) plan[d] = dlg.SelectedMany.ToList();
        }
        if (plan.Count == 0)
        {
            MarsMessage.Show("Для отобранных устройств наборы пустые — ставить нечего.",
                "MARS — установка ПО", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The summary lists at most eight devices. With 11 planned devices it shows eight lines
        // and then "… и ещё 3".
        var summary = string.Join("\n", plan.Take(8).Select(p => "• " + p.Key.Name + ": " + string.Join(", ", p.Value.Select(a => a.Title))));
        if (plan.Count > 8) summary += $"\n… и ещё {plan.Count - 8}";
        if (noAgent.Count > 0) summary += "\n\nБез агента, пропускаю: " + string.Join(", ", noAgent.Select(d => d.Name));
        if (MarsMessage.Show($"Установить ПО на {plan.Count} устр.?\n\n{summary}\n\n"
                + "На каждой машине программы ставятся по очереди. Окно MARS закрывать не нужно.",
                "MARS — установка ПО", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        var btn = sender as System.Windows.Controls.Button;
        if (btn != null) btn.IsEnabled = false;
        // Each program adds one line to lines; a device skipped before it starts adds a single
        // line with an empty program name. done counts finished devices, not programs, and is
        // updated with Interlocked. With 5 devices the status reads [0 из 5] until the first
        // device finishes.
        var lines = new ConcurrentBag<(string name, string prog, bool ok, string info)>();
        int done = 0;
        // The semaphore is disposed in the outer finally only after WhenAll has returned, so no
        // device task still holds or waits on it.
        var gate = new SemaphoreSlim(3); // машины ставим по 3 параллельно — не заспамить сетку
        try
        {
            try
            {
                await Task.WhenAll(plan.Select(async kv =>
                {
                    var d = kv.Key; var list = kv.Value;
                    // This check comes before waiting on the gate, so a device that is already
                    // queued when cancel is set still enters, then skips each program through the
                    // inner check.
                    if (BatchCancelRequested())
                    {
                        lines.Add((d.Name, "", false, "пропущено — отменено оператором"));
                        // A device skipped here never acquired the gate, so it counts as done
                        // without releasing it.
                        Interlocked.Increment(ref done);
                        return;
                    }
                    await gate.WaitAsync();
                    try
                    {
                        foreach (var app in list)
                        {
                            if (BatchCancelRequested())
                            {
                                lines.Add((d.Name, app.Title, false, "пропущено — отменено оператором"));
                                continue;
                            }
                            Dispatcher.Invoke(() => SetObjStatus(Brushes.Goldenrod,
                                $"Установка ПО [{done} из {plan.Count}]: {d.Name} — {app.Title}…"));
                            // The suffix is fetched for each program just before sending. It is
                            // appended after the CommandLabel title, giving
                            // installurl:{url}|{title}{suffix}.
                            var suffix = await InstallerHash.SuffixAsync(app.Url);
                            // Each program may wait up to 40 minutes. The progress callback
                            // marshals to the UI thread with Dispatcher.Invoke and appends the
                            // agent's progress text to the status line.
                            var result = await SendAndWaitAsync(d.MachineName!, $"installurl:{app.Url}|{CommandLabel(app.Title)}{suffix}",
                                TimeSpan.FromMinutes(40), true, null,
                                t => Dispatcher.Invoke(() => SetObjStatus(Brushes.Goldenrod,
                                    $"Установка ПО [{done} из {plan.Count}]: {d.Name} — {app.Title}… {t}")), default, true);
                            // A program succeeds only when a reply arrived and InstallFailed does
                            // not flag it; a null reply is reported as the agent giving no result.
                            lines.Add((d.Name, app.Title, result != null && !InstallFailed(result), result ?? "агент не сообщил результат"));
                        }
                    }
                    finally { Interlocked.Increment(ref done); gate.Release(); }
                }));
            }
            finally { if (btn != null) btn.IsEnabled = true; }

            // Lines are sorted by device name. Green status and an information icon need every
            // line to succeed, so a single skipped program makes both a warning.
            var sorted = lines.OrderBy(l => l.name).ToList();
            int ok = sorted.Count(l => l.ok);
            SetObjStatus(ok == sorted.Count ? Brushes.LightGreen : Brushes.Goldenrod, $"Установка ПО: успешно {ok} из {sorted.Count}.");
            MarsMessage.Show(string.Join("\n", sorted.Select(l => $"{(l.ok ? "✔" : "✖")} {l.name} — {l.prog}: {l.info}")),
                ok == sorted.Count ? "MARS — установка завершена" : $"MARS — установка: есть ошибки ({sorted.Count - ok})",
                MessageBoxButton.OK, ok == sorted.Count ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }
        finally { gate.Dispose(); }
    }

    private volatile bool _batchCancel;   // оператор остановил массовую установку: оставшиеся пропускаются

    private bool BatchCancelRequested() => _batchCancel;

    /// <summary>Запросить у агента реальный список программ, отметить нужные — удалить через агента и проверить по свежему списку.</summary>
    private async Task SchedUninstallAppAsync()
    {
        // Works on the device currently selected in the schedule view. _listAppsBusy blocks a
        // second run while this one lists or removes, and the finally clears it on every path once
        // it is set.
        if (_schedDevice == null || _listAppsBusy) return;
        var d = _schedDevice;
        var machine = NullIfEmpty(d.MachineName);
        if (machine == null)
        {
            MarsMessage.Show("У устройства не заполнен MachineName (привяжите агента в «Пиццерии»).", "MARS", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Both confirmations run before the busy flag is set, so declining leaves the flag
        // untouched.
        if (!ConfirmIfAgentOffline(machine, "Удаление программы")) return;
        if (!ConfirmIfNoAdminRights(machine, "Удаление")) return;
        _listAppsBusy = true;
        try
        {
            SetSchedStatus(Brushes.Goldenrod, "Запрашиваю у агента список установленных программ…");
            var resp = await SendAndWaitAsync(machine, "listapps", TimeSpan.FromMinutes(3), progress: null);
            // A null from ParseAppsResponse is read as an agent that does not understand listapps.
            // That case differs from a null reply, which is a timeout, and from an empty list.
            var apps = resp == null ? null : ParseAppsResponse(resp);
            if (resp == null) { SetSchedStatus(Brushes.IndianRed, "Агент не ответил за 3 минуты. Проверьте, что машина включена и DORVILOR ID запущен."); return; }
            if (apps == null) { SetSchedStatus(Brushes.IndianRed, "Агент не поддерживает listapps (обновите DORVILOR ID). Ответ: " + resp); return; }
            if (apps.Count == 0) { SetSchedStatus(Brushes.IndianRed, "Агент вернул пустой список программ."); return; }
            SetSchedStatus(Brushes.LightGreen, $"Получен список: {apps.Count} программ.");

            var picker = new SelectInstalledAppDialog(d.Name, apps) { Owner = this };
            if (picker.ShowDialog() != true || picker.SelectedMany.Count == 0) return;
            var plan = new List<(string Name, string Cmd)>();
            var skipped = new List<string>();
            foreach (var n in picker.SelectedMany)
            {
                // Names rejected by UninstallNameCommand (blank, or containing ;, | or &&) are
                // collected and shown to the operator instead of being sent.
                var cmd = AgentCommandText.UninstallNameCommand(n);
                if (cmd != null) plan.Add((n, cmd));
                else skipped.Add(n);
            }
            if (skipped.Count > 0)
            {
                MarsMessage.Show("В имени есть служебные символы (; | &&) — удалить командой нельзя: агент мог бы задеть другую программу. Удалите вручную через RustDesk:\n\n" + string.Join("\n", skipped.Select(n => "• " + n)),
                    "MARS — удаление ПО", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            if (plan.Count == 0) return;
            if (MarsMessage.Show($"Удалить с устройства «{d.Name}» ({plan.Count}):\n\n" + string.Join("\n", plan.Select(j => "• " + j.Name))
                    + "\n\nАгент запустит деинсталляторы по очереди и подберёт тихий режим. Это может занять несколько минут на каждую — окно MARS закрывать не нужно.",
                    "MARS — удаление ПО", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;

            var results = new List<(string name, string? reply)>();
            // Uninstalls run strictly one after another on the machine, each with a 25-minute
            // wait. With three picks, the second one's status starts with [2 из 3].
            for (int i = 0; i < plan.Count; i++)
            {
                var j = plan[i];
                var prefix = plan.Count > 1 ? $"[{i + 1} из {plan.Count}] " : "";
                SetSchedStatus(Brushes.Goldenrod, prefix + "Отправляю команду на удаление «" + j.Name + "»…");
                var r = await SendAndWaitAsync(machine, j.Cmd, TimeSpan.FromMinutes(25), true, null,
                    t => SchedStatusText.Text = prefix + t, default, true);
                results.Add((j.Name, r));
            }

            SetSchedStatus(Brushes.Goldenrod, "Проверяю по свежему списку программ…");
            // A second listapps after all removals decides the outcome; the agent's reply text
            // alone never marks a program as removed.
            var fresh = await SendAndWaitAsync(machine, "listapps", TimeSpan.FromMinutes(3), progress: null);
            var freshList = fresh == null ? null : ParseAppsResponse(fresh);
            // A reply containing "|…" is taken as a list cut short, so absence from it cannot
            // prove removal.
            bool moreFollow = fresh?.Contains("|…") ?? false;
            var report = new List<(string title, bool ok, string info)>();
            var leftoverEntries = new List<string>();
            foreach (var (name, reply) in results)
            {
                if (reply == null) { report.Add((name, false, "агент не сообщил результат — возможно, деинсталлятор ждёт подтверждения на экране (RustDesk)")); continue; }
                if (freshList == null) { report.Add((name, false, reply + " — проверить по списку не удалось: агент не прислал свежий список")); continue; }
                // Matching against the fresh list uses the exact name, ignoring case.
                bool stillThere = freshList.Any(a => a.Equals(name, StringComparison.OrdinalIgnoreCase));
                if (!stillThere && moreFollow)
                {
                    // Список обрезан — отсутствие в нём ещё не значит «удалена».
                    report.Add((name, false, reply + " — список программ пришёл обрезанным, подтвердить удаление нельзя"));
                    continue;
                }
                bool removed = !stillThere;
                report.Add((name, removed, removed
                    ? "удалена — подтверждено свежим списком программ"
                    : "НЕ удалена, осталась в списке. Ответ агента: " + reply));
                // Cleanup is offered only for programs that are still listed and whose reply says
                // the program files were removed.
                if (!removed && reply.Contains("файлы программы удалены", StringComparison.OrdinalIgnoreCase))
                    leftoverEntries.Add(name);
            }
            ShowBatchReport(d.Name, "удаление", "удаление завершено", report);
            if (leftoverEntries.Count > 0 && MarsMessage.Show(
                    $"Файлов этих программ на машине уже нет, но они остались в списке установленных:\n\n" + string.Join("\n", leftoverEntries.Select(n => "• " + n))
                    + "\n\nУбрать эти записи из списка?",
                    "MARS — остались записи в списке", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                var cleanup = new List<(string title, bool ok, string info)>();
                foreach (var n in leftoverEntries)
                {
                    SetSchedStatus(Brushes.Goldenrod, "Убираю запись «" + n + "» из списка программ…");
                    // Names here come from plan, so they already passed UninstallNameCommand's
                    // character check. A cleanup succeeds under the same rule as an install: a
                    // reply arrived and InstallFailed does not flag it.
                    var rr = await SendAndWaitAsync(machine, "removeentry:" + n, TimeSpan.FromMinutes(3), progress: null);
                    cleanup.Add((n, rr != null && !InstallFailed(rr), rr ?? "агент не ответил на команду очистки записи"));
                }
                ShowBatchReport(d.Name, "очистка списка", "очистка списка завершена", cleanup);
            }
        }
        catch (Exception ex) { SetSchedStatus(Brushes.IndianRed, "Ошибка: " + ex.Message); }
        finally { _listAppsBusy = false; }
    }
}
