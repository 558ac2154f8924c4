/*
 * Drives the main console window: the constructor wires grids and tab setup, and on load the site
 * data and the first live snapshot are fetched concurrently before a 10-second auto-refresh
 * starts. Live refreshes carry a generation number so a late, older result never overwrites a
 * newer one. The maintenance buttons take the machine of the selected schedule device, ask before
 * queuing when it is offline, send one queued command through the sync object and wait for the
 * agent's reply, with `_systemBusy` blocking a second command meanwhile. Keyword search over sites
 * and devices uses a lazily rebuilt cache of joined fields, and a debounce helper delays search
 * until typing pauses.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace MARS;

public partial class MainWindow : Window
{
    private DateTime _lastBlockedBoxUtc = DateTime.MinValue;

    // Кнопки навигационной панели → вкладки.
    private Dictionary<RadioButton, TabItem> _navTabs = new();

    // KPI-карточки дашборда (-1 = ещё не считали).
    private int _kpiKktTotal = -1, _kpiNorlalorActive = -1;

    // Полный реестр устройств.
    private readonly ObservableCollection<UI.ObjectDeviceRow> _allDevicesView = new ObservableCollection<UI.ObjectDeviceRow>();
    private string _devicesSearch = "";

    private readonly Services.NorlalorStatusService _norlalor = new Services.NorlalorStatusService();
    private readonly ObservableCollection<Services.NorlalorIncident> _norlalorView = new ObservableCollection<Services.NorlalorIncident>();

    // «Здоровье ККТ»: опрос раз в 5 минут.
    private readonly ObservableCollection<KktHealthItem> _kktHealthView = new ObservableCollection<KktHealthItem>();
    private readonly DispatcherTimer _kktHealthTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(5) };
    /// <summary>
    /// Case-insensitive, so keys that differ only in letter case count as one entry.
    /// </summary>
    private readonly HashSet<string> _kktCritAlerted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    private List<Services.MarsSheetsSync.KktHealthRow> _kktHealthRows = new();

    // Вкладка «Объекты» — живой поиск по клиентам/точкам.
    private readonly ObservableCollection<UI.SiteRow> _objSitesView = new ObservableCollection<UI.SiteRow>();
    private readonly ObservableCollection<UI.ObjectDeviceRow> _objDevicesView = new ObservableCollection<UI.ObjectDeviceRow>();
    private string _objDeviceType = "all";
    private string _objSearch = "";
    private List<Models.Client> _pizzaClients = new();
    private List<Models.Site> _pizzaSites = new();
    private List<Models.Device> _pizzaDevices = new();
    private List<Models.DeviceSchedule> _pizzaSchedules = new();
    private List<Models.Agent> _pizzaAgentsList = new();
    /// <summary>
    /// Case-insensitive so a device's MachineName finds its agent whatever the letter case.
    /// </summary>
    private Dictionary<string, Models.Agent> _agentByMachine = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Агенты из последнего чтения; запись сразу пересобирает поиск агента по имени машины.</summary>
    private List<Models.Agent> _pizzaAgents
    {
        get => _pizzaAgentsList;
        set
        {
            _pizzaAgentsList = value;
            _agentByMachine = value.Where(a => !string.IsNullOrWhiteSpace(a.MachineName))
                .GroupBy(a => a.MachineName!.Trim(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        }
    }
    /// <summary>
    /// Starts as an empty lookup rather than null, so indexing any site id before the first load
    /// yields an empty sequence.
    /// </summary>
    private ILookup<Guid, Models.Device> _devicesBySite = System.Linq.Enumerable.ToLookup(Array.Empty<Models.Device>(), (Models.Device d) => d.SiteId);
    private Dictionary<Guid, Models.SitePassport> _pizzaPassports = new();
    private List<ScheduleRow> _schedEditing = new();
    private readonly Dictionary<string, DateTime> _wokenAtUtc = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _busyOps = new(StringComparer.OrdinalIgnoreCase);

    // Поиск кэширует склейку полей для каждой точки и устройства; сброс только после загрузки данных.
    private readonly UI.SearchIndex _siteSearchIndex = new UI.SearchIndex();
    private readonly UI.SearchIndex _deviceSearchIndex = new UI.SearchIndex();
    /// <summary>
    /// Starts true so the first non-empty search builds the index.
    /// </summary>
    private bool _searchIndexDirty = true;
    private UI.SearchQuery _objQuery = UI.SearchQuery.Empty; // разобранный ввод «Объекты»
    private UI.SearchQuery _devicesQuery = UI.SearchQuery.Empty; // и «Устройства» — свой, разбирается независимо

    private readonly ObservableCollection<UI.AgentRow> _agentsView = new ObservableCollection<UI.AgentRow>();
    private readonly ObservableCollection<UI.TicketRow> _ticketsView = new ObservableCollection<UI.TicketRow>();
    private readonly ObservableCollection<UI.MetricRow> _metricsView = new ObservableCollection<UI.MetricRow>();
    private List<Models.Metric> _liveMetrics = new();
    private List<Models.Ticket> _liveTickets = new();
    /// <summary>
    /// MinValue makes the elapsed time exceed any interval, so the first check treats the slow data
    /// as due.
    /// </summary>
    private DateTime _slowRefreshedAt = DateTime.MinValue;
    private string _selectedBrand = "all";
    private string _clientSearch = "";
    private string _siteSearch = "";

    /// <summary>
    /// InitializeComponent must run first because the grids and tabs used below come from XAML; the
    /// auto-refresh timer is only created here and is started later, in MainWindow_Loaded.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        WatchSchedStatus();
        InitQuickSearch();
        Loaded += MainWindow_Loaded;
        // The null-conditional covers a window closed before any sync object was created.
        Closed += (_, _) => _sheetsSync?.Dispose();
        _autoRefresh = new DispatcherTimer { Interval = TimeSpan.FromSeconds(LiveRefreshSeconds) };
        // SafeRefreshAsync discards errors, so a failing tick cannot escape through this async
        // event handler.
        _autoRefresh.Tick += async (_, _) => await SafeRefreshAsync();
        MainTabs.SelectionChanged += MainTabs_SelectionChanged;
        AgentsGrid.ItemsSource = _agentsView;
        TicketsGrid.ItemsSource = _ticketsView;
        MetricsGrid.ItemsSource = _metricsView;
        ObjectsInit();
        DevicesInit();
        NorlalorInit();
        KktHealthInit();
        DesignInit();
    }

    /// <summary>
    /// Both loads are started before either is awaited so they run at the same time; each await has
    /// its own try so a failure in one still lets the other finish.
    /// </summary>
    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        DbStatusText.Text = "Источник: сервер MARS";
        DbStatusText.Foreground = Brushes.LightGreen;
        _pizzaInitialized = true;
        var pizzaTask = PizzaReloadAsync();
        var live = RefreshAsync(true);
        try
        {
            await pizzaTask;
        }
        catch (Exception ex)
        {
            DbStatusText.Text = "Данные недоступны: " + Services.Log.Describe(ex);
            DbStatusText.Foreground = Brushes.IndianRed;
        }
        try
        {
            await live;
        }
        catch (Exception ex)
        {
            Services.Log.Error("Первое чтение живых данных", ex);
        }
        // Started only after both first loads end, so no timer tick overlaps the initial fetch.
        _autoRefresh.Start();
    }

    private async Task SafeRefreshAsync()
    {
        // A refresh still in flight makes this tick a no-op, so slow network calls do not pile up
        // one per 10 seconds.
        if (_liveInFlight > 0) return;
        try
        {
            await RefreshAsync(false);
        }
        catch
        {
        }
    }

    private async Task RefreshAsync(bool full = false)
    {
        var sync = GetOrCreateSync();
        var generation = ++_liveGeneration;
        // Tickets and metrics are the slow part: they are fetched on a full refresh, when the
        // interval has passed, or whenever their tab is the one on screen.
        bool includeSlow = full
                           || DateTime.UtcNow - _slowRefreshedAt >= SlowRefreshInterval
                           || MainTabs.SelectedItem == TicketsTab
                           || MainTabs.SelectedItem == MetricsTab;
        Services.MarsSheetsSync.LiveSnapshot snapshot;
        // The counter is lowered in finally so a throwing load cannot leave it above zero, which
        // would make every later SafeRefreshAsync tick skip.
        _liveInFlight++;
        try
        {
            snapshot = await sync.LoadLiveSnapshotAsync(includeSlow);
        }
        finally
        {
            _liveInFlight--;
        }
        // Example: refresh A takes generation 5, refresh B starts and takes 6; when A finishes, 5
        // differs from 6, so A's older snapshot is dropped.
        if (generation != _liveGeneration) return;

        _pizzaAgents = snapshot.Agents;
        // Only when both slow lists are present are they replaced and the slow timestamp moved;
        // otherwise the previous tickets and metrics stay on screen.
        if (snapshot.Tickets != null && snapshot.Metrics != null)
        {
            _liveTickets = snapshot.Tickets;
            _liveMetrics = snapshot.Metrics;
            _slowRefreshedAt = DateTime.UtcNow;
        }
        ApplyLiveViews();
        UpdatePizzaOnlineStatus();
    }

    // --- Расписание (Задачник) ---

    private async void SchedDiskCheck_Click(object sender, RoutedEventArgs e)
    {
        // `_systemBusy` is set only after the checks pass and is cleared in finally, so one
        // command at a time runs from these buttons.
        if (_schedDevice == null || _systemBusy) return;
        var dev = _schedDevice;
        var machine = NullIfEmpty(dev.MachineName);
        if (machine == null)
        {
            UI.MarsMessage.Show("У устройства не заполнен MachineName (привяжите агента в «Пиццерии»).", "MARS", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (!ConfirmIfAgentOffline(machine, "Проверка диска"))
            return;

        _systemBusy = true;
        try
        {
            SetSchedStatus(Brushes.Goldenrod, $"Спрашиваю у «{machine}», какие диски есть на машине…");
            // 1) спрашиваем у агента реальный список томов — на клиентских машинах диск
            //    может называться не C:, а D:
            var volResp = await SendAndWaitAsync(machine, "diskinfo", TimeSpan.FromMinutes(3));
            // Null from SendAndWaitAsync means no reply within the wait.
            if (volResp == null)
            {
                SetSchedStatus(Brushes.IndianRed, "Агент не ответил за 3 минуты. Проверьте, что машина включена и DORVILOR ID запущен.");
                return;
            }
            var volumes = ParseVolumesResponse(volResp);
            if (volumes.Count == 0)
            {
                // Агент ответил, но не прислал дисков — старая версия DORVILOR ID не знает команду diskinfo.
                SetSchedStatus(Brushes.IndianRed, $"Агент не прислал список дисков (скорее всего, на машине старая версия DORVILOR ID). Ответ: {volResp}");
                return;
            }

            var dlg = new Dialogs.SelectVolumeDialog(dev.Name, volumes) { Owner = this };
            // Cancelling the volume dialog ends the operation before any check command is sent.
            if (dlg.ShowDialog() != true || dlg.Selected == null) return;
            var volume = dlg.Selected;

            if (!ConfirmIfNoAdminRights(machine, "Проверка диска"))
                return;
            SetSchedStatus(Brushes.Goldenrod, $"Запускаю проверку {volume} на «{machine}»…");
            // A disk check can run long, so this wait is 40 minutes instead of the usual 3.
            var resp = await SendAndWaitAsync(machine, $"diskcheck:{volume}", TimeSpan.FromMinutes(40), waitForFinal: true);
            if (resp == null)
            {
                SetSchedStatus(Brushes.IndianRed, $"Агент не сообщил итог проверки {volume}.");
                return;
            }

            // «Ошибка:» и «не исправлены» — diskcheck отказался или проверка закончилась плохо
            bool fail = resp.StartsWith("Ошибка", StringComparison.OrdinalIgnoreCase)
                     || resp.Contains("НЕ исправлены", StringComparison.OrdinalIgnoreCase)
                     || resp.Contains("нужна очистка", StringComparison.OrdinalIgnoreCase)
                     || resp.Contains("права администратора", StringComparison.OrdinalIgnoreCase);
            SetSchedStatus(fail ? Brushes.IndianRed : Brushes.LightGreen, resp);
            UI.MarsMessage.Show($"Устройство «{dev.Name}»:\n\n{resp}", fail ? "MARS — диск требует внимания" : "MARS — проверка диска",
                MessageBoxButton.OK, fail ? MessageBoxImage.Warning : MessageBoxImage.Information);
        }
        finally { _systemBusy = false; }
    }

    private async void SchedTweaks_Click(object sender, RoutedEventArgs e)
    {
        if (_schedDevice == null || _systemBusy) return;
        var dev = _schedDevice;
        var machine = NullIfEmpty(dev.MachineName);
        if (machine == null)
        {
            UI.MarsMessage.Show("У устройства не заполнен MachineName (привяжите агента в «Пиццерии»).", "MARS", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (!ConfirmIfAgentOffline(machine, "Чтение настроек Windows"))
            return;

        _systemBusy = true;
        try
        {
            SetSchedStatus(Brushes.Goldenrod, $"Спрашиваю у «{machine}» состояние настроек Windows…");
            // The current state is read first; the dialog is opened only when the agent returns at
            // least one setting.
            var snap = await ReadTweaksAsync(machine);
            if (snap == null)
            {
                SetSchedStatus(Brushes.IndianRed, "Агент не прислал состояние настроек. Проверьте, что машина включена, DORVILOR ID запущен и обновлён.");
                return;
            }
            SetSchedStatus(Brushes.LightGreen, $"Настройки «{dev.Name}» получены — {snap.States.Count} шт.");

            // Each callback queues one command for the captured machine and waits up to 3 minutes,
            // e.g. enabling id "x" sends "tweak:x:on" and a 15-minute display timeout sends
            // "timeout:display:15"; refresh reads the whole state again.
            var win = new Dialogs.TweaksDialog(dev.Name, snap,
                apply: (id, enable) => SendAndWaitAsync(machine, $"tweak:{id}:{(enable ? "on" : "off")}", TimeSpan.FromMinutes(3)),
                applyTimeout: (id, minutes) => SendAndWaitAsync(machine, $"timeout:{id}:{minutes}", TimeSpan.FromMinutes(3)),
                sleepNow: () => SendAndWaitAsync(machine, "sleep:now", TimeSpan.FromMinutes(3)),
                keyboard: show => SendAndWaitAsync(machine, show ? "keyboard:on" : "keyboard:off", TimeSpan.FromMinutes(3)),
                reload: () => ReadTweaksAsync(machine))
            { Owner = this };
            // ShowDialog blocks until the dialog closes, so `_systemBusy` stays set for as long as
            // the dialog is open.
            win.ShowDialog();
        }
        finally { _systemBusy = false; }
    }

    private async void SchedSignCheck_Click(object sender, RoutedEventArgs e)
    {
        if (_schedDevice == null || _systemBusy) return;
        var machine = NullIfEmpty(_schedDevice.MachineName);
        if (machine == null)
        {
            UI.MarsMessage.Show("У устройства не заполнен MachineName (привяжите агента в «Пиццерии»).", "MARS", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (!ConfirmIfAgentOffline(machine, "Проверка подписи"))
            return;

        _systemBusy = true;
        try
        {
            SetSchedStatus(Brushes.Goldenrod, $"Спрашиваю у «{machine}», принимает ли она подпись этого MARS…");
            var resp = await SendAndWaitAsync(machine, "signcheck", TimeSpan.FromMinutes(3));
            if (resp == null)
            {
                SetSchedStatus(Brushes.IndianRed, "Агент не ответил за 3 минуты. Проверьте, что машина включена и DORVILOR ID запущен.");
                return;
            }
            bool oldAgent = resp.Contains("режим", StringComparison.OrdinalIgnoreCase);
            // The status turns SeaGreen only when the reply contains the phrase confirming the
            // signature, otherwise Goldenrod.
            bool verified = resp.Contains("Подпись верна", StringComparison.OrdinalIgnoreCase);
            SetSchedStatus(verified ? Brushes.SeaGreen : Brushes.Goldenrod,
                oldAgent ? $"На машине старая версия DORVILOR ID — подпись она не проверяет. Ответ: {resp}"
                         : resp);
        }
        finally { _systemBusy = false; }
    }

    // Опросить у агента состояние «Твиков».
    // null — агент не прислал ни одной настройки (в том числе потому, что вообще не обновлён).
    private async Task<Dialogs.TweaksDialog.TweaksSnapshot?> ReadTweaksAsync(string machine)
    {
        var resp = await SendAndWaitAsync(machine, "tweaks", TimeSpan.FromMinutes(3));
        if (resp == null) return null;

        // отрезаем хвост с отметкой времени «(гггг-мм-дд чч:мм UTC)»
        resp = System.Text.RegularExpressions.Regex.Replace(resp.Trim(),
                                                            @"\s*\(\d{4}-\d{2}-\d{2} [\d:]+ UTC\)$", "");
        if (!resp.StartsWith("TWEAKS:", StringComparison.OrdinalIgnoreCase)) return null;
        var states = new Dictionary<string, bool?>(StringComparer.OrdinalIgnoreCase);
        var timeouts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var info = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Skips the seven characters of "TWEAKS:"; a space left after the prefix is removed by
        // TrimEntries in the split below.
        var body = resp.Substring(7);
        // Body is pairs separated by '|'; e.g. "a=1|timeout_screenoff=10|info_os=x" gives state
        // a=true, timeout display=10 and info os=x.
        foreach (var pair in body.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Splitting into at most two parts keeps any '=' inside the value.
            var kv = pair.Split('=', 2);
            if (kv.Length != 2 || kv[0].Length == 0) continue;
            var key = kv[0].Trim();
            var val = kv[1].Trim();
            if (key.StartsWith("timeout_", StringComparison.OrdinalIgnoreCase))
            {
                // A timeout value that is not an integer is dropped without notice.
                if (int.TryParse(val, out var t))
                {
                    var id = key["timeout_".Length..];
                    // The agent's screenoff key is stored under display.
                    if (id.Equals("screenoff", StringComparison.OrdinalIgnoreCase)) id = "display";
                    timeouts[id] = t;
                }
            }
            else if (key.StartsWith("info_", StringComparison.OrdinalIgnoreCase))
                info[key["info_".Length..]] = val;
            else
                states[key] = val switch { "1" => true, "0" => false, _ => (bool?)null };
        }
        // Timeouts or info without any on/off state still give null, the same result as no reply.
        return states.Count > 0 ? new Dialogs.TweaksDialog.TweaksSnapshot(states, timeouts, info) : null;
    }

    private static List<Dialogs.SelectVolumeDialog.VolumeItem> ParseVolumesResponse(string resp)
    {
        // Strips the same trailing timestamp as ReadTweaksAsync before splitting on '|'.
        resp = System.Text.RegularExpressions.Regex.Replace(resp.Trim(),
                                                            @"\s*\(\d{4}-\d{2}-\d{2} [\d:]+ UTC\)$", "");
        var list = new List<Dialogs.SelectVolumeDialog.VolumeItem>();
        foreach (var entry in resp.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // An entry is kept only if it starts with a letter and a colon; e.g. "D: 120 GB"
            // becomes a volume "D:" labelled with the whole entry, while "12" or "x" are skipped.
            if (entry.Length < 2 || !char.IsLetter(entry[0]) || entry[1] != ':') continue;
            list.Add(new Dialogs.SelectVolumeDialog.VolumeItem(entry[..2], entry));
        }
        return list;
    }

    /// <summary>
    /// Example: "SHOP-01" passes, a 16-character name or one with a space or non-Latin letter
    /// fails, and null or blank input fails before the loop.
    /// </summary>
    private static bool IsValidHostName(string name)
    {
        // NetBIOS-имя: до 15 символов, латинские буквы, цифры и дефис.
        if (string.IsNullOrWhiteSpace(name) || name.Length > 15) return false;
        foreach (var c in name)
            if (!(c is >= 'a' and <= 'z' || c is >= 'A' and <= 'Z' || c is >= '0' and <= '9' || c == '-'))
                return false;
        return true;
    }

    private static string CommandLabel(string title) => Dorvilor.Baserow.AgentCommandText.Field(title);

    /// <summary>
    /// An explicit targetMachine takes priority; the agent is woken before the command row is
    /// written, and a negative row number means the write failed.
    /// </summary>
    private async Task SchedSendAsync(string command, string okMessage, string action = "Команда", string? targetMachine = null)
    {
        // Машину можно передать явно; иначе берём MachineName выбранного устройства.
        if (targetMachine == null && _schedDevice == null) return;
        // The check above guarantees `_schedDevice` is set whenever targetMachine is null.
        var machine = targetMachine ?? NullIfEmpty(_schedDevice!.MachineName);
        if (machine == null)
        {
            UI.MarsMessage.Show("У устройства не заполнен MachineName — команда никуда не уйдёт.", "MARS", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (!ConfirmIfAgentOffline(machine, action))
            return;
        try
        {
            await WakeAgentNowAsync(machine);
            var row = await GetOrCreateSync().SendCommandRowAsync(machine, command);
            if (row < 0)
            {
                SetSchedStatus(Brushes.IndianRed, "Не удалось отправить команду.");
                return;
            }
            SetSchedStatus(Brushes.Goldenrod, $"Команда записана. Жду, когда её заберёт «{machine}»…");
            // The known row is passed on so the wait reads its status directly instead of
            // searching the queue.
            if (await WaitForPickupAsync(machine, command, TimeSpan.FromSeconds(180), row))
                SetSchedStatus(Brushes.LightGreen, $"Агент принял команду в {DateTime.Now:HH:mm:ss}. {okMessage}");
            else
                SetSchedStatus(Brushes.Goldenrod, $"Агент «{machine}» ещё не забрал команду — она останется в очереди " +
                                                  "и выполнится, когда агент выйдет на связь. Проверьте, включено ли устройство и работает ли DORVILOR ID.");
        }
        catch (Exception ex) { SetSchedStatus(Brushes.IndianRed, $"Ошибка: {ex.Message}"); }
    }

    /// <summary>
    /// Polls every 2 seconds until the deadline, e.g. about 90 polls for 180 seconds; the delay
    /// comes before the first read, and a knownRow of zero or less means the row is looked up by
    /// machine and command until found.
    /// </summary>
    private async Task<bool> WaitForPickupAsync(string machine, string command, TimeSpan timeout, int knownRow = 0)
    {
        var sync = GetOrCreateSync();
        var deadline = DateTime.UtcNow + timeout;
        var rowNum = knownRow > 0 ? knownRow : -1;
        while (DateTime.UtcNow < deadline)
        {
            await Task.Delay(TimeSpan.FromSeconds(2));
            if (rowNum < 0) rowNum = await sync.FindLastCommandRowAsync(machine, command);
            if (rowNum >= 0)
            {
                var status = await sync.ReadCommandStatusAsync(rowNum);
                // A status beginning with "seen", in any case, means the agent has taken the
                // command; an empty status keeps the loop waiting.
                if (!string.IsNullOrWhiteSpace(status) && status.StartsWith("seen", StringComparison.OrdinalIgnoreCase))
                    return true;
                // The countdown is shown only once a row is known.
                SchedStatusText.Text = $"Жду, когда «{machine}» заберёт команду… " +
                                       $"(ещё {(int)(deadline - DateTime.UtcNow).TotalSeconds} c)";
            }
        }
        return false;
    }

    // Если машина не на связи, команда ляжет в очередь и сработает только когда её включат.
    // Лучше спросить до отправки.
    private bool ConfirmIfAgentOffline(string machine, string action)
    {
        // An online machine passes without a prompt; otherwise the command is queued only if the
        // user answers Yes.
        if (IsMachineOnline(machine)) return true;
        return UI.MarsMessage.Show(
            $"Машина «{machine}» не на связи{LastSeenText(machine)}.\n\n" +
            $"{action} сейчас не выполнится: команда ляжет в очередь и сработает, когда " +
            "устройство включат и агент выйдет на связь.\n\nВсё равно поставить команду в очередь?",
            "MARS — устройство не на связи", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;
    }

    // На связи — агент машины отметился за последнюю минуту (то же правило, что у строки агента).
    private bool IsMachineOnline(string? machine)
        => !string.IsNullOrWhiteSpace(machine)
           && _agentByMachine.TryGetValue(machine.Trim(), out var agent)
           && UI.AgentRow.IsRecent(agent);

    // Показываем время последнего выхода агента на связь в человеческом виде:
    // «3 ч назад» отвечает на вопрос, дойдёт ли команда, лучше любого индикатора.
    private string LastSeenText(string machine)
    {
        // Takes the first agent whose MachineName matches without regard to case; no such agent or
        // no heartbeat both read as never seen.
        var seenAt = _pizzaAgents.FirstOrDefault(a => string.Equals(a.MachineName, machine, StringComparison.OrdinalIgnoreCase))?.LastHeartbeatAt;
        if (!seenAt.HasValue) return " (ни разу не выходила на связь)";
        var age = DateTime.UtcNow - seenAt.Value;
        // Values are cut, not rounded: 59 minutes gives "59 мин", 90 minutes "1 ч", 47 hours "47
        // ч", 50 hours "2 дн".
        var text = age.TotalMinutes < 60 ? $"{(int)age.TotalMinutes} мин"
                 : age.TotalHours   < 48 ? $"{(int)age.TotalHours} ч"
                 :                         $"{(int)age.TotalDays} дн";
        return $" (последний раз выходила на связь {text} назад)";
    }

    // ================================================
    // =============== ПОИСК (ШИРОКИЙ) ================
    // ================================================

    private void InvalidateSearchIndex() => _searchIndexDirty = true;

    // Строит склейки полей для каждой точки и каждого устройства один раз после загрузки.
    private void EnsureSearchIndex()
    {
        if (!_searchIndexDirty) return;
        // The flag is cleared before building, so only a later InvalidateSearchIndex call causes a
        // rebuild.
        _searchIndexDirty = false;

        // ToDictionary needs unique ids; a duplicate client or site id makes it throw.
        var clientsById = _pizzaClients.ToDictionary(c => c.Id);
        var sitesById = _pizzaSites.ToDictionary(s => s.Id);

        _siteSearchIndex.Clear();
        foreach (var s in _pizzaSites)
        {
            // A site whose client is not found is indexed with an empty client name and a null
            // client for BrandOf and the INN.
            clientsById.TryGetValue(s.ClientId, out var client);
            _pizzaPassports.TryGetValue(s.Id, out var pass);
            var row = new UI.SiteRow(s, client?.Name ?? "", BrandOf(s, client), pass, clientInn: client?.Inn);
            _siteSearchIndex.Set(s.Id, row.Name, row.ClientName, row.Subtitle,
                                 s.ExternalIp, s.Network, s.City, s.Address,
                                 row.RegistryId, row.LegalName, row.Inn, row.ServiceType);
        }

        _deviceSearchIndex.Clear();
        foreach (var d in _pizzaDevices)
        {
            // A device whose site is not found is still indexed, with null site and client names.
            sitesById.TryGetValue(d.SiteId, out var site);
            Models.Client? client = null;
            if (site != null) clientsById.TryGetValue(site.ClientId, out client);
            _deviceSearchIndex.Set(d.Id, d.Name, Constants.DeviceTypes.Label(d.Type),
                                   site?.Name, client?.Name, d.MachineName, d.RustDeskId, d.Rnm);
        }

        Services.Log.Info($"Индекс поиска: {_siteSearchIndex.Count} точек, {_deviceSearchIndex.Count} устройств");
    }

    // Склейка кэширована: проверка точки — один поиск по индексу.
    private bool SiteMatchesQuery(Models.Site s)
    {
        // An empty query matches every site without building the index.
        if (_objQuery.IsEmpty) return true;
        EnsureSearchIndex();
        return _siteSearchIndex.Matches(s.Id, _objQuery);
    }

    /// <summary>
    /// The query is a parameter so the Objects and Devices tabs can each pass their own parsed
    /// input.
    /// </summary>
    private bool DeviceMatchesQuery(Models.Device d, UI.SearchQuery query)
    {
        if (query.IsEmpty) return true;
        EnsureSearchIndex();
        return _deviceSearchIndex.Matches(d.Id, query);
    }

    /// <summary>
    /// The timer is created once per caller's field; only the action from that first call is kept,
    /// and later calls just restart the timer.
    /// </summary>
    private void Debounce(ref DispatcherTimer? timer, Action action)
    {
        if (timer == null)
        {
            // Declared before assignment so the Tick lambda can capture the timer and stop it.
            DispatcherTimer t = null!;
            t = new DispatcherTimer(DispatcherPriority.Input)
            { Interval = SearchDelay };
            // Stopping inside Tick makes the action run once per pause rather than every interval.
            t.Tick += (_, _) => { t.Stop(); action(); };
            timer = t;
        }
        // Restarting on every call means the action fires SearchDelay after the last call, e.g.
        // after the final keystroke.
        timer.Stop();
        timer.Start();
    }
}
