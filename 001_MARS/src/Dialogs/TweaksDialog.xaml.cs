/*
 * A WPF window shows and changes Windows settings on a remote machine through delegates passed in
 * by the caller. It covers on/off tweaks, the display and sleep timeouts, an immediate sleep
 * command and the on-screen keyboard. An initial TweaksSnapshot fills the controls through Fill,
 * and later snapshots come from the reload delegate. Every action handler sets the shared _busy
 * flag through SetBusy, awaits its delegate, writes the reply or the exception message to the
 * status line, then clears busy. After tweak and timeout changes the handlers reload the snapshot,
 * so the controls show the machine's actual state rather than the requested one.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace MARS.Dialogs
{
    /// <summary>
    /// Настройки Windows на машине:
    /// как долго гаснет экран, когда он засыпает и экранная клавиатура.
    /// </summary>
    public partial class TweaksDialog : Window
    {
        /// <summary>
        /// States maps a tweak id to its state, where null is shown as unknown. Timeouts is read
        /// for the keys "display" and "sleep", in minutes. Info is read for the keys "keyboard" and
        /// "touch".
        /// </summary>
        public sealed record TweaksSnapshot(Dictionary<string, bool?> States,
                                             Dictionary<string, int> Timeouts,
                                             Dictionary<string, string> Info);

        /// <summary>
        /// Minutes of 0 is the "never" entry. Values outside the fixed list are added per combo box
        /// by FillTimeouts.
        /// </summary>
        public sealed record TimeoutOption(int Minutes, string Title);

        // Общий список выбора для таймаутов Windows
        private static readonly TimeoutOption[] TimeoutOptions = new[]
        {
            new TimeoutOption(0, "Никогда"),
            new TimeoutOption(1, "1 минута"),
            new TimeoutOption(2, "2 минуты"),
            new TimeoutOption(5, "5 минут"),
            new TimeoutOption(10, "10 минут"),
            new TimeoutOption(15, "15 минут"),
            new TimeoutOption(20, "20 минут"),
            new TimeoutOption(30, "30 минут"),
            new TimeoutOption(45, "45 минут"),
            new TimeoutOption(60, "1 час"),
            new TimeoutOption(120, "2 часа"),
            new TimeoutOption(180, "3 часа")
        };

        /// <summary>
        /// One checkbox row in TweaksList. Tweak_Click finds the row by comparing the checkbox Tag
        /// with Id.
        /// </summary>
        public sealed class TweakRow : INotifyPropertyChanged
        {
            public TweakRow(string id, string title, string hint, bool? recommended)
            {
                Id = id;
                Title = title;
                Hint = hint;
                // A null recommendation gives an empty string, which collapses
                // RecommendVisibility.
                RecommendText = recommended switch
                {
                    true => "советуем включить",
                    false => "советуем выключить",
                    _ => ""
                };
            }

            public string Id { get; }

            public string Title { get; }

            public string Hint { get; }

            public string RecommendText { get; }

            public Visibility RecommendVisibility
                => RecommendText.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

            private bool _isOn;
            public bool IsOn
            {
                get => _isOn;
                // The setter is private, so only Apply changes the state. The change notification
                // lets the bound checkbox follow it.
                private set { _isOn = value; Raise(); }
            }

            // Агент не прислал состояние — показываем «неизвестно»
            private bool _unknown;
            public Visibility UnknownVisibility
                => _unknown ? Visibility.Visible : Visibility.Collapsed;

            // Выставляет состояние, пришедшее от агента
            public void Apply(bool? state)
            {
                // A missing state shows as unchecked with the unknown marker. UnknownVisibility
                // has no setter, so its change is raised by hand below.
                _unknown = !state.HasValue;
                IsOn = state ?? false;
                Raise(nameof(UnknownVisibility));
            }

            // Возвращает галочку к фактическому состоянию
            public void Refresh() => Raise(nameof(IsOn));

            public event PropertyChangedEventHandler? PropertyChanged;

            /// <summary>
            /// CallerMemberName fills in the caller's name, for example "IsOn" when called from
            /// that setter.
            /// </summary>
            private void Raise([CallerMemberName] string? property = null)
                => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
        }

        /// <summary>
        /// Each command delegate returns the agent's reply text, and a null reply is reported as
        /// "no answer". _reload may return null when the agent sends no state.
        /// </summary>
        private readonly Func<string, bool, Task<string>> _apply;
        private readonly Func<string, int, Task<string>> _applyTimeout;
        private readonly Func<Task<string>> _sleepNow;
        private readonly string? _deviceName;
        private readonly Func<bool, Task<string>> _keyboard;
        private readonly Func<Task<TweaksSnapshot>> _reload;
        private readonly ObservableCollection<TweakRow> _rows = new();

        /// <summary>
        /// Only one request runs at a time. Handlers return early while this is set.
        /// </summary>
        private bool _busy;
        private bool _keyboardAvailable;
        /// <summary>
        /// Set while FillTimeouts reassigns ItemsSource and SelectedItem, so the SelectionChanged
        /// events this raises send no commands.
        /// </summary>
        private bool _fillingTimeouts;

        public TweaksDialog(string? deviceName, TweaksSnapshot snapshot,
                            Func<string, bool, Task<string>> apply,
                            Func<string, int, Task<string>> applyTimeout,
                            Func<Task<string>> sleepNow,
                            Func<bool, Task<string>> keyboard,
                            Func<Task<TweaksSnapshot>> reload)
        {
            // Named controls exist only after InitializeComponent, and Fill writes to them.
            InitializeComponent();
            _apply = apply;
            _applyTimeout = applyTimeout;
            _sleepNow = sleepNow;
            _keyboard = keyboard;
            _reload = reload;
            _deviceName = deviceName;

            HeaderText.Text = $"Настройки Windows на «{deviceName}»";
            TweaksList.ItemsSource = _rows;
            Fill(snapshot);
        }


        private void Fill(TweaksSnapshot snapshot)
        {
            FillTimeouts(snapshot.Timeouts);
            FillKeyboardInfo(snapshot.Info);

            var states = snapshot.States;

            // Строки собираем один раз: порядок и описания берём из общего каталога
            if (_rows.Count == 0)
            {
                // Only catalog entries the agent reported get a row, in catalog order.
                foreach (var item in Constants.WindowsTweaks.All)
                {
                    if (states.ContainsKey(item.Id))
                        _rows.Add(new TweakRow(item.Id, item.Title, item.Hint, item.Recommended));
                }

                // Пришла настройка, которой в каталоге нет — покажем её по-простому
                foreach (var id in states.Keys)
                {
                    // Ids unknown to the catalog are appended after the catalog rows, using the id
                    // as the title and with no recommendation.
                    if (Constants.WindowsTweaks.Find(id) is null)
                        _rows.Add(new TweakRow(id, id, "Настройка новой версии агента.", null));
                }
            }

            // Rows are never added or removed after the first fill. A row whose id is missing from
            // a later snapshot gets null and shows as unknown.
            foreach (var row in _rows)
                row.Apply(states.GetValueOrDefault(row.Id));
        }

        // Фиксированные варианты плюс всё, что уже выставлено на машине сверх них
        private void FillTimeouts(Dictionary<string, int> timeouts)
        {
            // Example: if the machine reports 25, a "25 мин" option is added and sorted between 20
            // and 30, then selected. If the value is null, nothing is selected.
            void Apply(ComboBox box, int? minutes)
            {
                // The list is copied so that an added custom value never lands in the shared
                // static array.
                var options = TimeoutOptions.ToList();
                if (minutes is int value && options.All(o => o.Minutes != value))
                    options.Add(new TimeoutOption(value, $"{value} мин"));
                var sorted = options.OrderBy(o => o.Minutes).ToList();

                box.ItemsSource = sorted;
                box.SelectedItem = minutes is int m
                    ? sorted.FirstOrDefault(o => o.Minutes == m)
                    : null;
            }

            // The finally block clears the flag even if filling throws, so later selections still
            // reach the machine.
            _fillingTimeouts = true;
            try
            {
                Apply(DisplayTimeoutBox, timeouts.TryGetValue("display", out var d) ? d : null);
                Apply(SleepTimeoutBox, timeouts.TryGetValue("sleep", out var s) ? s : null);
            }
            finally
            {
                _fillingTimeouts = false;
            }
        }

        private void FillKeyboardInfo(Dictionary<string, string> info)
        {
            var mode = info.GetValueOrDefault("keyboard", "");
            var touch = info.GetValueOrDefault("touch", "");

            // Only "touch" and "osk" enable the keyboard buttons. Any other value, or a missing
            // key, disables them. A touch value of "0" changes only the wording.
            var (available, text) = mode switch
            {
                "touch" => (true, "Сенсорный экран есть — поднимется клавиатура под палец"),
                "osk" => (true, touch == "0"
                    ? "Сенсорного экрана нет — поднимется классическая клавиатура"
                    : "Поднимется классическая клавиатура"),
                "none" => (false, "На машине нет ни одной экранной клавиатуры"),
                _ => (false, "Агент старой версии — экранной клавиатурой не управляет")
            };

            _keyboardAvailable = available;
            KeyboardInfoText.Text = text;
            // A refill during a request must not re-enable the buttons while busy.
            ShowKeyboardButton.IsEnabled = available && !_busy;
            HideKeyboardButton.IsEnabled = available && !_busy;
        }


        private async void Keyboard_Click(object sender, RoutedEventArgs e)
        {
            if (_busy) return;
            // Both keyboard buttons share this handler, and the sender decides show or hide.
            var show = sender == ShowKeyboardButton;
            SetBusy(true, show ? "Отправляю команду показать экранную клавиатуру…"
                               : "Отправляю команду убрать экранную клавиатуру…");
            
            try
            {
                var reply = await _keyboard(show);
                SetStatus(reply ?? "Агент не ответил. Экранную клавиатуру показывает только запущенное окно DORVILOR ID в сессии пользователя — проверьте, что оно работает.");
            }
            catch (Exception ex)
            {
                SetStatus("Ошибка: " + ex.Message);
            }
            finally
            {
                SetBusy(false);
            }
        }

        private async void Timeout_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_fillingTimeouts || _busy) return;
            // The Tag holds the timeout kind. Anything other than "sleep" is described as the
            // display, but the kind is passed to the delegate unchanged.
            if (sender is not ComboBox box || box.Tag is not string kind
                || box.SelectedItem is not TimeoutOption option) return;

            var what = kind == "sleep" ? "спящий режим" : "отключение дисплея";
            SetBusy(true, $"Отправляю на машину: {what} — {option.Title.ToLowerInvariant()}…");
            
            try
            {
                var reply = await _applyTimeout(kind, option.Minutes);
                SetStatus(reply ?? "Агент не ответил. Команда останется в очереди до включения машины.");
            }
            catch (Exception ex)
            {
                SetStatus("Ошибка: " + ex.Message);
            }
            finally
            {
                // Busy is cleared before the reload, which sets it again itself. The reload
                // refills both combo boxes, so a selection the machine did not accept reverts.
                SetBusy(false);
                await SafeReloadAsync();
            }
        }

        // Перечитывает состояние, ошибку показывает в статусе
        private async Task SafeReloadAsync()
        {
            // Exceptions are caught here because the async void handlers that call this method
            // have no caller to catch them.
            try
            {
                await ReloadAsync();
            }
            catch (Exception ex)
            {
                // This call is wrapped in its own try, so the status text is still written if it
                // throws.
                try { SetBusy(false); } catch { }
                SetStatus("Не удалось обновить состояние: " + ex.Message);
            }
        }

        // Перевод в спящий режим сразу, без таймаута
        private async void SleepNow_Click(object sender, RoutedEventArgs e)
        {
            if (_busy) return;
            // The command is sent only on an explicit Yes. Unlike tweak and timeout changes, no
            // reload follows.
            if (UI.MarsMessage.Show($"Вы уверены? Перевести «{_deviceName}» в спящий режим?\n\n" +
                                    "Она пропадёт из MARS и из RustDesk до пробуждения. Разбудить можно кнопкой питания на месте, мышью или по Wake-on-LAN.",
                                    "MARS — спящий режим", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            SetBusy(true, "Отправляю команду перейти в спящий режим…");
            
            try
            {
                var reply = await _sleepNow();
                SetStatus(reply ?? "Агент не ответил. Команда останется в очереди до включения машины.");
            }
            catch (Exception ex)
            {
                SetStatus("Ошибка: " + ex.Message);
            }
            finally
            {
                SetBusy(false);
            }
        }

        private async void Tweak_Click(object sender, RoutedEventArgs e)
        {
            // Clicking has already toggled the checkbox before this handler runs.
            if (sender is not CheckBox box || box.Tag is not string id) return;

            // SetBusy does not disable the tweak list, so clicks can arrive mid-request. Raising
            // IsOn makes each binding read the real state back and undo the toggle.
            if (_busy)
            {
                // Вернуть видимое состояние к фактическому
                foreach (var row in _rows) row.Refresh();
                return;
            }

            // This is the state after the click, that is, what the user asked for.
            var wanted = box.IsChecked ?? false;
            var label = _rows.FirstOrDefault(r => r.Id == id)?.Title ?? id;

            // Выключение Центра обновлений требует подтверждения
            if (id == "updates" && !wanted &&
                UI.MarsMessage.Show("Выключить Центр обновления Windows на машине?\n\nОна перестанет получать исправления безопасности. Так делают только на время разбора проблемы — потом службу нужно вернуть.",
                                    "MARS — настройки Windows", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                // A declined confirmation reverts the checkbox the same way as a click during
                // busy.
                foreach (var row in _rows) row.Refresh();
                return;
            }

            SetBusy(true, $"Отправляю на машину: «{label}» — {(wanted ? "включить" : "выключить")}…");
            try
            {
                var reply = await _apply(id, wanted);
                SetStatus(reply ?? "Агент не ответил. Команда останется в очереди до включения машины.");
            }
            catch (Exception ex)
            {
                SetStatus("Ошибка: " + ex.Message);
            }
            finally
            {
                // The reload runs even after an error or a null reply, so each checkbox ends up at
                // the machine's reported state.
                SetBusy(false);
                // Перечитываем фактическое состояние с машины.
                await SafeReloadAsync();
            }
        }

        private async void Refresh_Click(object sender, RoutedEventArgs e)
        {
            if (_busy) return;
            await SafeReloadAsync();
        }

        /// <summary>
        /// Exceptions from _reload propagate to SafeReloadAsync after the finally block clears
        /// busy.
        /// </summary>
        private async Task ReloadAsync()
        {
            SetBusy(true, "Спрашиваю у машины текущее состояние настроек…");
            try
            {
                var snapshot = await _reload();
                // A null snapshot leaves the rows and timeouts as they were.
                if (snapshot is null)
                    SetStatus("Агент не прислал состояние настроек — показываю то, что было.");
                else
                {
                    Fill(snapshot);
                    SetStatus($"Состояние обновлено в {DateTime.Now:HH:mm:ss}.");
                }
            }
            finally
            {
                SetBusy(false);
            }
        }

        private void SetStatus(string text) => StatusText.Text = text;

        /// <summary>
        /// A null status leaves the current text, so SetBusy(false) after SetStatus keeps the reply
        /// visible.
        /// </summary>
        private void SetBusy(bool busy, string? status = null)
        {
            _busy = busy;
            BusyBar.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
            RefreshButton.IsEnabled = !busy;
            SleepNowButton.IsEnabled = !busy;
            DisplayTimeoutBox.IsEnabled = SleepTimeoutBox.IsEnabled = !busy;
            // The keyboard buttons stay disabled after a request when the last snapshot reported
            // no usable keyboard.
            ShowKeyboardButton.IsEnabled = !busy && _keyboardAvailable;
            HideKeyboardButton.IsEnabled = !busy && _keyboardAvailable;
            if (status != null) SetStatus(status);
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
