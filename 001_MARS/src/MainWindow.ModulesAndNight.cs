/*
 * Sends module and night-run commands to device agents and builds the schedule tab's device list.
 * Single-device actions start from a device, ask for consent, pass ConfirmIfAgentOffline, send
 * through SendAndWaitAsync, and wait for a reply that a predicate accepts as final. Bulk actions
 * on the checked rows of the objects list only write one command per machine through the sync
 * client and leave the outcome to each device's command log. The client-night action reads and
 * writes a per-client template row, then sends its command to every agent of that client's sites.
 * WakeAgent and WakeAgentNowAsync share _wokenAtUtc to limit "live" pings per machine.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MARS.Models;
using MARS.Services;
using MARS.UI;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace MARS;

public partial class MainWindow
{
    private async Task SchedScannerModuleAsync(Device device)
    {
        // A null device is ignored. A device without a machine name cannot receive commands, so
        // the user is told and nothing is sent.
        if (device == null) return;
        var machine = NullIfEmpty(device.MachineName);
        if (machine == null)
        {
            MarsMessage.Show("У устройства не заполнен MachineName — команда никуда не уйдёт.",
                "MARS", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // The release picker reports progress through the status line. A null manifest with
        // unavailable false means no module was chosen, so the status is just cleared.
        var (manifest, unavailable) = await PickFromReleasesAsync("scanner", device.Name,
            null, t => SetSchedStatus(Brushes.Goldenrod, t));
        if (manifest is null)
        {
            if (unavailable)
            {
                SetSchedStatus(Brushes.IndianRed, "Модуля DORVILOR Scanner в папке выпусков нет.");
                MarsMessage.Show(
                    "В папке выпусков нет проверенного модуля DORVILOR Scanner (или папка недоступна).\n\n" +
                    "Модуль ставится только из папки выпусков: соберите и выложите его, затем повторите.",
                    "MARS — модуль DORVILOR Scanner", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else SetSchedStatus(Brushes.Gray, "");
            return;
        }

        if (MarsMessage.Show(
            $"Поставить модуль DORVILOR Scanner {manifest.Version} на устройство «{device.Name}»?\n\n" +
            "Агент скачает модуль, проверит отпечаток SHA-256 и поставит его. Кассовая программа " +
            "и подключение RustDesk не закрываются.",
            "MARS — модуль DORVILOR Scanner", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        { SetSchedStatus(Brushes.Gray, ""); return; }
        // The offline check runs after the user agrees, and a refusal stops before anything is
        // sent.
        if (!ConfirmIfAgentOffline(machine, "Установка модуля DORVILOR Scanner")) return;

        SetSchedStatus(Brushes.Goldenrod, "Отправляю команду на установку модуля DORVILOR Scanner " + manifest.Version + "…");
        // The command carries the module's file URL followed by ReleaseHash(manifest). The call
        // waits up to 20 minutes, and only for a reply that IsKktModuleFinal accepts, the same
        // predicate used for the KKT module.
        var resp = await SendAndWaitAsync(
            machine, "scannermodule:" + manifest.FileUrl + ReleaseHash(manifest),
            TimeSpan.FromMinutes(20), waitForFinal: true, IsKktModuleFinal);

        // Null means no final reply arrived within the wait. This is reported as an unknown
        // outcome with a way to check by hand, not as a failure.
        if (resp == null)
        {
            SetSchedStatus(Brushes.IndianRed, "Агент не сообщил итог установки модуля DORVILOR Scanner.");
            MarsMessage.Show(
                "Агент не сообщил итог установки модуля DORVILOR Scanner.\n\n" +
                "Через пару минут откройте «DORVILOR Scanner» — если скан идёт, модуль на месте.",
                "MARS — модуль DORVILOR Scanner", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Failure is judged by the scanner-specific check, while the wording comes from the shared
        // KKT result description.
        var failed = IsScannerModuleFailure(resp);
        var text = DescribeKktModuleResult(resp);
        SetSchedStatus(failed ? Brushes.IndianRed : Brushes.LightGreen, text);
        MarsMessage.Show($"Устройство «{device.Name}»:\n\n{text}",
            failed ? "MARS — модуль DORVILOR Scanner не установлен" : "MARS — модуль DORVILOR Scanner установлен",
            MessageBoxButton.OK, failed ? MessageBoxImage.Warning : MessageBoxImage.Information);
    }
    /// <summary>«Модуль DORVILOR Scanner» множества отобранных устройств на вкладке «Устройства» —
    /// та же команда scannermodule:, что с карточки. Модуль берётся из папки
    /// выпусков (release.json + файл с отпечатком SHA-256): без проверки агент модуль не ставит.</summary>
    private async void ObjScannerModule_Click(object sender, RoutedEventArgs e)
    {
        // Only checked rows with a machine name are targeted; rows without one are dropped without
        // a message unless none remain.
        var rows = _objDevicesView.Where(r => r.IsChecked).Select(r => r.Source).ToList();
        var targets = rows.Where(d => !string.IsNullOrWhiteSpace(d.MachineName)).ToList();
        if (targets.Count == 0)
        {
            MarsMessage.Show("Среди отобранных нет устройств с привязанным агентом (MachineName).",
                "MARS — модуль DORVILOR Scanner", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        SetObjStatus(Brushes.Goldenrod, "Читаю модуль DORVILOR Scanner из папки выпусков…");
        // The default release is taken without asking the user to choose, and problem carries the
        // reason when there is none.
        var (manifest, problem) = await DefaultReleaseAsync("scanner");
        if (manifest == null)
        {
            SetObjStatus(Brushes.IndianRed, "Модуля DORVILOR Scanner в папке выпусков нет: " + (problem ?? ""));
            return;
        }
        // The prompt lists at most eight names. Example: 11 targets give eight lines plus "… и ещё
        // 3".
        var preview = string.Join("\n", targets.Take(8).Select(d => "• " + d.Name));
        if (targets.Count > 8) preview += $"\n… и ещё {targets.Count - 8}";
        if (MarsMessage.Show(
                $"Поставить модуль DORVILOR Scanner {manifest.Version} на {targets.Count} устр.?\n\n{preview}\n\n" +
                "Где модуль этой версии уже стоит — агент ответит «уже установлен».",
                "MARS — модуль DORVILOR Scanner", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        { SetObjStatus(Brushes.Gray, ""); return; }

        try
        {
            // Commands are only written, not awaited on the agents. sent holds the entries
            // actually written, and zero of them is reported as a failure. Exceptions go to the
            // status line instead of escaping the async void handler.
            var sent = await GetOrCreateSync().SendCommandsAsync(
                targets.Select(d => d.MachineName), "scannermodule:" + manifest.FileUrl + ReleaseHash(manifest));
            SetObjStatus(sent.Count == 0 ? Brushes.IndianRed : Brushes.LightGreen,
                sent.Count == 0 ? "Команду записать не удалось."
                                : $"Модуль DORVILOR Scanner {manifest.Version}: команда отправлена на {sent.Count} машин. Итог — в «Журнале команд» каждой.");
        }
        catch (Exception ex) { SetObjStatus(Brushes.IndianRed, "Не отправилось: " + ex.Message); }
    }
    // ===== Снос модуля с устройства: «Убрать KKM» / «Убрать DORVILOR Scanner» =====
    // Команды moduleremove:kkt и moduleremove:scanner.
    private static string ModuleTitle(string module) =>
        module == "kkt" ? "модуль ККТ" : "модуль DORVILOR Scanner";

    /// <summary>
    /// As in ModuleTitle, any value other than "kkt" selects the scanner text. Both click handlers
    /// let only "kkt" and "scanner" through.
    /// </summary>
    private static string ModuleRemoveWarning(string module) =>
        module == "kkt"
            ? "Окно ККМ в MARS, ночной прогон и мониторинг кассы на этой машине перестанут работать. " +
              "Ночное обновление модуль само не вернёт — только кнопка «Модуль ККТ»."
            : "Скан сети (DORVILOR Scanner) на этой машине перестанет работать. Ночное обновление модуль само " +
              "не вернёт — только кнопка «Модуль DORVILOR Scanner».";

    /// <summary>Итог сноса в ответе установщику: удалено, уже был удалён, удалять нечего, приём сначала
    /// обновите (старый агент DORVILOR ID), занято, ошибка. Промежуточного ответа для сноса нет.</summary>
    private static bool IsModuleRemoveFinal(string resp)
    {
        // Leading whitespace is trimmed before the prefix checks. A reply is final when it
        // contains "UTC)", says there is nothing to remove, or starts with Busy, Error or Accepted
        // (the old agent's reply). Example: "  Ошибка: …" is final.
        var r = resp.TrimStart();
        return r.Contains("UTC)", StringComparison.OrdinalIgnoreCase)
               || r.Contains("удалять нечего", StringComparison.OrdinalIgnoreCase)
               || r.StartsWith("Занято", StringComparison.OrdinalIgnoreCase)
               || r.StartsWith("Ошибка", StringComparison.OrdinalIgnoreCase)
               || r.StartsWith("Принято", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Снос завершился не штатно — ни удалением, ни «удалять нечего», ни ответом об устаревшем агенте.</summary>
    private static bool IsModuleRemoveFailure(string resp)
    {
        // Busy, Error and the old agent's Accepted are failures. So is any reply saying the module
        // is still in place, even one that also counts as final through "UTC)".
        var r = resp.TrimStart();
        return r.StartsWith("Ошибка", StringComparison.OrdinalIgnoreCase)
               || r.StartsWith("Занято", StringComparison.OrdinalIgnoreCase)
               || r.StartsWith("Принято", StringComparison.OrdinalIgnoreCase)
               || r.Contains("всё ещё на месте", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>«Убрать KKM / DORVILOR Scanner» с карточки устройства (вкладка «Расписание»).</summary>
    private async void SchedModuleRemove_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag names the module, and any other tag does nothing.
        var module = (sender as FrameworkElement)?.Tag as string ?? "";
        if (module != "kkt" && module != "scanner") return;
        await RunBusyAsync("Удаление модуля", () => SchedModuleRemoveAsync(module));
    }
    private async Task SchedModuleRemoveAsync(string module)
    {
        // The device is read once at the start, so a change of selection during the awaits does
        // not redirect the command.
        var device = _schedDevice;
        if (device == null) return;
        var title = ModuleTitle(module);
        var machine = NullIfEmpty(device.MachineName);
        if (machine == null)
        {
            MarsMessage.Show("У устройства не заполнен MachineName — команда никуда не уйдёт.",
                "MARS", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (MarsMessage.Show(
                $"Удалить {title} с устройства «{device.Name}»?\n\n{ModuleRemoveWarning(module)}\n\n" +
                "Агент удалит модуль и перезапустится — на минуту-две машина пропадёт из MARS. " +
                "Если касса занята, агент откажется — повторите позже.",
                "MARS — удаление модуля", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        if (!ConfirmIfAgentOffline(machine, "Удаление модуля")) return;

        SetSchedStatus(Brushes.Goldenrod, "Отправляю команду на удаление: " + title + "…");
        // Waits up to 10 minutes for a reply accepted by IsModuleRemoveFinal; a null result means
        // none arrived in that time.
        var resp = await SendAndWaitAsync(machine, $"moduleremove:{module}", TimeSpan.FromMinutes(10),
            waitForFinal: true, IsModuleRemoveFinal);
        if (resp == null)
        {
            SetSchedStatus(Brushes.IndianRed, "Агент не сообщил итог удаления (" + title + ") за 10 минут.");
            MarsMessage.Show(
                "Агент не сообщил итог удаления (" + title + ") за 10 минут.\n\n" +
                "Посмотрите «Журнал команд» устройства позже или проверьте машину по RustDesk.",
                "MARS — удаление модуля", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // An "Accepted" reply is replaced with an explanation that the agent is too old to remove
        // modules. It still counts as a failure below.
        var shown = resp.TrimStart().StartsWith("Принято", StringComparison.OrdinalIgnoreCase)
            ? "на машине старый агент DORVILOR ID — удалять модули он не умеет, сначала обновите агента" : resp;
        var failed = IsModuleRemoveFailure(resp);
        SetSchedStatus(failed ? Brushes.IndianRed : Brushes.LightGreen, shown);
        MarsMessage.Show($"Устройство «{device.Name}»:\n\n{shown}",
            failed ? "MARS — модуль не удалён" : "MARS — удаление модуля",
            MessageBoxButton.OK, failed ? MessageBoxImage.Warning : MessageBoxImage.Information);
    }

    /// <summary>«Убрать KKM / DORVILOR Scanner» множества отобранных устройств на вкладке «Устройства»:
    /// команда moduleremove:kkt|scanner на машины с привязанным агентом. У машин, где модуля нет, агент
    /// ответит «удалять нечего» — это видно в журнале команд каждой.</summary>
    private async void ObjModuleRemove_Click(object sender, RoutedEventArgs e)
    {
        var module = (sender as FrameworkElement)?.Tag as string ?? "";
        if (module != "kkt" && module != "scanner") return;
        var title = ModuleTitle(module);
        // Targets are chosen as in the scanner bulk install: checked rows that have a machine
        // name.
        var rows = _objDevicesView.Where(r => r.IsChecked).Select(r => r.Source).ToList();
        var targets = rows.Where(d => !string.IsNullOrWhiteSpace(d.MachineName)).ToList();
        if (targets.Count == 0)
        {
            MarsMessage.Show("Среди отобранных нет устройств с привязанным агентом (MachineName).",
                "MARS — удаление модуля", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var preview = string.Join("\n", targets.Take(8).Select(d => "• " + d.Name));
        if (targets.Count > 8) preview += $"\n… и ещё {targets.Count - 8}";
        if (MarsMessage.Show(
                $"Удалить {title} на {targets.Count} устр.?\n\n{preview}\n\n{ModuleRemoveWarning(module)}\n\n" +
                "Каждый агент удалит модуль и перезапустится. Где модуля нет — ответит «удалять нечего».",
                "MARS — удаление модуля", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;

        try
        {
            // Written without waiting for results. Agents without the module reply "nothing to
            // remove" in their own log.
            var sent = await GetOrCreateSync()
                .SendCommandsAsync(targets.Select(d => d.MachineName), $"moduleremove:{module}");
            SetObjStatus(sent.Count == 0 ? Brushes.IndianRed : Brushes.LightGreen,
                sent.Count == 0 ? "Команду записать не удалось."
                                : $"Удаление ({title}): команда отправлена на {sent.Count} машин. Итог — в «Журнале команд» каждой.");
        }
        catch (Exception ex) { SetObjStatus(Brushes.IndianRed, "Не отправилось: " + ex.Message); }
    }

    private void SchedNightLite_Click(object sender, RoutedEventArgs e)
    {
        var device = _schedDevice;
        if (device is null) return;
        var machine = NullIfEmpty(device.MachineName);
        if (machine is null)
        {
            MarsMessage.Show("У устройства не заполнен MachineName — спросить кассу не получится.", "MARS",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // The dialog gets a sender bound to this machine. When it asks to wait for a final reply,
        // a reply containing "UTC)" counts as final; otherwise no predicate is passed.
        new MARS.Dialogs.NightLiteDialog(device.Name,
            (command, timeout, waitForFinal, progress, ct) => SendAndWaitAsync(machine, command, timeout,
                waitForFinal, waitForFinal ? (resp => resp.Contains("UTC)", StringComparison.OrdinalIgnoreCase)) : null,
                progress, ct))
        {
            Owner = this
        }.ShowDialog();
    }

    // ======================================================================
    //   Ночь клиента — шаблон времени и выключения для ВСЕХ точек
    //   юр. лица (таблица MARS_ClientNight). Команда шлётся
    //   на устройства, которые есть сейчас.
    // ======================================================================

    /// <summary>Юр. лицо, которому принадлежит открытый объект (или фильтр).</summary>
    private Client? NightClient()
    {
        // The opened site's client takes precedence over the client filter. With neither there is
        // no client, and the button is hidden.
        var id = _objOpenedSite?.ClientId ?? _filterClientId;
        return id is null ? null : _pizzaClients.FirstOrDefault(c => c.Id == id.Value);
    }

    private void UpdateClientNightButton()
    {
        var client = NightClient();
        ObjClientNightButton.Visibility = client is null ? Visibility.Collapsed : Visibility.Visible;
        if (client is not null)
            ObjClientNightButton.ToolTip = "Ночной прогон касс юр. лица «" + client.Name + "»: время, выключение";
    }

    private async void ObjClientNight_Click(object sender, RoutedEventArgs e)
    {
        var client = NightClient();
        if (client is null) return;
        // Collects every site of the client and the devices on them. Machine names are trimmed,
        // then made distinct case-insensitively, so two devices on one machine get a single
        // command.
        var siteIds = _pizzaSites.Where(l => l.ClientId == client.Id).Select(m => m.Id).ToHashSet();
        var devices = _pizzaDevices.Where(d => siteIds.Contains(d.SiteId)).ToList();
        var machines = devices.Where(d => !string.IsNullOrWhiteSpace(d.MachineName))
            .Select(d => d.MachineName.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        // 1) Что сейчас стоит у юр. лица (шаблон, если уже настраивали).
        var db = ReleasesClient.Value.BaserowFor(ClientNightSheet);
        var settings = MARS.Dialogs.ClientNightDialog.Settings.Default;
        long? rowId = null;
        string? tableProblem = null;
        if (db is null)
            tableProblem = "таблица ночи клиента (MARS_ClientNight) ещё не заведена на сервере — настройки не сохранятся, но команды на кассы уйдут";
        else try
        {
            // An existing row for this client supplies both the row Id to update and the saved
            // settings. Otherwise the defaults are shown and a new row is created on save.
            var existing = await db.FindRowAsync(ClientNightSheet, "ClientId", client.Id.ToString());
            if (existing != null) { rowId = existing.Id; settings = MARS.Dialogs.ClientNightDialog.Settings.FromCells(existing.Cells); }
        }
        catch (Exception ex) { tableProblem = "сохранённые настройки не прочитались: " + ex.Message; }

        // 2) Окно: шаблон и кому пойдёт.
        var dialog = new MARS.Dialogs.ClientNightDialog(client.Name, settings, machines.Count, devices.Count, tableProblem)
        { Owner = this };
        // Cancel, or a dialog without a result, ends here before anything is saved or sent.
        if (dialog.ShowDialog() != true || dialog.Result is null) return;
        var s = dialog.Result;

        // 3) Запись шаблона.
        string? saveError = null;
        if (db != null)
        {
            // Flags are stored as "1" or "0", and the row is stamped with local time and App.Who.
            var cells = new Dictionary<string, string>
            {
                ["ClientId"] = client.Id.ToString(),
                ["Включено"] = s.Enabled ? "1" : "0",
                ["Время"] = s.Time,
                ["Выключать"] = s.Shutdown ? "1" : "0",
                ["Выключать в"] = s.ShutdownAt,
                ["Обновлено"] = $"{DateTime.Now:yyyy-MM-dd HH:mm} {App.Who}",
            };
            try
            {
                // The row is updated when one was found and created otherwise. A save error is
                // logged and reported but does not stop the sending.
                if (rowId != null) await db.UpdateRowAsync(ClientNightSheet, rowId.Value, cells);
                else await db.CreateRowAsync(ClientNightSheet, cells);
            }
            catch (Exception ex) { saveError = ex.Message; Log.Error("Ночь клиента: запись MARS_ClientNight", ex); }
        }

        // 4) Команда на каждое устройство с привязанным агентом — даже при выключенном шаблоне.
        int sent = 0;
        string? sendError = null;
        if (machines.Count > 0)
        {
            // sent is the number of commands written. Zero without an exception takes the sync
            // client's LastError, or a generic note when that is null.
            try { sent = (await GetOrCreateSync().SendCommandsAsync(machines, s.Command)).Count; }
            catch (Exception ex) { sendError = ex.Message; }
            if (sent == 0 && sendError == null) sendError = GetOrCreateSync().LastError ?? "команды не записались";
        }
        // The tail reports the difference between the device count and the machine count when
        // devices outnumber machines.
        var tail = devices.Count > machines.Count
            ? $" (ещё {devices.Count - machines.Count} без агента — пропущены)" : "";
        Log.Info($"Ночь клиента «{client.Name}»: {s.Command} → {sent} из {machines.Count}");
        // One summary covers the send result, the save result and where to find the agents'
        // replies. Any error switches the title and icon to the warning form.
        MarsMessage.Show(this,
            $"Юр. лицо «{client.Name}».\n\n" +
            $"Команда: {s.Command}\n" +
            $"Отправлено на устройства: {sent} из {machines.Count}{tail}.\n" +
            (sendError != null ? "Ошибка отправки: " + sendError + "\n" : "") +
            (db == null ? "\nНастройки в MARS не сохранены: таблица MARS_ClientNight ещё не заведена на сервере.\n" :
             saveError != null ? "\nНастройки в MARS не сохранились: " + saveError + "\n" : "\nНастройки сохранены в MARS.\n") +
            "\nОтветы касс — в «Журнале команд» каждого устройства (NIGHT:result=ok).",
            (sendError != null || saveError != null) ? "MARS — ночь клиента: есть проблемы" : "MARS — ночь клиента",
            MessageBoxButton.OK, (sendError != null || saveError != null) ? MessageBoxImage.Warning : MessageBoxImage.Information);
    }

    /// <summary>Список устройств вкладки «Расписание» по текущим фильтрам.</summary>
    private void BuildSchedDevices()
    {
        // Does nothing while the schedule tab is hidden.
        if (SchedTab.Visibility != Visibility.Visible)
            return;
        // _schedFilling makes SchedDevices_SelectionChanged ignore the selection events raised
        // while the list is replaced.
        _schedFilling = true;
        var siteById = _pizzaSites.ToDictionary(s => s.Id);
        var clientById = _pizzaClients.ToDictionary(c => c.Id);
        var items = FilterDevices().Select(d =>
        {
            siteById.TryGetValue(d.SiteId, out var site);
            Client? client = null;
            if (site != null) clientById.TryGetValue(site.ClientId, out client);
            return new SchedDeviceItem(d, client?.Name ?? "—", site?.Name ?? "—");
        }).OrderBy(i => i.Subtitle, NaturalComparer.Instance).ThenBy(i => i.Name, NaturalComparer.Instance).ToList();
        SchedDevicesList.ItemsSource = items;
        // The previously open device is reselected by Id among the new items. If it was filtered
        // out, restore is null and the selection clears.
        var restore = _schedDevice?.Id is { } rid ? items.FirstOrDefault(i => i.Source.Id == rid) : null;
        SchedDevicesList.SelectedItem = restore;
        SchedDevicesEmpty.Visibility = items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        _schedFilling = false;
        // Редактор один на две вкладки: пока открыт по устройству вкладки «Устройства», не трогаем его.
        if (_cardDevice != null)
            return;
        // With no device card open, the editor follows the restored device, or shows the empty
        // panel when that device is gone.
        _schedDevice = restore?.Source;
        if (_schedDevice != null) ShowSchedEditor();
        else ShowSchedEmpty();
    }

    /// <summary>Сменилась отмеченная строка — карточка переходит к устройству из неё.</summary>
    private void SchedDevices_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores events caused by refilling, and events while the editor belongs to a device from
        // the Devices tab.
        if (_schedFilling || _cardDevice != null)
            return;
        _schedDevice = (SchedDevicesList.SelectedItem as SchedDeviceItem)?.Source;
        if (_schedDevice != null) ShowSchedEditor();
        else ShowSchedEmpty();
    }

    private void ShowSchedEmpty()
    {
        SchedEditorPanel.Visibility = Visibility.Collapsed;
        SchedEmptyPanel.Visibility = Visibility.Visible;
    }

    /// <summary>Будит агент устройства (<c>live</c>) — не чаще раза в 4 минуты на машину
    /// и только если машина онлайн.</summary>
    private void WakeAgent(string? machine)
    {
        // Skips blank names and machines that are not online. The name is trimmed so the throttle
        // key is stable.
        if (string.IsNullOrWhiteSpace(machine) || !IsMachineOnline(machine)) return;
        machine = machine.Trim();
        // Example: after a ping, a call three minutes later is skipped, and a call five minutes
        // later sends.
        if (_wokenAtUtc.TryGetValue(machine, out var at) && DateTime.UtcNow - at < TimeSpan.FromMinutes(4))
            return;
        // The time is recorded before sending, so a failed send still blocks retries for four
        // minutes. The send runs in the background and its errors are dropped.
        _wokenAtUtc[machine] = DateTime.UtcNow;
        var sync = GetOrCreateSync();
        _ = Task.Run(async () =>
        {
            try { await sync.SendCommandAsync(machine, "live"); } catch { }
        });
    }

    /// <summary>То же «live», но с ожиданием записи команды.</summary>
    private async Task WakeAgentNowAsync(string machine)
    {
        try
        {
            await GetOrCreateSync().SendCommandAsync(machine, "live");
            // Unlike WakeAgent, the throttle time is recorded only after the command was written,
            // and failures are logged rather than thrown.
            _wokenAtUtc[machine.Trim()] = DateTime.UtcNow;
        }
        catch (Exception ex) { Log.Error("live перед командой", ex); }
    }

    /// <summary>Строка списка устройств вкладки «Расписание»: устройство и «клиент · точка».</summary>
    public sealed class SchedDeviceItem(Device source, string client, string site)
    {
        /// <summary>
        /// Subtitle is built once from the client and site names ("—" when unknown, as supplied by
        /// BuildSchedDevices), while Name reads the device each time.
        /// </summary>
        public Device Source { get; } = source;
        public string Name => Source.Name;
        public string Subtitle { get; } = client + " · " + site;
    }
}
