/*
 * Shared constants of the main window: status-tile brushes, command timeouts, the module setup
 * file pattern, the follow-up actions offered after installing the module, and the table of
 * stoppable cash programs. Alongside them sit small helpers that write status lines and pick a
 * polling pace, and the row classes that the window's lists and grids show. The helpers touch
 * window controls directly, so they are meant for the UI thread. PollInterval sets the pause
 * between reads of a command row in SendAndWaitAsync.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using static MARS.Constants;
using MARS.Dialogs;
using MARS.Models;
using MARS.Services;
using MARS.UI;

namespace MARS;

public partial class MainWindow : Window
{
    // Замороженные кисти плиток состояния: зелёная, красная, янтарная.
    private static readonly SolidColorBrush KpiGood = Frozen("#173D33");
    private static readonly SolidColorBrush KpiBad = Frozen("#4A1A26");
    private static readonly SolidColorBrush KpiWarn = Frozen("#3A2F12");

    private static readonly TimeSpan NorlalorPollPeriod = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan KktQuickTimeout = TimeSpan.FromMinutes(3);  // статус/смена
    private static readonly TimeSpan KktConnectTimeout = TimeSpan.FromMinutes(6); // проба портов/модели/локальные команды
    private static readonly TimeSpan KktSettingsTimeout = TimeSpan.FromMinutes(20); // чтение настроек ККТ
    private static readonly TimeSpan KktScanTimeout = TimeSpan.FromMinutes(5); // поиск ККТ в сети
    private static readonly TimeSpan KktFnExportTimeout = TimeSpan.FromMinutes(90); // весь ФН
    private static readonly TimeSpan KktHealthStaleAfter = TimeSpan.FromHours(24); // старее — данные не вывешиваем

    /// <summary>
    /// Anchored at both ends and case-insensitive, so only a whole file name of the module setup
    /// form matches. The version part may hold only digits and dots, and a name with anything added
    /// after the version does not match.
    /// </summary>
    private static readonly Regex KktModuleSetupName = new(
        @"^Lanmerex_KktModule_Setup_[\d.]+\.exe$", RegexOptions.IgnoreCase);

    // Действие после установки модуля: ("" — ничего, "status" — опрос, прочее — команда).
    private static readonly (string Then, string Title)[] KktFollowUps =
    {
        ("", "Ничего — только поставить модуль"),
        ("status", "Проверить связь с ККМ (состояние)"),
        ("shift-open", "Открыть смену"),
        ("shift-close", "Закрыть смену (Z-отчёт)"),
        ("settings-backup", "Сделать копию настроек ККМ"),
        ("toilet-get", "Показать код от туалета")
    };

    private static readonly TimeSpan NetScanTimeout = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Lazy builds the client on the first Value read and, by default, lets only one thread build
    /// it, so every use shares the same instance.
    /// </summary>
    private static readonly Lazy<MarsSheetsClient> ReleasesClient =
        new(() => new MarsSheetsClient());

    private static readonly TimeSpan SearchDelay = TimeSpan.FromMilliseconds(180);
    private static readonly TimeSpan SlowRefreshInterval = TimeSpan.FromSeconds(60);

    // Программы Додо IS по ключу: (название для человека, предупреждение при остановке).
    private static readonly Dictionary<string, (string Human, string Warn)> CashPrograms = new()
    {
        ["cashier"] = ("Додо Кассир", "Пробить чек на этой кассе будет нельзя, пока программу не запустят заново."),
        ["kiosk"] = ("Додо Киоск", "Киоск перестанет принимать заказы. Экран останется пустым — агент сам поднимет Проводник."),
        ["driver"] = ("Тест драйвера ККТ", "Окно теста драйвера АТОЛ закроется, порт кассы освободится.")
    };

    private void CloseClientInfoPanel()
    {
        CloseClientInfoInside(true);
    }

    /// <summary>
    /// Whitespace-only text counts as empty, so the banner collapses instead of showing a blank
    /// strip.
    /// </summary>
    private void UpdateSchedStatusBanner()
    {
        if (string.IsNullOrWhiteSpace(SchedStatusText.Text))
        {
            SchedStatusBanner.Visibility = Visibility.Collapsed;
        }
        else
        {
            SchedStatusBanner.Visibility = Visibility.Visible;
        }

    }

    /// <summary>
    /// Returns an empty string instead of throwing when the key is absent, so callers can read
    /// optional fields without checking first.
    /// </summary>
    private static string FieldOrEmpty(string key, IReadOnlyDictionary<string, string> fields)
    {
        string? value;
        if (fields.TryGetValue(key, out value))
        {
            return value;
        }

        return "";
    }

    private void ShowObjStatus(Brush color, string text)
    {
        ObjStatusText.Foreground = color;
        ObjStatusText.Text = text;
    }

    private void WriteObjStatus(Brush color, string text)
    {
        ObjStatusText.Foreground = color;
        ObjStatusText.Text = text;
    }

    /// <summary>
    /// When a callback is given, it takes the text and the tab's status line is left untouched;
    /// with no callback, the text goes to the status line.
    /// </summary>
    private void ReportSchedProgress(string text, Action<string>? progress)
    {
        if (progress != null)
        {
            progress(text);
            return;
        }

        SchedStatusText.Text = text;
    }

    /// <summary>
    /// Polls quickly while a fresh command is likely to be answered soon, then slows down. At 90
    /// seconds after the start the pause is 2 seconds, and from 2 minutes on it is 5 seconds. For a
    /// 45-minute wait that gives about 60 reads in the first two minutes and about 516 after them,
    /// not counting the time each read takes.
    /// </summary>
    private TimeSpan PollInterval(DateTime startedUtc)
    {
        if (DateTime.UtcNow - startedUtc < TimeSpan.FromMinutes(2))
        {
            return TimeSpan.FromSeconds(2);
        }

        return TimeSpan.FromSeconds(5);
    }

    /// <summary>
    /// ToString returns Name because a combo without a display path or template shows each item
    /// through ToString. Businesses defaults to the shared Both set.
    /// </summary>
    private sealed class NorlalorBusinessItem
    {
        public string Name { get; init; } = "";

        public IReadOnlySet<int> Businesses { get; init; } = NorlalorBusiness.Both;

        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>
    /// Строка панели «Состояние ККТ»: одна касса по последнему отчёту агента.
    /// </summary>
    public sealed class KktHealthItem
    {
        public string Machine { get; init; } = "";

        public int Rank { get; init; }

        public string LevelText { get; init; } = "";

        public Brush LevelColor { get; init; } = Brushes.Gray;

        public DateTime CheckedLocal { get; init; }

        /// <summary>
        /// A default DateTime, meaning no check time was set, shows as a dash. Any other value
        /// shows as day.month and hours:minutes, without the year.
        /// </summary>
        public string CheckedText => CheckedLocal == default ? "—" : CheckedLocal.ToString("dd.MM HH:mm");

        public string Issues { get; init; } = "";

        public string Model { get; init; } = "";

        public string FnDays { get; init; } = "";

        public string Unsent { get; init; } = "";

        public string Shift { get; init; } = "";

        public string Firmware { get; init; } = "";

        public string Power { get; init; } = "";
    }

    /// <summary>
    /// Grid row wrapped around a DeviceSchedule. The setters write straight into Source, so an edit
    /// in the grid changes that schedule object itself and there is no copy to merge back.
    /// ActionLabel is worked out again on every read from Source.Action.
    /// </summary>
    public sealed class ScheduleRow
    {
        public DeviceSchedule Source { get; }

        public ScheduleRow(DeviceSchedule s)
        {
            Source = s;
        }

        public string ActionLabel => ScheduleActions.Label(Source.Action);

        public bool Enabled
        {
            get => Source.Enabled;
            set => Source.Enabled = value;
        }

        public string Days
        {
            get => Source.Days;
            set => Source.Days = value;
        }

        public string Time
        {
            get => Source.Time;
            set => Source.Time = value;
        }
    }

    /// <summary>
    /// ToString returns Title, so a list without a template shows the title. Site and Device travel
    /// with the hit so that the chosen entry can be opened.
    /// </summary>
    private sealed record QuickHit(string Title, string Subtitle, Site Site, Device Device)
    {
        public override string ToString()
        {
            return Title;
        }
    }

    /// <summary>
    /// Id is nullable, and Name is what ToString gives, so Name is what an untemplated list
    /// displays.
    /// </summary>
    public sealed class FilterItem
    {
        public Guid? Id { get; init; }

        public string Name { get; init; } = "";

        public override string ToString()
        {
            return Name;
        }
    }
}
