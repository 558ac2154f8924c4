using System;
using System.Text.RegularExpressions;
using System.Windows;
using MARS.UI;

namespace MARS.Dialogs;

/// <summary>
/// «Ночь на кассах» юр. лица — тот же ночной прогон, что на карточке отдельной кассы
/// (касса сама закрывает смену Z-отчётом в заданное время), только разослать его не на один
/// компьютер, а на все машины клиента разом.
///
/// По каждой кассе в своём окне не ездят — ровно поэтому и есть эта рассылка: настроил
/// один раз на юр. лицо и знаешь, что он разошёлся на все. Если у какой-то кассы “ночь”
/// стоит иначе — её правят уже в её карточке.
/// </summary>
public partial class ClientNightDialog : Window
{
    /// <summary>ЧЧ:ММ — час 00–23 (всегда двузначный), минуты 00–59.</summary>
    private static readonly Regex TimeRx = new(@"^([01]\d|2[0-3]):[0-5]\d$");

    private readonly string _client;
    private readonly int _machines;

    public Settings Result { get; private set; }

    public static bool IsTime(string s) => TimeRx.IsMatch(s);

    /// <summary>0:00 → 00:00 — чтобы не рассылать “3:5”, который потом не распарсится.</summary>
    private static string NormalizeTime(string s)
    {
        var m = Regex.Match(s.Trim().Replace('.', ':'), @"^(\d{1,2}):(\d{1,2})$");
        return m.Success ? $"{int.Parse(m.Groups[1].Value):00}:{int.Parse(m.Groups[2].Value):00}" : s.Trim();
    }

    public ClientNightDialog(string clientName, Settings current, int machines, int devices, string? problem)
    {
        InitializeComponent();
        _client = clientName;
        _machines = machines;
        Title = "Ночь на кассах — " + clientName;
        HeaderText.Text = $"Юр. лицо «{clientName}»";

        EnabledBox.IsChecked = current.Enabled;
        TimeBox.Text = current.Time;
        ShutdownBox.IsChecked = current.Shutdown;
        ShutdownAtBox.Text = current.ShutdownAt;

        // Уточняем: у клиента могут быть устройства и без агента — им не рассылаем, и надо
        // это сказать, иначе “отправлено на 9 из 11” выглядит как ошибка, а не как факт.
        DevicesText.Text = machines == 0
            ? $"У клиента {devices} устр., но ни к одному не привязан агент DORVILOR ID — рассылать некому."
            : $"Настройки уйдут на {machines} устр. с агентом DORVILOR ID" +
              (devices > machines ? $" (ещё {devices - machines} без агента — пропустим)." : ".");

        if (problem != null)
        {
            ProblemText.Text = "Внимание: " + problem + ".";
            ProblemText.Visibility = Visibility.Visible;
        }
        // Разослать некуда — кнопка только формальная.
        SaveButton.IsEnabled = machines > 0 || problem == null;
    }

    private void Error(string text)
    {
        ErrorText.Text = text;
        ErrorText.Visibility = Visibility.Visible;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var at = NormalizeTime(TimeBox.Text);
        var stop = NormalizeTime(ShutdownAtBox.Text);
        if (!IsTime(at)) { Error("Время начала — в виде ЧЧ:ММ, например 00:00 или 21:30."); return; }
        if (!IsTime(stop)) { Error("«Не раньше» — в виде ЧЧ:ММ, например 01:00."); return; }
        TimeBox.Text = at;
        ShutdownAtBox.Text = stop;

        var result = new Settings(EnabledBox.IsChecked == true, at, ShutdownBox.IsChecked == true, stop);

        // Рассылка уходит сразу на все кассы юр. лица — поэтому перед ней спрашиваем подтверждение.
        var confirm = $"Разослать «ночь» на {_machines} устр. юр. лица «{_client}»?\n\n" +
            (result.Enabled
                ? $"Ночной прогон: ВКЛЮЧЁН, начало в {result.Time}.\nКасса закроет смену Z-отчётом в это время, кассовые программы будут закрыты на время прогона.\n"
                : "Ночной прогон: выключен.\n") +
            (result.Shutdown ? $"Компьютер выключится после прогона, не раньше {result.ShutdownAt}.\n" : "Компьютер не выключается.\n") +
            "\nЕсли точка работает в это время — поставьте время позже закрытия.";
        if (MarsMessage.Show(this, confirm, "MARS — ночь на кассах", MessageBoxButton.YesNo,
                result.Enabled ? MessageBoxImage.Warning : MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        Result = result;
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    /// <summary>
    /// Настройки для машины — рядом с классом, потому что это одни и те же четыре значения
    /// (вкл/время/выкл/не раньше) как командой, так и ячейками таблицы.
    /// </summary>
    public sealed record Settings(bool Enabled, string Time, bool Shutdown, string ShutdownAt)
    {
        /// <remarks>
        /// По-умолчанию “выключено, 00:00, компьютер не выключается, не раньше 01:00” — этими же
        /// значениями <see cref="FromCells"/> заполняет пустое или невалидное время.
        /// </remarks>
        public static Settings Default => new(false, "00:00", false, "01:00");

        /// <remarks>
        /// Строка ячеек таблицы → настройки: ячейки 1–4 — вкл/время/выкл/не раньше.
        /// Пустое или невалидное время заменяется значением по умолчанию.
        /// </remarks>
        public static Settings FromCells(string[] c)
        {
            string Cell(int i) => i < c.Length ? (c[i] ?? "").Trim() : "";
            static bool On(string s) => s is "1" or "true" or "True" or "да" or "Да";
            var d = Default;
            return new Settings(
                On(Cell(1)),
                IsTime(Cell(2)) ? Cell(2) : d.Time,
                On(Cell(3)),
                IsTime(Cell(4)) ? Cell(4) : d.ShutdownAt);
        }

        /// <summary>Команда агенту, которая задаёт «ночь» на машине.</summary>
        public string Command =>
            $"night:set enabled={(Enabled ? 1 : 0)} time={Time} shutdown={(Shutdown ? 1 : 0)} shutdownat={ShutdownAt}";
    }
}
