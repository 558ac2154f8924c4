using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using Dorvilor.Baserow;

namespace MARS.Services;

/// <summary>
/// История нажатий: кнопки, флажки, переключатели — всё, что человек щёлкает.
/// Каждый клик дописывается строкой в локальный файл, каждые полчаса
/// накопленное уходит в Baserow, отправленное убирается из файла.
/// </summary>
public static class ClickHistory
{
    static readonly TimeSpan SendPeriod = TimeSpan.FromMinutes(30);

    const string Sheet = "MARS_History";
    const int MaxChars = 40000; // больше 40 КБ не пишется в ячейку: режем

    // Локальный буфер переживает выключение компьютера и падение программы.
    static readonly string Folder = Path.Combine(System.Environment.GetFolderPath(
        System.Environment.SpecialFolder.LocalApplicationData), "MARS");
    static readonly string BufferFile = Path.Combine(Folder, "history-buffer.txt");
    static readonly object FileLock = new();
    static readonly SemaphoreSlim SendLock = new(1, 1);

    static string _who = System.Environment.UserName;
    static DispatcherTimer _timer;
    static (string, DateTime) _last; // анти-дубль: одно нажатие — один клик

    public static void Start(string login = null)
    {
        _who = string.IsNullOrWhiteSpace(login)
            ? System.Environment.UserName
            : login + " (" + System.Environment.UserName + ")";

        // Все кнопки, включая нажатия, уже обработанные самими элементами.
        EventManager.RegisterClassHandler(
            typeof(ButtonBase), ButtonBase.ClickEvent, new RoutedEventHandler(OnClick), true);

        _timer = new DispatcherTimer { Interval = SendPeriod };
        _timer.Tick += async (_, _) => await SendAsync();
        _timer.Start();

        Record("MARS", "▶ запуск MARS");
        _ = SendAsync();
    }

    /// <summary>Остановка: последний хвост уходит сам, потолок — 10 секунд.</summary>
    public static void Stop()
    {
        _timer?.Stop();
        Record("MARS", "■ выход из MARS");
        try { Task.Run(SendAsync).Wait(TimeSpan.FromSeconds(10)); } catch { }
    }

    // ---- запись ------------------------------------------------------------

    static void OnClick(object sender, RoutedEventArgs e)
    {
        try
        {
            if (sender is not ButtonBase b || e.OriginalSource != sender) return;
            // Кнопки прокрутки, заголовки столбцов и кнопки внутри выпадающих
            // списков, полос прокрутки и календарей — не клики по делу.
            if (b is RepeatButton or DataGridColumnHeader or GridViewColumnHeader) return;
            if (b.TemplatedParent is ComboBox or ScrollBar or DatePicker) return;
            var label = LabelOf(b);
            if (label.Length == 0) return;

            // Флажки и переключатели знают свое состояние: «Светофор [вкл]» вместо
            // просто «Светофор» — иначе в логе не понять, включал человек или выключал.
            bool? on = (b as ToggleButton)?.IsChecked;
            if (on.HasValue && b is (CheckBox or RadioButton))
                label += on.Value ? " [вкл]" : " [выкл]";

            var window = Window.GetWindow(b)?.Title ?? "";
            Record(window, label);
        }
        catch
        {
            // Лог нажатий никогда не роняет программу.
        }
    }

    static void Record(string window, string label)
    {
        window = Clean(window);
        label = Clean(label);
        var key = window + "\t" + label;
        var now = DateTime.Now;
        if (_last.Item1 == key && now - _last.Item2 < TimeSpan.FromSeconds(1)) return;
        _last = (key, now);

        var line = $"{now:yyyy-MM-dd HH:mm:ss}\t{window}\t{label}{Environment.NewLine}";
        lock (FileLock)
        {
            try
            {
                Directory.CreateDirectory(Folder);
                File.AppendAllText(BufferFile, line, Encoding.UTF8);
            }
            catch
            {
                // Нет места на диске — жмут дальше без лога.
            }
        }
    }

    static string LabelOf(ButtonBase button)
    {
        var content = button.Content;
        string s = content switch
        {
            string text => text,
            TextBlock block => block.Text,
            // Составное содержимое: собираем текст из вложенных блоков.
            DependencyObject o => TextInside(o),
            _ => "",
        };
        if (string.IsNullOrWhiteSpace(s) && button.ToolTip is string tip) s = tip;
        if (string.IsNullOrWhiteSpace(s)) s = button.Name;
        return s?.Trim() ?? "";
    }

    static string TextInside(DependencyObject root)
    {
        var parts = new List<string>();

        void Walk(DependencyObject o)
        {
            if (o is TextBlock tb && !string.IsNullOrWhiteSpace(tb.Text))
                parts.Add(tb.Text.Trim());
            foreach (var child in LogicalTreeHelper.GetChildren(o).OfType<DependencyObject>())
                Walk(child);
        }
        Walk(root);

        // Текст из шаблона в логическом дереве не виден — тогда ходим
        // по визуальному дереву.
        if (parts.Count == 0 && root is Visual)
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
                Walk(VisualTreeHelper.GetChild(root, i));

        return string.Join(" ", parts);
    }

    /// <summary>В одну строку лога: без табуляций и переводов строки, с потолком.</summary>
    static string Clean(string s)
    {
        s = s.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ').Trim();
        return s.Length <= 90 ? s : s[..90] + "…";
    }

    // ---- отправка ----------------------------------------------------------

    /// <summary>
    /// Отправляет накопленные строки: по дням, кусками не длиннее MaxChars —
    /// по строке таблицы на кусок. Отправленное убирается из файла.
    /// </summary>
    public static async Task SendAsync()
    {
        if (!await SendLock.WaitAsync(0)) return; // предыдущая отправка еще идет
        try
        {
            string[] raw;
            lock (FileLock)
            {
                if (!File.Exists(BufferFile)) return;
                raw = File.ReadAllLines(BufferFile, Encoding.UTF8);
            }
            // Строки не в формате «дата время\t…» пропускаются.
            var lines = raw
                .Where(l => l.Length > 20 && l[10] == ' ' && l[19] == '\t')
                .ToArray();
            if (raw.Length == 0) return;

            using var db = new BaserowSheets(BaserowSheets.Config.Load(
                typeof(ClickHistory).Assembly.GetManifestResourceStream("MARS.Resources.baserow.json"),
                Path.Combine(Folder, "baserow.json")));
            var days = lines.GroupBy(l => l[..10]).ToList();
            int sent = 0; // строк, уже записанных в таблицу (в порядке days)
            try
            {
                foreach (var day in days)
                {
                    var chunk = new List<string>();
                    int size = 0;
                    foreach (var line in day)
                    {
                        var body = line[11..];
                        if (size + body.Length + 1 > MaxChars && chunk.Count > 0)
                        {
                            await SendChunkAsync(db, day.Key, chunk);
                            sent += chunk.Count;
                            chunk.Clear();
                            size = 0;
                        }
                        chunk.Add(body);
                        size += body.Length + 1;
                    }
                    if (chunk.Count > 0) { await SendChunkAsync(db, day.Key, chunk); sent += chunk.Count; }
                }
            }
            finally
            {
                // Забрать отправленное, и при сбое посреди отправки тоже — иначе куски уйдут дважды;
                // за время отправки в файле могло появиться новое.
                lock (FileLock)
                {
                    var all = File.ReadAllLines(BufferFile, Encoding.UTF8);
                    File.WriteAllLines(BufferFile, days.SelectMany(d => d).Skip(sent)
                        .Concat(all.Skip(raw.Length)), Encoding.UTF8);
                }
            }
        }
        catch (Exception ex)
        {
            Log.Error("История нажатий: не отправилась, остаётся в файле", ex);
        }
        finally
        {
            SendLock.Release();
        }
    }

    static Task SendChunkAsync(BaserowSheets db, string day, List<string> chunk) =>
        db.CreateRowAsync(Sheet, new Dictionary<string, string>
        {
            ["День"] = day,
            ["Время"] = chunk[0][..8] + "–" + chunk[^1][..8],
            ["Кто"] = _who,
            ["Компьютер"] = System.Environment.MachineName,
            ["Нажатий"] = chunk.Count.ToString(),
            ["Нажатия"] = string.Join("\n", chunk),
        });
}
