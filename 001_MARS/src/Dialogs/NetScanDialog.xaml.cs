/*
 * Shows the devices found on one machine's local network. Scanning, loading the last result and
 * saving to the passport all go through the Api callbacks supplied by the caller. On load the
 * window asks for the last saved report. Scan checks the range box, awaits the scan and shows any
 * report that comes back. ShowReport rebuilds the row list and the summary, and ApplyFilter
 * narrows those rows by the search box into the grid. SetBusy's _busy flag stops a second scan or
 * passport write while one is awaited and decides which buttons are enabled. Results can be copied
 * as tab-separated text, saved as CSV or handed to SaveToPassport.
 */
using System.IO;
using System.Net;
using System.Windows;
using System.Windows.Media;
using DORVILOR.Scanner;
using MARS.UI;
using Microsoft.Win32;

namespace MARS.Dialogs;

/// <summary>
/// Карта локальной сети — скан делает агент на машине через DORVILOR Scanner.
/// Скан не затевается сам: по команде, выбранной администратором.
/// </summary>
public partial class NetScanDialog : Window
{
    /// <summary>
    /// Callbacks for every action that reaches the agent; the window itself holds no connection.
    /// </summary>
    private readonly Api             _api;
    /// <summary>
    /// Used only to build the suggested CSV file name.
    /// </summary>
    private readonly string         _deviceName;
    /// <summary>
    /// Every row of the current report, unfiltered; the CSV export writes these, not the filtered
    /// grid.
    /// </summary>
    private List<Row>               _rows = new();
    /// <summary>
    /// Null means no report is shown; it gates the passport button and picks the placeholder text.
    /// </summary>
    private NetScanReport?          _report;
    /// <summary>
    /// Set only through SetBusy; Scan_Click and Passport_Click return early while it is true.
    /// </summary>
    private bool                    _busy;

    public NetScanDialog(string deviceName, string machine, Api api)
    {
        InitializeComponent();
        _api        = api;
        _deviceName = deviceName;

        HeaderText.Text =
            $"Устройства в локальной сети «{deviceName}» ({machine}). Скан делает агент DORVILOR ID на этой машине: " +
            $"ping, ARP, имена, открытые порты и общие папки. Ничего на найденных устройствах не меняется.";

        // Only hides the button when no saver is given; whether it is enabled is decided later by
        // SetBusy and ShowReport.
        PassportButton.Visibility = api.SaveToPassport != null
            ? Visibility.Visible : Visibility.Collapsed;

        // Starts with an empty report so the placeholder shows and Copy, CSV and passport stay
        // disabled until data arrives.
        ShowReport(null);
        // The saved report is fetched only after the window has loaded; LoadLastAsync catches its
        // own errors.
        Loaded += async (_, _) => await LoadLastAsync();
    }

    /// <summary>Стрим прогресса скана (progress-строчка из агента).</summary>
    public void ReportProgress(string text) =>
        Dispatcher.Invoke(() => StatusText.Text = text);

    /// <summary>Сохранённый скан сохраняет свою дату — можно узнать, как давно он был.</summary>
    private async Task LoadLastAsync()
    {
        // No canStop, so Stop stays disabled while the last report loads.
        SetBusy(true, "Смотрю, есть ли сохранённый результат прошлого скана…");
        try
        {
            NetScanReport? last = await _api.LoadLast();
            if (last != null)
            {
                ShowReport(last);
                StatusText.Text = $"Показан прошлый скан от {last.StartedUtc.ToLocalTime():dd.MM.yyyy HH:mm}. " +
                                  "Нажмите «Сканировать», чтобы обновить.";
            }
            else
                StatusText.Text = "Сканов этой машины ещё не было — нажмите «Сканировать».";
        }
        catch (Exception exc)
        {
            // A failed load leaves the placeholder from the constructor in place.
            StatusText.Text = "Прошлый скан не прочитался: " + exc.Message;
        }
        finally { SetBusy(false); }
    }

    /// <summary>Ответ агента на запрос скана.</summary>
    public sealed record ScanAnswer(bool Ok, string Message, NetScanReport? Report = null);

    /// <summary>Действия, которые делает MainWindow — он владеет соединением с агентом.</summary>
    public sealed class Api
    {
        /// <summary>
        /// Receives the trimmed range text, which may be empty, and whether shared folders should
        /// be listed.
        /// </summary>
        public required Func<string, bool, Task<ScanAnswer>> Scan       { get; init; }
        public required Func<Task<NetScanReport?>>           LoadLast   { get; init; }
        public Func<NetScanReport, Task<(bool Ok, string Message)>>? SaveToPassport { get; init; }
        /// <summary>
        /// Invoked by the Stop button.
        /// </summary>
        public required Action                               CancelWait { get; init; }

        /// <summary>
        /// Поставить на машину встроенный модуль DORVILOR Scanner (версию из папки выпусков).
        /// </summary>
        public Func<Task>? InstallScannerModule { get; init; }
    }

    /// <summary>Строка таблицы: одно найденное устройство.</summary>
    public sealed class Row
    {
        /// <summary>
        /// Every display property below is computed from Host on each read.
        /// </summary>
        public required NetHost Host { get; init; }

        /// <summary>
        /// The self check comes first, so the scanning machine gets a star even when it has no ping
        /// time; a negative Rtt means no reply.
        /// </summary>
        public string Mark   => Host.IsSelf ? "★" : Host.Rtt < 0 ? "○" : "●";
        public string Ip     => Host.Ip;
        /// <summary>
        /// Numeric key for the address; text that does not parse as an IP gets 0.
        /// </summary>
        public uint   IpKey  => IPAddress.TryParse(Host.Ip, out IPAddress? address) ? IpRange.ToUInt(address) : 0u;
        public string Name   => Host.Name ?? "";
        public string Kind   => Host.Kind ?? "";
        public string Mac    => Host.Mac ?? "";
        public string Vendor => Host.Vendor ?? "";
        public string Ports  => string.Join(", ", Host.Ports.Select(p => DeviceGuess.PortName(p)));
        /// <summary>
        /// Null and zero-length share lists both show as an empty cell.
        /// </summary>
        public string Shares => Host.Shares is { Length: > 0 } shares ? string.Join(", ", shares) : "";
        public string Ping   => Host.Rtt < 0 ? "нет" : $"{Host.Rtt} мс";
        /// <summary>
        /// Hosts without a reply get int.MaxValue, so sorting by this key puts them after every
        /// host that answered.
        /// </summary>
        public int    RttKey => Host.Rtt < 0 ? int.MaxValue : Host.Rtt;

        /// <summary>
        /// Case-insensitive substring match on any of seven text columns; Mark and Ping are not
        /// searched.
        /// </summary>
        public bool Matches(string q) =>
            new[] { Ip, Name, Kind, Mac, Vendor, Ports, Shares }
                .Any(v => v.Contains(q, StringComparison.OrdinalIgnoreCase));
    }

    private async void Scan_Click(object sender, RoutedEventArgs e)
    {
        // A second click while a scan or load is in progress is ignored.
        if (_busy) return;
        string range = RangeBox.Text.Trim();
        // An empty range passes through unchecked; non-empty text must parse, and the parser's
        // reason is shown.
        if (range.Length > 0 && !IpRange.TryParse(range, out _, out string why))
        {
            MarsMessage.Show(this, $"Диапазон не подходит: {why}.", "DORVILOR Scanner",
                             MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // This is the only busy state that enables Stop.
        SetBusy(true, "Отправляю команду агенту…", canStop: true);
        try
        {
            ScanAnswer answer = await _api.Scan(range, SharesBox.IsChecked == true);
            // A failed answer may carry no report; the previous one then stays on screen.
            if (answer.Report != null) ShowReport(answer.Report);
            StatusText.Text = answer.Message;
            StatusText.Foreground = answer.Ok
                ? (Brush)FindResource("Subtle") : Brushes.IndianRed;

            // Модуля на машины нет — предлагаем поставить встроенный модуль прямо отсюда.
            if (!answer.Ok && _api.InstallScannerModule != null
                && answer.Message.Contains("модуль DORVILOR Scanner", StringComparison.OrdinalIgnoreCase)
                && answer.Message.Contains("не установлен", StringComparison.OrdinalIgnoreCase)
                && MarsMessage.Show(this,
                    "На этой машине нет модуля DORVILOR Scanner — без него скан сети не работает.\n\n" +
                    "Поставить модуль сейчас (версия из папки выпусков)? После установки нажмите «Сканировать» ещё раз.",
                    "DORVILOR Scanner", MessageBoxButton.YesNo, MessageBoxImage.Question)
                    == MessageBoxResult.Yes)
            {
                // This is reached only when the scan failed, an installer exists, the message
                // contains both phrases and the user chose Yes. The match is on the agent's
                // message text, so rewording that message removes this offer.
                StatusText.Text = "Ставлю модуль DORVILOR Scanner…";
                await _api.InstallScannerModule();
                // The install result is not read here, so the status only points elsewhere.
                StatusText.Text = "Модуль DORVILOR Scanner: итог — в строке состояния карточки устройства. Повторите скан.";
            }
        }
        catch (Exception exc)
        {
            StatusText.Text = "Ошибка: " + exc.Message;
            StatusText.Foreground = Brushes.IndianRed;
        }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// Stop only calls CancelWait; Scan_Click's finally then clears the busy state once the awaited
    /// scan ends.
    /// </summary>
    private void Stop_Click(object sender, RoutedEventArgs e) => _api.CancelWait();

    private void SetBusy(bool busy, string? status = null, bool canStop = false)
    {
        _busy                  = busy;
        ScanButton.IsEnabled   = !busy;
        StopButton.IsEnabled   = busy && canStop;
        // The passport write needs both an idle window and a report.
        PassportButton.IsEnabled = !busy && _report != null;
        // A null status leaves text and colour alone, so SetBusy(false) keeps the last result
        // message visible.
        if (status != null)
        {
            StatusText.Text = status;
            StatusText.Foreground = (Brush)FindResource("Subtle");
        }
    }

    private void ShowReport(NetScanReport? report)
    {
        _report = report;
        // A null report gives an empty list, never null, so ApplyFilter and Count are safe to
        // call.
        _rows   = report?.Hosts.Select(h => new Row { Host = h }).ToList() ?? new List<Row>();
        ApplyFilter();

        // Tied to all rows, so the buttons stay enabled even when the filter hides every row.
        CopyButton.IsEnabled = CsvButton.IsEnabled = _rows.Count > 0;
        PassportButton.IsEnabled = !_busy && report != null;

        if (report == null) { SummaryText.Text = ""; return; }

        string when = report.StartedUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm");
        // Empty entries are dropped at the join. For example, DurationMs 12345 shows as "12.3 с"
        // and 2000 as "2 с".
        var parts = new List<string>
        {
            $"Найдено: {report.Hosts.Count} из {report.Scanned} адресов",
            report.Range.Length > 0 ? $"диапазон {report.Range}" : "",
            report.LocalIp.Length > 0 ? $"машина {report.LocalIp}" : "",
            report.Gateway.Length > 0 ? $"шлюз {report.Gateway}" : "",
            $"{when}, {report.DurationMs / 1000.0:0.#} с",
        };
        // Pieces are joined with a middle dot, and the truncation note is appended last.
        SummaryText.Text = string.Join(" · ", parts.Where(p => p.Length > 0)) +
                           (report.Truncated ? " · список урезан, чтобы влезть в таблицу" : "");
    }

    private void ApplyFilter()
    {
        string q = SearchBox.Text.Trim();
        // An empty query shows the _rows list itself rather than a copy.
        List<Row> shown = q.Length == 0
            ? _rows
            : _rows.Where(r => r.Matches(q)).ToList();

        HostsGrid.ItemsSource = shown;
        // No report gives the hint text, a report with no match gives "nothing found", and
        // otherwise the text is empty and hidden.
        EmptyText.Text = _report == null
            ? "Здесь появятся устройства сети: роутер, кассы, принтеры, камеры, компьютеры."
            : shown.Count == 0 ? "Ничего не найдено." : "";
        EmptyText.Visibility = EmptyText.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Search_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        => ApplyFilter();

    // ── Выгрузка

    private static readonly string[] Headers =
        ["IP", "Имя", "Тип", "MAC", "Производитель", "Открытые порты", "Общие папки", "Ping"];

    /// <summary>
    /// Same order as Headers; change both together.
    /// </summary>
    private static string[] Cells(Row r) =>
    [
        r.Ip, r.Name, r.Kind, r.Mac, r.Vendor, r.Ports, r.Shares, r.Ping,
    ];

    /// <summary>Строки для копирования: выделенные, если их несколько, иначе все показанные.</summary>
    private IEnumerable<Row> Selected() =>
        HostsGrid.SelectedItems.Count > 1
            ? HostsGrid.SelectedItems.Cast<Row>()
            : HostsGrid.ItemsSource is IEnumerable<Row> all ? all : Enumerable.Empty<Row>();

    /// <summary>
    /// Selected() copies only the selected rows when more than one is selected. A single selected
    /// row counts as no selection, so every row the filter shows is copied. Each cell goes through
    /// NetHostRow.SafeCell.
    /// </summary>
    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        var text = new System.Text.StringBuilder(string.Join("\t", Headers)).AppendLine();
        foreach (Row r in Selected())
            text.AppendLine(string.Join("\t", Cells(r).Select(NetHostRow.SafeCell)));

        try
        {
            // The clipboard can be held by another process, so a failure is reported in the status
            // instead of thrown.
            Clipboard.SetText(text.ToString());
            StatusText.Text = "Скопировано — вставьте в Excel или Google Таблицу.";
        }
        catch (Exception exc)
        {
            StatusText.Text = "Не удалось скопировать: " + exc.Message;
        }
    }

    /// <summary>
    /// Writes all rows of the report, ignoring the search filter and the selection, separated by
    /// semicolons.
    /// </summary>
    private void Csv_Click(object sender, RoutedEventArgs e)
    {
        // Each cell is made safe, inner quotes are doubled and the result is wrapped in quotes; a
        // cell ab"c becomes "ab""c".
        static string Q(string v) => "\"" + NetHostRow.SafeCell(v).Replace("\"", "\"\"") + "\"";

        var dialog = new SaveFileDialog
        {
            Filter   = "CSV (*.csv)|*.csv",
            FileName = $"Сеть {Safe(_deviceName)} {DateTime.Now:yyyy-MM-dd HH-mm}.csv",
        };
        // Cancelling the dialog writes nothing.
        if (dialog.ShowDialog(this) != true) return;

        var text = new System.Text.StringBuilder(string.Join(";", Headers.Select(Q))).AppendLine();
        foreach (Row r in _rows) text.AppendLine(string.Join(";", Cells(r).Select(Q)));
        try
        {
            // UTF8Encoding(true) writes a byte order mark so spreadsheet programs detect UTF-8.
            File.WriteAllText(dialog.FileName, text.ToString(), new System.Text.UTF8Encoding(true));
            StatusText.Text = "Сохранено: " + dialog.FileName;
        }
        catch (Exception exc)
        {
            StatusText.Text = "Не удалось сохранить: " + exc.Message;
        }
    }

    /// <summary>
    /// Characters not allowed in file names become '_', so a device name like "A/B" gives "A_B".
    /// </summary>
    private static string Safe(string name) =>
        string.Concat(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));

    // ── В паспорт объекта

    private async void Passport_Click(object sender, RoutedEventArgs e)
    {
        // Requires a report and a saver callback, and does nothing while busy.
        if (_report == null || _api.SaveToPassport == null || _busy) return;

        // Runs only when the user confirms replacing this passport section.
        if (MarsMessage.Show(this,
                $"Записать {_report.Hosts.Count} устройств в раздел «Сеть (DORVILOR Scanner)» паспорта объекта?\n" +
                $"Прежний список этого раздела будет заменён, остальные разделы паспорта не меняются.",
                "DORVILOR Scanner", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        // Not stoppable: CancelWait is not offered during the save.
        SetBusy(true, "Записываю в паспорт объекта…");
        try
        {
            (bool ok, string message) = await _api.SaveToPassport(_report);
            StatusText.Text       = message;
            StatusText.Foreground = ok ? (Brush)FindResource("Subtle") : Brushes.IndianRed;
        }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// Closing does not cancel a scan that is still awaited.
    /// </summary>
    private void Close_Click(object sender, RoutedEventArgs e) => Close();

}
