/*
 * Shows the selected device (`_schedDevice`) with its client, site and agent rights, and keeps an
 * editable copy of its schedules in `_schedEditing`. Save writes that list through the sync
 * object. Apply saves it first and only then sends it to the agent. Reboot, shutdown, rename and
 * install run inside RunBusyAsync, which keys a case-insensitive busy set on operation and
 * machine, so the same operation cannot start twice on one machine. Each of these actions checks
 * MachineName, asks before queuing for an offline agent, sends a command and reads the agent's
 * text reply for refusal or error words.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Linq;
using MARS.Dialogs;
using MARS.Models;
using MARS.Services;
using MARS.UI;

namespace MARS;

public partial class MainWindow
{
    #region Расписание устройства

    /// <summary>
    /// Builds the editor only from the lists already in memory (sites, clients, agents, schedules).
    /// With no device selected, the empty panel is shown instead.
    /// </summary>
    private void ShowSchedEditor()
    {
        if (_schedDevice == null)
        {
            ShowSchedEmpty();
            return;
        }
        SchedEmptyPanel.Visibility = Visibility.Collapsed;
        SchedEditorPanel.Visibility = Visibility.Visible;

        // A missing site or client shows as "?" in the path line rather than failing.
        var site = _pizzaSites.FirstOrDefault(s => s.Id == _schedDevice.SiteId);
        var client = site != null ? _pizzaClients.FirstOrDefault(c => c.Id == site.ClientId) : null;
        SchedDeviceTitle.Text = _schedDevice.Name;
        // Rights are appended only when a matching agent has non-blank rights text.
        var rights = FindAgentRights(_schedDevice.MachineName);
        SchedDevicePath.Text = $"{client?.Name ?? "?"}  ·  {site?.Name ?? "?"}  ·  MachineName: {_schedDevice.MachineName ?? "не привязан"}"
            + (rights == null ? "" : "  ·  Права агента: " + rights);
        SchedStatusText.Text = "";
        ShowAppUpdateButton(_schedDevice.Type);
        ShowKkmFlag(_schedDevice);
        WakeAgent(_schedDevice.MachineName);

        // Rows are ordered by action, then by the Time text, so "03:00" sorts before "10:00".
        _schedEditing = _pizzaSchedules.Where(s => s.DeviceId == _schedDevice.Id)
            .OrderBy(s => s.Action).ThenBy(s => s.Time)
            .Select(s => new ScheduleRow(s)).ToList();
        // Assigning the same List again would not make WPF rebind. Clearing ItemsSource first
        // forces the list to re-read `_schedEditing`, so changed rows appear.
        SchedList.ItemsSource = null;
        SchedList.ItemsSource = _schedEditing;
    }

    // Добавить расписание
    private void SchedAddSchedule_Click(object sender, RoutedEventArgs e)
    {
        if (_schedDevice == null || sender is not Button btn) return;
        // The button's Tag picks the action and a missing Tag means reboot. For example, Tag
        // "clean" adds a daily row at 02:30, and an unknown tag gets 03:00.
        var action = btn.Tag?.ToString() ?? "reboot";
        var time = action switch { "shutdown" => "01:00", "poweron" => "10:00", "clean" => "02:30", _ => "03:00" };
        // The new row lives only in `_schedEditing` until Save or Apply writes it out.
        _schedEditing.Add(new ScheduleRow(new DeviceSchedule
        {
            Id = Guid.NewGuid(),
            DeviceId = _schedDevice.Id,
            Action = action,
            Days = "daily",
            Time = time,
            Enabled = true,
            UpdatedAt = DateTime.UtcNow
        }));
        SchedList.ItemsSource = null;
        SchedList.ItemsSource = _schedEditing;
        SchedStatusText.Foreground = System.Windows.Media.Brushes.Goldenrod;
        SchedStatusText.Text = "Расписание добавлено. Нажмите «Сохранить».";
    }

    // Сохранить в листы (Sheets)
    private async void SchedSave_Click(object sender, RoutedEventArgs e)
    {
        if (_schedDevice == null) return;
        try
        {
            // The whole edited list for the device is written at once, and the success text counts
            // its rows.
            var schedules = _schedEditing.Select(r => r.Source).ToList();
            var ok = await GetOrCreateSync().SaveDeviceSchedulesAsync(_schedDevice.Id, schedules);
            SchedStatusText.Foreground = ok ? System.Windows.Media.Brushes.LightGreen : System.Windows.Media.Brushes.IndianRed;
            SchedStatusText.Text = ok ? $"Сохранено {schedules.Count} расписаний." : "Не удалось сохранить.";
            // The reload runs whether the save reported success or not.
            await PizzaReloadAsync();
        }
        catch (Exception exc)
        {
            SchedStatusText.Foreground = System.Windows.Media.Brushes.IndianRed;
            SchedStatusText.Text = "Ошибка: " + exc.Message;
        }
    }

    // Записать расписание на устройство (через MARS_Commands).
    private async void SchedApply_Click(object sender, RoutedEventArgs e)
    {
        if (_schedDevice == null) return;
        var machine = NullIfEmpty(_schedDevice.MachineName);
        if (machine == null)
        {
            MarsMessage.Show("У устройства не заполнен MachineName (привяжите агента в «Пиццерии»).", "MARS");
            return;
        }
        // For an offline machine the user must agree to queue the schedule; otherwise nothing is
        // saved or sent.
        if (!ConfirmIfAgentOffline(machine, "Применение расписания")) return;
        try
        {
            var sync = GetOrCreateSync();
            var schedules = _schedEditing.Select(r => r.Source).ToList();
            // Saving comes before sending, so if the save fails the agent is never sent the
            // schedule.
            if (!await sync.SaveDeviceSchedulesAsync(_schedDevice.Id, schedules))   // сначала сохраняем в Sheets
            {
                SchedStatusText.Foreground = System.Windows.Media.Brushes.IndianRed;
                SchedStatusText.Text = "Не удалось сохранить — агенту расписание не отправлено.";
                return;
            }
            // затем отправляем расписание агенту через MARS_Commands
            var ok = await sync.ApplyScheduleAsync(machine, schedules);
            SchedStatusText.Foreground = ok ? System.Windows.Media.Brushes.LightGreen : System.Windows.Media.Brushes.IndianRed;
            SchedStatusText.Text = ok
                ? "Расписание отправлено агенту «" + machine + "» через MARS_Commands."
                : "Команды отправились не полностью — проверьте лист MARS_Commands.";
        }
        catch (Exception exc)
        {
            SchedStatusText.Foreground = System.Windows.Media.Brushes.IndianRed;
            SchedStatusText.Text = "Ошибка: " + exc.Message;
        }
    }

    // Кнопки «Перезагрузить» / «Выключить»

    private async void SchedRebootNow_Click(object sender, RoutedEventArgs e)
        => await RunBusyAsync("Перезагрузка",
            () => SchedSendPowerAsync("reboot", "перезагружено", sender as Button));

    private async void SchedShutdownNow_Click(object sender, RoutedEventArgs e)
        => await RunBusyAsync("Выключение",
            () => SchedSendPowerAsync("shutdown", "выключено", sender as Button));

    // Состояние кнопки на время операции: пока выполняется — Busy и «⏳ …»,
    // после успеха — «✓ Готово» на 1.8 с, затем исходный текст.
    // button==null — без визуала.
    private static async Task<T> WithButtonStateAsync<T>(    Button? btn, string busyText,
        Func<Task<T>> work, Func<T, bool> succeeded)
    {
        // With no button the work is awaited directly, with no state changes.
        if (btn == null) return await work();
        // The original content is kept so the finally block can restore it, including when the
        // work throws.
        var originalText = btn.Content;
        MarsUi.Ui3D.SetState(btn, "Busy");
        btn.Content = "⏳ " + busyText;
        try
        {
            var result = await work();
            // The caller's predicate decides success. For power commands, a null reply or a
            // "Занято:" reply skips the Done state.
            if (succeeded(result))
            {
                // подтверждение успешного выполнения на 1.8 с, затем назад
                MarsUi.Ui3D.SetState(btn, "Done");
                btn.Content = "✓ Готово";
                // The delay happens before returning, so the caller's next status update comes 1.8
                // s after success.
                await Task.Delay(1800);
            }
            return result;
        }
        finally
        {
            // Runs on success, failure and exception alike, so the button never stays stuck in
            // Busy.
            MarsUi.Ui3D.SetState(btn, "");
            btn.Content = originalText;
        }
    }

    // Повторный запуск той же операции на той же машине не выполняется,
    // пока идёт предыдущая. Ключ — операция и машина (или Id устройства,
    // если машина не задана).
    private async Task RunBusyAsync(string opTitle, Func<Task> work)
    {
        if (_schedDevice == null) return;
        // The device is captured so messages still name it if the selection changes while the work
        // is awaited.
        var device = _schedDevice;
        // For example, rebooting machine SHOP-01 gives the key "Перезагрузка|SHOP-01". A device
        // without MachineName uses its Id, and because the set ignores case, "shop-01" collides
        // with "SHOP-01".
        var key = opTitle + "|" + (NullIfEmpty(device.MachineName) ?? device.Id.ToString());
        // HashSet.Add returns false when the key is already present, which means the same
        // operation is still running.
        if (!_busyOps.Add(key))
        {
            SetSchedStatus(System.Windows.Media.Brushes.Goldenrod,
                $"«{opTitle}» на «{device.Name}» уже выполняется — дождитесь итога.");
            return;
        }
        try
        {
            await work();
        }
        catch (Exception ex)
        {
            // Exceptions from the work are logged and shown but not rethrown, so the async void
            // click handlers that call this do not raise them.
            Log.Error(opTitle, ex);
            SetSchedStatus(System.Windows.Media.Brushes.IndianRed, opTitle + ": ошибка — " + ex.Message);
            MarsMessage.Show(
                $"{opTitle} на «{device.Name}» не выполнено: не удалось связаться с базой команд " +
                $"или прочитать ответ.\n\n{ex.Message}\n\n" +
                $"Проверьте интернет и повторите. Если команда успела уйти, она останется в очереди.",
                "MARS — ошибка");
        }
        finally
        {
            // The key is removed in finally, so a failed operation does not block a retry.
            _busyOps.Remove(key);
        }
    }

    // Запрос времени. action: "reboot" или "shutdown".
    private async Task SchedSendPowerAsync(string action, string verb, Button? button = null)
    {
        if (_schedDevice == null) return;
        // время до выполнения задаёт пользователь; пусто = 60 секунд.
        var input = PromptDialog.Show(this,
            action == "reboot" ? "Перезагрузка устройства" : "Выключение устройства",
            "Через сколько секунд устройство будет " + verb + "?",
            "60",
            "Это время пользователь увидит в предупреждении на экране. Пусто = 60 секунд.");
        // A null result means the prompt was cancelled.
        if (input == null) return;                 // отменено
        input = input.Trim();
        int seconds = 60;
        // Empty input keeps 60. " 300 " is trimmed and gives 300, and "0" is accepted. "-5" or
        // "abc" are rejected and nothing is sent.
        if (input.Length > 0 && (!int.TryParse(input, out seconds) || seconds < 0))
        {
            MarsMessage.Show("Введите число секунд (например, 60 или 300).", "MARS");
            return;
        }
        var title = action == "reboot" ? "Перезагрузка" : "Выключение";
        var machine = NullIfEmpty(_schedDevice.MachineName);
        if (machine == null)
        {
            MarsMessage.Show("У устройства не заполнен MachineName — команда никуда не уйдёт.", "MARS");
            return;
        }
        // Only shutdown gets the warning icon and the note that the machine cannot be powered on
        // again from here. No is the default button.
        var danger = action == "shutdown";
        var confirm = MarsMessage.Show(
            $"Вы уверены?\n\n{title} {DeviceWhereText(_schedDevice)} через {seconds} c." +
            (danger ? "\n\nВключить машину обратно из MARS будет нельзя — только на месте." : ""),
            "MARS — " + title.ToLower(),
            MessageBoxButton.YesNo,
            danger ? MessageBoxImage.Warning : MessageBoxImage.Question,
            MessageBoxResult.No);
        if (confirm != MessageBoxResult.Yes) return;
        if (!ConfirmIfAgentOffline(machine, title)) return;
        SetSchedStatus(System.Windows.Media.Brushes.Goldenrod,
            $"Отправляю команду «{title.ToLower()}» на «{machine}»…");
        // The command text is the action and seconds, for example "reboot:60", and the wait for
        // the agent's reply is up to 2 minutes.
        var resp = await WithButtonStateAsync(button, title + "…",
            () => SendAndWaitAsync(machine, $"{action}:{seconds}", TimeSpan.FromMinutes(2), true, null, null, default, true),
            r => r != null && !IsBusyRefusal(r));
        // A null reply means the agent gave no reply within the wait.
        if (resp == null)
        {
            // Агент ещё не забрал команду — она останется в очереди.
            SetSchedStatus(System.Windows.Media.Brushes.Goldenrod,
                "Агент «" + machine + "» ещё не забрал команду — она останется в очереди " +
                "и выполнится, когда агент выйдет на связь.");
            return;
        }
        // Any reply that is not a busy refusal counts as accepted.
        if (!IsBusyRefusal(resp))
        {
            SetSchedStatus(System.Windows.Media.Brushes.LightGreen,
                $"Агент принял команду в {DateTime.Now:HH:mm:ss}. Устройство будет {verb} через {seconds} c.");
            return;
        }
        // Занято: выключение/перезагрузка ОБРЫВАЕТ установку программ на машине.
        SetSchedStatus(System.Windows.Media.Brushes.Goldenrod, resp);
        var over = MarsMessage.Show(
            $"Машина «{machine}»: {resp}\n\nВсё равно выполнить сейчас?\n\n" +
            "Незавершённая установка или открытый документ на ККМ при этом оборвутся.",
            "MARS — " + title.ToLower(),
            MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (over != MessageBoxResult.Yes) return;
        // The forced command adds "|force", for example "shutdown:60|force". SchedSendAsync waits
        // only for pickup, not for a reply, and repeats the offline prompt if the machine is not
        // online.
        await SchedSendAsync($"{action}:{seconds}|force",
            $"Устройство будет {verb} через {seconds} c.", title, machine);
    }

    /// <summary>
    /// Text for confirmation prompts; a missing site or machine name shows as "?".
    /// </summary>
    private string DeviceWhereText(Device d)
    {
        var site = _pizzaSites.FirstOrDefault(s => s.Id == d.SiteId);
        return $"устройства «{d.Name}» на точке «{site?.Name ?? "?"}» (машина {d.MachineName ?? "?"})";
    }

    // Ответ агента с отказом выполнить команду начинается с «Занято:».
    private static bool IsBusyRefusal(string resp)
        => resp.TrimStart().StartsWith("Занято:", StringComparison.OrdinalIgnoreCase);

    // Переименование ПК (команда агенту rename:ИМЯ)

    private async void SchedRenamePc_Click(object sender, RoutedEventArgs e)
        => await RunBusyAsync("Переименование ПК", SchedRenamePcAsync);

    /// <summary>
    /// The prompt starts with the current MachineName, and the input is trimmed before it is
    /// checked.
    /// </summary>
    private async Task SchedRenamePcAsync()
    {
        if (_schedDevice == null) return;
        var input = PromptDialog.Show(this,
            "Переименовать компьютер",
            "Новое имя компьютера (буквы, цифры, дефис; до 15 символов):",
            _schedDevice.MachineName ?? "",
            "Имя сменится на удалённой машине и вступит в силу после перезагрузки. На машине нужны права администратора.");
        if (input == null) return;                 // отменено
        input = input.Trim();
        // Rejects blank input, anything longer than 15 characters, and any character other than a
        // Latin letter, digit or hyphen, before any command is sent.
        if (!IsValidHostName(input))
        {
            MarsMessage.Show("Имя может содержать только латинские буквы, цифры и дефис, длиной 1–15 символов.", "MARS");
            return;
        }
        var device = _schedDevice;
        var machine = NullIfEmpty(device.MachineName);
        if (machine == null)
        {
            MarsMessage.Show("У устройства не заполнен MachineName — команда никуда не уйдёт.", "MARS");
            return;
        }
        if (!ConfirmIfAgentOffline(machine, "Переименование ПК")) return;
        SetSchedStatus(System.Windows.Media.Brushes.Goldenrod,
            $"Отправляю команду на переименование «{machine}» в «{input}»…");
        // The new name goes as "rename:NAME", with a reply wait of up to 3 minutes.
        var resp = await SendAndWaitAsync(machine, "rename:" + input, TimeSpan.FromMinutes(3), false, null, null, default, true);
        if (resp == null)
        {
            SetSchedStatus(System.Windows.Media.Brushes.Goldenrod,
                "Агент «" + machine + "» ещё не сообщил итог переименования — команда останется в очереди. " +
                "Результат появится в MARS_Commands.");
            return;
        }
        // The result counts as failed if it starts with "Ошибка", contains "Не удалось" or is a
        // busy refusal; any other reply is shown in green.
        var failed = resp.StartsWith("Ошибка", StringComparison.OrdinalIgnoreCase)
            || resp.Contains("Не удалось", StringComparison.OrdinalIgnoreCase)
            || IsBusyRefusal(resp);
        SetSchedStatus(failed ? System.Windows.Media.Brushes.IndianRed : System.Windows.Media.Brushes.LightGreen, resp);
        MarsMessage.Show("Устройство «" + device.Name + "»:\n\n" + resp
            + (failed ? "" : "\n\nНовое имя «" + input + "» вступит в силу после перезагрузки."),
            failed ? "MARS — ПК не переименован" : "MARS — переименование ПК",
            MessageBoxButton.OK, failed ? MessageBoxImage.Warning : MessageBoxImage.Information);
    }

    /// <summary>
    /// Returns null for a blank name, an unknown machine or blank rights. The match ignores case
    /// and takes the first agent found.
    /// </summary>
    private string? FindAgentRights(string? machineName)
    {
        if (string.IsNullOrWhiteSpace(machineName)) return null;
        var agent = _pizzaAgents.FirstOrDefault(a =>
            string.Equals(a.MachineName, machineName, StringComparison.OrdinalIgnoreCase));
        return string.IsNullOrWhiteSpace(agent?.Rights) ? null : agent!.Rights;
    }

    private bool ConfirmIfNoAdminRights(string machineName, string action)
    {
        var rights = FindAgentRights(machineName);
        // Unknown rights pass without a prompt. Only rights text starting with "Админ" counts as
        // admin; anything else asks the user, and No stops the operation.
        if (rights == null || rights.StartsWith("Админ", StringComparison.OrdinalIgnoreCase)) return true;
        return MarsMessage.Show(
            $"Агент на «{machineName}» работает без прав администратора.\n\n{action} без них, " +
            "скорее всего, не сработает. На машине можно нажать " +
            "«Получить права администратора» в окне DORVILOR ID (или дождаться, пока их выдаст служба).\n\n" +
            "Всё равно продолжить?",
            "MARS — у агента нет прав администратора",
            MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;
    }

    #endregion

    /// <summary>Установка ПО на устройство (команда агенту installurl:URL|НАЗВАНИЕ).</summary>
    private async void SchedInstallApp_Click(object sender, RoutedEventArgs e)
        => await RunBusyAsync("Установка ПО", SchedInstallAppAsync);

    /// <summary>
    /// Install flow: load the catalog, let the user pick apps, confirm, check the machine, then
    /// install one app at a time and report the results together.
    /// </summary>
    private async Task SchedInstallAppAsync()
    {
        if (_schedDevice == null) return;
        var device = _schedDevice;

        // хранилище DORVILOR IT files → список выбора
        SetSchedStatus(System.Windows.Media.Brushes.Goldenrod, "Читаю список программ из хранилища DORVILOR IT files…");
        List<ShareCatalog.ShareFile> shared;
        // If loading fails, the list becomes empty. The red status is then replaced at once by the
        // Goldenrod "only Norlalor" message, because the count is zero.
        try
        {
            shared = await ShareCatalog.LoadAsync();
        }
        catch (Exception ex)
        {
            shared = new List<ShareCatalog.ShareFile>();
            SetSchedStatus(System.Windows.Media.Brushes.IndianRed, "Хранилище недоступно: " + ex.Message);
        }
        if (shared.Count == 0)
            SetSchedStatus(System.Windows.Media.Brushes.Goldenrod, "Хранилище недоступно — показываю только ПО Norlalor.");
        else
            SetSchedStatus(System.Windows.Media.Brushes.LightGreen,
                $"В хранилище доступно программ: {shared.Count}.");
        // ПО Norlalor — раздел в начале списка, дальше хранилище DORVILOR IT files
        var catalog = AppCatalog.NorlalorApps
            .Concat(shared.Select(f => new AppCatalog.Entry(f.Title, f.Url, f.DisplayTitle)))
            .ToList();

        var dlg = new SelectAppDialog(device.Name, AppCatalog.DefaultFor(device.Type), catalog, true) { Owner = this };
        AttachAppSet(dlg, device, await LoadAppSetsSafeAsync());
        // Cancelling or selecting nothing ends the flow before any check or command.
        if (dlg.ShowDialog() != true || dlg.SelectedMany.Count == 0) return;
        var apps = dlg.SelectedMany;
        var listing = string.Join("\n", apps.Select(a => "• " + a.Title));
        var message =
            $"Установить на устройство «{device.Name}» ({apps.Count}):\n\n" + listing + "\n\n" +
            "Агент скачает установщики и поставит программы по очереди, с правами администратора. " +
            "Это может занять несколько минут на каждую — окно MARS закрывать не нужно.";
        if (MarsMessage.Show(message, "MARS — установка ПО", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        // MachineName is checked only after the user confirms the selection.
        var machine = NullIfEmpty(device.MachineName);
        if (machine == null)
        {
            MarsMessage.Show("У устройства не заполнен MachineName — команда никуда не уйдёт.", "MARS");
            return;
        }
        // Either the offline prompt or the admin-rights prompt answered No stops the whole batch.
        if (!ConfirmIfAgentOffline(machine, "Установка программы")) return;
        if (!ConfirmIfNoAdminRights(machine, "Установка")) return;

        // По одной программе: у каждой свой отчёт.
        // К команде добавляется суффикс с хэшем установщика.
        var report = new List<(string App, bool Ok, string Msg)>();
        // Apps are installed in sequence, each waiting up to 40 minutes for its final reply, so
        // three apps can take up to two hours.
        for (int i = 0; i < apps.Count; i++)
        {
            var app = apps[i];
            // With several apps, every status gets a position prefix such as "[2 из 3] "; a single
            // app gets none.
            var prefix = apps.Count > 1 ? $"[{i + 1} из {apps.Count}] " : "";
            SetSchedStatus(System.Windows.Media.Brushes.Goldenrod,
                prefix + "Отправляю команду на установку «" + app.Title + "»…");
            // The suffix is computed for each installer URL, and its progress text is shown with
            // the same prefix.
            var suffix = await InstallerHash.SuffixAsync(app.Url, t =>
                SetSchedStatus(System.Windows.Media.Brushes.Goldenrod, prefix + t));
            // Example command: "installurl:URL|label" followed by the suffix. The title is passed
            // through CommandLabel before being inserted.
            var cmd = $"installurl:{app.Url}|{CommandLabel(app.Title)}{suffix}";
            var resp = await SendAndWaitAsync(machine, cmd, TimeSpan.FromMinutes(40), true, null,
                t => SchedStatusText.Text = prefix + t, default, true);
            // No reply is recorded as a failure, and the loop still moves on to the next app.
            if (resp == null)
                report.Add((app.Title, false, "агент не сообщил результат — проверьте машину по RustDesk, возможно, установщик ждёт действий на экране"));
            else
                report.Add((app.Title, !InstallFailed(resp), resp));
        }
        ShowBatchReport(device.Name, "установка", "установка завершена", report);
    }

    /// <summary>Ответ агента на installurl: говорит о неудаче.</summary>
    private static bool InstallFailed(string resp) =>
        resp.StartsWith("Ошибка", StringComparison.OrdinalIgnoreCase)
        || resp.Contains("Не удалось", StringComparison.OrdinalIgnoreCase)
        || resp.Contains("отменена", StringComparison.OrdinalIgnoreCase);

    private void ShowBatchReport(string deviceName, string what, string doneTitle,
        List<(string App, bool Ok, string Msg)> report)
    {
        // For example, 3 apps with 2 successes give a Goldenrod status "Установка: успешно 2 из 3"
        // and the title "есть ошибки (1)"; 0 successes give IndianRed.
        var ok = report.Count(r => r.Ok);
        var allOk = ok == report.Count;
        var text = string.Join("\n\n", report.Select(r =>
            $"{(r.Ok ? "✔" : "✖")} {r.App}\n    {r.Msg}"));
        // A single-app report shows that app's own reply instead of a count. The first letter of
        // `what` is capitalised, so `what` must not be empty.
        SetSchedStatus(allOk ? System.Windows.Media.Brushes.LightGreen
            : ok == 0 ? System.Windows.Media.Brushes.IndianRed
            : System.Windows.Media.Brushes.Goldenrod,
            report.Count == 1 ? $"{report[0].App}: {report[0].Msg}"
                : $"{char.ToUpper(what[0])}{what[1..]}: успешно {ok} из {report.Count}.");
        MarsMessage.Show(
            $"Устройство «{deviceName}»:\n\n{text}",
            allOk ? "MARS — " + doneTitle : $"MARS — {what}: есть ошибки ({report.Count - ok})",
            MessageBoxButton.OK, allOk ? MessageBoxImage.Information : MessageBoxImage.Warning);
    }

    /// <summary>Обновление драйвера ККТ на устройстве.</summary>
    private async void SchedKktUpdate_Click(object sender, RoutedEventArgs e)
        => await RunBusyAsync("Обновление драйвера ККТ", SchedKktUpdateAsync);
}
