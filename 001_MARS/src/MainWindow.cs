/*
 * Partial MainWindow handlers for three areas. The device list refreshes online flags, debounces
 * search and opens device cards or a client-info dialog built from cached site data. The Norlalor
 * view takes incident lists and new-incident alerts from the _norlalor service, marshals them onto
 * the UI thread and redraws the grid, summary, badge and details. Cash-register actions on the
 * scheduled device (_schedDevice) become text commands sent to an agent by machine name. Those
 * actions share _kktBusy, _kktDialog and _kktWait: the first blocks a second register window, the
 * second routes progress text and the third lets the dialog cancel the current wait.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MARS.Dialogs;
using MARS.Models;
using MARS.Services;
using MARS.UI;

namespace MARS;

public partial class MainWindow
{
    // ===== Устройства =====
    private void DevicesUpdateOnline()
    {
        // Returns before touching any control when DevicesGrid is null.
        if (DevicesGrid == null) return;
        // Online state is recomputed for every row on each call, so the counter below always
        // matches the flags just set; for example, 5 rows with 3 online give "5 устройств · 3 на
        // связи".
        foreach (var r in _allDevicesView) r.IsOnline = IsMachineOnline(r.Source.MachineName);
        var on = _allDevicesView.Count(r => r.IsOnline);
        DevicesCountText.Text = _allDevicesView.Count == 0
            ? "нет устройств"
            : $"{_allDevicesView.Count} устройств  ·  {on} на связи";
    }

    private void DevicesSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        _devicesSearch = DevicesSearchBox.Text?.Trim() ?? "";
        _devicesQuery = new UI.SearchQuery(_devicesSearch);
        // Clearing the box stops any pending debounce and rebuilds at once, so the full list
        // returns without the debounce delay.
        if (_devicesSearch.Length == 0)
        {
            _devicesSearchTimer?.Stop();
            BuildAllDevices();
            return;
        }
        // Non-empty text goes through Debounce so that typing several characters in a row does not
        // rebuild the list for each keystroke.
        Debounce(ref _devicesSearchTimer, BuildAllDevices);
    }

    private void DevicesEnter_Click(object sender, RoutedEventArgs e)
    {
        // The clicked element's DataContext is the row bound to it; other contexts are ignored.
        if ((sender as FrameworkElement)?.DataContext is ObjectDeviceRow r) OpenDeviceCard(r.Source);
    }

    private void DevicesGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        var row = RowUnderMouse<ObjectDeviceRow>(DevicesGrid, e);
        if (row == null) return;
        // The event is marked handled only when a row is under the mouse, so double-clicks
        // elsewhere in the grid pass through.
        e.Handled = true;
        OpenDeviceCard(row.Source);
    }

    private void OpenDeviceCard(Device device) => OpenCard(device, true);

    private void ObjClientInfo_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not SiteRow r) return;
        OpenClientInfo(r.Source, r.Brand);
    }

    private void OpenClientInfo(Site site, string brand, bool openPassport = false)
    {
        // The client may be missing; every use below falls back to "—" or an empty string.
        var client = _pizzaClients.FirstOrDefault(c => c.Id == site.ClientId);

        // Devices are grouped by type, then ordered with the natural comparer, and blank machine,
        // remote-ID or Rnm fields are shown as "—".
        var lines = _pizzaDevices.Where(d => d.SiteId == site.Id)
            .OrderBy(d => d.Type)
            .ThenBy(d => d.Name, NaturalComparer.Instance)
            .Select(d => new ClientInfoDialog.DeviceLine(
                d.Name,
                Constants.DeviceTypes.Label(d.Type),
                string.IsNullOrWhiteSpace(d.MachineName) ? "—" : d.MachineName,
                string.IsNullOrWhiteSpace(d.RustDeskId) ? "—" : d.RustDeskId,
                string.IsNullOrWhiteSpace(d.Rnm) ? "—" : d.Rnm,
                IsMachineOnline(d.MachineName)))
            .ToList();

        // A ticket belongs to the site when its SiteName matches, ignoring case, any non-blank
        // machine name, remote ID or device name of the site's devices; only the 20 newest are
        // kept.
        var stampKeys = _pizzaDevices.Where(d => d.SiteId == site.Id)
            .SelectMany(d => new[] { d.MachineName, d.RustDeskId, d.Name })
            .Where(k => !string.IsNullOrWhiteSpace(k))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var tickets = _liveTickets.Where(t => t.SiteName != null && stampKeys.Contains(t.SiteName))
            .OrderByDescending(t => t.CreatedAt)
            .Take(20)
            .Select(t => new ClientInfoDialog.TicketLine(t.Title, t.Status,
                t.CreatedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm")))
            .ToList();

        // паспорт: из кэша; для пустого — шаблон по бренду
        var info = new ClientInfoDialog(GetOrCreateSync(), site.Id,
            client?.Name ?? "—", site.Name, site.City, site.ExternalIp, Constants.Brands.Label(brand),
            lines, tickets)
        {
            CachedPassport = _pizzaPassports.GetValueOrDefault(site.Id),
            TemplateForEmpty = () => SiteTemplates.Create(brand,
                new SiteTemplates.ObjectInfo(site.Name, client?.Name ?? "", client?.Inn, site.Address, null, null, null))
        };
        // The dialog is shown first, and the passport tab is selected afterwards only when the
        // caller asked for it.
        ShowClientInfoInside(info, client?.Name ?? "—", site.Name);
        if (openPassport) info.ShowPassportTab();
    }

    // ===== Norlalor IS: статус доставки =====
    private void NorlalorInit()
    {
        NorlalorGrid.ItemsSource = _norlalorView;
        NorlalorBusinessCombo.ItemsSource = new[]
        {
            new NorlalorBusinessItem { Name = "Все бизнесы", Businesses = NorlalorBusiness.Both },
            new NorlalorBusinessItem { Name = "Додо Пицца", Businesses = new HashSet<int> { NorlalorBusiness.NorlalorPizza } },
            new NorlalorBusinessItem { Name = "Дринкит", Businesses = new HashSet<int> { NorlalorBusiness.Drinkit } }
        };
        // Selecting the first item fires NorlalorBusiness_SelectionChanged, which sets the filter
        // but skips the refresh because _norlalorReady is still false.
        NorlalorBusinessCombo.SelectedIndex = 0;

        // Service events are wrapped in Dispatcher.Invoke so the grid and text blocks are changed
        // only on the UI thread.
        _norlalor.Updated += list => Dispatcher.Invoke(() => NorlalorApply(list));
        _norlalor.IncidentAppeared += inc => Dispatcher.Invoke(() => NorlalorAlert(inc));
        Closed += (_, _) => _norlalor.Dispose();
        // The ready flag is set before Start, so later filter changes trigger a RefreshAsync.
        _norlalorReady = true;
        _norlalor.Start(NorlalorPollPeriod);
    }

    private async void NorlalorBusiness_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A null selection leaves the current filter unchanged.
        var item = NorlalorBusinessCombo.SelectedItem as NorlalorBusinessItem;
        if (item == null) return;
        _norlalor.Businesses = item.Businesses;
        // Until init completes, only the filter is stored and no request is sent.
        if (!_norlalorReady) return;
        NorlalorCheckedText.Text = "Проверяю…";
        await _norlalor.RefreshAsync();
    }

    /// <summary>Список активных инцидентов + полоска с шапки и вкладки «Norlalor».</summary>
    private void NorlalorApply(IReadOnlyList<NorlalorIncident> active)
    {
        // The selection is remembered by Id because the list is rebuilt from the new incident
        // objects.
        var keep = (NorlalorGrid.SelectedItem as NorlalorIncident)?.Id;
        _norlalorView.Clear();
        foreach (var i in active) _norlalorView.Add(i);
        if (keep != null)
            NorlalorGrid.SelectedItem = _norlalorView.FirstOrDefault(i => i.Id == keep);
        // When the old incident is gone, the first one is selected; an empty list clears the
        // detail pane instead.
        if (NorlalorGrid.SelectedItem == null && _norlalorView.Count > 0) NorlalorGrid.SelectedItem = _norlalorView[0];
        if (_norlalorView.Count == 0) NorlalorShowDetails(null);

        SetNorlalorKpi(active.Count, _norlalor.LastError != null);

        // On a failed check, the early return keeps the badge as it was and shows the last
        // successful check time when there is one.
        if (_norlalor.LastError != null)
        {
            NorlalorSummaryText.Text = "⚠ Не удалось проверить состояние Norlalor IS";
            NorlalorSummaryText.Foreground = (Brush)FindResource("Warning");
            NorlalorCheckedText.Text = _norlalor.LastSuccessLocal is { } last
                ? $"Данные от {last:HH:mm:ss}. Нет связи: {_norlalor.LastError}"
                : "Нет связи: " + _norlalor.LastError;
            return;
        }
        else if (active.Count == 0)
        {
            NorlalorSummaryText.Text = "✅ Norlalor IS: активных инцидентов нет";
            NorlalorSummaryText.Foreground = (Brush)FindResource("Success");
            NorlalorBadge.Visibility = Visibility.Collapsed;
        }
        else
        {
            // One incident names its broken components, while several show only the count; the
            // badge cuts the component text to 40 characters.
            NorlalorSummaryText.Text = active.Count == 1
                ? "🚨 Сбой в Norlalor IS: " + active[0].ComponentsText
                : $"🚨 Norlalor IS: активных инцидентов — {active.Count}";
            NorlalorSummaryText.Foreground = (Brush)FindResource("Danger");
            NorlalorBadge.Content = active.Count == 1
                ? "🚨 Norlalor IS: " + Shorten(active[0].ComponentsText, 40)
                : $"🚨 Norlalor IS: сбоев — {active.Count}";
            NorlalorBadge.Visibility = Visibility.Visible;
        }
        var businessName = (NorlalorBusinessCombo.SelectedItem as NorlalorBusinessItem)?.Name ?? "Все бизнесы";
        // The text stays empty until at least one check has succeeded.
        NorlalorCheckedText.Text = _norlalor.LastSuccessLocal is { } probed
            ? $"Проверено {probed:HH:mm:ss} · источник: status.dodois.io · инциденты по России · {businessName}"
            : "";
    }

    /// <summary>Новый сбой — звук и строка статуса.</summary>
    private void NorlalorAlert(NorlalorIncident incident)
    {
        // A failure to play the sound is swallowed so the status line below is still updated.
        try { System.Media.SystemSounds.Exclamation.Play(); } catch { /* звука нет */ }
        DbStatusText.Text = $"Norlalor IS: {incident.Title} — {incident.ComponentsText} [{incident.BusinessesText}]";
        DbStatusText.Foreground = Brushes.IndianRed;
    }

    private void NorlalorGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        NorlalorShowDetails(NorlalorGrid.SelectedItem as NorlalorIncident);
    }

    /// <summary>Справа — заголовок события и вся переписка.</summary>
    private void NorlalorShowDetails(NorlalorIncident? incident)
    {
        if (incident == null)
        {
            NorlalorDetailTitle.Text = "Выберите событие в списке";
            NorlalorDetailMeta.Text = "";
            NorlalorDetailComments.ItemsSource = null;
            return;
        }
        NorlalorDetailTitle.Text = incident.Title;
        NorlalorDetailMeta.Text = $"Что сломалось: {incident.ComponentsText}  ·  Оборудование: {incident.BusinessesText}  ·  "
            + $"{incident.StatusText}  ·  серьёзность: {incident.SeverityText}  ·  "
            + $"началось {incident.StartedAtLocal:dd.MM.yyyy HH:mm}";
        NorlalorDetailComments.ItemsSource = incident.Comments;
    }

    private async void NorlalorRefresh_Click(object sender, RoutedEventArgs e)
    {
        NorlalorCheckedText.Text = "Проверяю…";
        await _norlalor.RefreshAsync();
    }

    private void NorlalorOpenSite_Click(object sender, RoutedEventArgs e)
    {
        // UseShellExecute lets the shell open the address in the default browser; any failure is
        // shown as a warning.
        try { Process.Start(new ProcessStartInfo("https://status.dodois.io/#/events-history") { UseShellExecute = true }); }
        catch (Exception err) { MarsMessage.Show(err.Message, "Не удалось открыть браузер", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    private void OpenNorlalorTab_Click(object sender, RoutedEventArgs e) => MainTabs.SelectedItem = NorlalorTab;

    private void OpenTicketsTab_Click(object sender, RoutedEventArgs e) => MainTabs.SelectedItem = TicketsTab;

    /// <summary>
    /// For example, a 50-character text with max 40 becomes its first 39 characters plus "…", 40 in
    /// total. When the text is longer than max, max must be at least 1, or the range end goes
    /// negative.
    /// </summary>
    private static string Shorten(string text, int max)
        => text.Length > max ? text[..(max - 1)] + "…" : text;

    // ===== Устройства: закладки =====

    /// <summary>При каждой смене текста статуса обновляет подсказку.</summary>
    private void WatchSchedStatus()
    {
        // Watches SchedStatusText.Text through the property descriptor, so the banner follows
        // every change no matter which code sets the text; the call after it syncs the current
        // text.
        DependencyPropertyDescriptor
            .FromProperty(TextBlock.TextProperty, typeof(TextBlock))
            .AddValueChanged(SchedStatusText, (_, _) => UpdateSchedStatusBanner());
        UpdateSchedStatusBanner();
    }

    private void SchedCommandJournal_Click(object sender, RoutedEventArgs e)
    {
        if (_schedDevice == null) return;
        // Copies the selected device so a later selection change cannot alter it mid-action.
        var device = _schedDevice;
        var machine = NullIfEmpty(device.MachineName);
        if (machine == null)
        {
            MarsMessage.Show("У устройства не заполнен MachineName — команд для него нет.",
                "MARS", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var sync = GetOrCreateSync();
        // The dialog is modeless and reads up to 300 commands for the machine through the supplied
        // delegate.
        new CommandJournalDialog(device.Name, machine, () => sync.ReadCommandsForMachineAsync(machine, 300))
        {
            Owner = this
        }.Show();
    }

    // ===== Устройства: ККТ через агента =====

    private async void SchedKkt_Click(object sender, RoutedEventArgs e)
    {
        // _kktBusy stops a second register window while one is open; it is reset in the outer
        // finally even if the dialog throws.
        if (_schedDevice == null || _kktBusy) return;
        var device = _schedDevice;
        var machine = NullIfEmpty(device.MachineName);
        if (machine == null)
        {
            MarsMessage.Show("У устройства не заполнен MachineName (привяжите агента в «Пиццерии»).",
                "MARS", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Continues only if the agent is online or the user agrees to go on anyway.
        if (!ConfirmIfAgentOffline(machine, "Работа с ККМ")) return;
        _kktBusy = true;
        try
        {
            SetSchedStatus(Brushes.Goldenrod, "Открываю окно ККМ для «" + device.Name + "»…");
            // Each delegate maps one dialog action to an agent command, with arguments after "|".
            // Connect with an empty IP sends a bare "kkt:connect", and the shift commands carry a
            // "confirm" argument. Status and disconnect use the quick timeout, while scan and
            // document export have their own timeouts.
            var api = new KktDialog.Api
            {
                Refresh = () => KktSendAsync(machine, "kkt:status", KktQuickTimeout),
                Connect = ip => KktSendAsync(machine, ip.Length > 0 ? "kkt:connect|" + ip : "kkt:connect", KktConnectTimeout),
                Disconnect = () => KktSendAsync(machine, "kkt:disconnect", KktQuickTimeout),
                Shift = open => KktSendAsync(machine, open ? "kkt:shift-open|confirm" : "kkt:shift-close|confirm", KktConnectTimeout),
                ToiletGet = () => KktSendAsync(machine, "kkt:toilet-get", KktConnectTimeout),
                ToiletSet = code => KktSendAsync(machine, "kkt:toilet-set|" + code, KktConnectTimeout),
                SettingsExport = () => KktExportSettingsAsync(machine, device.Name),
                SettingsImport = () => KktImportSettingsAsync(machine, device.Name),
                LicensesGet = () => KktSendAsync(machine, "kkt:licenses", KktConnectTimeout),
                LicenseSet = (number, license) => KktSendAsync(machine, "kkt:license-set|" + number + "|" + license, KktConnectTimeout),
                LicenseActivate = () => KktSendAsync(machine, "kkt:license-activate", KktConnectTimeout),
                LicenseRemove = () => KktSendAsync(machine, "kkt:license-remove", KktConnectTimeout),
                ScanNetwork = () => KktSendAsync(machine, "kkt:scan", KktScanTimeout),
                ChecksFn = (spec, tag) => KktChecksFnAsync(machine, device.Name, spec, tag),
                XReport = () => KktSendAsync(machine, "kkt:x-report", KktConnectTimeout),
                DocCopy = () => KktSendAsync(machine, "kkt:doc-copy", KktConnectTimeout),
                OfdCheck = () => KktSendAsync(machine, "kkt:ofd-check", KktConnectTimeout),
                Block = () => KktSendAsync(machine, "kkt:block", KktConnectTimeout),
                ToiletRemove = () => KktSendAsync(machine, "kkt:toilet-remove", KktConnectTimeout),
                DocsExport = () => KktSendAsync(machine, "kkt:docs-export", KktFnExportTimeout),
                Raw = (command, timeout) => KktRawAsync(machine, command, timeout),
                CancelWait = () => _kktWait?.Cancel()
            };
            // The window opens with an all-empty, disconnected status and does not wait for a
            // first reply from the agent.
            var emptyStatus = new KktDialog.KktStatus(false, "", "", "", "", "", false,
                "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "");
            var dlg = new KktDialog(device.Name, machine, emptyStatus, api, true) { Owner = this };
            // While the dialog is open, KktSendAsync forwards progress text to it; the inner
            // finally clears the field when the dialog closes.
            _kktDialog = dlg;
            try { dlg.ShowDialog(); }
            finally { _kktDialog = null; }
        }
        finally { _kktBusy = false; }
    }

    private async void SchedCloseCashProgram_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag must be a key in CashPrograms; any other sender or key is ignored.
        if (sender is not Button btn || btn.Tag is not string key || !CashPrograms.TryGetValue(key, out var program)) return;
        await RunBusyAsync("Закрыть " + program.Human, () => SchedCashProgramAsync(btn, "Закрываю «" + program.Human + "»",
            name => $"Закрыть «{program.Human}» на «{name}»?\n\n{program.Warn}\n\n"
                    + "Обратно запускать придётся руками (по RustDesk или перезагрузкой).",
            "kkt:close-holders|" + key));
    }

    private async void SchedExplorerStart_Click(object sender, RoutedEventArgs e)
    {
        // A null confirm text means no Yes/No prompt before the command is sent.
        await RunBusyAsync("Запуск Проводника",
            () => SchedCashProgramAsync(sender as Button, "Запускаю Проводник", null, "kkt:explorer-start"));
    }

    /// <summary>Команда агенту для программ на кассе: подтверждение, проверка связи и итог в строке статуса.</summary>
    private async Task SchedCashProgramAsync(Button? btn, string opText, Func<string, string>? confirm, string command)
    {
        if (_schedDevice == null) return;
        var device = _schedDevice;
        var machine = NullIfEmpty(device.MachineName);
        if (machine == null)
        {
            MarsMessage.Show("У устройства не заполнен MachineName (привяжите агента в «Пиццерии»).",
                "MARS", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Any answer other than Yes cancels before the agent is contacted.
        if (confirm != null && MarsMessage.Show(confirm(device.Name), "MARS — программы на кассе",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        if (!ConfirmIfAgentOffline(machine, opText)) return;
        SetSchedStatus(Brushes.Goldenrod, opText + " на «" + device.Name + "»…");
        // The button shows "Жду агента…" while the quick-timeout command runs; the status line
        // then turns green or red from answer.Ok.
        var answer = await WithButtonStateAsync<KktDialog.KktAnswer>(btn, "Жду агента…",
            () => KktSendAsync(machine, command, KktQuickTimeout), a => a.Ok);
        SetSchedStatus(answer.Ok ? Brushes.SeaGreen : Brushes.IndianRed, "«" + device.Name + "»: " + answer.Message);
    }

    /// <summary>Ожидание ответа ККМ-команды с правдивым статусом: отмена ожидания и команда, оставшаяся в очереди.</summary>
    private async Task<KktDialog.KktAnswer> KktSendAsync(string machine, string command, TimeSpan timeout)
    {
        // The last progress text is kept so that a reply that never came can be told apart from a
        // command still queued on the agent.
        string? lastProgress = null;
        using var cts = new CancellationTokenSource();
        try
        {
            // Publishing the token source lets the dialog's CancelWait cancel this wait; the
            // finally clears the field, and using disposes the source.
            _kktWait = cts;
            // IsKktFinal ends the wait when the reply, after StripUtcStamp removes a trailing
            // "(YYYY-MM-DD hh:mm UTC)" stamp, starts with "KKT" (any case), or when the agent
            // reports an unknown command.
            var resp = await SendAndWaitAsync(machine, command, timeout, true, IsKktFinal, text =>
            {
                lastProgress = text;
                _kktDialog?.ReportProgress(text);
            }, cts.Token, false);
            // Cancellation is checked first, because after a cancelled wait the command is still
            // running on the register and the user is told so.
            if (cts.IsCancellationRequested)
                return new KktDialog.KktAnswer(false,
                    "Ожидание прервано. Команда на кассе доигрывает сама — результат будет виден при следующем открытии окна ККМ.", null);
            // When no final reply arrived and the last progress said the command was waiting in
            // the queue, the answer says it stays queued rather than reporting a generic timeout.
            if (resp == null && lastProgress != null
                && lastProgress.StartsWith("Ожидает очереди", StringComparison.OrdinalIgnoreCase))
                return new KktDialog.KktAnswer(false,
                    lastProgress + " Команда осталась в очереди — она выполнится, но ответа придётся ждать: повторите, когда машина освободится.", null);
            // All other outcomes, including a null reply, are turned into an answer by
            // ParseKktAnswer.
            return ParseKktAnswer(resp);
        }
        finally { _kktWait = null; }
    }

    /// <summary>Финальный ответ: начинается с KKT или агент сообщает о неизвестной команде.</summary>
    private static bool IsKktFinal(string resp)
        => StripUtcStamp(resp).StartsWith("KKT", StringComparison.OrdinalIgnoreCase)
           || IsUnknownKktCommand(resp);

    /// <summary>Убирает отметку времени « (гггг-мм-дд чч:мм UTC)» в конце ответа.</summary>
    private static string StripUtcStamp(string resp)
        => System.Text.RegularExpressions.Regex.Replace(resp.Trim(), @"\s*\(\d{4}-\d{2}-\d{2} [\d:]+ UTC\)$", "");
}
